/*
 * Stores the nature loot settings in static maps, saves them to one JSON file and writes them into
 * the game's live spawn weight tables. For each pool it keeps a vanilla snapshot plus overrides
 * and removals. GetEffectiveItems merges these in the order snapshot, minus removed, then
 * overrides, and rolls, deals and live syncs all read that merged list. Fixed scene spawners are
 * keyed by prefab name; per host SpawnDeal objects are dealt from their weighted picks. Initialize
 * must run first, because Save writes nothing until the path is set. A Harmony postfix on
 * PopulateLootData re-captures missing snapshots and reapplies the overlay each time the game
 * rebuilds its tables.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace PEAKNatureItems
{
    /// <summary>
    /// Nature Items world loot. Two layers:
    ///   - Each nature pool's item list (weights, removals, multiplier, spawn chance and copy rolls),
    ///     overlaid on the game's loot tables after PopulateLootData.
    ///   - Fixed scene spawners, keyed by prefab name: a copy multiplier, a replacement item,
    ///     and an optional weighted set of picks dealt per host.
    /// Everything is saved to its own loot.json in the BepInEx config folder.
    /// </summary>
    internal static class LootStore
    {
        /// <summary>
        /// Weight given to an added item that has no vanilla weight. Snapshots built from item data
        /// also use it when an item's rarity has no positive weight.
        /// </summary>
        public const int DefaultAddWeight = 15;
        /// <summary>
        /// Set when the remembered scene-prop list changed without being saved.
        /// PersistNewFixedNames clears it by saving.
        /// </summary>
        private static bool _seenDirty;

        private static string _path;
        private static bool _loaded;
        /// <summary>
        /// Limits the populate postfix to logging its first failure each run.
        /// </summary>
        private static bool _loggedPopulate;

        /// <summary>
        /// Upper bound for pool and fixed-spawner multipliers. A value of 1 means the vanilla
        /// single spawn.
        /// </summary>
        public const int MaxMultiplier = 8;
        /// <summary>
        /// Weight given to a newly picked fixed-spawner item. It is also the weight reported for a
        /// pick that has no stored weight.
        /// </summary>
        public const int DefaultFixedWeight = 100;

        public static CopyVariety GetCopyVariety(SpawnPool pool)
        {
            CopyVariety c;
            // A pool with no entry reports Same. SetCopyVariety removes the entry rather than
            // storing Same, so the map only holds other modes.
            return _copyVariety.TryGetValue(pool, out c) ? c : CopyVariety.Same;
        }

        public static void SetCopyVariety(SpawnPool pool, CopyVariety mode)
        {
            // Like the other pool setters, this ignores any pool that fails IsNaturePool, so no
            // setting is stored under a combined flag or an excluded pool.
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            if (mode == CopyVariety.Same)
            {
                _copyVariety.Remove(pool);
            }
            else
            {
                _copyVariety[pool] = mode;
            }

            Save();
        }

        /// <summary>
        /// True once any pool has a snapshot, whether it was captured live, built from item data or
        /// loaded from file.
        /// </summary>
        public static bool HasVanillaSnapshot { get { return _vanilla.Count > 0; } }

        public static void Initialize()
        {
            // Guarded so a second call does not reload the file over edits already made in memory.
            if (_loaded)
            {
                return;
            }

            _path = System.IO.Path.Combine(Paths.ConfigPath, "telvedex.PEAK_Nature_Items.loot.json");
            // Load, then seed the known prop names, then drop non-prop names. Running the filter
            // last makes it apply to names read from the file as well as the seeded ones.
            Load();
            SeedKnownFixed();
            DropHiddenProps();
            _loaded = true;
        }

        /// <summary>
        /// Drops remembered names (and their settings) that aren't visible scene prop rows.
        /// </summary>
        private static void DropHiddenProps()
        {
            // Names are collected first, because a set cannot be changed while it is being
            // enumerated. The seen, multiplied and replaced names are all checked, and every fixed
            // settings map then loses the dropped names.
            var drop = new List<string>();
            foreach (var name in _seenFixed)
            {
                if (!IsSceneProp(name))
                {
                    drop.Add(name);
                }
            }

            foreach (var name in _fixedMultipliers.Keys)
            {
                if (!IsSceneProp(name) && !drop.Contains(name))
                {
                    drop.Add(name);
                }
            }

            foreach (var name in _fixedReplace.Keys)
            {
                if (!IsSceneProp(name) && !drop.Contains(name))
                {
                    drop.Add(name);
                }
            }

            if (drop.Count > 0)
            {
                // Marks the list dirty, so the next PersistNewFixedNames writes the pruned list to
                // disk.
                _seenDirty = true;
            }

            for (int i = 0; i < drop.Count; i++)
            {
                _seenFixed.Remove(drop[i]);
                _fixedMultipliers.Remove(drop[i]);
                _fixedReplace.Remove(drop[i]);
                _fixedMode.Remove(drop[i]);
                _fixedPicks.Remove(drop[i]);
                _fixedWeights.Remove(drop[i]);
            }
        }

        /// <summary>Remember the main nature prop scene spawners so the menu lists them before
        /// the player visits each one.</summary>
        private static void SeedKnownFixed()
        {
            // Runs on each Initialize, so these names come back even if an earlier save dropped
            // them.
            for (int i = 0; i < KnownFixedPrefabs.Length; i++)
            {
                _seenFixed.Add(KnownFixedPrefabs[i]);
            }
        }

        // ---------- reads / writes ----------

        /// <summary>True when the pool's loot deviates from vanilla: a multiplier, weight overrides
        /// or removed items.</summary>
        public static bool HasLootEdits(SpawnPool pool)
        {
            // A multiplier counts only above 1. An empty overrides map or removed set counts as no
            // edit.
            return GetMultiplier(pool) > 1
                || (_overrides.TryGetValue(pool, out var o) && o.Count > 0)
                || (_removed.TryGetValue(pool, out var r) && r.Count > 0);
        }

        /// <summary>Edited = loot edits or roll edits.</summary>
        public static bool IsEdited(SpawnPool pool)
        {
            // A pool with only a spawn chance or copy setting is still edited, and ApplyToGame
            // syncs it.
            return HasLootEdits(pool) || HasRollEdits(pool);
        }

        /// <summary>True when this pool has per pool roll settings (spawn chance, copy roll or
        /// copy variety), even if its loot lists are untouched.</summary>
        public static bool HasRollEdits(SpawnPool pool)
        {
            // The presence of a key is the edit, because the setters remove keys when a setting
            // returns to its default.
            return _spawnChance.ContainsKey(pool)
                || _copyRoll.ContainsKey(pool)
                || _copyVariety.ContainsKey(pool);
        }

        /// <summary>Stored spawn chance as a whole percent (0 to 100), or false when
        /// untouched.</summary>
        public static bool TryGetSpawnChance(SpawnPool pool, out int percent)
        {
            if (_spawnChance.TryGetValue(pool, out percent))
            {
                // The stored value is clamped to 0 to 100. Untouched pools report 100 and return
                // false.
                percent = Mathf.Clamp(percent, 0, 100);
                return true;
            }

            // Out parameter is set even on the false path, so callers can display 100 without a
            // second check.
            percent = 100;
            return false;
        }

        /// <summary>Spawn chance in whole percent 0 to 100. Off matches vanilla.</summary>
        public static void SetSpawnChance(SpawnPool pool, bool useCustom, int percent)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Turning the custom chance off deletes the stored value, so turning it on again later
            // uses only the percent passed then.
            if (!useCustom)
            {
                _spawnChance.Remove(pool);
            }
            else
            {
                // Out-of-range input is clamped. Example: 150 stores 100 and -5 stores 0.
                _spawnChance[pool] = Mathf.Clamp(percent, 0, 100);
            }

            Save();
        }

        public static CopyRollMode GetCopyRoll(SpawnPool pool)
        {
            CopyRollMode mode;
            return _copyRoll.TryGetValue(pool, out mode) ? mode : CopyRollMode.Vanilla;
        }

        public static void SetCopyRoll(SpawnPool pool, CopyRollMode mode)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Returning to Vanilla also drops the stored chance. Switching to Custom keeps an
            // earlier chance or starts at 100, and any other mode drops the chance.
            if (mode == CopyRollMode.Vanilla)
            {
                _copyRoll.Remove(pool);
                _copyChance.Remove(pool);
            }
            else
            {
                _copyRoll[pool] = mode;
                if (mode == CopyRollMode.Custom)
                {
                    if (!_copyChance.ContainsKey(pool))
                    {
                        _copyChance[pool] = 100;
                    }
                }
                else
                {
                    _copyChance.Remove(pool);
                }
            }

            Save();
        }

        public static int GetCopyChance(SpawnPool pool)
        {
            int c;
            // Pools without a stored chance report 100, matching the value SetCopyRoll seeds for
            // Custom.
            return _copyChance.TryGetValue(pool, out c) ? Mathf.Clamp(c, 0, 100) : 100;
        }

        public static void SetCopyChance(SpawnPool pool, int percent)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Setting a chance forces the roll mode to Custom, so a chance is never left stored
            // under another mode.
            _copyRoll[pool] = CopyRollMode.Custom;
            _copyChance[pool] = Mathf.Clamp(percent, 0, 100);
            Save();
        }

        /// <summary>
        /// The result is always between 1 and MaxMultiplier.
        /// </summary>
        public static int ClampMultiplier(int value)
        {
            // Zero or negative input, as from a missing file field, comes back as 1.
            if (value < 1)
            {
                return 1;
            }

            if (value > MaxMultiplier)
            {
                return MaxMultiplier;
            }

            return value;
        }

        public static int GetMultiplier(SpawnPool pool)
        {
            int m;
            // Stored values are clamped again when read. A pool with no entry, or with a value of
            // 1 or less, reports 1.
            return _multipliers.TryGetValue(pool, out m) && m > 1 ? ClampMultiplier(m) : 1;
        }

        public static void SetMultiplier(SpawnPool pool, int value)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            value = ClampMultiplier(value);
            // After clamping, 1 means vanilla, so the entry is removed rather than stored.
            if (value <= 1)
            {
                _multipliers.Remove(pool);
            }
            else
            {
                _multipliers[pool] = value;
            }

            Save();
        }

        // ---------- fixed scene spawners ----------

        /// <summary>True for visible scene prop rows: any named prefab except the Scoutmaster Soul.</summary>
        public static bool IsSceneProp(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName)
                && !prefabName.Equals("ScoutmasterSoul", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>How many copies a fixed scene spawner makes (1 = vanilla single spawn).</summary>
        public static int GetFixedMultiplier(string prefabName)
        {
            // Names that are not scene props always read as the vanilla single spawn, whatever is
            // stored.
            if (!IsSceneProp(prefabName)) return 1;
            int m;
            return _fixedMultipliers.TryGetValue(prefabName, out m) && m > 1 ? ClampMultiplier(m) : 1;
        }

        public static void SetFixedMultiplier(string prefabName, int value)
        {
            if (!IsSceneProp(prefabName)) return;
            value = ClampMultiplier(value);
            if (value <= 1) _fixedMultipliers.Remove(prefabName);
            else _fixedMultipliers[prefabName] = value;
            // Every fixed setter also adds the name to the seen set, so the menu keeps listing the
            // spawner after its settings change.
            _seenFixed.Add(prefabName);
            Save();
        }

        /// <summary>Prefab name to swap the item a fixed scene spawner spawns with; null for the vanilla item.</summary>
        public static string GetFixedReplacement(string prefabName)
        {
            if (!IsSceneProp(prefabName)) return null;
            string r;
            // An empty stored string reads the same as having no replacement.
            return _fixedReplace.TryGetValue(prefabName, out r) && !string.IsNullOrEmpty(r) ? r : null;
        }

        /// <summary>Display name of the fixed-spawn replacement (catalog, then the prefab name), or empty for vanilla.</summary>
        public static string FixedReplacementLabel(string prefabName)
        {
            var name = GetFixedReplacement(prefabName);
            if (string.IsNullOrEmpty(name)) return string.Empty;
            CatalogItem c;
            // The catalog is tried first, so a stored prefab name shows as the player-facing name.
            // A name the catalog cannot resolve is shown as stored.
            if (ItemCatalog.TryResolveCatalog(name, out c) && c != null && !string.IsNullOrEmpty(c.DisplayName))
            {
                return c.DisplayName;
            }
            return name;
        }

        /// <summary>Runtime prefab object for the fixed spawner override, or null if vanilla/unresolved.</summary>
        public static GameObject GetFixedReplacementObject(string prefabName)
        {
            // Resolution tries the catalog, then the item database. A name neither knows yields
            // null, which keeps the spawner's own item.
            var name = GetFixedReplacement(prefabName);
            if (string.IsNullOrEmpty(name)) return null;
            CatalogItem cat;
            if (ItemCatalog.TryResolveCatalog(name, out cat) && cat != null && cat.Prefab != null)
            {
                return cat.Prefab.gameObject;
            }
            Item item;
            if (ItemDatabase.TryGetItem(name, out item) && item != null)
            {
                return item.gameObject;
            }
            return null;
        }

        /// <summary>Save the replacement item, or null to revert to the prefab's own.</summary>
        public static void SetFixedReplacement(string prefabName, string replacementPrefabName)
        {
            if (!IsSceneProp(prefabName)) return;
            // Choosing the spawner's own prefab name, in any letter case, counts as no replacement
            // and clears the entry.
            if (string.IsNullOrEmpty(replacementPrefabName)
                || string.Equals(replacementPrefabName, prefabName, StringComparison.OrdinalIgnoreCase))
            {
                _fixedReplace.Remove(prefabName);
            }
            else
            {
                _fixedReplace[prefabName] = replacementPrefabName;
            }

            _seenFixed.Add(prefabName);
            Save();
        }

        /// <summary>Copy variety mode of a fixed spawner (Same when untouched).</summary>
        public static CopyVariety GetFixedMode(string prefabName)
        {
            if (!IsSceneProp(prefabName)) return CopyVariety.Same;
            CopyVariety m;
            return _fixedMode.TryGetValue(prefabName, out m) ? m : CopyVariety.Same;
        }

        public static void SetFixedMode(string prefabName, CopyVariety mode)
        {
            if (!IsSceneProp(prefabName)) return;
            if (mode == CopyVariety.Same) _fixedMode.Remove(prefabName);
            else _fixedMode[prefabName] = mode;
            _seenFixed.Add(prefabName);
            Save();
        }

        /// <summary>
        /// Compares names case-insensitively as stored, without resolving them through the catalog.
        /// A missing spawner or empty name is never picked.
        /// </summary>
        public static bool IsFixedPicked(string sourcePrefab, string itemPrefab)
        {
            if (string.IsNullOrEmpty(sourcePrefab) || string.IsNullOrEmpty(itemPrefab))
            {
                return false;
            }

            List<string> s;
            if (!_fixedPicks.TryGetValue(sourcePrefab, out s) || s == null)
            {
                return false;
            }

            for (int i = 0; i < s.Count; i++)
            {
                if (string.Equals(s[i], itemPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static void SetFixedPick(string sourcePrefab, string itemPrefab, bool picked)
        {
            if (!IsSceneProp(sourcePrefab) || string.IsNullOrEmpty(itemPrefab))
            {
                return;
            }

            // The list is created even for an unpick and is removed again below if it ends up
            // empty.
            List<string> list;
            if (!_fixedPicks.TryGetValue(sourcePrefab, out list) || list == null)
            {
                list = new List<string>();
                _fixedPicks[sourcePrefab] = list;
            }

            int found = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], itemPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    found = i;
                    break;
                }
            }

            if (picked)
            {
                if (found < 0)
                {
                    list.Add(itemPrefab);
                }

                Dictionary<string, int> weights;
                if (!_fixedWeights.TryGetValue(sourcePrefab, out weights) || weights == null)
                {
                    weights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    _fixedWeights[sourcePrefab] = weights;
                }

                // Picking an item that is already picked keeps its existing weight. Only a new
                // pick gets the default.
                if (!weights.ContainsKey(itemPrefab))
                {
                    weights[itemPrefab] = DefaultFixedWeight;
                }
            }
            else if (found >= 0)
            {
                list.RemoveAt(found);
                Dictionary<string, int> weights;
                if (_fixedWeights.TryGetValue(sourcePrefab, out weights) && weights != null)
                {
                    weights.Remove(itemPrefab);
                    // An empty weight map and an empty pick list are both deleted, so the spawner
                    // no longer reads as having picks.
                    if (weights.Count == 0)
                    {
                        _fixedWeights.Remove(sourcePrefab);
                    }
                }
            }

            if (list.Count == 0)
            {
                _fixedPicks.Remove(sourcePrefab);
            }

            // The name is recorded as seen even when the call only unpicked an item.
            _seenFixed.Add(sourcePrefab);
            Save();
        }

        public static int FixedPickCount(string prefabName)
        {
            List<string> l;
            return !string.IsNullOrEmpty(prefabName) && _fixedPicks.TryGetValue(prefabName, out l) && l != null
                ? l.Count
                : 0;
        }

        /// <summary>
        /// A spawner is edited when its multiplier, mode, replacement or picks differ from default.
        /// Weights without picks do not count.
        /// </summary>
        public static bool IsFixedEdited(string prefabName)
        {
            if (!IsSceneProp(prefabName)) return false;
            if (GetFixedMultiplier(prefabName) > 1
                || GetFixedMode(prefabName) != CopyVariety.Same
                || !string.IsNullOrEmpty(GetFixedReplacement(prefabName)))
            {
                return true;
            }

            List<string> picks;
            return _fixedPicks.TryGetValue(prefabName, out picks) && picks != null && picks.Count > 0;
        }

        /// <summary>
        /// Clears every setting for the spawner but keeps it in the seen set, so it stays listed in
        /// the menu.
        /// </summary>
        public static void ResetFixed(string prefabName)
        {
            if (!IsSceneProp(prefabName)) return;
            _fixedMultipliers.Remove(prefabName);
            _fixedReplace.Remove(prefabName);
            _fixedMode.Remove(prefabName);
            _fixedPicks.Remove(prefabName);
            _fixedWeights.Remove(prefabName);
            Save();
        }

        public static void ClearFixedPicks(string prefabName)
        {
            // Leaves the mode in place, so a spawner in a variety mode shows "Tick items"
            // afterwards.
            if (!IsSceneProp(prefabName)) return;
            _fixedPicks.Remove(prefabName);
            _fixedWeights.Remove(prefabName);
            Save();
        }

        /// <summary>Apply the mode and the picked items in one save.</summary>
        public static void SetFixedPicks(string prefabName, List<string> picks, CopyVariety mode)
        {
            if (!IsSceneProp(prefabName)) return;
            // Same is stored as a missing key, matching SetFixedMode.
            if (mode == CopyVariety.Same) _fixedMode.Remove(prefabName);
            else _fixedMode[prefabName] = mode;
            if (picks == null || picks.Count == 0)
            {
                _fixedPicks.Remove(prefabName);
                _fixedWeights.Remove(prefabName);
            }
            else
            {
                // Stores the caller's list object itself. Empty entries stay in the list but get
                // no weight.
                _fixedPicks[prefabName] = picks;
                Dictionary<string, int> weights;
                if (!_fixedWeights.TryGetValue(prefabName, out weights) || weights == null)
                {
                    weights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    _fixedWeights[prefabName] = weights;
                }

                var inList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int i = 0;
                while (i < picks.Count)
                {
                    if (string.IsNullOrEmpty(picks[i])) { i++; continue; }
                    inList.Add(picks[i]);
                    if (!weights.ContainsKey(picks[i]))
                    {
                        weights[picks[i]] = DefaultFixedWeight;
                    }

                    i++;
                }

                // Weights for items no longer picked are dropped, while surviving picks keep
                // theirs. Example: weights {A:50, B:100} with picks [A, C] become {A:50, C:100}.
                var orphan = new List<string>();
                foreach (var key in weights.Keys)
                {
                    if (!inList.Contains(key))
                    {
                        orphan.Add(key);
                    }
                }

                for (int k = 0; k < orphan.Count; k++)
                {
                    weights.Remove(orphan[k]);
                }
            }

            _seenFixed.Add(prefabName);
            Save();
        }

        /// <summary>
        /// Stored weights are clamped to 0..9999 when read. A pick with no stored weight reads as
        /// DefaultFixedWeight, and a name that is not picked reads 0.
        /// </summary>
        public static int GetFixedWeight(string sourcePrefab, string itemPrefab)
        {
            if (string.IsNullOrEmpty(sourcePrefab) || string.IsNullOrEmpty(itemPrefab))
            {
                return 0;
            }

            Dictionary<string, int> w;
            int v;
            if (_fixedWeights.TryGetValue(sourcePrefab, out w) && w != null && w.TryGetValue(itemPrefab, out v))
            {
                return Mathf.Clamp(v, 0, 9999);
            }

            return IsFixedPicked(sourcePrefab, itemPrefab) ? DefaultFixedWeight : 0;
        }

        /// <summary>
        /// Sums only positive weights. Example: pick A stored at 50 plus pick B with no stored
        /// weight gives 50 + 100 = 150.
        /// </summary>
        public static int GetFixedTotalWeight(string sourcePrefab)
        {
            List<string> picks;
            if (!_fixedPicks.TryGetValue(sourcePrefab, out picks) || picks == null)
            {
                return 0;
            }

            int total = 0;
            for (int i = 0; i < picks.Count; i++)
            {
                int w = GetFixedWeight(sourcePrefab, picks[i]);
                if (w > 0)
                {
                    total += w;
                }
            }

            return total;
        }

        public static void SetFixedWeight(string sourcePrefab, string itemPrefab, int weight)
        {
            if (!IsSceneProp(sourcePrefab) || string.IsNullOrEmpty(itemPrefab))
            {
                return;
            }

            weight = Mathf.Clamp(weight, 0, 9999);
            // A weight of zero or less unpicks the item. A positive weight first picks it, so the
            // item is in the list before its weight is stored.
            if (weight <= 0)
            {
                SetFixedPick(sourcePrefab, itemPrefab, false);
                return;
            }

            SetFixedPick(sourcePrefab, itemPrefab, true);
            Dictionary<string, int> map;
            if (!_fixedWeights.TryGetValue(sourcePrefab, out map) || map == null)
            {
                map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _fixedWeights[sourcePrefab] = map;
            }

            map[itemPrefab] = weight;
            Save();
        }

        public static void EqualFixedWeights(string sourcePrefab)
        {
            List<string> picks;
            if (!_fixedPicks.TryGetValue(sourcePrefab, out picks) || picks == null || picks.Count == 0)
            {
                return;
            }

            // Builds a fresh map, so weights of anything not currently picked are discarded as
            // well.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < picks.Count; i++)
            {
                if (!string.IsNullOrEmpty(picks[i]))
                {
                    map[picks[i]] = DefaultFixedWeight;
                }
            }

            _fixedWeights[sourcePrefab] = map;
            Save();
        }

        public static string FixedChoiceLabel(string prefabName)
        {
            // In a variety mode the label describes the picks: a prompt when there are none, the
            // item's name for one, or a count. Otherwise it names the replacement or says
            // "Original".
            CopyVariety mode = GetFixedMode(prefabName);
            if (mode != CopyVariety.Same)
            {
                List<string> l;
                if (!_fixedPicks.TryGetValue(prefabName, out l) || l == null || l.Count == 0)
                {
                    return "Tick items";
                }

                if (l.Count == 1)
                {
                    return PrefabLabel(prefabName, l[0]);
                }

                return l.Count + " items";
            }

            var n = FixedReplacementLabel(prefabName);
            return string.IsNullOrEmpty(n) ? "Original" : n;
        }

        /// <summary>Prefab object a fixed spawner should spawn, or null to keep vanilla.</summary>
        public static GameObject GetFixedSpawnObject(string prefabName, int hostId)
        {
            // Same mode only swaps the item. Other modes deal from the picks and fall back to the
            // replacement when the deal yields nothing.
            if (GetFixedMode(prefabName) == CopyVariety.Same) return GetFixedReplacementObject(prefabName);
            return TakeFixedCopy(prefabName, hostId) ?? GetFixedReplacementObject(prefabName);
        }

        /// <summary>Next pick from the host's deal when a copy variety mode is set.</summary>
        public static GameObject TakeFixedCopy(string prefabName, int hostId)
        {
            CopyVariety mode = GetFixedMode(prefabName);
            // Checked again so a direct call in Same mode never starts a deal.
            if (mode == CopyVariety.Same) return null;
            SpawnDeal deal;
            // One deal per host id is created on first use and reused for every later copy until
            // EndFixedDeal removes it. The mode is read only when the deal starts.
            if (!_fixedDeals.TryGetValue(hostId, out deal) || deal == null)
            {
                deal = BeginFixedDeal(prefabName, mode);
                // No pick has a positive weight, so nothing is cached for this host and the next
                // call tries again.
                if (deal == null) return null;
                _fixedDeals[hostId] = deal;
            }

            // Picks are stored as names and resolved to a prefab object as they are taken. A name
            // that no longer resolves returns null.
            return ResolvePrefabObject(deal.NextName());
        }

        public static void EndFixedDeal(int hostId)
        {
            _fixedDeals.Remove(hostId);
        }

        /// <summary>
        /// Fresh SpawnDeal from a nature pool's effective list.
        /// </summary>
        public static SpawnDeal BeginPoolDeal(SpawnPool pool, CopyVariety mode)
        {
            // Deal entries are game object names paired with their effective weights. Items with
            // no positive weight, or that the database cannot resolve, are left out.
            var names = new List<string>();
            var weights = new List<int>();
            var items = GetEffectiveItems(pool);
            for (int i = 0; i < items.Count; i++)
            {
                var entry = items[i];
                if (entry == null || entry.Weight <= 0)
                {
                    continue;
                }

                Item it;
                if (!ItemDatabase.TryGetItem(entry.Id, out it) || it == null || it.gameObject == null)
                {
                    continue;
                }

                names.Add(it.gameObject.name);
                weights.Add(entry.Weight);
            }

            // Unlike BeginFixedDeal, this returns a deal even when no item qualifies. The flag
            // passed is true only for NewItem mode.
            return new SpawnDeal(names, weights, mode == CopyVariety.NewItem);
        }

        private static SpawnDeal BeginFixedDeal(string prefabName, CopyVariety mode)
        {
            List<string> picks;
            if (!_fixedPicks.TryGetValue(prefabName, out picks) || picks == null || picks.Count == 0)
            {
                return null;
            }

            var names = new List<string>();
            var weights = new List<int>();
            for (int i = 0; i < picks.Count; i++)
            {
                int w = GetFixedWeight(prefabName, picks[i]);
                if (w <= 0 || string.IsNullOrEmpty(picks[i])) continue;
                names.Add(picks[i]);
                weights.Add(w);
            }

            return names.Count == 0 ? null : new SpawnDeal(names, weights, mode == CopyVariety.NewItem);
        }

        private static string PrefabLabel(string shellPrefab, string itemPrefab)
        {
            // A pick equal to the spawner's own prefab is labelled as the unchanged item.
            if (string.Equals(itemPrefab, shellPrefab, StringComparison.OrdinalIgnoreCase)) return "Original";
            CatalogItem c;
            if (ItemCatalog.TryResolveCatalog(itemPrefab, out c) && c != null && !string.IsNullOrEmpty(c.DisplayName))
            {
                return c.DisplayName;
            }

            return itemPrefab;
        }

        private static GameObject ResolvePrefabObject(string prefabName)
        {
            CatalogItem c;
            if (string.IsNullOrEmpty(prefabName)) return null;
            // Catalog resolution comes first, so the folded and display-name indexes also apply to
            // stored pick names.
            if (ItemCatalog.TryResolveCatalog(prefabName, out c) && c != null && c.Prefab != null) return c.Prefab.gameObject;
            Item item;
            if (ItemDatabase.TryGetItem(prefabName, out item) && item != null) return item.gameObject;
            return null;
        }

        /// <summary>
        /// Remember a fixed spawner prefab seen this run so it shows up in the menu.
        /// Kept in memory until the next flush.
        /// </summary>
        public static void NoteFixedPrefab(string prefabName)
        {
            if (!IsSceneProp(prefabName)) return;
            // Only a newly added name marks the list dirty, so noting known props again in each
            // scene causes no write.
            if (_seenFixed.Add(prefabName)) _seenDirty = true;
        }

        /// <summary>Write the remembered scene prop list if it grew.</summary>
        public static void PersistNewFixedNames()
        {
            // The flag is cleared before saving, so a failed save is not retried until another
            // name is added.
            if (!_seenDirty) return;
            _seenDirty = false;
            Save();
        }

        /// <summary>Known fixed spawner prefab names (remembered plus anything multiplied or replaced), sorted.</summary>
        public static List<string> FixedPrefabNames()
        {
            // Seen names come first, then multiplied and replaced names not already present, and
            // the result is sorted case-insensitively. Names failing IsSceneProp are left out.
            var all = new List<string>();
            foreach (var name in _seenFixed)
            {
                if (IsSceneProp(name)) all.Add(name);
            }

            foreach (var name in _fixedMultipliers.Keys)
            {
                if (IsSceneProp(name) && !_seenFixed.Contains(name)) all.Add(name);
            }

            foreach (var name in _fixedReplace.Keys)
            {
                if (IsSceneProp(name) && !all.Contains(name)) all.Add(name);
            }

            all.Sort(StringComparer.OrdinalIgnoreCase);
            return all;
        }

        /// <summary>Effective item set: vanilla, minus removed, plus overrides (custom adds).</summary>
        public static List<LootEntry> GetEffectiveItems(SpawnPool pool)
        {
            // Order matters: removals apply to the snapshot, then overrides win even over
            // removals, and a non-positive override deletes the item. Example: vanilla {1:10,
            // 2:20}, removed {2}, overrides {2:5, 3:0} gives {1:10, 2:5}.
            var merged = new Dictionary<ushort, int>();
            Dictionary<ushort, int> vanilla = null;

            if (_vanilla.TryGetValue(pool, out vanilla) && vanilla != null)
            {
                foreach (var kv in vanilla) merged[kv.Key] = kv.Value;
            }

            HashSet<ushort> removed;
            if (_removed.TryGetValue(pool, out removed) && removed != null)
            {
                foreach (var id in removed) merged.Remove(id);
            }

            Dictionary<ushort, int> overrides;
            if (_overrides.TryGetValue(pool, out overrides) && overrides != null)
            {
                foreach (var kv in overrides)
                {
                    if (kv.Value <= 0)
                    {
                        merged.Remove(kv.Key);
                    }
                    else
                    {
                        merged[kv.Key] = kv.Value;
                    }
                }
            }

            var list = new List<LootEntry>(merged.Count);
            foreach (var kv in merged)
            {
                // IsVanilla means the id is in the snapshot. IsCustom marks anything added or
                // reweighted, so in the example above id 2 is both.
                bool inVanilla = vanilla != null && vanilla.ContainsKey(kv.Key);
                int vw = 0;
                if (inVanilla)
                {
                    vw = vanilla[kv.Key];
                }
                list.Add(new LootEntry
                {
                    Id = kv.Key,
                    Weight = kv.Value,
                    IsVanilla = inVanilla,
                    IsCustom = !inVanilla || vw != kv.Value
                });
            }

            // Sorted by display name through GetName, so callers get a stable alphabetical list
            // instead of dictionary order.
            list.Sort((a, b) => string.Compare(ItemCatalog.GetName(a.Id), ItemCatalog.GetName(b.Id), StringComparison.OrdinalIgnoreCase));
            return list;
        }

        public static int GetTotalWeight(SpawnPool pool)
        {
            int total = 0;
            var items = GetEffectiveItems(pool);
            // Any non-positive weight adds nothing rather than lowering the total.
            for (int i = 0; i < items.Count; i++) total += Mathf.Max(0, items[i].Weight);
            return total;
        }

        public static bool TryGetVanillaWeight(SpawnPool pool, ushort id, out int weight)
        {
            weight = 0;
            Dictionary<ushort, int> v;
            // Only a positive snapshot weight counts. A zero or missing weight reports 0 and
            // false.
            if (_vanilla.TryGetValue(pool, out v) && v != null && v.TryGetValue(id, out weight) && weight > 0)
            {
                return true;
            }

            weight = 0;
            return false;
        }

        /// <summary>Weight to enable an item with: its current weight, else its vanilla weight, else the default add weight.</summary>
        public static int GetSuggestedWeight(SpawnPool pool, ushort id)
        {
            // Scanning the effective list first means an item already enabled keeps its current
            // weight, including an override.
            var items = GetEffectiveItems(pool);
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Id == id && items[i].Weight > 0)
                {
                    return items[i].Weight;
                }
            }

            int w;
            return TryGetVanillaWeight(pool, id, out w) ? w : DefaultAddWeight;
        }

        public static void SetEnabled(SpawnPool pool, ushort id, bool enabled, int weightIfEnabled)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            if (enabled)
            {
                // A non-positive requested weight asks for the suggested weight instead.
                int w = weightIfEnabled > 0 ? weightIfEnabled : GetSuggestedWeight(pool, id);
                SetWeight(pool, id, w);
            }
            else
            {
                RemoveItem(pool, id);
            }
        }

        public static void SetWeight(SpawnPool pool, ushort id, int weight)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Zero or negative becomes a removal, so this path never stores a non-positive
            // override.
            if (weight <= 0)
            {
                RemoveItem(pool, id);
                return;
            }

            // WriteWeight drops the override when it equals the vanilla weight, so setting an item
            // back to its vanilla weight clears the edit.
            WriteWeight(pool, id, weight);
            Save();
            ApplyToGame();
        }

        public static void RemoveItem(SpawnPool pool, ushort id)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            Dictionary<ushort, int> ov;
            if (_overrides.TryGetValue(pool, out ov) && ov != null)
            {
                ov.Remove(id);
                if (ov.Count == 0)
                {
                    _overrides.Remove(pool);
                }
            }

            Dictionary<ushort, int> vanilla;
            // Only snapshot items need a removal mark. An added item disappears as soon as its
            // override is gone.
            if (_vanilla.TryGetValue(pool, out vanilla) && vanilla != null && vanilla.ContainsKey(id))
            {
                GetOrCreateRemoved(pool).Add(id);
            }

            Save();
            ApplyToGame();
        }

        public static void ResetPool(SpawnPool pool)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // After the edits are cleared, IsEdited is false, and ApplyToGame restores such a pool
            // only when it wrote the pool's edits itself. The snapshot is therefore written
            // straight back to the live table.
            ClearPoolEdits(pool);
            // A pool with no snapshot gets one built from item rarity data, so there is something
            // to write back to the live table.
            if (!_vanilla.ContainsKey(pool))
            {
                RebuildSnapshotFromItems(pool);
            }

            RestorePoolFromSnapshot(pool);
            Save();
        }

        public static void ResetAll()
        {
            // Each nature pool is cleared and restored from its snapshot, and then the fixed
            // settings are dropped, all in one save.
            var nature = NatureCatalog.All;
            for (int i = 0; i < nature.Count; i++)
            {
                SpawnPool p = nature[i].Pool;
                ClearPoolEdits(p);
                if (!_vanilla.ContainsKey(p))
                {
                    RebuildSnapshotFromItems(p);
                }

                RestorePoolFromSnapshot(p);
            }

            ResetSceneProps(false);
            Save();
            // After the reset no pool is edited. ApplyToGame only takes restored pools out of the
            // applied set, restoring them again, and clears the caches.
            ApplyToGame();
        }

        /// <summary>Forget all fixed scene spawner settings.</summary>
        public static void ResetSceneProps()
        {
            // The public form always saves. ResetAll uses the private form to avoid a second
            // write.
            ResetSceneProps(true);
        }

        /// <summary>
        /// Removes pool settings only. The vanilla snapshot stays, so the pool can still be
        /// restored.
        /// </summary>
        private static void ClearPoolEdits(SpawnPool pool)
        {
            _overrides.Remove(pool);
            _removed.Remove(pool);
            _multipliers.Remove(pool);
            _spawnChance.Remove(pool);
            _copyRoll.Remove(pool);
            _copyChance.Remove(pool);
            _copyVariety.Remove(pool);
        }

        /// <summary>
        /// Clears the settings but keeps the seen names, so the props stay listed.
        /// </summary>
        private static void ResetSceneProps(bool save)
        {
            _fixedMultipliers.Clear();
            _fixedReplace.Clear();
            _fixedMode.Clear();
            _fixedPicks.Clear();
            _fixedWeights.Clear();
            if (save)
            {
                Save();
            }
        }

        public static void ClearPool(SpawnPool pool)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Each effective item loses its override, and snapshot items get a removal mark,
            // leaving the effective list empty. Multiplier and roll settings are kept.
            var effective = GetEffectiveItems(pool);
            for (int i = 0; i < effective.Count; i++)
            {
                var id = effective[i].Id;
                Dictionary<ushort, int> ov;
                if (_overrides.TryGetValue(pool, out ov) && ov != null)
                {
                    // Overrides are removed one id at a time, and the emptied map itself is
                    // dropped after the loop.
                    ov.Remove(id);
                }

                Dictionary<ushort, int> vanilla;
                if (_vanilla.TryGetValue(pool, out vanilla) && vanilla != null && vanilla.ContainsKey(id))
                {
                    GetOrCreateRemoved(pool).Add(id);
                }
            }

            Dictionary<ushort, int> cleared;
            if (_overrides.TryGetValue(pool, out cleared) && cleared.Count == 0)
            {
                _overrides.Remove(pool);
            }

            Save();
            ApplyToGame();
        }

        public static void EnableAll(SpawnPool pool)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Writes every catalog item, then any remaining effective item not in the catalog. The
            // done set stops an id shared by several catalog rows, or met in both passes, from
            // being written twice.
            var done = new HashSet<ushort>();
            var catalog = ItemCatalog.Items;
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                if (entry == null || !done.Add(entry.Id))
                {
                    continue;
                }

                // The suggestion is the current weight, else the vanilla weight, else
                // DefaultAddWeight.
                WriteWeight(pool, entry.Id, GetSuggestedWeight(pool, entry.Id));
            }

            var effective = GetEffectiveItems(pool);
            for (int i = 0; i < effective.Count; i++)
            {
                var id = effective[i].Id;
                if (!done.Add(id))
                {
                    continue;
                }

                // An effective item keeps its current weight. A non-positive one gets the
                // suggested weight.
                WriteWeight(pool, id, effective[i].Weight > 0 ? effective[i].Weight : GetSuggestedWeight(pool, id));
            }

            Save();
            ApplyToGame();
        }

        public static void SetAllEnabledWeights(SpawnPool pool, int weight)
        {
            if (!NatureCatalog.IsNaturePool(pool))
            {
                return;
            }

            // Clamped to at least 1, so this never removes anything. It reweights only items
            // already enabled.
            weight = Mathf.Clamp(weight, 1, 9999);
            var effective = GetEffectiveItems(pool);
            for (int i = 0; i < effective.Count; i++)
            {
                WriteWeight(pool, effective[i].Id, weight);
            }

            Save();
            ApplyToGame();
        }

        /// <summary>Weighted roll over effective items (used when vanilla itemlists are empty).</summary>
        public static GameObject RollPrefab(SpawnPool pool)
        {
            var items = GetEffectiveItems(pool);
            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Weight > 0) total += items[i].Weight;
            }

            // An empty or all-zero list rolls nothing.
            if (total <= 0)
            {
                return null;
            }

            // Unity's integer Range excludes its upper bound. Example: weights 10 and 30 give a
            // total of 40, and a roll of 0..9 picks the first item while 10..39 picks the second.
            int r = UnityEngine.Random.Range(0, total);
            int cumulative = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var e = items[i];
                if (e.Weight <= 0)
                {
                    continue;
                }

                cumulative += e.Weight;
                if (r < cumulative)
                {
                    Item it;
                    // An id the database no longer knows yields null rather than a new roll.
                    return ItemDatabase.TryGetItem(e.Id, out it) && it != null ? it.gameObject : null;
                }
            }

            return null;
        }

        public static List<SpawnEntry> BuildSpawnEntries(SpawnPool pool)
        {
            // Filters the same way as RollPrefab: non-positive weights and unknown ids are
            // dropped.
            var items = GetEffectiveItems(pool);
            var list = new List<SpawnEntry>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var e = items[i];
                if (e.Weight <= 0)
                {
                    continue;
                }

                Item item;
                if (!ItemDatabase.TryGetItem(e.Id, out item) || item == null)
                {
                    continue;
                }

                list.Add(new SpawnEntry { prefab = item.gameObject, weight = e.Weight });
            }

            return list;
        }

        // ---------- live game integration ----------

        /// <summary>
        /// Boot / post populate. Captures live itemlist weights as vanilla when nature pools
        /// were never filled from file, then syncs edits onto the live tables.
        /// </summary>
        public static void TryEnsureDefaults()
        {
            // Live capture runs before the item-data build, so a pool found in the live table
            // keeps the game's weights and only pools still missing get rarity-based ones.
            bool captured = CaptureMissingFromLive();
            bool built = BuildMissingFromItems();
            // The file is written only when a snapshot was added.
            if (captured || built) Save();
            ApplyToGame();
        }

        public static void ApplyToGame()
        {
            // Nothing can be written before the game has created its tables.
            if (LootData.AllSpawnWeightData == null)
            {
                return;
            }

            for (int i = 0; i < NatureCatalog.All.Count; i++)
            {
                var pool = NatureCatalog.All[i].Pool;
                // Unedited pools are skipped, which leaves the game's own populated table in place
                // for them. A pool whose edits were written here before and are all undone now
                // gets its snapshot back, because the live table still holds those edits.
                if (!IsEdited(pool))
                {
                    if (_appliedPools.Remove(pool))
                    {
                        RestorePoolFromSnapshot(pool);
                    }

                    continue;
                }

                // Remembered so that undoing all edits later restores this pool's snapshot.
                _appliedPools.Add(pool);

                Dictionary<ushort, int> live;
                // A pool missing from the live tables gets a new empty table, so edits can add
                // items to a pool the game left empty.
                if (!LootData.AllSpawnWeightData.TryGetValue(pool, out live) || live == null)
                {
                    live = new Dictionary<ushort, int>();
                    LootData.AllSpawnWeightData[pool] = live;
                }

                // Without a snapshot, the edits are layered onto whatever the live table holds.
                // With one, the live table is made equal to the effective list.
                if (!_vanilla.ContainsKey(pool))
                {
                    MergeEditsOntoLive(pool, live);
                }
                else
                {
                    SyncLiveToEffective(live, GetEffectiveItems(pool));
                }
            }

            // The cached pool copies and the invalid-spawn list are emptied after the tables
            // change, so they hold no copy of the previous weights.
            ClearLootCaches();
        }

        // ---------- preset file support ----------

        /// <summary>True when a saved nature file has anything worth resetting for.</summary>
        public static bool FileHasEdits(SavedLootFile file)
        {
            // Any pool entry counts. A fixed entry counts only when it carries a non-default
            // setting.
            if (file == null) return false;
            if (file.pools != null && file.pools.Count > 0) return true;
            if (file.fixedSpawners == null) return false;
            for (int i = 0; i < file.fixedSpawners.Count; i++)
            {
                var f = file.fixedSpawners[i];
                if (f != null && (f.multiplier > 1 || !string.IsNullOrEmpty(f.replace) || f.mix > 0 || (f.picks != null && f.picks.Count > 0)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Full settings snapshot for presets, vanilla snapshot excluded.</summary>
        public static SavedLootFile ExportUserFile()
        {
            // The vanilla list is left empty and the seen names stay at their empty default, so a
            // preset carries only the edits.
            return new SavedLootFile
            {
                version = 1,
                pools = SerializeEdits(),
                vanilla = new List<SavedPool>(),
                fixedSpawners = SerializeFixed()
            };
        }

        /// <summary>Replace every nature setting from a preset, then save and re-apply.</summary>
        public static void ApplyUserFile(SavedLootFile file)
        {
            // Clears every edit map but keeps the snapshots, the applied set and the seen names,
            // then reads the preset. A null file therefore resets all edits.
            _overrides.Clear();
            _removed.Clear();
            _multipliers.Clear();
            _spawnChance.Clear();
            _copyRoll.Clear();
            _copyChance.Clear();
            _copyVariety.Clear();
            _fixedMultipliers.Clear();
            _fixedReplace.Clear();
            _fixedMode.Clear();
            _fixedPicks.Clear();
            _fixedWeights.Clear();
            IngestPools(file != null ? file.pools : null, true);
            IngestFixed(file != null ? file.fixedSpawners : null);
            Save();
            ApplyToGame();
        }

        /// <summary>
        /// Writing clears any removal mark for the id. Example: with a vanilla weight of 20,
        /// writing 20 deletes the override and writing 25 stores an override of 25. This method
        /// neither saves nor applies, so bulk callers write the file once after their loop.
        /// </summary>
        private static void WriteWeight(SpawnPool pool, ushort id, int weight)
        {
            HashSet<ushort> removed;
            if (TryGetRemoved(pool, out removed) && removed != null)
            {
                removed.Remove(id);
                if (removed.Count == 0)
                {
                    _removed.Remove(pool);
                }
            }

            Dictionary<ushort, int> vanilla;
            int vw;
            if (_vanilla.TryGetValue(pool, out vanilla) && vanilla != null
                && vanilla.TryGetValue(id, out vw) && vw == weight)
            {
                Dictionary<ushort, int> overrides;
                if (_overrides.TryGetValue(pool, out overrides) && overrides != null)
                {
                    overrides.Remove(id);
                    if (overrides.Count == 0)
                    {
                        _overrides.Remove(pool);
                    }
                }

                return;
            }

            GetOrCreateOverrides(pool)[id] = weight;
        }

        /// <summary>
        /// Used only for pools without a snapshot. With no vanilla list to rebuild from, removals
        /// and overrides are applied on top of the live table as it stands.
        /// </summary>
        private static void MergeEditsOntoLive(SpawnPool pool, Dictionary<ushort, int> live)
        {
            HashSet<ushort> removed;
            if (_removed.TryGetValue(pool, out removed) && removed != null)
            {
                // Removals apply before overrides, so an id that is both removed and overridden
                // ends with its override weight, as in GetEffectiveItems.
                foreach (var id in removed) live.Remove(id);
            }

            Dictionary<ushort, int> overrides;
            if (_overrides.TryGetValue(pool, out overrides) && overrides != null)
            {
                foreach (var kv in overrides)
                {
                    if (kv.Value <= 0)
                    {
                        live.Remove(kv.Key);
                    }
                    else
                    {
                        live[kv.Key] = kv.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Makes the live table equal the effective list. Positive entries are written, then ids
        /// not in the list are collected and removed after the loop, since keys cannot be removed
        /// while enumerating.
        /// </summary>
        private static void SyncLiveToEffective(Dictionary<ushort, int> live, List<LootEntry> effective)
        {
            var allowed = new HashSet<ushort>();
            for (int i = 0; i < effective.Count; i++)
            {
                var entry = effective[i];
                if (entry.Weight <= 0)
                {
                    continue;
                }

                live[entry.Id] = entry.Weight;
                allowed.Add(entry.Id);
            }

            var remove = new List<ushort>();
            foreach (var id in live.Keys)
            {
                if (!allowed.Contains(id))
                {
                    remove.Add(id);
                }
            }

            for (int i = 0; i < remove.Count; i++)
            {
                live.Remove(remove[i]);
            }
        }

        /// <summary>
        /// Capture vanilla world loot from the live itemlist dict for every nature pool
        /// that has no snapshot yet.
        /// </summary>
        private static bool CaptureMissingFromLive()
        {
            // A missing or empty live table captures nothing, so a call made before the game fills
            // its tables stores no empty snapshots.
            if (LootData.AllSpawnWeightData == null || LootData.AllSpawnWeightData.Count == 0)
            {
                return false;
            }

            bool captured = false;
            for (int i = 0; i < NatureCatalog.All.Count; i++)
            {
                var pool = NatureCatalog.All[i].Pool;
                // An existing snapshot is never overwritten by a live capture, so edits already
                // written into the live table do not become the baseline.
                if (_vanilla.ContainsKey(pool))
                {
                    continue;
                }

                Dictionary<ushort, int> live;
                if (!LootData.AllSpawnWeightData.TryGetValue(pool, out live) || live == null)
                {
                    continue;
                }

                // The snapshot is a separate dictionary, so later writes into the live table leave
                // it unchanged.
                var copy = new Dictionary<ushort, int>(live.Count);
                foreach (var kv in live)
                {
                    copy[kv.Key] = kv.Value;
                }

                _vanilla[pool] = copy;
                captured = true;
            }

            if (captured)
            {
                Plugin.LogDebug("Captured vanilla world loot for " + _vanilla.Count + " pools.");
            }

            return captured;
        }

        /// <summary>
        /// For pools the live tables have not covered, builds snapshots from each item's LootData.
        /// Every item flagged for a pool gets its rarity weight, or DefaultAddWeight when the
        /// rarity has none.
        /// </summary>
        private static bool BuildMissingFromItems()
        {
            ItemDatabase db = null;
            try
            {
                db = SingletonAsset<ItemDatabase>.Instance;
            }
            catch
            {
                return false;
            }

            // A missing or empty lookup builds nothing and reports false.
            if (db == null || db.itemLookup == null || db.itemLookup.Count == 0)
            {
                return false;
            }

            bool built = false;
            var scan = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
            foreach (var entry in db.itemLookup)
            {
                var item = entry.Value;
                if (item == null)
                {
                    continue;
                }

                // Items without a LootData component carry no pool flags or rarity and are
                // skipped.
                var data = item.GetComponent<LootData>();
                if (data == null)
                {
                    continue;
                }

                // Errors reading the rarity table leave DefaultAddWeight in place.
                int weight = DefaultAddWeight;
                try
                {
                    int rw;
                    if (LootData.RarityWeights != null && LootData.RarityWeights.TryGetValue(data.Rarity, out rw) && rw > 0)
                    {
                        weight = rw;
                    }
                }
                catch
                {
                }

                for (int i = 0; i < NatureCatalog.All.Count; i++)
                {
                    var pool = NatureCatalog.All[i].Pool;
                    if (_vanilla.ContainsKey(pool))
                    {
                        continue;
                    }

                    bool inPool = false;
                    try
                    {
                        // An error in the flag check skips only this pool for this item.
                        inPool = data.spawnLocations.HasFlag(pool);
                    }
                    catch
                    {
                        continue;
                    }

                    if (!inPool)
                    {
                        continue;
                    }

                    Dictionary<ushort, int> bucket;
                    if (!scan.TryGetValue(pool, out bucket) || bucket == null)
                    {
                        bucket = new Dictionary<ushort, int>();
                        scan[pool] = bucket;
                    }

                    // An item flagged for several pools is added to each of them with the same
                    // weight.
                    bucket[item.itemID] = weight;
                }
            }

            // Only pools that received at least one item get a snapshot. A pool with no flagged
            // items stays missing and can still be captured live later.
            foreach (var kv in scan)
            {
                if (_vanilla.ContainsKey(kv.Key))
                {
                    continue;
                }

                _vanilla[kv.Key] = kv.Value;
                built = true;
            }

            return built;
        }

        /// <summary>
        /// The same rarity scan for one pool. Once the database is available, it assigns a map even
        /// when that map is empty.
        /// </summary>
        private static void RebuildSnapshotFromItems(SpawnPool pool)
        {
            ItemDatabase db = null;
            try
            {
                db = SingletonAsset<ItemDatabase>.Instance;
            }
            catch
            {
                return;
            }

            if (db == null || db.itemLookup == null)
            {
                return;
            }

            var map = new Dictionary<ushort, int>();
            foreach (var entry in db.itemLookup)
            {
                var item = entry.Value;
                if (item == null)
                {
                    continue;
                }

                var data = item.GetComponent<LootData>();
                if (data == null)
                {
                    continue;
                }

                bool inPool = false;
                try
                {
                    inPool = data.spawnLocations.HasFlag(pool);
                }
                catch
                {
                    continue;
                }

                if (!inPool)
                {
                    continue;
                }

                int weight = DefaultAddWeight;
                try
                {
                    int rw;
                    if (LootData.RarityWeights != null && LootData.RarityWeights.TryGetValue(data.Rarity, out rw) && rw > 0)
                    {
                        weight = rw;
                    }
                }
                catch
                {
                }

                map[item.itemID] = weight;
            }

            _vanilla[pool] = map;
        }

        /// <summary>
        /// Writes a copy, so the live table and the snapshot do not share a dictionary. With no
        /// live tables or no snapshot, nothing happens.
        /// </summary>
        private static void RestorePoolFromSnapshot(SpawnPool pool)
        {
            if (LootData.AllSpawnWeightData == null)
            {
                return;
            }

            Dictionary<ushort, int> vanilla;
            if (!_vanilla.TryGetValue(pool, out vanilla) || vanilla == null)
            {
                return;
            }

            var copy = new Dictionary<ushort, int>(vanilla.Count);
            foreach (var kv in vanilla)
            {
                copy[kv.Key] = kv.Value;
            }

            // Replaces the pool's live dictionary object rather than editing it in place.
            LootData.AllSpawnWeightData[pool] = copy;
            ClearLootCaches();
        }

        /// <summary>
        /// Failures are logged rather than thrown, so the calling edit still completes.
        /// </summary>
        private static void ClearLootCaches()
        {
            try
            {
                if (LootData.cachedSpawnPoolCopy != null)
                {
                    LootData.cachedSpawnPoolCopy.Clear();
                }

                if (LootData.cachedSpawnPoolWorking != null)
                {
                    LootData.cachedSpawnPoolWorking.Clear();
                }

                if (LootData.cachedInvalidSpawns != null)
                {
                    LootData.cachedInvalidSpawns.Clear();
                }
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to clear loot caches: " + ex.Message);
            }
        }

        private static Dictionary<ushort, int> GetOrCreateOverrides(SpawnPool pool)
        {
            Dictionary<ushort, int> map;
            if (!_overrides.TryGetValue(pool, out map) || map == null)
            {
                map = new Dictionary<ushort, int>();
                _overrides[pool] = map;
            }

            return map;
        }

        private static HashSet<ushort> GetOrCreateRemoved(SpawnPool pool)
        {
            HashSet<ushort> set;
            if (!_removed.TryGetValue(pool, out set) || set == null)
            {
                set = new HashSet<ushort>();
                _removed[pool] = set;
            }

            return set;
        }

        private static bool TryGetRemoved(SpawnPool pool, out HashSet<ushort> removed)
        {
            return _removed.TryGetValue(pool, out removed) && removed != null;
        }

        // ---------- persistence ----------

        private static void Load()
        {
            // A missing file leaves every map empty. A parse or read error is logged and leaves
            // whatever was already ingested.
            if (string.IsNullOrEmpty(_path) || !System.IO.File.Exists(_path))
            {
                return;
            }

            try
            {
                var file = LootJson.FromJson(System.IO.File.ReadAllText(_path));
                // Snapshots load before edits. Both go through IngestPools, which skips entries
                // whose pool is not a nature pool.
                IngestPools(file.vanilla, false);
                IngestPools(file.pools, true);
                IngestFixed(file.fixedSpawners);
                // Seen names are added after IngestFixed has already added the name of every fixed
                // entry.
                IngestSeen(file.seenFixed);
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to load world loot: " + ex.Message);
            }
        }

        private static void IngestPools(List<SavedPool> list, bool edits)
        {
            if (list == null)
            {
                return;
            }

            for (int i = 0; i < list.Count; i++)
            {
                var sp = list[i];
                if (sp == null || string.IsNullOrEmpty(sp.pool))
                {
                    continue;
                }

                SpawnPool pool;
                // Pool names are parsed from their enum text. Unknown names and anything that is
                // not a single nature pool are skipped.
                if (!Enum.TryParse(sp.pool, out pool) || !NatureCatalog.IsNaturePool(pool))
                {
                    continue;
                }

                if (!edits)
                {
                    var map = new Dictionary<ushort, int>();
                    if (sp.weights != null)
                    {
                        for (int w = 0; w < sp.weights.Count; w++)
                        {
                            var sw = sp.weights[w];
                            // Ids outside the ushort range and non-positive weights are dropped.
                            if (sw == null || sw.id < 0 || sw.id > ushort.MaxValue || sw.weight <= 0)
                            {
                                continue;
                            }

                            map[(ushort)sw.id] = sw.weight;
                        }
                    }

                    _vanilla[pool] = map;
                }
                else
                {
                    if (sp.weights != null)
                    {
                        for (int w = 0; w < sp.weights.Count; w++)
                        {
                            var sw = sp.weights[w];
                            if (sw == null || sw.id < 0 || sw.id > ushort.MaxValue || sw.weight <= 0)
                            {
                                continue;
                            }

                            // Unlike WriteWeight, loading stores each saved weight as an override
                            // even when it equals the snapshot weight.
                            GetOrCreateOverrides(pool)[(ushort)sw.id] = sw.weight;
                        }
                    }

                    if (sp.removed != null)
                    {
                        for (int r = 0; r < sp.removed.Count; r++)
                        {
                            int id = sp.removed[r];
                            // Removal ids outside the ushort range are skipped.
                            if (id < 0 || id > ushort.MaxValue)
                            {
                                continue;
                            }

                            GetOrCreateRemoved(pool).Add((ushort)id);
                        }
                    }

                    // ClampMultiplier turns a missing or zero multiplier into 1, which is not
                    // stored.
                    int mult = ClampMultiplier(sp.multiplier);
                    if (mult > 1)
                    {
                        _multipliers[pool] = mult;
                    }

                    // -1 marks an untouched chance, so only non-negative values are stored.
                    if (sp.spawnChance >= 0)
                    {
                        _spawnChance[pool] = Mathf.Clamp(sp.spawnChance, 0, 100);
                    }

                    int copyMode = sp.copyRoll;
                    int copyChance = sp.copyChance;
                    // Roll mode 2 in the file is read as mode 1 (custom chance), with 100 when no
                    // chance was saved. Mode 3 maps to EverySpot, and any other value leaves the
                    // vanilla roll.
                    if (copyMode == 2)
                    {
                        copyMode = 1;
                        if (copyChance < 0)
                        {
                            copyChance = 100;
                        }
                    }

                    if (copyMode == 1)
                    {
                        _copyRoll[pool] = CopyRollMode.Custom;
                        _copyChance[pool] = Mathf.Clamp(copyChance < 0 ? 100 : copyChance, 0, 100);
                    }
                    else if (copyMode == 3)
                    {
                        _copyRoll[pool] = CopyRollMode.EverySpot;
                    }

                    // Only 1 and 2 are accepted as copy variety. Any other value leaves the pool
                    // at Same.
                    if (sp.eachCopy == 1 || sp.eachCopy == 2)
                    {
                        _copyVariety[pool] = (CopyVariety)sp.eachCopy;
                    }
                }
            }
        }

        private static List<SavedPool> SerializeEdits()
        {
            // _copyChance is not scanned, because a chance is written only for pools whose roll
            // mode is Custom.
            var keys = new HashSet<SpawnPool>();
            foreach (var p in _overrides.Keys) keys.Add(p);
            foreach (var p in _removed.Keys) keys.Add(p);
            foreach (var p in _multipliers.Keys) keys.Add(p);
            foreach (var p in _spawnChance.Keys) keys.Add(p);
            foreach (var p in _copyRoll.Keys) keys.Add(p);
            foreach (var p in _copyVariety.Keys) keys.Add(p);

            var list = new List<SavedPool>();
            foreach (var pool in keys)
            {
                if (!NatureCatalog.IsNaturePool(pool))
                {
                    continue;
                }

                // Defaults are written as markers that loading recognises: spawn chance -1 when
                // untouched, and copy chance -1 unless the roll is Custom.
                var sp = new SavedPool
                {
                    pool = pool.ToString(),
                    weights = new List<SavedWeight>(),
                    removed = new List<int>(),
                    multiplier = GetMultiplier(pool),
                    spawnChance = TryGetSpawnChance(pool, out var sc) ? sc : -1,
                    copyRoll = (int)GetCopyRoll(pool),
                    copyChance = GetCopyRoll(pool) == CopyRollMode.Custom ? GetCopyChance(pool) : -1,
                    eachCopy = (int)GetCopyVariety(pool)
                };

                Dictionary<ushort, int> ov;
                if (_overrides.TryGetValue(pool, out ov) && ov != null)
                {
                    foreach (var kv in ov)
                    {
                        sp.weights.Add(new SavedWeight { id = kv.Key, weight = kv.Value });
                    }
                }

                HashSet<ushort> removed;
                if (_removed.TryGetValue(pool, out removed) && removed != null)
                {
                    foreach (var id in removed)
                    {
                        sp.removed.Add(id);
                    }
                }

                // A pool entry with nothing non-default is left out of the file.
                if (sp.weights.Count > 0 || sp.removed.Count > 0 || sp.multiplier > 1 || sp.spawnChance >= 0 || sp.copyRoll > 0
                    || sp.eachCopy > 0)
                {
                    list.Add(sp);
                }
            }

            return list;
        }

        private static List<SavedFixed> SerializeFixed()
        {
            // Names from every fixed map are merged case-insensitively, so a spawner appears once
            // however many settings it has.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in _fixedMultipliers.Keys) keys.Add(n);
            foreach (var n in _fixedReplace.Keys) keys.Add(n);
            foreach (var n in _fixedMode.Keys) keys.Add(n);
            foreach (var n in _fixedPicks.Keys) keys.Add(n);
            foreach (var n in _fixedWeights.Keys) keys.Add(n);
            var list = new List<SavedFixed>();
            foreach (var name in keys)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // Multiplier, replacement and mode come through the getters, which report defaults
                // for non-prop names. Picks are read straight from the map.
                int mult = GetFixedMultiplier(name);
                var repl = GetFixedReplacement(name);
                CopyVariety mode = GetFixedMode(name);
                List<SavedPick> picksOut = null;
                List<string> picks;
                if (_fixedPicks.TryGetValue(name, out picks) && picks != null && picks.Count > 0)
                {
                    picksOut = new List<SavedPick>();
                    for (int i = 0; i < picks.Count; i++)
                    {
                        if (string.IsNullOrEmpty(picks[i]))
                        {
                            continue;
                        }

                        int w = GetFixedWeight(name, picks[i]);
                        // A pick whose weight reads 0 is written as DefaultFixedWeight, so every
                        // saved weight is positive.
                        picksOut.Add(new SavedPick { name = picks[i], weight = w > 0 ? w : DefaultFixedWeight });
                    }
                }

                // An entry with only default settings is skipped, including a spawner that has
                // weights but no picks.
                if (mult <= 1 && string.IsNullOrEmpty(repl) && mode == CopyVariety.Same && (picksOut == null || picksOut.Count == 0))
                {
                    continue;
                }

                list.Add(new SavedFixed
                {
                    prefab = name,
                    multiplier = mult,
                    replace = repl,
                    mix = (int)mode,
                    picks = picksOut
                });
            }

            // Sorted by prefab name, so the file order does not depend on dictionary order.
            list.Sort((a, b) => string.Compare(a.prefab, b.prefab, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Settings are merged into the maps, so in ApplyUserFile the maps are cleared first. Every
        /// listed prefab joins the seen set even when all its settings are default.
        /// </summary>
        private static void IngestFixed(List<SavedFixed> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var sf = list[i];
                if (sf == null || string.IsNullOrEmpty(sf.prefab)) continue;
                int m = ClampMultiplier(sf.multiplier);
                if (m > 1) _fixedMultipliers[sf.prefab] = m;
                if (!string.IsNullOrEmpty(sf.replace)) _fixedReplace[sf.prefab] = sf.replace;
                if (sf.mix == 1 || sf.mix == 2) _fixedMode[sf.prefab] = (CopyVariety)sf.mix;
                if (sf.picks != null && sf.picks.Count > 0)
                {
                    var picks = new List<string>();
                    var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int k = 0; k < sf.picks.Count; k++)
                    {
                        var p = sf.picks[k];
                        if (p == null || string.IsNullOrEmpty(p.name))
                        {
                            continue;
                        }

                        picks.Add(p.name);
                        // Positive weights are clamped to 1..9999, and zero or negative weights
                        // load as DefaultFixedWeight.
                        int w = p.weight > 0 ? Mathf.Clamp(p.weight, 1, 9999) : DefaultFixedWeight;
                        map[p.name] = w;
                    }

                    // A prefab whose picks all lack names gets no pick entry at all.
                    if (picks.Count > 0)
                    {
                        _fixedPicks[sf.prefab] = picks;
                        _fixedWeights[sf.prefab] = map;
                    }
                }

                _seenFixed.Add(sf.prefab);
            }
        }

        private static List<string> SerializeSeen()
        {
            var list = new List<string>(_seenFixed.Count);
            foreach (var name in _seenFixed)
            {
                if (!string.IsNullOrEmpty(name)) list.Add(name);
            }

            // Sorted case-insensitively, so the saved list is stable between runs.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        private static void IngestSeen(List<string> names)
        {
            if (names == null) return;
            for (int i = 0; i < names.Count; i++)
            {
                if (!string.IsNullOrEmpty(names[i])) _seenFixed.Add(names[i]);
            }
        }

        /// <summary>
        /// Saving the snapshot lets a later run load it, so the live capture skips those pools.
        /// </summary>
        private static List<SavedPool> SerializeVanilla()
        {
            var list = new List<SavedPool>();
            foreach (var kv in _vanilla)
            {
                if (!NatureCatalog.IsNaturePool(kv.Key) || kv.Value == null)
                {
                    continue;
                }

                var sp = new SavedPool
                {
                    pool = kv.Key.ToString(),
                    weights = new List<SavedWeight>(),
                    removed = new List<int>()
                };
                foreach (var w in kv.Value)
                {
                    sp.weights.Add(new SavedWeight { id = w.Key, weight = w.Value });
                }

                list.Add(sp);
            }

            return list;
        }

        /// <summary>
        /// Each call rewrites the whole file from memory. Errors are logged, not thrown.
        /// </summary>
        private static void Save()
        {
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }

            try
            {
                var file = new SavedLootFile
                {
                    version = 1,
                    pools = SerializeEdits(),
                    vanilla = SerializeVanilla(),
                    fixedSpawners = SerializeFixed(),
                    seenFixed = SerializeSeen()
                };
                System.IO.File.WriteAllText(_path, LootJson.ToJson(file));
                // Runs only after the file write succeeds, since a write error jumps straight to
                // the catch.
                PresetStore.SaveDefaultQuiet();
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to save world loot: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-pool baseline weights that overrides, removals and resets are measured against.
        /// </summary>
        private static readonly Dictionary<SpawnPool, Dictionary<ushort, int>> _vanilla = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        /// <summary>
        /// Weights that differ from the snapshot, plus items not in it.
        /// </summary>
        private static readonly Dictionary<SpawnPool, Dictionary<ushort, int>> _overrides = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        /// <summary>
        /// Snapshot ids hidden from the pool. WriteWeight clears an id's mark.
        /// </summary>
        private static readonly Dictionary<SpawnPool, HashSet<ushort>> _removed = new Dictionary<SpawnPool, HashSet<ushort>>();
        /// <summary>
        /// Only values above 1 are stored.
        /// </summary>
        private static readonly Dictionary<SpawnPool, int> _multipliers = new Dictionary<SpawnPool, int>();
        /// <summary>
        /// A present key means a custom chance, held as 0..100.
        /// </summary>
        private static readonly Dictionary<SpawnPool, int> _spawnChance = new Dictionary<SpawnPool, int>();
        /// <summary>
        /// Vanilla is never stored here: setters remove the key instead.
        /// </summary>
        private static readonly Dictionary<SpawnPool, CopyRollMode> _copyRoll = new Dictionary<SpawnPool, CopyRollMode>();
        /// <summary>
        /// Kept only while the pool's roll mode is Custom.
        /// </summary>
        private static readonly Dictionary<SpawnPool, int> _copyChance = new Dictionary<SpawnPool, int>();
        private static readonly Dictionary<SpawnPool, CopyVariety> _copyVariety = new Dictionary<SpawnPool, CopyVariety>();
        /// <summary>Pools whose edits ApplyToGame last wrote into the live tables.</summary>
        private static readonly HashSet<SpawnPool> _appliedPools = new HashSet<SpawnPool>();
        /// <summary>
        /// Spawner prefab name to copy count. Only values above 1 are stored.
        /// </summary>
        private static readonly Dictionary<string, int> _fixedMultipliers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Spawner prefab name to the name of the item it spawns instead.
        /// </summary>
        private static readonly Dictionary<string, string> _fixedReplace = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CopyVariety> _fixedMode = new Dictionary<string, CopyVariety>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ordered pick names per spawner. The pick setters keep _fixedWeights in step with this
        /// list.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _fixedPicks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<string, int>> _fixedWeights = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The active deal per host id. Entries stay until EndFixedDeal removes them.
        /// </summary>
        private static readonly Dictionary<int, SpawnDeal> _fixedDeals = new Dictionary<int, SpawnDeal>();
        /// <summary>
        /// Prop names listed in the menu. Reset methods leave it alone, and DropHiddenProps prunes
        /// it.
        /// </summary>
        private static readonly HashSet<string> _seenFixed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Added to the seen set on each Initialize, so these rows appear before their spawners are
        /// met in a scene.
        /// </summary>
        private static readonly string[] KnownFixedPrefabs =
        {
            "Shell Big", "Flare", "Lantern", "Binoculars", "Compass", "Bugle", "Guidebook", "Frisbee", "BingBong",
            "Backpack", "Frog", "EarlyWorm", "MagicBean", "Beehive", "HealingPuffShroom", "ShelfShroom", "WarpFungus",
            "Winterberry Yellow", "Glizzy_CattailVariant", "GuidebookPageScroll Variant"
        };

        // ---------- populate overlay ----------
        // Re-apply the nature overlay after the game populates its loot tables, capturing any
        // vanilla pools that were still missing.

        [HarmonyPatch(typeof(LootData), nameof(LootData.PopulateLootData))]
        [HarmonyPriority(Priority.Last)]
        private static class Patch_PopulateLootData
        {
            /// <summary>
            /// Harmony's Last priority runs this after other postfixes on PopulateLootData, so the
            /// overlay is written onto the freshly populated tables. Errors are caught so the
            /// game's populate call still returns, and only the first one is logged.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    bool captured = CaptureMissingFromLive();
                    if (captured) Save();
                    ApplyToGame();
                }
                catch (Exception ex)
                {
                    if (_loggedPopulate) return;
                    _loggedPopulate = true;
                    Plugin.LogError("PopulateLootData overlay failed: " + ex);
                }
            }
        }
    }
}
