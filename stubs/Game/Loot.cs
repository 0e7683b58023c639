// Stand-in for the game's loot tables (spawn pools, rarities, LootData), written for this project:
// per-pool weight tables filled from each item's LootData and rolled with UnityEngine.Random.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

[System.Flags]
public enum SpawnPool
{
    None = 0,
    Thicket = 1 << 0,
    Creeper = 1 << 1,
    Meadow = 1 << 2,
    Grotto = 1 << 3,
    Shoreline = 1 << 4,
    UnusedDrift = 1 << 5,
    LuggageCommon = 1 << 6,
    RespawnCoffin = 1 << 7,
    All = Thicket | Creeper | Meadow | Grotto | Shoreline | UnusedDrift | LuggageCommon | RespawnCoffin
}

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Mythic
}

public class LootData : MonoBehaviour
{
    /// <summary>pool -> item id -> weight, filled by PopulateLootData; null until its first call.</summary>
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    public static Dictionary<Rarity, int> RarityWeights = new Dictionary<Rarity, int>
    {
        { Rarity.Common, 50 },
        { Rarity.Uncommon, 25 },
        { Rarity.Rare, 10 },
        { Rarity.Mythic, 3 }
    };

    /// <summary>Per rolled pool, a copy of its table without invalid ids, sorted by id.</summary>
    public static Dictionary<SpawnPool, List<KeyValuePair<ushort, int>>> cachedSpawnPoolCopy =
        new Dictionary<SpawnPool, List<KeyValuePair<ushort, int>>>();

    /// <summary>Per rolled pool, the running weight totals of its copy, which each roll searches.</summary>
    public static Dictionary<SpawnPool, List<int>> cachedSpawnPoolWorking = new Dictionary<SpawnPool, List<int>>();

    /// <summary>Ids found in the tables that no item in the database answers to.</summary>
    public static HashSet<ushort> cachedInvalidSpawns = new HashSet<ushort>();

    public Rarity Rarity;
    public SpawnPool spawnLocations;

    /// <summary>
    /// Rebuilds every pool's table: each item goes into each single pool flag of its
    /// spawnLocations with the weight of its rarity.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        ClearCaches();
        ItemDatabase db = ItemDatabase.Instance;
        if (db == null)
        {
            Debug.LogWarning("PopulateLootData: the item database is not loaded.");
            return;
        }

        for (int i = 0; i < db.Objects.Count; i++)
        {
            Item item = db.Objects[i];
            LootData data = item != null ? item.GetComponent<LootData>() : null;
            int weight;
            if (data == null || !RarityWeights.TryGetValue(data.Rarity, out weight) || weight <= 0)
            {
                continue;
            }

            for (int bit = 0; bit < 31; bit++)
            {
                SpawnPool flag = (SpawnPool)(1 << bit);
                if ((data.spawnLocations & flag) == 0)
                {
                    continue;
                }

                Dictionary<ushort, int> table;
                if (!AllSpawnWeightData.TryGetValue(flag, out table))
                {
                    table = new Dictionary<ushort, int>();
                    AllSpawnWeightData[flag] = table;
                }

                table[item.itemID] = weight;
            }
        }
    }

    /// <summary>One weighted roll from the pool's table; null when the table is empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject GetRandomItem(SpawnPool spawnPool)
    {
        int index = RollIndex(spawnPool);
        return index < 0 ? null : PrefabOf(cachedSpawnPoolCopy[spawnPool][index].Key);
    }

    /// <summary>Count independent weighted rolls from the pool; an empty table gives an empty list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<GameObject> GetRandomItems(SpawnPool spawnPool, int count)
    {
        List<GameObject> result = new List<GameObject>();
        for (int n = 0; n < count; n++)
        {
            int index = RollIndex(spawnPool);
            if (index < 0)
            {
                break;
            }

            GameObject prefab = PrefabOf(cachedSpawnPoolCopy[spawnPool][index].Key);
            if (prefab != null)
            {
                result.Add(prefab);
            }
        }

        return result;
    }

    private static void ClearCaches()
    {
        cachedSpawnPoolCopy.Clear();
        cachedSpawnPoolWorking.Clear();
        cachedInvalidSpawns.Clear();
    }

    /// <summary>
    /// Fills the caches for a pool: its table copy and running totals. A combined flag merges the
    /// tables of its single flags, keeping an item's highest weight.
    /// </summary>
    private static void CachePool(SpawnPool spawnPool)
    {
        Dictionary<ushort, int> merged = new Dictionary<ushort, int>();
        foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> pool in AllSpawnWeightData ?? new Dictionary<SpawnPool, Dictionary<ushort, int>>())
        {
            bool wanted = pool.Key == spawnPool || (pool.Key != SpawnPool.None && (spawnPool & pool.Key) == pool.Key);
            if (!wanted || pool.Value == null)
            {
                continue;
            }

            foreach (KeyValuePair<ushort, int> entry in pool.Value)
            {
                int old;
                if (entry.Value > 0 && (!merged.TryGetValue(entry.Key, out old) || old < entry.Value))
                {
                    merged[entry.Key] = entry.Value;
                }
            }
        }

        List<KeyValuePair<ushort, int>> copy = new List<KeyValuePair<ushort, int>>();
        foreach (KeyValuePair<ushort, int> entry in merged)
        {
            Item item;
            if (ItemDatabase.TryGetItem(entry.Key, out item))
            {
                copy.Add(entry);
            }
            else if (cachedInvalidSpawns.Add(entry.Key))
            {
                Debug.LogWarning("Loot table of " + spawnPool + " names unknown item id " + entry.Key + ".");
            }
        }

        copy.Sort((a, b) => a.Key.CompareTo(b.Key));
        List<int> totals = new List<int>(copy.Count);
        int running = 0;
        for (int i = 0; i < copy.Count; i++)
        {
            running += copy[i].Value;
            totals.Add(running);
        }

        cachedSpawnPoolCopy[spawnPool] = copy;
        cachedSpawnPoolWorking[spawnPool] = totals;
    }

    /// <summary>Index of one weighted pick in the pool's cached copy, or -1 for an empty table.</summary>
    private static int RollIndex(SpawnPool spawnPool)
    {
        List<int> totals;
        if (!cachedSpawnPoolCopy.ContainsKey(spawnPool) || !cachedSpawnPoolWorking.TryGetValue(spawnPool, out totals))
        {
            CachePool(spawnPool);
            totals = cachedSpawnPoolWorking[spawnPool];
        }

        if (totals.Count == 0)
        {
            return -1;
        }

        float roll = Random.value * totals[totals.Count - 1];
        for (int i = 0; i < totals.Count; i++)
        {
            if (roll < totals[i])
            {
                return i;
            }
        }

        // Random.value can be exactly 1, which lands on the last boundary.
        return totals.Count - 1;
    }

    private static GameObject PrefabOf(ushort itemID)
    {
        Item item;
        return ItemDatabase.TryGetItem(itemID, out item) ? item.gameObject : null;
    }
}
