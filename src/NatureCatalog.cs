/*
 * Lists the single-flag spawn pools that have their own loot table and maps spawners onto one of
 * them. Refresh must run before the lookups, since it fills the sorted entry list and the by-pool
 * index read by GuessFromName, PrimaryNatureBit and GetDisplayName. ResolveForRoll tries the
 * spawner's height-based pool, then its authored flag, then a combined flag whose bits are all
 * known, and finally a name match on the object.
 */
using System;
using System.Collections.Generic;

namespace PEAKNatureItems
{
    /// <summary>One environment loot pool (backpack, peak, volcano, ...).</summary>
    internal sealed class NatureEntry
    {
        public SpawnPool Pool;
        public string EnumName;
        /// <summary>
        /// Enum name with separators turned into spaces and a space before each capital that
        /// follows a lowercase letter.
        /// </summary>
        public string DisplayName;
    }

    internal static class NatureCatalog
    {
        public static IReadOnlyList<NatureEntry> All { get { return _entries; } }

        public static int Count { get { return _entries.Count; } }

        public static void Refresh()
        {
            // Cleared before filling, so calling Refresh again does not duplicate entries.
            _entries.Clear();
            _byPool.Clear();

            foreach (SpawnPool flag in Enum.GetValues(typeof(SpawnPool)))
            {
                if (!IsNaturePool(flag))
                    continue;

                string enumName = flag.ToString();
                NatureEntry entry = new NatureEntry
                {
                    Pool = flag,
                    EnumName = enumName,
                    DisplayName = Prettify(enumName),
                };

                _entries.Add(entry);
                _byPool[flag] = entry;
            }

            // Sorted by display name. GuessFromName and PrimaryNatureBit resolve ties in this
            // order.
            _entries.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Single-bit flags that point at an actual ItemDatabase. SpawnPool.All is
        /// excluded because Chaos Items calls SpawnItem(All) and branches on that
        /// exact value; loot stored under All would never see those rolls.
        /// </summary>
        public static bool IsNaturePool(SpawnPool pool)
        {
            int value = (int)pool;
            // Rejects zero, negative and multi-bit values. Example: 8 passes because 8 & 7 is 0,
            // while 12 fails because 12 & 11 is 8.
            if (value <= 0 || (value & (value - 1)) != 0)
                return false;

            string name = pool.ToString();
            // Luggage behaviours read item id off the standing item, never this pool.
            // Editing their table is just dead config that looks like it works.
            if (name.StartsWith("Unused", StringComparison.Ordinal)
                || string.Equals(name, "All", StringComparison.Ordinal)
                || name.StartsWith("Luggage", StringComparison.Ordinal)
                || string.Equals(name, "RespawnCoffin", StringComparison.Ordinal))
                return false;
            return true;
        }

        /// <summary>
        /// Pools not in the catalog still get a prettified enum name, so this works before Refresh
        /// too.
        /// </summary>
        public static string GetDisplayName(SpawnPool pool)
        {
            NatureEntry entry;
            if (_byPool.TryGetValue(pool, out entry) && entry != null)
                return entry.DisplayName;
            return Prettify(pool.ToString());
        }

        /// <summary>Authored pool for the spawner's current height row.</summary>
        public static SpawnPool ResolveAuthored(Spawner spawner)
        {
            if (spawner == null)
                return SpawnPool.None;

            // Height-based spawners report their current pool first. A non-nature answer falls
            // through to the authored flag.
            if (spawner.isHeightBasedSpawnPool)
            {
                SpawnPool pool = spawner.GetSpawnPool();
                if (IsNaturePool(pool))
                    return pool;
            }

            if (IsNaturePool(spawner.spawnPool))
                return spawner.spawnPool;

            // For a combined flag, the last matching entry in sorted order is used.
            SpawnPool primary = PrimaryNatureBit(spawner.spawnPool, out bool multiple, out bool blocked);
            if (blocked || primary == SpawnPool.None)
            {
                return SpawnPool.None;
            }

            if (multiple)
                LogMulti(spawner, primary);

            return primary;
        }

        /// <summary>
        /// Pool used for a roll: the authored pool, or else a guess from the
        /// spawner's object name.
        /// </summary>
        public static SpawnPool ResolveForRoll(Spawner spawner)
        {
            SpawnPool authored = ResolveAuthored(spawner);
            if (authored != SpawnPool.None)
                return authored;

            if (spawner == null)
                return SpawnPool.None;

            string objectName = spawner.gameObject != null ? spawner.gameObject.name : spawner.name;
            return GuessFromName(objectName);
        }

        /// <summary>
        /// The nature pool with the longest name found inside the object name,
        /// or None when nothing matches.
        /// </summary>
        public static SpawnPool GuessFromName(string objectName)
        {
            // _entries is empty until Refresh has run, so a guess made before that returns None.
            if (string.IsNullOrEmpty(objectName) || _entries.Count == 0)
                return SpawnPool.None;

            NatureEntry best = null;
            int bestLength = 0;

            for (int i = 0; i < _entries.Count; i++)
            {
                NatureEntry entry = _entries[i];
                // Only a strictly longer name can replace the best match, so among equal lengths
                // the first in sorted order wins.
                if (entry.EnumName.Length <= bestLength)
                    continue;

                if (objectName.IndexOf(entry.EnumName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    best = entry;
                    bestLength = entry.EnumName.Length;
                }
            }

            return best != null ? best.Pool : SpawnPool.None;
        }

        private static SpawnPool PrimaryNatureBit(SpawnPool flags, out bool multiple, out bool blocked)
        {
            multiple = false;
            blocked = false;
            int mask = (int)flags;
            if (mask == 0)
                return SpawnPool.None;

            int known = 0;
            SpawnPool primary = SpawnPool.None;
            int count = 0;

            for (int i = 0; i < _entries.Count; i++)
            {
                SpawnPool pool = _entries[i].Pool;
                // known collects every nature bit, so any bit left in the mask belongs to a pool
                // outside the catalog. Example: with nature bits 2 and 4, mask 6 counts two pools,
                // while mask 10 has bit 8 outside known and is blocked.
                known |= (int)pool;
                if (flags.HasFlag(pool))
                {
                    count++;
                    primary = pool;
                }
            }

            if ((mask & ~known) != 0)
            {
                // Mod pool bits we do not rewrite. Do not invent a vanilla target.
                blocked = true;
                return SpawnPool.None;
            }

            multiple = count > 1;
            return primary;
        }

        /// <summary>
        /// Makes LogMulti report only the first combined-flag spawner each run.
        /// </summary>
        private static bool _loggedMulti;

        private static void LogMulti(Spawner spawner, SpawnPool used)
        {
            if (_loggedMulti)
                return;
            _loggedMulti = true;
            string objectName = spawner != null ? spawner.name : "spawner";
            Plugin.LogInfo(
                "[PNI] " + objectName + " has several nature flags set. Rolling " + used
                + ". Loot tables are stored per single flag, so a combined flag never matches."
            );
        }

        /// <summary>
        /// Applies the same spacing rules as ItemCatalog's Prettify, building the result in a char
        /// buffer. Example: "RespawnCoffin" becomes "Respawn Coffin".
        /// </summary>
        private static string Prettify(string enumName)
        {
            if (string.IsNullOrEmpty(enumName))
                return "Unknown";

            char[] buffer = new char[enumName.Length + 8];
            int len = 0;
            for (int i = 0; i < enumName.Length; i++)
            {
                char c = enumName[i];
                if (c == '_' || c == '-')
                {
                    buffer[len++] = ' ';
                    continue;
                }

                if (i > 0 && char.IsUpper(c) && !char.IsUpper(enumName[i - 1]) && enumName[i - 1] != ' ')
                    buffer[len++] = ' ';
                buffer[len++] = c;
            }
            return new string(buffer, 0, len).Trim();
        }

        private static readonly List<NatureEntry> _entries = new List<NatureEntry>();
        private static readonly Dictionary<SpawnPool, NatureEntry> _byPool = new Dictionary<SpawnPool, NatureEntry>();
    }
}
