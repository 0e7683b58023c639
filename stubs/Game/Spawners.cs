// Stand-in for the game's spawners (pool and single-item spawners, berry bushes and vines, ground
// spawners, luggage) and their spawn tracking, written for this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Peak
{
    public interface ISpawner
    {
        SpawnedItemTracker SpawnTracker { get; }

        List<PhotonView> TrySpawnItems();
    }

    /// <summary>Remembers what a spawner has spawned, across respawns.</summary>
    public class SpawnedItemTracker
    {
        private readonly List<PhotonView> _items = new List<PhotonView>();

        /// <summary>True once the spawner has spawned at least once.</summary>
        public bool HasSpawnHistory { get; private set; }

        public void TrackSpawnedItems(List<PhotonView> spawnedItems)
        {
            HasSpawnHistory = true;
            if (spawnedItems == null)
            {
                return;
            }

            for (int i = 0; i < spawnedItems.Count; i++)
            {
                PhotonView view = spawnedItems[i];
                if (view != null && !_items.Contains(view))
                {
                    _items.Add(view);
                }
            }
        }

        /// <summary>Tracked items that still exist, in spawn order.</summary>
        public List<PhotonView> GetLiveItems()
        {
            return _items.FindAll(view => view != null);
        }
    }
}

public static class SpawnerExtensions
{
    public static bool HasSpawnTracking(this ISpawner spawner, out SpawnedItemTracker tracker)
    {
        tracker = spawner != null ? spawner.SpawnTracker : null;
        return tracker != null;
    }
}

public class SpawnEntry
{
    public GameObject prefab;
    public int weight = 1;
}

public class SpawnList
{
    public List<SpawnEntry> items = new List<SpawnEntry>();
}

public class Spawner : MonoBehaviour, ISpawner
{
    public enum SpawnMode
    {
        SingleItem,
        SpawnPool
    }

    public SpawnMode spawnMode = SpawnMode.SpawnPool;
    public SpawnPool spawnPool;
    public bool isHeightBasedSpawnPool;
    /// <summary>Height-based spawners use heightPools[floor(y / heightPerPool)], clamped.</summary>
    public SpawnPool[] heightPools;
    public float heightPerPool = 100f;
    public GameObject spawnedObjectPrefab;
    public SpawnList spawns;
    public float baseSpawnChance = 1f;
    public bool isKinematic;
    public bool spawnTransformIsSpawnerTransform;
    public Transform spawnUpTowardsTarget;

    private readonly SpawnedItemTracker _tracker = new SpawnedItemTracker();

    public bool isSingleItem => spawnMode == SpawnMode.SingleItem;

    public bool isSpawnPool => spawnMode == SpawnMode.SpawnPool;

    public SpawnedItemTracker SpawnTracker => _tracker;

    /// <summary>The pool this spawner rolls: its height row when height-based, else spawnPool.</summary>
    public SpawnPool GetSpawnPool()
    {
        if (!isHeightBasedSpawnPool || heightPools == null || heightPools.Length == 0 || heightPerPool <= 0f)
        {
            return spawnPool;
        }

        int row = Mathf.FloorToInt(transform.position.y / heightPerPool);
        return heightPools[Mathf.Clamp(row, 0, heightPools.Length - 1)];
    }

