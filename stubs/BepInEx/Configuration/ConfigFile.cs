// Stand-in for BepInEx 5's BepInEx.Configuration.ConfigFile: binds settings and really writes and reads its
// .cfg file. Lines that match no bound setting are kept as orphaned entries and written back on save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly object _lock = new object();
        // Bound entries in the order they were bound, which is the order they are written in.
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>On: every change of a value, and every new binding, writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Lines of the file that no bound setting claims, by section and key, with their value text.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase bound))
                {
                    // A binding of another type throws ArgumentException here; BepInEx casts the
                    // bound entry instead, so it fails with InvalidCastException.
                    return bound as ConfigEntry<T> ?? throw new ArgumentException("The setting " + configDefinition
                        + " is already bound with type " + bound.SettingType.Name);
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                _order.Add(entry);
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    OrphanedEntries.Remove(configDefinition);
                    entry.SetSerializedValue(text);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            lock (_lock)
            {
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
                }
                // Sections come in the order their first entry was bound, then sections that hold
                // only orphans; BepInEx instead sorts sections by name.
                var sections = _order.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct();
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in _order.Where(e => e.Definition.Section == section))
                        entry.Write(sb);
                    foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                        sb.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>Reads the file: values of bound settings are set, other lines become orphaned entries.</summary>
        private void Load()
        {
            lock (_lock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition def;
                    try
                    {
                        def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    }
                    catch (ArgumentException)
                    {
                        // A section or key that ConfigDefinition rejects only skips its line here;
                        // BepInEx does not catch this, so such a line makes its reload throw.
                        continue;
                    }
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
        }

        /// <summary>
        /// Only saves and ignores the changed entry; BepInEx's ConfigFile also raises its own
        /// SettingChanged event with that entry, which this stub lacks.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
