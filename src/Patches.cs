/*
 * Harmony patches on the game's spawner methods that scale and swap what they spawn. The count
 * patches are postfixes. Each picks a multiplier from LootStore: a per-pool value when the
 * spawner's pool is a nature pool, otherwise a per-prefab fixed value. It then passes the spawned
 * PhotonViews to NatureSpawnPatches to add copies. The replace patches are prefixes that ask
 * LootStore for a substitute prefab keyed by the spawner's instance ID and record the original
 * with RememberSwap. Their finalizers end that deal and restore the original after the spawn
 * method finishes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PEAKNatureItems
{
    /// <summary>
    /// Bushes take their multiplier from their own spawnPool field.
    /// </summary>
    [HarmonyPatch(typeof(BerryBush), "SpawnItems")]
    internal static class Patch_BerryBushCount
    {
        private static void Postfix(BerryBush __instance,
            List<Transform> spawnSpots, List<PhotonView> __result)
        {
            if (__instance == null) return;
            NatureSpawnPatches.FillAttachPoints(__instance, spawnSpots, __result,
                BushMultiplier(__instance), NatureSpawnPatches.AttachStyle.Bush);
        }

        /// <summary>
        /// Harmony runs this even when the original or the postfix throws, and rethrows whatever
        /// GuardSpawn returns, so a null result swallows the exception.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            return NatureSpawnPatches.GuardSpawn(__exception);
        }

        private static int BushMultiplier(BerryBush bush)
        {
            // A null bush or a pool that is not a nature pool yields 1. Otherwise the stored
            // multiplier for that pool is used.
            if (bush == null || !NatureCatalog.IsNaturePool(bush.spawnPool)) return 1;
            return LootStore.GetMultiplier(bush.spawnPool);
        }
    }

    [HarmonyPatch(typeof(BerryVine), "SpawnItems")]
    internal static class Patch_BerryVineCount
    {
        private static void Postfix(BerryVine __instance,
            List<Transform> spawnSpots, List<PhotonView> __result)
        {
            if (__instance == null) return;
            // Vines resolve their pool through ResolveForRoll rather than reading a field. A
            // non-nature pool keeps the multiplier at 1.
            var p = NatureCatalog.ResolveForRoll(__instance);
            int mult = NatureCatalog.IsNaturePool(p) ? LootStore.GetMultiplier(p) : 1;
            NatureSpawnPatches.FillAttachPoints(__instance, spawnSpots, __result,
                mult, NatureSpawnPatches.AttachStyle.Vine);
        }

        private static Exception Finalizer(Exception __exception)
        {
            return NatureSpawnPatches.GuardSpawn(__exception);
        }
    }

    [HarmonyPatch(typeof(GroundPlaceSpawner), "SpawnItems")]
    internal static class Patch_GroundCount
    {
        private static void Postfix(GroundPlaceSpawner __instance,
            List<Transform> spawnSpots, List<PhotonView> __result)
        {
            if (__instance == null) return;
            var p = NatureCatalog.ResolveForRoll(__instance);
            int mult = NatureCatalog.IsNaturePool(p) ? LootStore.GetMultiplier(p) : 1;
            NatureSpawnPatches.FillAttachPoints(__instance, spawnSpots, __result,
                mult, NatureSpawnPatches.AttachStyle.Ground);
        }

        private static Exception Finalizer(Exception __exception)
        {
            return NatureSpawnPatches.GuardSpawn(__exception);
        }
    }

    [HarmonyPatch(typeof(Spawner), "SpawnItems")]
    internal static class Patch_SpawnerCount
    {
        private static void Postfix(Spawner __instance,
            List<Transform> spawnSpots, List<PhotonView> __result)
        {
            // Luggage and the spawner types that have their own count patches return early, so
            // this postfix gives them no multiplier.
            if (__instance == null || __instance is Luggage
                || __instance is BerryBush || __instance is BerryVine) return;
            if (__instance is GroundPlaceSpawner) return;

            // The pool here comes from ResolveAuthored. A nature pool is handled in Spot style and
            // returns before the fixed-prefab path.
            var p = NatureCatalog.ResolveAuthored(__instance);
            if (NatureCatalog.IsNaturePool(p))
            {
                NatureSpawnPatches.FillAttachPoints(__instance, spawnSpots, __result,
                    LootStore.GetMultiplier(p), NatureSpawnPatches.AttachStyle.Spot);
                return;
            }

            // Other single-item spawners fall back to a per-prefab fixed multiplier. isKinematic
            // is passed through with it to DuplicateFixed.
            if (__instance.isSingleItem && __instance.spawnedObjectPrefab != null)
            {
                string prefabName = NatureSpawnPatches.SourcePrefabName(
                    __instance, __instance.spawnedObjectPrefab.name);
                int mult = LootStore.GetFixedMultiplier(prefabName);
                NatureSpawnPatches.DuplicateFixed(
                    __instance, __result, mult, __instance.isKinematic);
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            return NatureSpawnPatches.GuardSpawn(__exception);
        }
    }

    [HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
    internal static class Patch_SingleItemCount
    {
        /// <summary>
        /// The spawn history is read before the original runs and is handed to the postfix through
        /// __state. Any failure while reading it counts as no history.
        /// </summary>
        private static void Prefix(SingleItemSpawner __instance, out bool __state)
        {
            __state = false;
            try
            {
                Peak.SpawnedItemTracker tracker;
                if (__instance != null
                    && SpawnerExtensions.HasSpawnTracking(__instance, out tracker))
                    __state = tracker.HasSpawnHistory;
            }
            catch { __state = false; }
        }

        private static void Postfix(SingleItemSpawner __instance,
            List<PhotonView> __result, bool __state)
        {
            // A spawner that already had spawn history gets no extra copies, so only its first
            // spawn is multiplied.
            if (__state || __instance == null) return;
            if (__instance.prefab == null) return;
            string prefabName = NatureSpawnPatches.SourcePrefabName(
                __instance, __instance.prefab.name);
            int mult = LootStore.GetFixedMultiplier(prefabName);
            NatureSpawnPatches.DuplicateFixed(__instance, __result, mult,
                __instance.isKinematic);
        }

        private static Exception Finalizer(Exception __exception)
        {
            return NatureSpawnPatches.GuardSpawn(__exception);
        }
    }

    /// <summary>
    /// This is a second patch class on the same method. It swaps the prefab before the spawn, while
    /// the count patch above multiplies the result afterwards.
    /// </summary>
    [HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
    internal static class Patch_SingleItemReplace
    {
        private static void Prefix(SingleItemSpawner __instance)
        {
            try
            {
                if (__instance == null || __instance.prefab == null) return;
                Peak.SpawnedItemTracker tracker;
                // It uses the same history check as the count patch, so only a spawner with no
                // spawn history is replaced.
                if (SpawnerExtensions.HasSpawnTracking(__instance, out tracker)
                    && tracker.HasSpawnHistory) return;
                // The lookup is keyed by this spawner's instance ID. The finalizer ends the deal
                // under the same ID.
                var repl = LootStore.GetFixedSpawnObject(
                    __instance.prefab.name, __instance.GetInstanceID());
                if (repl == null) return;
                // The original is recorded before it is overwritten so the finalizer can put it
                // back.
                NatureSpawnPatches.RememberSwap(__instance, __instance.prefab);
                __instance.prefab = repl;
                NatureSpawnPatches.LogReplaceOnce(NatureSpawnPatches.SourcePrefabName(
                    __instance, repl.name), repl.name);
            }
            catch (Exception ex)
            {
                Plugin.LogError("Fixed spawner replace failed: " + ex.Message);
            }
        }

        /// <summary>
        /// This finalizer returns void, so it leaves any exception unchanged. It still runs after a
        /// throw, which ends the deal and restores the prefab either way.
        /// </summary>
        private static void Finalizer(SingleItemSpawner __instance)
        {
            if (__instance != null)
                LootStore.EndFixedDeal(__instance.GetInstanceID());
            // The callback writes the remembered original back into the prefab field. The
            // replacement is therefore only in place while the spawn method runs.
            NatureSpawnPatches.RestoreSwap(__instance,
                original => { if (__instance != null) __instance.prefab = original; });
        }
    }

    [HarmonyPatch(typeof(Spawner), "SpawnItems")]
    internal static class Patch_SpawnerReplace
    {
        private static void Prefix(Spawner __instance)
        {
            try
            {
                if (__instance == null || !__instance.isSingleItem
                    || __instance.spawnedObjectPrefab == null) return;
                // These exclusions match the count patch on this method, so bushes, vines, ground
                // spawners and luggage keep their own prefabs.
                if (__instance is Luggage || __instance is BerryBush
                    || __instance is BerryVine || __instance is GroundPlaceSpawner) return;
                var repl = LootStore.GetFixedSpawnObject(
                    __instance.spawnedObjectPrefab.name, __instance.GetInstanceID());
                if (repl == null) return;
                NatureSpawnPatches.RememberSwap(__instance, __instance.spawnedObjectPrefab);
                __instance.spawnedObjectPrefab = repl;
                NatureSpawnPatches.LogReplaceOnce(NatureSpawnPatches.SourcePrefabName(
                    __instance, repl.name), repl.name);
            }
            catch (Exception ex)
            {
                Plugin.LogError("Fixed spawner replace failed: " + ex.Message);
            }
        }

        /// <summary>
        /// This mirrors the single-item finalizer: it ends the deal for this instance ID and puts
        /// the original spawnedObjectPrefab back.
        /// </summary>
        private static void Finalizer(Spawner __instance)
        {
            if (__instance != null)
                LootStore.EndFixedDeal(__instance.GetInstanceID());
            NatureSpawnPatches.RestoreSwap(__instance,
                original => { if (__instance != null) __instance.spawnedObjectPrefab = original; });
        }
    }
}