    /// <summary>The spawn spots: the child transforms, or the spawner itself when it has none.</summary>
    public List<Transform> GetSpawnSpots()
    {
        List<Transform> spots = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.gameObject.activeSelf)
            {
                spots.Add(child);
            }
        }

        if (spots.Count == 0)
        {
            spots.Add(transform);
        }

        return spots;
    }

    /// <summary>Rolls the spawn chance (value below chance spawns), spawns and records the result.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        if ((!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode) || Random.value >= baseSpawnChance)
        {
            return new List<PhotonView>();
        }

        // A spawn whose error was swallowed by a patch comes back as null.
        List<PhotonView> spawned = SpawnItems(GetSpawnSpots()) ?? new List<PhotonView>();
        _tracker.TrackSpawnedItems(spawned);
        return spawned;
    }

    /// <summary>Single item: one object at the first spot. Otherwise one object per spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<Transform> spots = UsableSpots(spawnSpots);
        return SpawnOnSpots(spots, GetObjectsToSpawn(isSingleItem ? 1 : spots.Count));
    }

    /// <summary>
    /// The prefabs for one spawn: the single prefab repeated, else weighted picks from the spawn
    /// list when it has entries, else rolls from the loot tables of GetSpawnPool().
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetObjectsToSpawn(int spawnCount)
    {
        List<GameObject> objects = new List<GameObject>();
        if (isSingleItem)
        {
            for (int i = 0; i < spawnCount && spawnedObjectPrefab != null; i++)
            {
                objects.Add(spawnedObjectPrefab);
            }

            return objects;
        }

        if (spawns != null && spawns.items != null && spawns.items.Count > 0)
        {
            for (int i = 0; i < spawnCount; i++)
            {
                GameObject picked = PickFromSpawnList(spawns.items);
                if (picked == null)
                {
                    break;
                }

                objects.Add(picked);
            }

            return objects;
        }

        return LootData.GetRandomItems(GetSpawnPool(), spawnCount);
    }

    /// <summary>Places objects[i] on spots[i]; a placement that fails is left out.</summary>
    protected List<PhotonView> SpawnOnSpots(List<Transform> spots, List<GameObject> objects)
    {
        List<PhotonView> spawned = new List<PhotonView>();
        for (int i = 0; i < objects.Count && i < spots.Count; i++)
        {
            Item item = PlaceItem(objects[i], spots[i]);
            if (item != null)
            {
                spawned.Add(item.photonView);
            }
        }

        return spawned;
    }

    /// <summary>At the spot (with its rotation when spawnTransformIsSpawnerTransform), facing the target.</summary>
    protected virtual Item PlaceItem(GameObject prefab, Transform spot)
    {
        Quaternion rotation = spawnTransformIsSpawnerTransform ? spot.rotation : Quaternion.identity;
        Item item = InstantiateItem(prefab, spot.position, rotation);
        if (item != null)
        {
            FaceItem(item, spawnTransformIsSpawnerTransform);
            if (isKinematic)
            {
                FreezeBuffered(item);
            }
        }

        return item;
    }

    /// <summary>Instantiates a prefab as a room item, or returns null when that fails.</summary>
    protected static Item InstantiateItem(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject instance = prefab != null ? PhotonNetwork.InstantiateItemRoom(prefab.name, position, rotation, true) : null;
        return instance != null ? instance.GetComponent<Item>() : null;
    }

    /// <summary>Freezes the item where it is, for everyone including later joiners.</summary>
    protected static void FreezeBuffered(Item item)
    {
        item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);
    }

    /// <summary>Points the item up toward the target, then spins it about its own up axis.</summary>
    protected void FaceItem(Item item, bool randomSpin)
    {
        if (spawnUpTowardsTarget != null)
        {
            item.transform.up = (spawnUpTowardsTarget.position - item.transform.position).normalized;
        }

        if (randomSpin)
        {
            item.transform.Rotate(Vector3.up, Random.Range(0f, 360f), Space.Self);
        }
    }

    protected static List<Transform> UsableSpots(List<Transform> spawnSpots)
    {
        return spawnSpots != null ? spawnSpots.FindAll(spot => spot != null) : new List<Transform>();
    }

    /// <summary>A random choice of count distinct spots.</summary>
    protected static List<Transform> PickSpots(List<Transform> spots, int count)
    {
        List<Transform> pool = new List<Transform>(spots);
        count = Mathf.Clamp(count, 0, pool.Count);
        for (int i = 0; i < count; i++)
        {
            int j = Random.Range(i, pool.Count);
            Transform swap = pool[i];
            pool[i] = pool[j];
            pool[j] = swap;
        }

        return pool.GetRange(0, count);
    }

    /// <summary>
    /// A berry count: the range ends are rounded, then Lerp(low, high + 1, value^pow) is floored,
    /// so a pow above 1 leans toward the low end. Clamped to the range and to the spots.
    /// </summary>
    protected static int RollBerryCount(Vector2 range, float pow, int spotCount)
    {
        int low = Mathf.RoundToInt(range.x);
        int high = Mathf.Max(low, Mathf.RoundToInt(range.y));
        float t = Mathf.Pow(Random.value, pow > 0f ? pow : 1f);
        int count = Mathf.Clamp(Mathf.FloorToInt(Mathf.Lerp(low, high + 1, t)), low, high);
        return Mathf.Clamp(count, 0, spotCount);
    }

    private static GameObject PickFromSpawnList(List<SpawnEntry> entries)
    {
        List<SpawnEntry> usable = entries.FindAll(entry => entry != null && entry.prefab != null && entry.weight > 0);
        int total = 0;
        usable.ForEach(entry => total += entry.weight);
        float roll = Random.value * total;
        for (int i = 0; i < usable.Count; i++)
        {
            roll -= usable[i].weight;
            if (roll < 0f || i == usable.Count - 1)
            {
                return usable[i].prefab;
            }
        }

        return null;
    }
}

