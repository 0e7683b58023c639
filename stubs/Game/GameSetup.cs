// Stand-in for the game's boot, scenes and level generation, written for this project: registers
// the "Airport" and "Level_0" scene builders, spawns a level's loot on its first frame and reports
// what every spawner spawned.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class GameSetup
{
    public const string AirportScene = "Airport";
    public const string LevelScene = "Level_0";

    private static bool _installed;
    private static TMP_FontAsset _gameFont;

    /// <summary>
    /// Boots the game's side: loads the item database, starts offline play as master client and
    /// registers the scenes. Safe to call more than once.
    /// </summary>
    public static void Install()
    {
        ItemDatabase.EnsureLoaded();
        PhotonNetwork.OfflineMode = true;
        // PUN 2 gives PhotonNetwork.IsMasterClient no setter, since offline mode makes the local
        // client the master on its own; this stub lets the flag be set directly instead.
        PhotonNetwork.IsMasterClient = true;
        if (_installed)
        {
            return;
        }

        _installed = true;
        _gameFont = new TMP_FontAsset { name = "GameFont SDF" };
        // Unity's SceneManager has no RegisterScene: real scenes come from the build settings and
        // are authored, not built by code, whereas this stub maps each scene name to a builder
        // method.
        SceneManager.RegisterScene(AirportScene, BuildAirport);
        SceneManager.RegisterScene(LevelScene, BuildLevel);
    }

    /// <summary>Components sorted by object name, then instance id, so every run walks them alike.</summary>
    public static List<T> Sorted<T>(IEnumerable<T> found) where T : Component
    {
        return found.Where(c => c != null).OrderBy(c => c.name, StringComparer.Ordinal)
            .ThenBy(c => c.GetInstanceID()).ToList();
    }

    private static void BuildAirport()
    {
        BuildCommon();
    }

    private static void BuildLevel()
    {
        BuildCommon();
        new GameObject("LevelGenerator").AddComponent<LevelGenerator>();

        const Spawner.SpawnMode Pool = Spawner.SpawnMode.SpawnPool;
        BerryBush bush = MakeSpawner<BerryBush>("BerryBush_Thicket", new Vector3(0f, 0f, 8f), Pool, SpawnPool.Thicket,
            new Vector3(-0.4f, 0.8f, 0f), new Vector3(0.4f, 0.9f, 0.1f), new Vector3(0f, 1.1f, -0.3f), new Vector3(0.1f, 0.6f, 0.4f));
        bush.possibleBerries = new Vector2(1f, 3f);
        bush.randomPow = 1.5f;
        bush.isKinematic = true;

        BerryVine vine = MakeSpawner<BerryVine>("BerryVine_Creeper", new Vector3(6f, 0f, 8f), Pool, SpawnPool.Creeper,
            new Vector3(0f, 2f, 0f), new Vector3(0.3f, 2.3f, 0f), new Vector3(-0.3f, 2.6f, 0f), new Vector3(0.2f, 2.9f, 0f),
            new Vector3(-0.1f, 3.2f, 0f));
        vine.spawns = SpawnListFor(SpawnPool.Creeper);
        vine.possibleBerries = new Vector2(2f, 4f);
        vine.spawnOffsetWorldSpace = new Vector3(0f, -0.3f, 0f);
        vine.isKinematic = true;

        GroundPlaceSpawner meadow = MakeSpawner<GroundPlaceSpawner>("GroundSpawner_Meadow", new Vector3(12f, 0f, 8f), Pool, SpawnPool.Meadow,
            new Vector3(-1f, 1.5f, 0f), new Vector3(1f, 1.5f, 0f), new Vector3(0f, 1.5f, 1f), new Vector3(0f, 1.5f, -1f));
        meadow.spawns = SpawnListFor(SpawnPool.Meadow);
        meadow.possibleItems = new Vector2(1f, 3f);

        GroundPlaceSpawner grotto = MakeSpawner<GroundPlaceSpawner>("GroundSpawner_Grotto", new Vector3(18f, 0f, 8f), Pool, SpawnPool.Grotto,
            new Vector3(-0.8f, 1.2f, 0f), new Vector3(0.8f, 1.2f, 0f), new Vector3(0f, 1.2f, 0.8f));
        grotto.spawns = SpawnListFor(SpawnPool.Grotto);
        grotto.possibleItems = new Vector2(2f, 3f);

        MakeSpawner<Spawner>("Spawner_Shoreline", new Vector3(24f, 0f, 8f), Pool, SpawnPool.Shoreline,
            new Vector3(-0.5f, 0.3f, 0f), new Vector3(0.5f, 0.3f, 0f));
        MakeSpawner<Luggage>("Luggage_Basic", new Vector3(12f, 0f, -6f), Pool, SpawnPool.LuggageCommon,
            new Vector3(-0.3f, 0.4f, 0f), new Vector3(0f, 0.4f, 0f), new Vector3(0.3f, 0.4f, 0f));

        Spawner flare = MakeSpawner<Spawner>("FlareSpawner", new Vector3(0f, 0f, -6f), Spawner.SpawnMode.SingleItem, SpawnPool.None,
            new Vector3(0f, 1f, 0f));
        flare.spawnedObjectPrefab = PrefabNamed("Flare");
        flare.isKinematic = true;
        flare.spawnTransformIsSpawnerTransform = true;

        GameObject shellObject = new GameObject("ShellSpawner");
        shellObject.transform.position = new Vector3(6f, 0.4f, -6f);
        SingleItemSpawner shell = shellObject.AddComponent<SingleItemSpawner>();
        shell.prefab = PrefabNamed("Shell Big");
        shell.isKinematic = true;

        GameObject gourdObject = new GameObject("GourdSpawner");
        gourdObject.transform.position = new Vector3(18f, 0.4f, -6f);
        gourdObject.AddComponent<SingleItemSpawner>().prefab = PrefabNamed("Vine Gourd");
    }

    /// <summary>The game's UI canvas with the pause menu, the player, the cursor handler and the event system.</summary>
    private static void BuildCommon()
    {
        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform));
        canvasObject.AddComponent<Canvas>();
        GUIManager gui = canvasObject.AddComponent<GUIManager>();

        GameObject hud = NewUiObject("HudLabel", canvasObject.transform, Vector2.zero);
        TextMeshProUGUI hudText = hud.AddComponent<TextMeshProUGUI>();
        hudText.font = _gameFont;
        hudText.fontSize = 24f;

        // The page starts closed; it is deactivated before its components are added.
        GameObject pageObject = NewUiObject("PauseMenuMainPage", canvasObject.transform, Vector2.zero);
        pageObject.SetActive(false);
        PauseMenuMainPage page = pageObject.AddComponent<PauseMenuMainPage>();
        GameObject buttons = NewUiObject("Buttons", pageObject.transform, Vector2.zero);
        page.m_resumeButton = MakeButton(buttons.transform, "UI_MainMenuButton_Resume", "RESUME", 75f);
        page.m_settingsButton = MakeButton(buttons.transform, "UI_MainMenuButton_Settings", "SETTINGS", 0f);
        page.m_quitButton = MakeButton(buttons.transform, "UI_MainMenuButton_Quit", "QUIT", -75f);
        gui.pauseMenuMainPage = page;

        new GameObject("Player").AddComponent<Character>();
        new GameObject("CursorHandler").AddComponent<CursorHandler>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
    }

    private static GameObject NewUiObject(string name, Transform parent, Vector2 anchoredPosition)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rect = go.transform as RectTransform;
        if (rect != null)
        {
            rect.anchoredPosition = anchoredPosition;
        }

        return go;
    }

    private static Button MakeButton(Transform parent, string name, string textKey, float y)
    {
        GameObject go = NewUiObject(name, parent, new Vector2(0f, y));
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        GameObject labelObject = NewUiObject("Text", go.transform, Vector2.zero);
        TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
        label.font = _gameFont;
        label.fontSize = 32f;
        label.text = LocalizedText.GetText(textKey);
        labelObject.AddComponent<LocalizedText>().index = textKey;
        return button;
    }

    private static T MakeSpawner<T>(string name, Vector3 position, Spawner.SpawnMode mode, SpawnPool pool, params Vector3[] spots)
        where T : Spawner
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        for (int i = 0; i < spots.Length; i++)
        {
            GameObject spot = new GameObject("Spot_" + i);
            spot.transform.SetParent(go.transform, false);
            spot.transform.localPosition = spots[i];
        }

        T spawner = go.AddComponent<T>();
        spawner.spawnMode = mode;
        spawner.spawnPool = pool;
        return spawner;
    }

    /// <summary>A spawn list of every item whose spawnLocations include the pool, weighted by rarity.</summary>
    private static SpawnList SpawnListFor(SpawnPool pool)
    {
        SpawnList list = new SpawnList();
        List<Item> items = ItemDatabase.Instance.Objects;
        for (int i = 0; i < items.Count; i++)
        {
            LootData data = items[i].GetComponent<LootData>();
            int weight;
            if (data != null && (data.spawnLocations & pool) == pool
                && LootData.RarityWeights.TryGetValue(data.Rarity, out weight) && weight > 0)
            {
                list.items.Add(new SpawnEntry { prefab = items[i].gameObject, weight = weight });
            }
        }

        return list;
    }

    private static GameObject PrefabNamed(string prefabName)
    {
        Item item;
        return ItemDatabase.TryGetItem(prefabName, out item) ? item.gameObject : null;
    }
}

