// Stand-in for BepInEx's ConfigFile (the real mod loader can't be had here): binds settings and reads, writes and reloads a .cfg text file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    // File layout: optional "## " header lines, then per section "[Section]" followed by, for each setting,
    // "## description" lines, "# Setting type/Default value/Acceptable ..." lines and "Key = Value".
    // Lines read from the file for settings not bound yet are kept and written back on Save.
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object ioLock = new object();
        private readonly BepInPlugin owner;
        private int quiet, noSave;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported (" + configDefinition + ").");
            var acceptable = configDescription?.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != typeof(T))
                throw new ArgumentException("The acceptable values of " + configDefinition + " are for " + acceptable.ValueType.Name + ", not " + typeof(T).Name + ".");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ".");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphans.TryGetValue(configDefinition, out string text))
                {
                    orphans.Remove(configDefinition);
                    // Applying the stored value here never raises SettingChanged. In BepInEx, Bind
                    // sets the orphaned value through the entry too, so a stored value that
                    // differs from the default raises SettingChanged there.
                    quiet++;
                    try { entry.SetSerializedValue(text); }
                    finally { quiet--; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file again; bound settings whose value changed raise SettingChanged. The file is not saved meanwhile.
        public void Reload()
        {
            lock (ioLock)
            {
                // Orphaned values are not cleared before parsing, so a key removed from the file
                // stays and is written back on Save. BepInEx's Reload clears its orphaned entries
                // first.
                var values = Parse(File.ReadAllLines(ConfigFilePath));
                noSave++;
                try
                {
                    foreach (var pair in values)
                    {
                        if (entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                        else orphans[pair.Key] = pair.Value;
                    }
                }
                finally { noSave--; }
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                var rows = entries.Select(pair => (definition: pair.Key, entry: pair.Value, value: pair.Value.GetSerializedValue()))
                    .Concat(orphans.Select(pair => (definition: pair.Key, entry: (ConfigEntryBase)null, value: pair.Value)));
                var text = new StringBuilder();
                if (owner != null)
                    text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").AppendLine(owner.Version.ToString())
                        .Append("## Plugin GUID: ").AppendLine(owner.GUID).AppendLine();
                foreach (var section in rows.GroupBy(row => row.definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                    foreach (var row in section.OrderBy(row => row.definition.Key, StringComparer.Ordinal))
                    {
                        row.entry?.WriteDescription(text);
                        text.Append(row.definition.Key).Append(" = ").AppendLine(row.value).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (quiet > 0) return;
            try { SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)); }
            catch (Exception e) { Log.LogError(e); }
            if (SaveOnConfigSet && noSave == 0) Save();
        }

        private static Dictionary<ConfigDefinition, string> Parse(string[] lines)
        {
            var result = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                result[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            return result;
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
            set => throw new NotSupportedException("Use Bind to add settings.");
        }
        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return entries.Values.ToList(); } }
        public int Count { get { lock (ioLock) return entries.Count; } }
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (ioLock) return entries.Remove(key); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (ioLock) copy = entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.IsReadOnly => false;
        /// <summary>
        /// Adding directly throws NotSupportedException in this stub, while BepInEx throws
        /// InvalidOperationException.
        /// </summary>
        void IDictionary<ConfigDefinition, ConfigEntryBase>.Add(ConfigDefinition key, ConfigEntryBase value) => throw new NotSupportedException("Use Bind to add settings.");
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => throw new NotSupportedException("Use Bind to add settings.");
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Clear() { lock (ioLock) entries.Clear(); }
        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) =>
            TryGetValue(item.Key, out var value) && value == item.Value;
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) =>
            this.ToList().CopyTo(array, arrayIndex);
        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (ioLock) return entries.TryGetValue(item.Key, out var value) && value == item.Value && entries.Remove(item.Key);
        }
    }
}
