/*
 * Starts the mod under BepInEx. Awake binds four config entries, initializes the pool catalog,
 * loot store, presets and menu in that order, applies the assembly's Harmony patches, and starts a
 * coroutine that polls until the item database can be catalogued. Each non-additive scene load
 * resets the spawn budget, ensures loot defaults in the airport and level scenes, picks up newly
 * loaded items and remembers the scene's fixed spawners. The static helpers read config through
 * Instance and fall back to defaults or Unity's own log when it is null.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PEAKNatureItems
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("PEAK.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "telvedex.PEAK_Nature_Items";
        public const string PluginName = "PEAK Nature Items";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Each static helper checks it for null.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Re-exposes the protected base logger publicly, so the static log helpers can write
        /// through Instance.
        /// </summary>
        public new ManualLogSource Logger
        {
            get { return base.Logger; }
        }

        public ConfigEntry<bool> DebugLogs;
        public ConfigEntry<bool> ShowPauseMenuButton;
        public ConfigEntry<KeyCode> MenuKey;
        public ConfigEntry<KeyCode> MenuModifier;

        private Harmony _harmony;
        private Coroutine _catalogCoroutine;

        private void Awake()
        {
            Instance = this;
            DebugLogs = Config.Bind(
                "General",
                "DebugLogs",
                false,
                "Log which spawn path each nature object uses. Leave off unless you are diagnosing a problem."
            );
            ShowPauseMenuButton = Config.Bind(
                "General",
                "ShowPauseMenuButton",
                true,
                "Show the Nature Items button on the pause menu. The hotkey still works if this is off."
            );
            MenuKey = Config.Bind(
                "General",
                "MenuKey",
                KeyCode.N,
                "Open the in-game nature loot menu (used with MenuModifier). Also available from the pause menu."
            );
            MenuModifier = Config.Bind(
                "General",
                "MenuModifier",
                KeyCode.LeftControl,
                "Optional modifier for the loot menu. Default LeftControl (Ctrl+N). Set to None to use MenuKey alone. LeftControl also accepts RightControl."
            );

            // Item rows are not built here. WaitForItemCatalog keeps retrying until the database
            // yields items.
            NatureCatalog.Refresh();
            LootStore.Initialize();
            PresetStore.Initialize();
            PresetStore.TryLoadDefault();
            NatureMenu.EnsureCreated();
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The handle is kept so OnDestroy can stop the coroutine.
            _catalogCoroutine = StartCoroutine(WaitForItemCatalog());

            Logger.LogInfo(
                PluginName
                    + " v"
                    + PluginVersion
                    + " loaded ("
                    + NatureCatalog.Count
                    + " world pools). Open with "
                    + FormatHotkey()
                    + " or the pause menu. Item Weights and Item Spawn Pools in the old config are unused — loot is edited in the menu. Custom items show up from the game's item list. Chaos Items runs still roll SpawnPool.All and skip these tables. Only the host rolls new spawns."
            );
        }

        private void Update()
        {
            if (IsMenuHotkeyDown())
                NatureMenu.Toggle();
        }

        /// <summary>
        /// True only on the frame the main key goes down while the modifier is held. Control, Alt
        /// and Shift accept either side, so a LeftControl setting also matches RightControl.
        /// </summary>
        internal bool IsMenuHotkeyDown()
        {
            // Don't toggle the menu while the player is rebinding in the same frame.
            if (NatureMenu.IsListeningForHotkey)
                return false;

            // Null config entries fall back to the default Ctrl+N.
            KeyCode menuKey = MenuKey != null ? MenuKey.Value : KeyCode.N;
            // A main key of None turns the hotkey off entirely.
            if (menuKey == KeyCode.None)
                return false;

            KeyCode modifier = MenuModifier != null ? MenuModifier.Value : KeyCode.LeftControl;
            // A None modifier makes the main key work alone.
            if (modifier == KeyCode.None)
                return Input.GetKeyDown(menuKey);

            bool modDown = Input.GetKey(modifier);
            if (modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl)
            {
                modDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            }
            else if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt)
            {
                modDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            }
            else if (modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift)
            {
                modDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }

            return modDown && Input.GetKeyDown(menuKey);
        }

        /// <summary>
        /// Saves the default preset on quit. Errors are swallowed so shutdown continues.
        /// </summary>
        private void OnApplicationQuit()
        {
            try
            {
                PresetStore.SaveDefault();
            }
            catch { }
        }

        private void OnDestroy()
        {
            // Each teardown step has its own try, so one failure does not skip the rest. The scene
            // handler and patches are removed before Instance is cleared.
            try { PresetStore.SaveDefault(); }
            catch { }
            try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
            try { NatureMenu.DestroyInstance(); } catch { }
            try { _harmony?.UnpatchSelf(); } catch { }
            if (_catalogCoroutine != null)
                StopCoroutine(_catalogCoroutine);
            // Clears Instance only if it still points at this plugin.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Tries once at once, then after each 0.25 s wait. elapsed adds the wait length per retry,
        /// so the 120 s budget allows about 480 retries before it warns and stops.
        /// </summary>
        private IEnumerator WaitForItemCatalog()
        {
            if (ItemCatalog.TryRefresh())
            {
                OnCatalogReady();
                yield break;
            }

            float elapsed = 0f;
            while (!ItemCatalog.TryRefresh())
            {
                elapsed += 0.25f;
                if (elapsed > 120f)
                {
                    Logger.LogWarning("Item database never loaded. The loot picker cannot list items.");
                    yield break;
                }
                yield return new WaitForSeconds(0.25f);
            }

            OnCatalogReady();
        }

        /// <summary>
        /// Runs once items exist. It captures or builds loot defaults and then tells the menu; the
        /// log says whether snapshots were already present.
        /// </summary>
        private void OnCatalogReady()
        {
            LootStore.TryEnsureDefaults();
            NatureMenu.OnCatalogReady();
            Logger.LogInfo(
                "Loaded " + ItemCatalog.Count + " live items for the nature loot menu."
                + (LootStore.HasVanillaSnapshot
                    ? " Saved world defaults are ready."
                    : " Vanilla defaults load in the Airport or after the first climb, then persist.")
            );
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored, so only full scene changes reset budgets and rescan.
            if (mode == LoadSceneMode.Additive)
                return;

            NatureSpawnPatches.ResetExtraBudget();
            NatureMenu.OnAfterSceneLoad();
            // Loot defaults are ensured again only for the "Airport" scene and scene names
            // containing "Level_".
            if (IsAirportOrLevel(scene.name))
                LootStore.TryEnsureDefaults();

            // Comparing the counts before and after the refresh shows how many items the new scene
            // added. Refresh errors are swallowed.
            int before = ItemCatalog.Count;
            try { ItemCatalog.TryRefresh(); } catch { }
            if (ItemCatalog.Count > before)
                Logger.LogInfo(
                    "Found " + (ItemCatalog.Count - before) + " more item(s) after scene load ("
                    + ItemCatalog.Count + " total)."
                );

            // Spawners are noted before PersistNewFixedNames, so new prop names found in this
            // scene are saved during the same load, and the menu is refreshed after both.
            NatureSpawnPatches.RememberFixedSpawners();
            LootStore.PersistNewFixedNames();
            NatureMenu.OnCatalogReady();
            NatureSpawnPatches.DumpScene(scene.name);
        }

        private static bool IsAirportOrLevel(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
                return false;
            // Example: "Airport" and any name containing "level_" in any letter case match.
            return sceneName.Equals("Airport", StringComparison.OrdinalIgnoreCase)
                || sceneName.IndexOf("Level_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsDebug
        {
            get { return Instance != null && Instance.DebugLogs != null && Instance.DebugLogs.Value; }
        }

        public static void SetDebug(bool enabled)
        {
            if (Instance == null || Instance.DebugLogs == null)
                return;
            Instance.DebugLogs.Value = enabled;
            Instance.Config.Save();
            LogInfo("[PNI] Debug logs " + (enabled ? "ON" : "OFF"));
        }

        public static KeyCode GetMenuKey()
        {
            return Instance != null && Instance.MenuKey != null ? Instance.MenuKey.Value : KeyCode.N;
        }

        public static KeyCode GetMenuModifier()
        {
            return Instance != null && Instance.MenuModifier != null
                ? Instance.MenuModifier.Value
                : KeyCode.LeftControl;
        }

        public static bool GetShowPauseMenuButton()
        {
            // Shows the button when no plugin or config entry exists.
            return Instance == null || Instance.ShowPauseMenuButton == null || Instance.ShowPauseMenuButton.Value;
        }

        public static void SetShowPauseMenuButton(bool enabled)
        {
            if (Instance == null || Instance.ShowPauseMenuButton == null)
                return;
            Instance.ShowPauseMenuButton.Value = enabled;
            Instance.Config.Save();
            LogInfo("[PNI] Pause menu button " + (enabled ? "ON" : "OFF"));
        }

        public static void SetMenuKey(KeyCode key)
        {
            // None is refused for the main key, so the hotkey cannot be switched off this way.
            if (Instance == null || Instance.MenuKey == null || key == KeyCode.None)
                return;
            Instance.MenuKey.Value = key;
            Instance.Config.Save();
            LogInfo("[PNI] Menu key set to " + FormatHotkey());
        }

        public static void SetMenuModifier(KeyCode key)
        {
            if (Instance == null || Instance.MenuModifier == null)
                return;
            // Unlike the main key, the modifier accepts None, which lets the main key work alone.
            Instance.MenuModifier.Value = key;
            Instance.Config.Save();
            LogInfo("[PNI] Menu key set to " + FormatHotkey());
        }

        public static string FormatHotkey()
        {
            KeyCode key = GetMenuKey();
            KeyCode mod = GetMenuModifier();
            if (mod == KeyCode.None)
                return PrettyKey(key);
            return PrettyKey(mod) + " + " + PrettyKey(key);
        }

        /// <summary>
        /// Named keys get short labels. Example: Alpha5 becomes "5" and Keypad7 becomes "Num 7";
        /// other keys return Unity's enum name.
        /// </summary>
        public static string PrettyKey(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.None:
                    return "None";
                case KeyCode.LeftControl:
                    return "Left Ctrl";
                case KeyCode.RightControl:
                    return "Right Ctrl";
                case KeyCode.LeftAlt:
                    return "Left Alt";
                case KeyCode.RightAlt:
                    return "Right Alt";
                case KeyCode.LeftShift:
                    return "Left Shift";
                case KeyCode.RightShift:
                    return "Right Shift";
                case KeyCode.Return:
                    return "Enter";
                case KeyCode.Escape:
                    return "Esc";
                case KeyCode.Backspace:
                    return "Backspace";
                case KeyCode.Delete:
                    return "Delete";
                case KeyCode.Space:
                    return "Space";
            }

            string name = key.ToString();
            if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6)
                return name.Substring(5);
            if (name.StartsWith("Keypad", StringComparison.Ordinal))
                return "Num " + name.Substring("Keypad".Length);
            return name;
        }

        /// <summary>
        /// Falls back to Unity's console with a prefix when no plugin instance exists.
        /// </summary>
        public static void LogInfo(string message)
        {
            if (Instance != null)
                Instance.Logger.LogInfo(message);
            else
                UnityEngine.Debug.Log("[PEAK Nature Items] " + message);
        }

        /// <summary>Chatty but silent unless the config entry is on.</summary>
        public static void LogDebug(string message)
        {
            // Drops the message entirely when debug logging is off or no instance exists;
            // otherwise it logs at info level.
            if (Instance != null && Instance.DebugLogs != null && Instance.DebugLogs.Value)
                Instance.Logger.LogInfo(message);
        }

        public static void LogError(string message)
        {
            if (Instance != null)
                Instance.Logger.LogError(message);
            else
                UnityEngine.Debug.LogError("[PEAK Nature Items] " + message);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declares the runtime's access-check attribute inside this assembly. The constructor stores
    /// nothing, because an attribute's argument lives in its metadata.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