/// <summary>On a level's first frame the master fills the loot tables and runs every spawner once.</summary>
public class LevelGenerator : MonoBehaviour
{
    public bool HasGenerated { get; private set; }

    private void Start()
    {
        if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode)
        {
            return;
        }

        LootData.PopulateLootData();
        foreach (Spawner spawner in GameSetup.Sorted(FindObjectsByType<Spawner>(FindObjectsSortMode.None)))
        {
            Run(spawner);
        }

        foreach (SingleItemSpawner spawner in GameSetup.Sorted(FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None)))
        {
            Run(spawner);
        }

        HasGenerated = true;
    }

    private static void Run(ISpawner spawner)
    {
        try
        {
            spawner.TrySpawnItems();
        }
        catch (Exception ex)
        {
            // One broken spawner must not leave the rest of the level empty.
            Debug.LogError("Spawner " + ((Component)spawner).name + " failed: " + ex);
        }
    }
}

/// <summary>Lists what each spawner in the current scene has spawned, from its tracker.</summary>
public static class SpawnReport
{
    /// <summary>One line per spawner, by name: "Name (Type, pool): item, item" or ": (nothing)".</summary>
    public static List<string> Describe()
    {
        List<Component> spawners = GameSetup.Sorted(Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None)
            .Cast<Component>().Concat(Object.FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None)));

        List<string> lines = new List<string>();
        for (int i = 0; i < spawners.Count; i++)
        {
            Spawner spawner = spawners[i] as Spawner;
            string pool = spawner != null ? spawner.GetSpawnPool().ToString() : "fixed";
            List<string> items = ItemsOf((ISpawner)spawners[i]);
            lines.Add(spawners[i].name + " (" + spawners[i].GetType().Name + ", " + pool + "): "
                      + (items.Count > 0 ? string.Join(", ", items) : "(nothing)"));
        }

        return lines;
    }

    /// <summary>Prefab names of the spawner's tracked items that still exist.</summary>
    public static List<string> ItemsOf(ISpawner spawner)
    {
        List<string> names = new List<string>();
        SpawnedItemTracker tracker;
        if (!SpawnerExtensions.HasSpawnTracking(spawner, out tracker))
        {
            return names;
        }

        List<PhotonView> views = tracker.GetLiveItems();
        for (int i = 0; i < views.Count; i++)
        {
            Item item = views[i].GetComponent<Item>();
            Item prefab;
            if (item != null && ItemDatabase.TryGetItem(item.itemID, out prefab))
            {
                names.Add(prefab.gameObject.name);
            }
            else
            {
                names.Add(views[i].gameObject.name.Replace("(Clone)", string.Empty).Trim());
            }
        }

        return names;
    }
}
