// Stand-in for the game's items and item database (and Zorro.Core's singleton assets), written
// for this project: a dozen invented item prefabs kept outside any scene.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    /// <summary>An asset with one shared instance; Instance stays null until the asset is loaded.</summary>
    public abstract class SingletonAsset<T> where T : SingletonAsset<T>
    {
        private static T _instance;

        public static T Instance => _instance;

        protected static void SetInstance(T asset)
        {
            _instance = asset;
        }
    }
}

public class ItemUIData
{
    public string itemName;
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();

    public PhotonView photonView => GetComponent<PhotonView>();

    /// <summary>True once the item has been frozen in place (hanging on a bush, lying on a shelf).</summary>
    public bool IsKinematic { get; private set; }

    public string GetName()
    {
        return UIData != null && !string.IsNullOrEmpty(UIData.itemName) ? UIData.itemName : name;
    }

    /// <summary>Freezes or frees the item for everyone, at its current pose.</summary>
    public void SetKinematicNetworked(bool value)
    {
        PhotonView view = photonView;
        if (view == null)
        {
            SetKinematicRPC(value, transform.position, transform.rotation);
            return;
        }

        view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, value, transform.position, transform.rotation);
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        IsKinematic = value;
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
    public List<Item> Objects = new List<Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        ItemDatabase db = Instance;
        return db != null && db.itemLookup.TryGetValue(itemID, out item) && item != null;
    }

    /// <summary>Finds an item by its prefab name, exact case first.</summary>
    public static bool TryGetItem(string prefabName, out Item item)
    {
        item = null;
        ItemDatabase db = Instance;
        if (db == null || string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        item = db.Objects.Find(candidate => candidate != null && candidate.gameObject.name == prefabName)
               ?? db.Objects.Find(candidate => candidate != null
                                               && string.Equals(candidate.gameObject.name, prefabName, StringComparison.OrdinalIgnoreCase));
        return item != null;
    }

    /// <summary>Loads the database once: builds every item prefab and registers it with Photon.</summary>
    public static void EnsureLoaded()
    {
        if (Instance != null)
        {
            return;
        }

        SetInstance(new ItemDatabase());
        RegisterItem("Flare", 1, "Flare", Rarity.Uncommon, SpawnPool.LuggageCommon);
        RegisterItem("Shell Big", 2, "Big Shell", Rarity.Uncommon, SpawnPool.Shoreline);
        RegisterItem("Lantern", 3, "Lantern", Rarity.Rare, SpawnPool.LuggageCommon);
        RegisterItem("Compass", 4, "Compass", Rarity.Uncommon, SpawnPool.LuggageCommon | SpawnPool.UnusedDrift);
        RegisterItem("Winterberry Yellow", 5, "Yellow Winterberry", Rarity.Common, SpawnPool.Thicket | SpawnPool.Creeper);
        RegisterItem("Berry Crimson", 6, "Crimson Berry", Rarity.Common, SpawnPool.Thicket);
        RegisterItem("Berry Dusk", 7, "Dusk Berry", Rarity.Uncommon, SpawnPool.Thicket | SpawnPool.Creeper);
        RegisterItem("Vine Gourd", 8, "Vine Gourd", Rarity.Rare, SpawnPool.Creeper);
        RegisterItem("ShelfShroom", 9, "Shelf Shroom", Rarity.Common, SpawnPool.Meadow | SpawnPool.Grotto);
        RegisterItem("HealingPuffShroom", 10, "Healing Puff Shroom", Rarity.Uncommon, SpawnPool.Grotto);
        RegisterItem("Stone Smooth", 11, "Smooth Stone", Rarity.Common, SpawnPool.Meadow | SpawnPool.Shoreline);
        RegisterItem("Stone Banded", 12, "Banded Stone", Rarity.Rare, SpawnPool.Meadow);
    }

    /// <summary>
    /// Adds one item prefab (Item, PhotonView, LootData) to the loaded database, as add-ons do
    /// for their own items. It joins the loot tables at the next PopulateLootData.
    /// </summary>
    public static Item RegisterItem(string prefabName, ushort itemID, string displayName, Rarity rarity, SpawnPool spawnLocations)
    {
        ItemDatabase db = Instance;
        if (db == null)
        {
            throw new InvalidOperationException("The item database is not loaded; call ItemDatabase.EnsureLoaded first.");
        }

        if (db.itemLookup.ContainsKey(itemID))
        {
            throw new ArgumentException("Item id " + itemID + " is already taken.", nameof(itemID));
        }

        GameObject prefab = new GameObject(prefabName);
        // Marked first, so the components below get no life-cycle calls.
        UnityEngine.Object.MarkAsPrefab(prefab);
        prefab.AddComponent<PhotonView>();
        Item item = prefab.AddComponent<Item>();
        item.itemID = itemID;
        item.UIData = new ItemUIData { itemName = displayName };
        LootData loot = prefab.AddComponent<LootData>();
        loot.Rarity = rarity;
        loot.spawnLocations = spawnLocations;

        db.itemLookup[itemID] = item;
        db.Objects.Add(item);
        PhotonNetwork.RegisterPrefab(prefab);
        return item;
    }
}
