// Stand-in for BepInEx's ConfigFile (BepInEx.Configuration): binds typed entries to a .cfg text file,
// reads the file on construction (values of keys not bound yet are kept as orphans, so that a later
// Bind reads them), Remove drops a key, Save writes sections, descriptions and `key = value` lines
// (orphans included), SaveOnConfigSet saves whenever a value changes, SettingChanged reports changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new();
        private readonly BepInPlugin ownerMetadata;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin metadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            ownerMetadata = metadata;
            if (File.Exists(ConfigFilePath)) ReadFile();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!ConfigValueText.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException($"AcceptableValues of {configDefinition} are for {configDescription.AcceptableValues.ValueType}, not {typeof(T)}.");

            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{configDefinition} is already bound with type {existing.SettingType}.");
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphanedEntries.TryGetValue(configDefinition, out string text))
            {
                entry.SetSerializedValue(text, false);
                orphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        // Drops a bound or orphaned key; it is gone from the file at the next save.
        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key) | orphanedEntries.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        /// <summary>
        /// Nothing here takes a lock; BepInEx runs Save and Reload under a lock, so calls from
        /// several threads can behave differently in this stub.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            if (ownerMetadata != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(ownerMetadata.Name)
                  .Append(" v").Append(ownerMetadata.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(ownerMetadata.GUID).Append('\n').Append('\n');
            }

            var rows = entries.Keys.Select(d => (def: d, entry: entries[d], text: (string)null))
                .Concat(orphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append(']').Append('\n');
                foreach (var row in section.OrderBy(r => r.def.Key, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    if (row.entry == null)
                    {
                        sb.Append(row.def.Key).Append(" = ").Append(row.text).Append('\n');
                        continue;
                    }
                    ConfigEntryBase e = row.entry;
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        sb.Append("## ").Append(e.Description.Description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigValueText.ToText(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (e.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(row.def.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                sb.Append('\n');
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));
        }

        // Reads `[Section]` and `key = value` lines; '#' lines are comments.
        private void ReadFile()
        {
            // BepInEx does this in its public Reload, which first clears the orphaned values and
            // afterwards raises ConfigReloaded; this stub reads only once, from the constructor,
            // and raises no such event.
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
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value, true);
                else orphanedEntries[def] = value;
            }
        }
    }
}
