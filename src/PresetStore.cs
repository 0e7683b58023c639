/*
 * Saves, loads, lists and deletes named presets as JSON files in a NaturePresets folder, using
 * LootJson to convert between text and the SavedLootFile that LootStore exports and applies. Named
 * operations first pass the name through Sanitize, so the file name may differ from the typed
 * name, and every operation calls EnsureFolder, which caches the folder path in _folder. A load
 * applies a file only when LootStore.FileHasEdits accepts it. File errors are caught and returned
 * as messages through an out parameter, or logged, rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PEAKNatureItems
{
    /// <summary>
    /// Saves each preset as its own JSON file in a NaturePresets folder next
    /// to the plugin DLL.
    /// </summary>
    internal static class PresetStore
    {
        /// <summary>
        /// The default preset lives in default.json, which SaveDefaultQuiet and TryLoadDefault
        /// build by path directly.
        /// </summary>
        public const string DefaultName = "default";

        /// <summary>
        /// This stays null until EnsureFolder succeeds, which is why callers check it before
        /// building paths.
        /// </summary>
        private static string _folder;

        public static void Initialize()
        {
            EnsureFolder();
        }

        public static List<string> ListNames()
        {
            var names = new List<string>();
            EnsureFolder();
            // If the folder is unavailable, the result is an empty list rather than an error.
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder)) return names;
            try
            {
                string[] files = Directory.GetFiles(_folder, "*.json");
                for (int i = 0; i < files.Length; i++)
                    names.Add(Path.GetFileNameWithoutExtension(files[i]));
                // After a case-insensitive sort, the default preset is moved to the front; def > 0
                // skips both "absent" (-1) and "already first" (0). For example,
                // ["alpha","Default","zeta"] becomes ["Default","alpha","zeta"].
                names.Sort(StringComparer.OrdinalIgnoreCase);
                int def = names.FindIndex(n => IsDefaultName(n));
                if (def > 0)
                {
                    string d = names[def];
                    names.RemoveAt(def);
                    names.Insert(0, d);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to list presets: " + ex.Message);
            }
            return names;
        }

        /// <summary>Saves the plugin's current pool/spawner edits to a preset.</summary>
        public static bool Save(string name, out string error)
        {
            error = null;
            // The typed name is turned into a file name, so "a/b" is saved as a_b.json.
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Type a name for this preset first.";
                return false;
            }

            EnsureFolder();
            if (string.IsNullOrEmpty(_folder))
            {
                error = "Could not create the NaturePresets folder next to the plugin.";
                return false;
            }

            try
            {
                // An existing preset with the same name is overwritten. Unlike SaveDefaultQuiet,
                // this writes even when nothing is edited.
                string path = Path.Combine(_folder, safe + ".json");
                var file = LootStore.ExportUserFile();
                File.WriteAllText(path, LootJson.ToJson(file));
                Plugin.LogInfo("Saved preset " + safe + " (" + (file.pools != null ? file.pools.Count : 0) + " pools) to " + path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to save preset: " + ex.Message;
                Plugin.LogError(error);
                return false;
            }
        }

        public static bool Load(string name, out string error)
        {
            error = null;
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Pick a preset to load.";
                return false;
            }

            EnsureFolder();
            string path = Path.Combine(_folder ?? string.Empty, safe + ".json");
            if (!File.Exists(path))
            {
                error = "No preset named \"" + safe + "\".";
                return false;
            }

            try
            {
                string json = File.ReadAllText(path);
                var file = LootJson.FromJson(json);
                // A file without edits is rejected before ApplyUserFile, so the current settings
                // stay untouched.
                if (!LootStore.FileHasEdits(file))
                {
                    error = "Preset \"" + safe + "\" has no pool edits.";
                    return false;
                }

                LootStore.ApplyUserFile(file);
                Plugin.LogDebug("Loaded preset " + safe + " from " + path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to load preset: " + ex.Message;
                Plugin.LogError(error);
                return false;
            }
        }

        public static bool SaveDefault()
        {
            string error;
            // The error text is discarded; callers only learn success or failure.
            return Save(DefaultName, out error);
        }

        public static void SaveDefaultQuiet()
        {
            try
            {
                EnsureFolder();
                if (string.IsNullOrEmpty(_folder)) return;
                var file = LootStore.ExportUserFile();
                // When there are no edits, the existing default.json is left as it is rather than
                // replaced.
                if (!LootStore.FileHasEdits(file)) return;
                string path = Path.Combine(_folder, "default.json");
                File.WriteAllText(path, LootJson.ToJson(file));
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to save default preset: " + ex.Message);
            }
        }

        public static bool TryLoadDefault()
        {
            EnsureFolder();
            string path = Path.Combine(_folder ?? string.Empty, "default.json");
            if (!File.Exists(path)) return false;
            try
            {
                var file = LootJson.FromJson(File.ReadAllText(path));
                // Returns false when the file is missing, has no edits, or fails to parse; in
                // every such case nothing is applied.
                if (!LootStore.FileHasEdits(file)) return false;
                LootStore.ApplyUserFile(file);
                Plugin.LogInfo("Loaded last-used nature settings from the default preset.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to load the default preset: " + ex.Message);
                return false;
            }
        }

        public static bool Delete(string name, out string error)
        {
            error = null;
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Pick a preset to delete.";
                return false;
            }

            // The default name is compared after sanitizing and ignoring case, so "DEFAULT" is
            // refused as well.
            if (IsDefaultName(safe))
            {
                error = "The default preset is updated automatically when you close the menu.";
                return false;
            }

            EnsureFolder();
            string path = Path.Combine(_folder ?? string.Empty, safe + ".json");
            if (!File.Exists(path))
            {
                error = "No preset named \"" + safe + "\".";
                return false;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to delete preset: " + ex.Message;
                Plugin.LogError(error);
                return false;
            }
        }

        public static bool IsDefaultName(string name)
        {
            return string.Equals(Sanitize(name), DefaultName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Characters below 32 and any the platform forbids in file names become '_'. The result is
        /// trimmed and cut to 40 characters, then trimmed again. For example, "  a/b  " gives
        /// "a_b", and a whitespace-only name gives "".
        /// </summary>
        public static string Sanitize(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            char[] invalid = Path.GetInvalidFileNameChars();
            var chars = name.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                bool bad = c < 32;
                if (!bad)
                {
                    for (int j = 0; j < invalid.Length; j++)
                    {
                        if (c == invalid[j]) { bad = true; break; }
                    }
                }
                if (bad) chars[i] = '_';
            }

            string result = new string(chars).Trim();
            if (result.Length > 40) result = result.Substring(0, 40).Trim();
            return result;
        }

        private static void EnsureFolder()
        {
            // Skips the work when the cached folder still exists, and rebuilds it if it was
            // deleted while running.
            if (!string.IsNullOrEmpty(_folder) && Directory.Exists(_folder)) return;
            try
            {
                string myLocation = typeof(Plugin).Assembly.Location;
                // Assembly.Location can be empty, for example for an assembly loaded from bytes;
                // in that case BepInEx's plugin path is used instead.
                string myFolder = string.IsNullOrEmpty(myLocation) ? null : Path.GetDirectoryName(myLocation);
                if (string.IsNullOrEmpty(myFolder))
                    myFolder = BepInEx.Paths.PluginPath;

                _folder = Path.Combine(myFolder, "NaturePresets");
                // CreateDirectory does nothing when the folder already exists. On failure _folder
                // may hold a path that was never created, and the next call tries again.
                Directory.CreateDirectory(_folder);
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to create NaturePresets folder: " + ex.Message);
            }
        }
    }
}
