/*
 * Plain serializable shapes for the loot JSON file, plus the in-memory LootEntry row. LootStore
 * fills and reads them, storing pools as enum text and ids as ints so out-of-range values can be
 * rejected when loading.
 */
using System;
using System.Collections.Generic;

namespace PEAKNatureItems
{
    /// <summary>
    /// One loot table row: catalog id and weight.
    /// </summary>
    internal sealed class LootEntry
    {
        public ushort Id;
        public int Weight;
        /// <summary>
        /// Set for items missing from the vanilla snapshot or whose weight differs from it.
        /// </summary>
        public bool IsCustom;
        public bool IsVanilla;
    }

    [Serializable]
    internal sealed class SavedLootFile
    {
        public int version = 1;
        public List<SavedPool> pools = new List<SavedPool>();
#pragma warning disable CS0649
        /// <summary>
        /// Baseline weights per pool. Exported presets leave this list empty.
        /// </summary>
        public List<SavedPool> vanilla = new List<SavedPool>();
        public List<SavedFixed> fixedSpawners = new List<SavedFixed>();
        public List<string> seenFixed = new List<string>();
#pragma warning restore CS0649
    }

    [Serializable]
    internal sealed class SavedPool
    {
        public string pool;
        /// <summary>
        /// Loading reads 1 and 2 as a custom chance and 3 as every spot; other values mean vanilla.
        /// </summary>
        public int copyRoll;
        public int eachCopy;
        public List<SavedWeight> weights = new List<SavedWeight>();
        public List<int> removed = new List<int>();
        /// <summary>1-5, applies to this world's spawner rows for the pool.</summary>
        public int multiplier = 1;
        // -1 means didn't touch the number. Otherwise the % chance the tickbox sets.
        public int spawnChance = -1;
        /// <summary>
        /// -1 means no chance was saved. With a custom roll, loading then uses 100.
        /// </summary>
        public int copyChance = -1;
    }

    [Serializable]
    internal sealed class SavedFixed
    {
        public string prefab;
        public string replace;
        /// <summary>
        /// Copy variety as an int. Only 1 and 2 are read back.
        /// </summary>
        public int mix;
#pragma warning disable CS0649
        public List<SavedPick> picks;
#pragma warning restore CS0649
        public int multiplier = 1;
    }

    [Serializable]
    internal sealed class SavedPick
    {
        public string name;
        /// <summary>
        /// Default for picks saved without a weight. Loading also treats non-positive weights as
        /// this default.
        /// </summary>
        public int weight = 100;
    }

    [Serializable]
    internal sealed class SavedWeight
    {
        public int id;
        public int weight;
    }
}
