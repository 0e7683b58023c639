// Stand-in for BepInEx, written for this project: ConfigFile, ConfigEntry<T> and
// ConfigDefinition, the plain INI-style .cfg file a plug-in binds its settings to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _sync = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Entries read from the file that nothing has bound yet: { section, key, raw value }.
        private readonly List<string[]> _unbound = new List<string[]>();

        public ConfigFile(string configFilePath)
        {
            ConfigFilePath = configFilePath;
            if (!File.Exists(configFilePath)) return;
            string section = "";
            foreach (string rawLine in File.ReadAllLines(configFilePath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    string key = line.Substring(0, equals).Trim();
                    _unbound.RemoveAll(e => e[0] == section && e[1] == key);
                    _unbound.Add(new[] { section, key, line.Substring(equals + 1).Trim() });
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Returns the setting section/key, valued from the file when the file holds a readable
        /// value; a setting the file lacks is written to it at once.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_sync)
            {
                ConfigEntryBase existing = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
                if (existing != null) return (ConfigEntry<T>)existing;

                ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
                _entries.Add(entry);
                string[] stored = _unbound.Find(e => e[0] == section && e[1] == key);
                if (stored == null)
                {
                    Save();
                    return entry;
                }
                _unbound.Remove(stored);
                // An unreadable value leaves the default in place and logs nothing, whereas
                // BepInEx logs a warning that the stored value could not be parsed and is ignored.
                object parsed = Parse(stored[2], typeof(T));
                if (parsed != null) entry.Value = (T)parsed;
                return entry;
            }
        }

        /// <summary>Writes every setting back to the file; unbound ones keep their raw text.</summary>
        public void Save()
        {
            lock (_sync)
            {
                List<string> sections = new List<string>();
                _entries.ForEach(e => { if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section); });
                _unbound.ForEach(e => { if (!sections.Contains(e[0])) sections.Add(e[0]); });

                StringBuilder text = new StringBuilder();
                text.AppendLine("## Settings file written by the BepInEx stand-in loader");
                foreach (string section in sections)
                {
                    text.AppendLine().AppendLine("[" + section + "]");
                    foreach (ConfigEntryBase entry in _entries.FindAll(e => e.Definition.Section == section))
                    {
                        text.AppendLine().AppendLine("## " + (entry.Description ?? "").Replace("\r", "").Replace("\n", "\n## "));
                        text.AppendLine("# Default value: " + ToText(entry.BoxedDefaultValue));
                        text.AppendLine(entry.Definition.Key + " = " + ToText(entry.BoxedValue));
                    }
                    foreach (string[] stored in _unbound.FindAll(e => e[0] == section))
                    {
                        text.AppendLine().AppendLine(stored[1] + " = " + stored[2]);
                    }
                }

                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private static string ToText(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : (value ?? "").ToString();
        }

        // Returns null when the text cannot be read as the type.
        private static object Parse(string raw, Type type)
        {
            try
            {
                if (type == typeof(string)) return raw;
                if (type == typeof(bool)) return bool.Parse(raw);
                if (type.IsEnum) return Enum.Parse(type, raw, true);
                return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>The section and key that name one setting.</summary>
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    /// <summary>The part of a setting that does not depend on its value type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, string description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; }

        public abstract object BoxedDefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, description)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here only stores it, whereas the BepInEx setter also raises SettingChanged
        /// and, with SaveOnConfigSet on (its default), writes the file again.
        /// </summary>
        public T Value { get; set; }

        public T DefaultValue { get; }

        public override object BoxedValue => Value;

        public override object BoxedDefaultValue => DefaultValue;
    }
}
