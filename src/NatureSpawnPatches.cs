/*
 * Harmony patches that redirect the game's world spawners to edited nature loot pools, and helpers
 * that add extra item copies when a spawn multiplier is set. Each prefix saves the spawner fields
 * it changes (item list, pool, spawn mode, count range, prefab or spawn chance) into a per-call
 * state struct. The matching finalizer puts those fields back, since Harmony runs finalizers
 * whether or not the original method threw. FillAttachPoints and Duplicate take an already spawned
 * list, create copies through Photon on the master or offline client only, append them to that
 * list and register them with the host's spawn tracker. State shared across calls lives in static
 * fields: log-once flags and key sets, and swap dictionaries keyed by host instance ID. For a
 * given host, RememberSwap must run before SourcePrefabName or RestoreSwap can see its entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace PEAKNatureItems
{
    internal static class NatureSpawnPatches // Berry Bush, Berry Vine, and Ground Rock spawns.
    {
        /// <summary>
        /// Set by LogRollOnce and never cleared, so only the first roll-patch failure in the
        /// process is logged.
        /// </summary>
        private static bool _loggedRoll;
        /// <summary>
        /// Cleared by ResetExtraBudget, so the viewID error from LogExtraOnce is logged at most
        /// once between resets.
        /// </summary>
        private static bool _loggedExtra;
        /// <summary>
        /// Never cleared, so the guidebook note is printed once per process.
        /// </summary>
        private static bool _loggedGuide;

        /// <summary>
        /// Logs each distinct spawner setup in a scene once per scene name, only while debug logs are
        /// on.
        /// </summary>
        internal static void DumpScene(string sceneName)
        {
            if (!Plugin.IsDebug || string.IsNullOrEmpty(sceneName))
            {
                return;
            }

            // Scene names are compared case-insensitively (see the set's comparer), so a name
            // already dumped in any casing is skipped.
            if (!_dumpedScenes.Add(sceneName))
            {
                return;
            }

            try
            {
                // One set is shared by both dump passes, so the count in the summary line covers
                // distinct spawner and single-item keys together.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                DumpSpawners(UnityEngine.Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None), seen);
                DumpSingle(UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None), seen);
                Plugin.LogInfo("[PNI] Spawn path dump for " + sceneName + " (" + seen.Count + " distinct).");
            }
            catch (Exception ex)
            {
                Plugin.LogError("Spawn path dump failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared prefix body for the vine and ground-placer patches. Returning true lets the
        /// original SpawnItems run; returning false skips it and hands back the result set here.
        /// For an edited nature pool it swaps spawner.spawns.items for the edited entries and
        /// records the old list in state, which the finalizer's RestoreList puts back. Any
        /// exception is logged once and the original runs untouched.
        /// </summary>
        private static bool PrefixSpawnList(Spawner spawner, ref List<PhotonView> result, ref ListSwap state)
        {
            try
            {
                if (spawner == null || spawner.spawns == null)
                {
                    return true;
                }

                // Only pools that NatureCatalog accepts as nature pools and that also carry loot
                // edits are taken over; everything else rolls from the game's own list.
                SpawnPool naturePool = NatureCatalog.ResolveForRoll(spawner);
                if (!NatureCatalog.IsNaturePool(naturePool) || !LootStore.HasLootEdits(naturePool))
                {
                    return true;
                }

                // Pushes stored edits into the game before the entry list is built, the same step
                // the LootData patches take before every roll.
                LootStore.ApplyToGame();
                List<SpawnEntry> edited = LootStore.BuildSpawnEntries(naturePool);
                // An empty edited list returns an empty result and skips the original, so nothing
                // spawns from this spawner for this call.
                if (edited.Count == 0)
                {
                    // The row has no copies with chance above zero.
                    result = new List<PhotonView>();
                    return false;
                }

                // The SpawnList object itself is kept, so RestoreList writes the old items back
                // onto the same list even if spawner.spawns is reassigned during the call.
                state.List = spawner.spawns;
                state.Original = spawner.spawns.items;
                state.Active = true;
                spawner.spawns.items = edited;
                return true;
            }
            catch (Exception ex)
            {
                LogRollOnce(ex);
                return true;
            }
        }

        /// <summary>
        /// Logs one line per distinct spawner setup, naming only the first spawner that produced
        /// each key. Luggage is left out, as it is in every patch here.
        /// </summary>
        private static void DumpSpawners(Spawner[] spawners, HashSet<string> seen)
        {
            if (spawners == null)
            {
                return;
            }

            for (int i = 0; i < spawners.Length; i++)
            {
                Spawner spawner = spawners[i];
                if (spawner == null || spawner is Luggage)
                {
                    continue;
                }

                int listCount = 0;
                // Empty catches leave the defaults (0 and an empty string), so one spawner whose
                // fields fail to read still gets a line and does not stop the dump.
                try
                {
                    if (spawner.spawns != null && spawner.spawns.items != null)
                    {
                        listCount = spawner.spawns.items.Count;
                    }
                }
                catch
                {
                }

                string prefab = string.Empty;
                try
                {
                    if (spawner.spawnedObjectPrefab != null)
                    {
                        prefab = spawner.spawnedObjectPrefab.name;
                    }
                }
                catch
                {
                }

                // Spawners that differ only by object name build the same key and so collapse into
                // one log line.
                string key = spawner.GetType().Name + "|mode=" + spawner.spawnMode + "|field=" + spawner.spawnPool
                             + "|resolved=" + NatureCatalog.ResolveForRoll(spawner) + "|list=" + listCount
                             + "|prefab=" + prefab;
                if (!seen.Add(key))
                {
                    continue;
                }

                Plugin.LogInfo("[PNI] " + spawner.name + " " + key);
            }
        }

        /// <summary>
        /// The key holds only the prefab name, so every SingleItemSpawner using the same prefab is
        /// logged once.
        /// </summary>
        private static void DumpSingle(SingleItemSpawner[] spawners, HashSet<string> seen)
        {
            if (spawners == null)
            {
                return;
            }

            for (int i = 0; i < spawners.Length; i++)
            {
                SingleItemSpawner spawner = spawners[i];
                if (spawner == null)
                {
                    continue;
                }

                string prefab = string.Empty;
                try
                {
                    if (spawner.prefab != null)
                    {
                        prefab = spawner.prefab.name;
                    }
                }
                catch
                {
                }

                string key = "SingleItemSpawner|prefab=" + prefab;
                if (!seen.Add(key))
                {
                    continue;
                }

                Plugin.LogInfo("[PNI] " + spawner.name + " " + key + " (fixed prefab, not a loot table)");
            }
        }

        /// <summary>
        /// Reopens the viewID error log and empties _loggedFixed. That set also holds replace
        /// pairs, fixed-multiplier lines and "poolroll:" markers, so all of those can log again.
        /// </summary>
        public static void ResetExtraBudget()
        {
            _loggedExtra = false;
            _loggedFixed.Clear();
        }

        /// <summary>
        /// Records in LootStore the prefab names of every fixed spawner in the loaded scene: each
        /// SingleItemSpawner with a prefab, and each single-item Spawner whose pool field is not a
        /// nature pool. An exception stops the scan and is reported through LogExtraOnce.
        /// </summary>
        public static void RememberFixedSpawners()
        {
            try
            {
                SingleItemSpawner[] singles = UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None);
                if (singles != null)
                {
                    for (int i = 0; i < singles.Length; i++)
                    {
                        SingleItemSpawner spawner = singles[i];
                        if (spawner != null && spawner.prefab != null)
                        {
                            LootStore.NoteFixedPrefab(spawner.prefab.name);
                        }
                    }
                }

                Spawner[] spawners = UnityEngine.Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None);
                if (spawners == null)
                {
                    return;
                }

                for (int i = 0; i < spawners.Length; i++)
                {
                    Spawner spawner = spawners[i];
                    if (spawner == null || spawner is Luggage)
                    {
                        continue;
                    }

                    // Bushes, vines, and ground rocks use copy rollers elsewhere.
                    if (spawner.isSingleItem && spawner.spawnedObjectPrefab != null
                        && !NatureCatalog.IsNaturePool(spawner.spawnPool))
                    {
                        LootStore.NoteFixedPrefab(spawner.spawnedObjectPrefab.name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogExtraOnce(ex);
            }
        }

        /// <summary>
        /// Post-processes a host's spawned list. It first rerolls repeat items when the nature pool
        /// deals varied copies, and then, with multiplier above 1, adds extra copies. Copies go on
        /// free attach spots first and then in growing offsets around the base items. New views are
        /// appended to spawned and passed to the host's tracker.
        /// </summary>
        public static void FillAttachPoints(Spawner host, List<Transform> spots, List<PhotonView> spawned, int multiplier, AttachStyle style)
        {
            try
            {
                if (host == null || spawned == null || spawned.Count == 0)
                {
                    return;
                }

                // Only the master client, or an offline session, creates the extra room items;
                // other clients return with the list unchanged.
                if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode)
                {
                    return;
                }

                string prefabName = FirstSpawnedName(spawned);
                SpawnPool rollPool = NatureCatalog.ResolveForRoll(host);
                // Non-nature pools are fixed at Same, so no deal is started and every copy reuses
                // prefabName.
                CopyVariety varietyMode = NatureCatalog.IsNaturePool(rollPool)
                    ? LootStore.GetCopyVariety(rollPool) : CopyVariety.Same;
                SpawnDeal deal = null;
                if (varietyMode != CopyVariety.Same)
                {
                    deal = LootStore.BeginPoolDeal(rollPool, varietyMode);
                    if (deal != null)
                    {
                        // The first item's name is marked as used, so the deal does not hand out
                        // that item again.
                        deal.NoteUsed(prefabName);
                    }
                }
                // Runs even when multiplier is 1 or less, so variety also applies to the base
                // spawn.
                RerollRepeats(host, spawned, style, deal);
                if (multiplier <= 1)
                {
                    return;
                }

                // Null when no spawned view maps to an ItemDatabase entry; copies cannot be
                // created without a prefab name.
                if (prefabName == null)
                {
                    return;
                }

                // Copies per base item are capped at 7: multiplier 3 gives 2 extras per item,
                // while multiplier 20 still gives 7.
                int extra = multiplier - 1;
                if (extra > 7)
                {
                    extra = 7;
                }

                int baseCount = spawned.Count;
                // Starts with the base items' positions; each new copy's position is added at the
                // end of the loop, so later spots are checked against earlier copies.
                List<Vector3> avoid = new List<Vector3>(baseCount);
                for (int i = 0; i < baseCount; i++)
                {
                    if (spawned[i] != null)
                    {
                        avoid.Add(spawned[i].transform.position);
                    }
                }

                List<Transform> free = new List<Transform>();
                if (spots != null)
                {
                    for (int i = 0; i < spots.Count; i++)
                    {
                        Transform spot = spots[i];
                        if (spot == null)
                        {
                            continue;
                        }

                        // A spot within 0.2 units of an existing item counts as taken. It is
                        // judged where a copy there would stand, since vine and ground items sit
                        // off the spot itself; a spot with no pose could take no copy anyway.
                        if (!TrySpotPose(host, spot, style, out Vector3 pose, out Quaternion _) || NearAny(pose, avoid, 0.2f))
                        {
                            continue;
                        }

                        free.Add(spot);
                    }
                }

                // Ground copies get SetKinematicNetworked through SpawnCopy's last flag. Bush and
                // Vine copies, and Spot copies on a kinematic host, get the kinematic RPC instead.
                // A Spot copy on a non-kinematic host gets neither.
                bool placeOnGround = style == AttachStyle.Ground;
                bool kinematicFirst = !placeOnGround && (style != AttachStyle.Spot || host.isKinematic);
                // Example: 3 base items with multiplier 3 give extra 2, so target is 6 copies.
                int target = baseCount * extra;
                List<PhotonView> added = new List<PhotonView>(target);
                int spotCursor = 0;
                int attempts = 0;
                // The attempt cap stops the loop when spawns keep failing. With target 6 and 2
                // free spots, it allows at most 12 passes.
                while (added.Count < target && attempts < target + free.Count + 4)
                {
                    attempts++;
                    Vector3 at;
                    Quaternion rotation;
                    bool facePost = false;
                    // Free spots are used in order and each is consumed once, even if its pose
                    // fails on this second check. Copies placed on a spot are later turned by
                    // ApplySpotFacing.
                    if (spotCursor < free.Count)
                    {
                        if (!TrySpotPose(host, free[spotCursor], style, out at, out rotation))
                        {
                            spotCursor++;
                            continue;
                        }

                        spotCursor++;
                        facePost = true;
                    }
                    else
                    {
                        // Once spots run out, copies cycle through the base items by index. ring
                        // grows by one each time added.Count passes a multiple of baseCount, and
                        // side flips on each copy. Example: baseCount 3 and added.Count 4 give
                        // ring 2 and side -1, which is local offset (-0.2, 0.08, 0.14) from item
                        // 1. A null base item ends the loop.
                        PhotonView around = spawned[added.Count % baseCount];
                        if (around == null)
                        {
                            break;
                        }

                        int ring = 1 + added.Count / Math.Max(1, baseCount);
                        float side = (added.Count % 2 == 0) ? 1f : -1f;
                        at = around.transform.TransformPoint(new Vector3(0.1f * ring * side, 0.04f * ring, 0.07f * ring));
                        rotation = around.transform.rotation;
                    }

                    string useName = prefabName;
                    if (deal != null)
                    {
                        // An empty dealt name falls back to the first item's prefab name.
                        string dealt = deal.NextName();
                        if (!string.IsNullOrEmpty(dealt))
                        {
                            useName = dealt;
                        }
                    }
                    PhotonView view = SpawnCopy(useName, at, rotation, kinematicFirst, placeOnGround, facePost ? host : null, style);
                    if (view == null)
                    {
                        // A failed spawn adds nothing, but the pass still counts toward the
                        // attempt cap.
                        continue;
                    }

                    added.Add(view);
                    avoid.Add(view.transform.position);
                }

                // Copies are appended only after the loop, so spawned[added.Count % baseCount]
                // above indexes base items only.
                for (int i = 0; i < added.Count; i++)
                {
                    spawned.Add(added[i]);
                }

                if (added.Count > 0 && SpawnerExtensions.HasSpawnTracking(host, out Peak.SpawnedItemTracker tracker))
                {
                    tracker.TrackSpawnedItems(added);
                }
            }
            catch (Exception ex)
            {
                // GuardSpawn swallows viewID errors after logging them once. Any other exception
                // is rethrown with its stack trace.
                if (GuardSpawn(ex) != null)
                    throw;
            }
        }

        /// <summary>
        /// Replaces every item after the first with a freshly dealt prefab at the same position and
        /// rotation. The new copy is spawned before the old one is destroyed, so a failed spawn
        /// leaves the old item in its slot. A slot whose old view is null, or whose dealt name is
        /// empty, is skipped.
        /// </summary>
        private static void RerollRepeats(Spawner host, List<PhotonView> spawned, AttachStyle style, SpawnDeal deal)
        {
            if (deal == null || spawned == null || spawned.Count < 2)
            {
                return;
            }

            bool placeOnGround = style == AttachStyle.Ground;
            bool kinematicFirst = !placeOnGround && (style != AttachStyle.Spot || host.isKinematic);
            for (int i = 1; i < spawned.Count; i++)
            {
                PhotonView old = spawned[i];
                if (old == null)
                {
                    continue;
                }

                string dealt = deal.NextName();
                if (string.IsNullOrEmpty(dealt))
                {
                    continue;
                }

                Vector3 at = old.transform.position;
                Quaternion rotation = old.transform.rotation;
                // faceHost is null, so the replacement keeps the old item's exact rotation instead
                // of taking spot facing.
                PhotonView fresh = SpawnCopy(dealt, at, rotation, kinematicFirst, placeOnGround, null, style);
                if (fresh == null)
                {
                    continue;
                }

                try
                {
                    // A failed destroy is routed through GuardSpawn: after a viewID error the slot
                    // still points to the fresh item, and any other error is rethrown.
                    PhotonNetwork.Destroy(old);
                }
                catch (Exception ex)
                {
                    if (GuardSpawn(ex) != null)
                        throw;
                }

                spawned[i] = fresh;
            }
        }

        /// <summary>
        /// Returns the ItemDatabase prefab name of the first view whose Item, on the view or its
        /// children (inactive included), resolves by itemID. Returns null when none does, so the
        /// name comes from the database entry rather than from the spawned instance.
        /// </summary>
        private static string FirstSpawnedName(List<PhotonView> spawned)
        {
            if (spawned == null)
            {
                return null;
            }

            for (int i = 0; i < spawned.Count; i++)
            {
                PhotonView view = spawned[i];
                if (view == null)
                {
                    continue;
                }

                Item item = view.GetComponent<Item>();
                if (item == null)
                {
                    item = view.GetComponentInChildren<Item>(true);
                }

                Item data;
                if (item != null && ItemDatabase.TryGetItem(item.itemID, out data) && data != null && data.gameObject != null)
                {
                    return data.gameObject.name;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed; a distance of 0.2 gives a limit
        /// of 0.04. A point exactly at the limit counts as near.
        /// </summary>
        private static bool NearAny(Vector3 point, List<Vector3> points, float distance)
        {
            float limit = distance * distance;
            for (int i = 0; i < points.Count; i++)
            {
                if ((points[i] - point).sqrMagnitude <= limit)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Computes where a copy on this spot would stand. Vine adds the vine's world offset.
        /// Ground casts a ray from the spot along the host's down axis, up to 100 units against
        /// terrain only, and takes the hit point with a random rotation around the surface normal.
        /// Only the Ground case can return false, when that ray misses. Otherwise rotation is the
        /// spot's own for Spot style or spawner-transform hosts, and identity for the rest.
        /// </summary>
        private static bool TrySpotPose(Spawner host, Transform spot, AttachStyle style, out Vector3 pos, out Quaternion rotation)
        {
            pos = spot.position;
            rotation = Quaternion.identity;
            if (style == AttachStyle.Vine && host is BerryVine vine)
            {
                pos += vine.spawnOffsetWorldSpace;
            }

            if (style == AttachStyle.Ground)
            {
                if (!Physics.Raycast(spot.position, -host.transform.up, out RaycastHit hit, 100f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap)))
                {
                    return false;
                }

                pos = hit.point;
                rotation = HelperFunctions.GetRandomRotationWithUp(hit.normal);
                return true;
            }

            if (style == AttachStyle.Spot || host.spawnTransformIsSpawnerTransform)
            {
                rotation = spot.rotation;
            }

            return true;
        }

        /// <summary>
        /// Applied after instantiation to copies placed on spots. It points the item's up axis at
        /// the host's target (except for Ground), then adds a random spin about the item's own up
        /// axis. For Vine, the last step replaces the whole rotation with a random yaw, so the
        /// earlier two steps have no lasting effect there.
        /// </summary>
        private static void ApplySpotFacing(Spawner host, Item item, AttachStyle style)
        {
            if (item == null)
            {
                return;
            }

            if (host.spawnUpTowardsTarget != null && style != AttachStyle.Ground)
            {
                item.transform.up = (host.spawnUpTowardsTarget.position - item.transform.position).normalized;
            }

            if (style == AttachStyle.Bush || style == AttachStyle.Vine || host.spawnTransformIsSpawnerTransform)
            {
                item.transform.Rotate(Vector3.up, UnityEngine.Random.Range(0f, 360f), Space.Self);
            }

            if (style == AttachStyle.Vine)
            {
                item.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
        }

        /// <summary>
        /// Instantiates the prefab as a room item and finds its PhotonView on the root or in its
        /// children; it returns null if either step yields nothing. kinematicRpc takes priority
        /// over networkedKinematic. The RPC is sent AllBuffered, so clients that join later also
        /// receive it.
        /// </summary>
        private static PhotonView SpawnCopy(string prefabName, Vector3 pos, Quaternion rotation, bool kinematicRpc, bool networkedKinematic, Spawner faceHost, AttachStyle style)
        {
            GameObject instance = PhotonNetwork.InstantiateItemRoom(prefabName, pos, rotation, true);
            if (instance == null)
            {
                return null;
            }

            PhotonView view = instance.GetComponent<PhotonView>();
            if (view == null)
            {
                view = instance.GetComponentInChildren<PhotonView>(true);
            }

            if (view == null)
            {
                return null;
            }

            Item item = view.GetComponent<Item>();
            if (item == null)
            {
                item = view.GetComponentInChildren<Item>(true);
            }

            // Facing is applied before the kinematic RPC, so the position and rotation sent in the
            // RPC already include it.
            if (faceHost != null)
            {
                ApplySpotFacing(faceHost, item, style);
            }

            if (item != null && kinematicRpc)
            {
                item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);
            }
            else if (item != null && networkedKinematic)
            {
                item.SetKinematicNetworked(true);
            }

            return view;
        }

        /// <summary>
        /// Stores the host's original prefab and its name under the host's instance ID. A later
        /// call for the same host overwrites both.
        /// </summary>
        public static void RememberSwap(Component host, GameObject original)
        {
            if (host == null || original == null)
            {
                return;
            }

            int key = host.GetInstanceID();
            _swapOriginal[key] = original;
            _swapSourceName[key] = original.name;
        }

        /// <summary>
        /// Passes the stored original to writeBack only if it still exists and a callback was
        /// given. Both entries are removed either way, so a second call does nothing.
        /// </summary>
        public static void RestoreSwap(Component host, Action<GameObject> writeBack)
        {
            if (host == null)
            {
                return;
            }

            int key = host.GetInstanceID();
            GameObject original;
            if (_swapOriginal.TryGetValue(key, out original) && original != null && writeBack != null)
            {
                writeBack(original);
            }

            _swapOriginal.Remove(key);
            _swapSourceName.Remove(key);
        }

        public static void LogReplaceOnce(string sourceName, string replacementName)
        {
            if (string.IsNullOrEmpty(sourceName) || string.IsNullOrEmpty(replacementName))
            {
                return;
            }

            // The key pairs source and replacement ("a->b") case-insensitively, so each distinct
            // replacement logs once until ResetExtraBudget clears the set.
            if (!_loggedFixed.Add(sourceName + "->" + replacementName))
            {
                return;
            }

            Plugin.LogInfo("[PNI] " + sourceName + " spawns as " + replacementName);
        }

        // Mods may swap the prefab first, so keep the original name for the extra copies.
        public static string SourcePrefabName(Component host, string currentName)
        {
            // A stored name wins only when it is non-empty; otherwise currentName is returned as
            // is, null included.
            string stored;
            if (host != null && _swapSourceName.TryGetValue(host.GetInstanceID(), out stored) && !string.IsNullOrEmpty(stored))
            {
                return stored;
            }

            return currentName;
        }

        // Public entry for fixed-spawner duplication.
        public static void DuplicateFixed(Component host, List<PhotonView> spawned, int multiplier, bool kinematic)
        {
            // The kinematic flag is passed on as kinematicRpc, the only kinematic handling
            // Duplicate does.
            Duplicate(host, spawned, multiplier, kinematic);
        }

        /// <summary>
        /// Adds extra copies around items from fixed spawners. Each base item that resolves to an
        /// ItemDatabase entry gets up to 7 copies placed on a horizontal ring around it. Each copy
        /// is snapped to terrain when a downward ray hits. When the fixed mode is not Same, each
        /// copy may use a substitute prefab from LootStore.
        /// </summary>
        private static void Duplicate(Component host, List<PhotonView> spawned, int multiplier, bool kinematicRpc)
        {
            try
            {
                if (multiplier <= 1 || spawned == null || spawned.Count == 0)
                {
                    return;
                }

                if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode)
                {
                    return;
                }

                int extra = multiplier - 1;
                if (extra > 7)
                {
                    extra = 7;
                }

                int baseCount = spawned.Count;
                // The canonical name is the SingleItemSpawner prefab or the Spawner's
                // spawnedObjectPrefab, and otherwise null. A name stored earlier by RememberSwap
                // for this host replaces either.
                string canonical = SourcePrefabName(host,
                    (host is SingleItemSpawner single && single.prefab != null)
                        ? single.prefab.name
                        : (host is Spawner spawner && spawner.spawnedObjectPrefab != null
                            ? spawner.spawnedObjectPrefab.name : null));
                bool replaceFixed = LootStore.GetFixedMode(canonical) != CopyVariety.Same;
                List<PhotonView> added = new List<PhotonView>(baseCount * extra);
                // Only the base count is iterated; copies are appended after the loops, so new
                // copies never seed further copies.
                for (int i = 0; i < baseCount; i++)
                {
                    PhotonView seed = spawned[i];
                    if (seed == null)
                    {
                        continue;
                    }

                    Item seedItem = seed.GetComponent<Item>();
                    if (seedItem == null)
                    {
                        seedItem = seed.GetComponentInChildren<Item>(true);
                    }

                    Item seedData;
                    // Seeds without an Item or a database entry get no copies.
                    if (seedItem == null || !ItemDatabase.TryGetItem(seedItem.itemID, out seedData) || seedData == null || seedData.gameObject == null)
                    {
                        continue;
                    }

                    Vector3 seedPosition = seed.transform.position;
                    Quaternion seedRotation = seed.transform.rotation;
                    for (int copy = 1; copy <= extra; copy++)
                    {
                        try
                        {
                            Vector3 at = seedPosition + RingOffset(copy, extra);
                            Quaternion rotation = seedRotation;
                            Vector3 instantiateAt = at;
                            bool onGround = false;
                            RaycastHit hit;
                            // On a terrain hit, the copy gets a random rotation around the surface
                            // normal. Its final height is set later, once the prefab is known.
                            if (RayTerrain(at, out hit))
                            {
                                instantiateAt = hit.point;
                                rotation = HelperFunctions.GetRandomRotationWithUp(hit.normal);
                                onGround = true;
                            }

                            string prefabName = seedData.gameObject.name;
                            GameObject source = seedData.gameObject;
                            if (replaceFixed)
                            {
                                // A null substitute keeps the seed's own prefab for this copy.
                                GameObject swapped = LootStore.TakeFixedCopy(canonical, host.GetInstanceID());
                                if (swapped != null)
                                {
                                    prefabName = swapped.name;
                                    source = swapped;
                                }
                            }

                            if (onGround)
                            {
                                // The lift is measured on the prefab actually being spawned, so a
                                // substituted prop is raised by its own depth below the pivot.
                                instantiateAt = hit.point + hit.normal * MeshLift(source);
                            }

                            GameObject instance = PhotonNetwork.InstantiateItemRoom(prefabName, instantiateAt, rotation, true);
                            if (instance == null)
                            {
                                continue;
                            }

                            PhotonView view = instance.GetComponent<PhotonView>();
                            if (view == null)
                            {
                                view = instance.GetComponentInChildren<PhotonView>(true);
                            }

                            if (view == null)
                            {
                                continue;
                            }

                            Item item = view.GetComponent<Item>();
                            if (item == null)
                            {
                                item = view.GetComponentInChildren<Item>(true);
                            }

                            if (item != null && kinematicRpc)
                            {
                                item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);
                            }

                            added.Add(view);
                        }
                        catch (Exception inner)
                        {
                            // Per-copy guard: a viewID error skips only this copy and the loop
                            // continues. Any other error is rethrown to the outer catch, which
                            // rethrows it again.
                            if (GuardSpawn(inner) != null)
                            {
                                throw;
                            }
                        }
                    }
                }

                for (int i = 0; i < added.Count; i++)
                {
                    spawned.Add(added[i]);
                }

                // Tracking needs the host to be an ISpawner; other hosts keep the copies in
                // spawned but do not register them.
                ISpawner tracked = host as ISpawner;
                if (added.Count > 0 && tracked != null && SpawnerExtensions.HasSpawnTracking(tracked, out Peak.SpawnedItemTracker tracker))
                {
                    tracker.TrackSpawnedItems(added);
                }

                // The summary logs once per canonical name until ResetExtraBudget, through the
                // same set used by the other log-once keys.
                if (added.Count > 0 && !string.IsNullOrEmpty(canonical) && _loggedFixed.Add(canonical))
                {
                    Plugin.LogInfo("[PNI] " + canonical + " x" + multiplier + " (" + added.Count + " extra)");
                }
            }
            catch (Exception ex)
            {
                if (GuardSpawn(ex) != null)
                    throw;
            }
        }

        /// <summary>
        /// Spreads copies evenly on a flat circle, with index 1 at angle 0. Example: count 4 uses
        /// radius 1.05, so index 2 sits at 90 degrees, offset (0, 0, 1.05). Counts above 4 use
        /// radius 1.25.
        /// </summary>
        private static Vector3 RingOffset(int index, int count)
        {
            float radius = count <= 4 ? 1.05f : 1.25f;
            float angle = (index - 1) * (Mathf.PI * 2f / Math.Max(1, count));
            return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// The first cast starts 2 units above and reaches 8 down, covering +2 to -6. If it misses,
        /// a second cast from 6 above reaching 16 down covers +6 to -10. Both hit terrain only.
        /// </summary>
        private static bool RayTerrain(Vector3 around, out RaycastHit hit)
        {
            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            Vector3 origin = around + Vector3.up * 2f;
            if (Physics.Raycast(origin, Vector3.down, out hit, 8f, mask))
            {
                return true;
            }

            origin = around + Vector3.up * 6f;
            return Physics.Raycast(origin, Vector3.down, out hit, 16f, mask);
        }

        // Mesh bottom above pivot so half-buried props still touch the ground.
        private static float MeshLift(GameObject prefab)
        {
            // With no prefab or no renderers, the fixed lift of 0.12 is used.
            if (prefab == null)
            {
                return 0.12f;
            }

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return 0.12f;
            }

            float lowest = 0f;
            bool any = false;
            float pivot = prefab.transform.position.y;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                // Measures how far each renderer's world bounds reach below the prefab's pivot,
                // keeping the deepest. Example: pivot y 0 and bounds min y -0.3 give 0.3, returned
                // as 0.33. Values under 0.02 or over 2.5 fall back to 0.12.
                float under = pivot - renderers[i].bounds.min.y;
                if (!any || under > lowest)
                {
                    lowest = under;
                    any = true;
                }
            }

            if (!any || lowest < 0.02f || lowest > 2.5f)
            {
                return 0.12f;
            }

            return lowest + 0.03f;
        }

        /// <summary>
        /// Returns null for a null exception, or after logging once when the message contains
        /// "viewID" in any case. Callers treat null as handled. Any other exception is returned so
        /// the caller can rethrow it.
        /// </summary>
        internal static Exception GuardSpawn(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            string text = ex.Message ?? string.Empty;
            if (text.IndexOf("viewID", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return ex;
            }

            LogExtraOnce(ex);
            return null;
        }

        /// <summary>
        /// Used when a bush is in single-item mode. If its authored pool is an edited nature pool,
        /// the bush is switched to pool mode and, when needed, to that pool. The old mode and pool
        /// are kept in state for RestorePool. state.Spawner is set even when the pool already
        /// matches, so the mode is still restored.
        /// </summary>
        private static void UseEditedPool(BerryBush bush, ref PoolSwap state)
        {
            SpawnPool authored = NatureCatalog.ResolveAuthored(bush);
            if (!NatureCatalog.IsNaturePool(authored) || !LootStore.HasLootEdits(authored))
            {
                return;
            }

            LootStore.ApplyToGame();
            state.Spawner = bush;
            state.OriginalMode = bush.spawnMode;
            state.RestoreMode = true;
            // A bush row can be single-item mode; force pool mode so the edited pool is rolled.
            bush.spawnMode = Spawner.SpawnMode.SpawnPool;
            if (bush.spawnPool != authored)
            {
                state.Original = bush.spawnPool;
                state.Active = true;
                bush.spawnPool = authored;
            }

            // The "poolroll:" prefix keeps this one-time note separate from other keys in the
            // shared set.
            if (_loggedFixed.Add("poolroll:" + authored))
            {
                Plugin.LogInfo("[PNI] Edited " + authored + " list is used by single-item spawners in that pool.");
            }
        }

        /// <summary>
        /// Mode and pool are restored separately, each only when its own flag was set.
        /// </summary>
        private static void RestorePool(PoolSwap state)
        {
            if (state.Spawner == null)
            {
                return;
            }

            if (state.RestoreMode)
            {
                state.Spawner.spawnMode = state.OriginalMode;
            }

            if (state.Active)
            {
                state.Spawner.spawnPool = state.Original;
            }
        }

        /// <summary>
        /// Returns true only when the bush's copy-roll mode is not Vanilla. It then saves
        /// possibleBerries and randomPow and writes back a reshaped range. The caller sets
        /// state.Spawner on true, which RestoreBushRange needs in order to find the bush.
        /// </summary>
        private static bool RememberBushRange(BerryBush bush, int spots, ref PoolSwap state)
        {
            if (bush == null)
            {
                return false;
            }

            CopyRollMode mode = LootStore.GetCopyRoll(NatureCatalog.ResolveForRoll(bush));
            if (mode == CopyRollMode.Vanilla)
            {
                return false;
            }

            state.RangeActive = true;
            state.Berries = bush.possibleBerries;
            state.Pow = bush.randomPow;
            Vector2 range = bush.possibleBerries;
            float pow = bush.randomPow;
            ShapeRange(mode, LootStore.GetCopyChance(NatureCatalog.ResolveForRoll(bush)), spots, ref range, ref pow, true);
            bush.possibleBerries = range;
            bush.randomPow = pow;
            return true;
        }

        /// <summary>
        /// Puts back the saved berry range and power only when a range was saved and the stored
        /// spawner is a BerryBush.
        /// </summary>
        private static void RestoreBushRange(PoolSwap state)
        {
            if (!state.RangeActive || !(state.Spawner is BerryBush bush))
            {
                return;
            }

            bush.possibleBerries = state.Berries;
            bush.randomPow = state.Pow;
        }

        /// <summary>
        /// Saves and reshapes the count range for vines (range and power, rounded) and ground
        /// placers (possibleItems only, floored, with a throwaway power). Other hosts get
        /// RangeActive set but nothing changed, and RestoreCountRange matches the same two types.
        /// </summary>
        private static void RememberCountRange(Spawner host, List<Transform> spots, ref ListSwap state)
        {
            if (host == null)
            {
                return;
            }

            CopyRollMode mode = LootStore.GetCopyRoll(NatureCatalog.ResolveForRoll(host));
            if (mode == CopyRollMode.Vanilla)
            {
                return;
            }

            int count = spots != null ? spots.Count : 0;
            int chance = LootStore.GetCopyChance(NatureCatalog.ResolveForRoll(host));
            state.RangeHost = host;
            state.RangeActive = true;
            if (host is BerryVine vine)
            {
                state.HasPow = true;
                state.Range = vine.possibleBerries;
                state.Pow = vine.randomPow;
                Vector2 range = vine.possibleBerries;
                float pow = vine.randomPow;
                ShapeRange(mode, chance, count, ref range, ref pow, true);
                vine.possibleBerries = range;
                vine.randomPow = pow;
            }
            else if (host is GroundPlaceSpawner ground)
            {
                state.Range = ground.possibleItems;
                Vector2 range = ground.possibleItems;
                float unusedPow = 1f;
                ShapeRange(mode, chance, count, ref range, ref unusedPow, false);
                ground.possibleItems = range;
            }
        }

        private static void RestoreCountRange(ListSwap state)
        {
            if (!state.RangeActive || state.RangeHost == null)
            {
                return;
            }

            if (state.RangeHost is BerryVine vine)
            {
                vine.possibleBerries = state.Range;
                vine.randomPow = state.Pow;
            }
            else if (state.RangeHost is GroundPlaceSpawner ground)
            {
                ground.possibleItems = state.Range;
            }
        }

        /// <summary>
        /// Custom mode starts at the range's lower bound and adds one for each whole step up to the
        /// upper bound that passes a percent roll. 100 or more gives the top and 0 or less the
        /// bottom. Example: range (2, 5) at 50 percent rolls three times and gives 2 to 5 copies.
        /// The range collapses to (count, count). EverySpot sets it to the spot count, when there
        /// is at least one spot. Power is reset to 1 only for the rounded case.
        /// </summary>
        private static void ShapeRange(CopyRollMode mode, int percent, int spots, ref Vector2 range, ref float pow, bool roundToInt)
        {
            if (mode == CopyRollMode.Custom)
            {
                // Rounding and flooring differ on fractional bounds: an x of 2.6 becomes 3 when
                // rounded and 2 when floored.
                int floor = roundToInt ? Mathf.RoundToInt(range.x) : Mathf.FloorToInt(range.x);
                int vanillaTop = roundToInt ? Mathf.RoundToInt(range.y) : Mathf.FloorToInt(range.y);
                if (vanillaTop < floor)
                {
                    vanillaTop = floor;
                }

                int count = floor;
                if (percent >= 100)
                {
                    count = vanillaTop;
                }
                else if (percent > 0)
                {
                    float each = percent / 100f;
                    for (int i = floor; i < vanillaTop; i++)
                    {
                        if (UnityEngine.Random.value < each)
                        {
                            count++;
                        }
                    }
                }

                range = new Vector2(count, count);
                if (roundToInt)
                {
                    pow = 1f;
                }
            }
            else if (mode == CopyRollMode.EverySpot && spots > 0)
            {
                range = new Vector2(spots, spots);
                if (roundToInt)
                {
                    pow = 1f;
                }
            }
        }

        /// <summary>
        /// Puts the original entry list back only when PrefixSpawnList actually swapped it.
        /// </summary>
        private static void RestoreList(ListSwap state)
        {
            if (state.Active && state.List != null)
            {
                state.List.items = state.Original;
            }
        }

        private static void LogRollOnce(Exception ex)
        {
            if (_loggedRoll)
            {
                return;
            }

            _loggedRoll = true;
            Plugin.LogError("Nature roll patch failed: " + ex);
        }

        /// <summary>
        /// The text is fixed whatever the exception, and the flag limits it to one line until
        /// ResetExtraBudget.
        /// </summary>
        private static void LogExtraOnce(Exception ex)
        {
            if (_loggedExtra)
            {
                return;
            }

            _loggedExtra = true;
            Plugin.LogError("Photon ran out of room item ids while spawning one nature extra. " + ex.Message);
        }

        /// <summary>
        /// One case-insensitive set shared by replace pairs, fixed-multiplier names and "poolroll:"
        /// markers; ResetExtraBudget clears all of them together.
        /// </summary>
        private static readonly HashSet<string> _loggedFixed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _dumpedScenes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both dictionaries are keyed by the host component's instance ID and are written and
        /// cleared together by RememberSwap and RestoreSwap.
        /// </summary>
        private static readonly Dictionary<int, GameObject> _swapOriginal = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, string> _swapSourceName = new Dictionary<int, string>();

        /// <summary>
        /// Pushes stored edits into the game before every single-item roll. A failure is logged
        /// once and the roll goes ahead.
        /// </summary>
        [HarmonyPatch(typeof(LootData), "GetRandomItem")]
        private static class Patch_GetRandomItem
        {
            private static void Prefix()
            {
                try
                {
                    LootStore.ApplyToGame();
                }
                catch (Exception ex)
                {
                    LogRollOnce(ex);
                }
            }
        }

        /// <summary>
        /// Same as the single-item patch, for the multi-item roll.
        /// </summary>
        [HarmonyPatch(typeof(LootData), "GetRandomItems")]
        private static class Patch_GetRandomItems
        {
            private static void Prefix()
            {
                try
                {
                    LootStore.ApplyToGame();
                }
                catch (Exception ex)
                {
                    LogRollOnce(ex);
                }
            }
        }

        /// <summary>
        /// The prefix reshapes the berry range first, which sets state.Spawner when it applies. It
        /// then sends single-item bushes through UseEditedPool and points pool bushes at their
        /// authored nature pool. The finalizer undoes the pool and mode and then the range, and
        /// returns any exception unchanged.
        /// </summary>
        [HarmonyPatch(typeof(BerryBush), "SpawnItems")]
        private static class Patch_BerryBush
        {
            private static void Prefix(BerryBush __instance, List<Transform> spawnSpots, out PoolSwap __state)
            {
                __state = default(PoolSwap);
                try
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    int count = spawnSpots != null ? spawnSpots.Count : 0;
                    if (RememberBushRange(__instance, count, ref __state))
                    {
                        __state.Spawner = __instance;
                    }

                    if (__instance.spawnMode == Spawner.SpawnMode.SingleItem)
                    {
                        UseEditedPool(__instance, ref __state);
                        return;
                    }

                    LootStore.ApplyToGame();
                    SpawnPool pool = NatureCatalog.ResolveAuthored(__instance);
                    // Nothing to swap when the authored pool is not a nature pool or is already in
                    // place.
                    if (!NatureCatalog.IsNaturePool(pool) || pool == __instance.spawnPool)
                    {
                        return;
                    }

                    __state.Spawner = __instance;
                    __state.Original = __instance.spawnPool;
                    __state.Active = true;
                    __instance.spawnPool = pool;
                }
                catch (Exception ex)
                {
                    LogRollOnce(ex);
                }
            }

            private static Exception Finalizer(PoolSwap __state, Exception __exception)
            {
                RestorePool(__state);
                RestoreBushRange(__state);
                return __exception;
            }
        }

        /// <summary>
        /// Handles the remaining spawners; Luggage and the three nature types are skipped here
        /// because the other patches cover them. A single-item spawner in an edited nature pool
        /// gets a rolled prefab for this call only. A pool spawner gets its authored nature pool.
        /// </summary>
        [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
        private static class Patch_GetObjectsToSpawn
        {
            private static void Prefix(Spawner __instance, out ObjectSwap __state)
            {
                __state = default(ObjectSwap);
                try
                {
                    if (__instance == null || __instance is Luggage)
                    {
                        return;
                    }

                    if (__instance is BerryBush || __instance is BerryVine || __instance is GroundPlaceSpawner)
                    {
                        return;
                    }

                    if (__instance.isSingleItem)
                    {
                        if (!NatureCatalog.IsNaturePool(__instance.spawnPool) || !LootStore.HasLootEdits(__instance.spawnPool))
                        {
                            return;
                        }

                        GameObject rolled = LootStore.RollPrefab(__instance.spawnPool);
                        if (rolled == null)
                        {
                            return;
                        }

                        __state.Spawner = __instance;
                        __state.OriginalPrefab = __instance.spawnedObjectPrefab;
                        __state.RestorePrefab = true;
                        __instance.spawnedObjectPrefab = rolled;
                        return;
                    }

                    if (!__instance.isSpawnPool)
                    {
                        return;
                    }

                    SpawnPool pool = NatureCatalog.ResolveAuthored(__instance);
                    if (!NatureCatalog.IsNaturePool(pool) || pool == __instance.spawnPool)
                    {
                        return;
                    }

                    __state.Spawner = __instance;
                    __state.OriginalPool = __instance.spawnPool;
                    __state.RestorePool = true;
                    __instance.spawnPool = pool;
                }
                catch (Exception ex)
                {
                    LogRollOnce(ex);
                }
            }

            /// <summary>
            /// Only fields flagged in the prefix are restored; the exception passes through
            /// unchanged.
            /// </summary>
            private static Exception Finalizer(ObjectSwap __state, Exception __exception)
            {
                if (__state.Spawner == null)
                {
                    return __exception;
                }

                if (__state.RestorePool)
                {
                    __state.Spawner.spawnPool = __state.OriginalPool;
                }

                if (__state.RestorePrefab)
                {
                    __state.Spawner.spawnedObjectPrefab = __state.OriginalPrefab;
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(BerryVine), "SpawnItems")]
        private static class Patch_BerryVine
        {
            /// <summary>
            /// The count range is reshaped before the list swap. If PrefixSpawnList skips the
            /// original, the finalizer still runs and restores both.
            /// </summary>
            private static bool Prefix(BerryVine __instance, List<Transform> spawnSpots, ref List<PhotonView> __result, out ListSwap __state)
            {
                __state = default(ListSwap);
                RememberCountRange(__instance, spawnSpots, ref __state);
                return PrefixSpawnList(__instance, ref __result, ref __state);
            }

            private static Exception Finalizer(ListSwap __state, Exception __exception)
            {
                RestoreList(__state);
                RestoreCountRange(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(GroundPlaceSpawner), "SpawnItems")]
        private static class Patch_GroundPlace
        {
            /// <summary>
            /// Same order as the vine patch: count range first, then the spawn list.
            /// </summary>
            private static bool Prefix(GroundPlaceSpawner __instance, List<Transform> spawnSpots, ref List<PhotonView> __result, out ListSwap __state)
            {
                __state = default(ListSwap);
                RememberCountRange(__instance, spawnSpots, ref __state);
                return PrefixSpawnList(__instance, ref __result, ref __state);
            }

            private static Exception Finalizer(ListSwap __state, Exception __exception)
            {
                RestoreList(__state);
                RestoreCountRange(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(GuidebookPageCollection), "TryPickPageToSpawn")]
        private static class Patch_GuidebookPick
        {
            /// <summary>
            /// Runs after each guidebook page pick but prints its note only once.
            /// </summary>
            private static void Postfix()
            {
                if (_loggedGuide)
                {
                    return;
                }

                _loggedGuide = true;
                Plugin.LogInfo("[PNI] Guidebook pages picked by using an item come from GuidebookPageCollection, not the loot table. The Guidebook Page rows edit world tables only.");
            }
        }

        [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
        private static class Patch_SpawnChance
        {
            /// <summary>
            /// NaN marks that nothing was changed. A configured percent becomes a fraction (35
            /// gives 0.35), and 0 or less becomes -1.
            /// </summary>
            private static void Prefix(Spawner __instance, out float __state)
            {
                __state = float.NaN;
                try
                {
                    if (__instance == null || __instance is Luggage)
                    {
                        return;
                    }

                    int percent;
                    if (!LootStore.TryGetSpawnChance(NatureCatalog.ResolveForRoll(__instance), out percent))
                    {
                        return;
                    }

                    __state = __instance.baseSpawnChance;
                    __instance.baseSpawnChance = percent <= 0 ? -1f : percent / 100f;
                }
                catch (Exception ex)
                {
                    LogRollOnce(ex);
                }
            }

            /// <summary>
            /// Restores the saved chance only when the prefix replaced it.
            /// </summary>
            private static void Finalizer(Spawner __instance, float __state)
            {
                if (__instance != null && !float.IsNaN(__state))
                {
                    __instance.baseSpawnChance = __state;
                }
            }
        }

        /// <summary>
        /// Selects pose and kinematic handling in TrySpotPose, ApplySpotFacing and the kinematic
        /// flags of FillAttachPoints.
        /// </summary>
        internal enum AttachStyle
        {
            Bush,
            Vine,
            Ground,
            Spot
        }

        /// <summary>
        /// Carries state from the vine and ground-placer prefixes to their finalizers. List,
        /// Original and Active cover the entry-list swap; the Range fields cover the count-range
        /// change, and each half is restored on its own flag.
        /// </summary>
        private struct ListSwap
        {
            public SpawnList List;
            public List<SpawnEntry> Original;
            public bool Active;
            public Spawner RangeHost;
            public Vector2 Range;
            public float Pow;
            public bool RangeActive;
            public bool HasPow;
        }

        /// <summary>
        /// Prefix-to-finalizer state for GetObjectsToSpawn; a null Spawner means nothing was
        /// changed.
        /// </summary>
        private struct ObjectSwap
        {
            public Spawner Spawner;
            public bool RestorePool;
            public SpawnPool OriginalPool;
            public bool RestorePrefab;
            public GameObject OriginalPrefab;
        }

        /// <summary>
        /// Prefix-to-finalizer state for the bush patch, covering pool, spawn mode and berry range,
        /// each with its own restore flag.
        /// </summary>
        private struct PoolSwap
        {
            public Spawner Spawner;
            public SpawnPool Original;
            public bool Active;
            public bool RangeActive;
            public Vector2 Berries;
            public float Pow;
            public bool RestoreMode;
            public Spawner.SpawnMode OriginalMode;
        }
    }
}