/// <summary>A bush: a few berries hang on randomly chosen spots.</summary>
public class BerryBush : Spawner
{
    public Vector2 possibleBerries = new Vector2(1f, 3f);
    public float randomPow = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<Transform> spots = UsableSpots(spawnSpots);
        List<Transform> chosen = PickSpots(spots, RollBerryCount(possibleBerries, randomPow, spots.Count));
        return SpawnOnSpots(chosen, GetObjectsToSpawn(chosen.Count));
    }

    protected override Item PlaceItem(GameObject prefab, Transform spot)
    {
        Item item = InstantiateItem(prefab, spot.position, spot.rotation);
        if (item != null)
        {
            FaceItem(item, true);
            FreezeBuffered(item);
        }

        return item;
    }
}

/// <summary>A vine: berries hang below randomly chosen spots, offset in world space.</summary>
public class BerryVine : Spawner
{
    public Vector2 possibleBerries = new Vector2(1f, 3f);
    public float randomPow = 1f;
    public Vector3 spawnOffsetWorldSpace;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<Transform> spots = UsableSpots(spawnSpots);
        List<Transform> chosen = PickSpots(spots, RollBerryCount(possibleBerries, randomPow, spots.Count));
        return SpawnOnSpots(chosen, GetObjectsToSpawn(chosen.Count));
    }

    protected override Item PlaceItem(GameObject prefab, Transform spot)
    {
        Quaternion yaw = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        Item item = InstantiateItem(prefab, spot.position + spawnOffsetWorldSpace, yaw);
        if (item != null)
        {
            FreezeBuffered(item);
        }

        return item;
    }
}

/// <summary>Places items on the terrain below randomly chosen spots.</summary>
public class GroundPlaceSpawner : Spawner
{
    public Vector2 possibleItems = new Vector2(1f, 2f);

    /// <summary>The count is Random.Range(floor(x), floor(y) + 1), at most one per spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<Transform> spots = UsableSpots(spawnSpots);
        int low = Mathf.FloorToInt(possibleItems.x);
        int high = Mathf.Max(low, Mathf.FloorToInt(possibleItems.y));
        List<Transform> chosen = PickSpots(spots, Random.Range(low, high + 1));
        return SpawnOnSpots(chosen, GetObjectsToSpawn(chosen.Count));
    }

    /// <summary>Cast down from the spot onto the terrain; no ground below, no item.</summary>
    protected override Item PlaceItem(GameObject prefab, Transform spot)
    {
        RaycastHit hit;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        if (!Physics.Raycast(spot.position, -transform.up, out hit, 100f, mask))
        {
            return null;
        }

        Item item = InstantiateItem(prefab, hit.point, HelperFunctions.GetRandomRotationWithUp(hit.normal));
        if (item != null)
        {
            item.SetKinematicNetworked(true);
        }

        return item;
    }
}

/// <summary>A suitcase; its contents come from a luggage pool, one item per spot.</summary>
public class Luggage : Spawner
{
}

/// <summary>A fixed prop spawner: one prefab at its own pose.</summary>
public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public bool isKinematic;

    private readonly SpawnedItemTracker _tracker = new SpawnedItemTracker();

    public SpawnedItemTracker SpawnTracker => _tracker;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> spawned = new List<PhotonView>();
        if ((!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode) || prefab == null)
        {
            return spawned;
        }

        GameObject instance = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation, true);
        Item item = instance != null ? instance.GetComponent<Item>() : null;
        if (item != null)
        {
            if (isKinematic)
            {
                item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, item.transform.position, item.transform.rotation);
            }

            spawned.Add(item.photonView);
        }

        _tracker.TrackSpawnedItems(spawned);
        return spawned;
    }
}
