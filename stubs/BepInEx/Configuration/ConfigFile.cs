// Stand-in for BepInEx's ConfigFile: binds settings, keeps unknown lines as orphaned entries, saves and reloads the .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Lines of the file that no Bind claimed yet (read by reflection as "OrphanedEntries").
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            _ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string currentSection = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var definition = new ConfigDefinition(currentSection, split[0].Trim());
                    string value = split[1].Trim();
                    ConfigEntryBase entry;
                    if (Entries.TryGetValue(definition, out entry))
                        entry.SetSerializedValue(value);
                    else
                        OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directoryName = Path.GetDirectoryName(ConfigFilePath);
                if (directoryName != null) Directory.CreateDirectory(directoryName);

                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                        writer.WriteLine();
                    }

                    var todas = Entries.Select(x => new { x.Key, entry = x.Value, value = x.Value.GetSerializedValue() })
                        .Concat(OrphanedEntries.Select(x => new { x.Key, entry = (ConfigEntryBase)null, value = x.Value }));

                    foreach (var seccion in todas.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + seccion.Key + "]");
                        foreach (var e in seccion)
                        {
                            writer.WriteLine();
                            e.entry?.WriteDescription(writer);
                            writer.WriteLine(e.Key.Key + " = " + e.value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        private ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                ConfigEntryBase existente;
                // An existing entry bound with another type makes this cast throw
                // InvalidCastException, where BepInEx throws an ArgumentException saying the
                // setting exists with a different type.
                if (Entries.TryGetValue(configDefinition, out existente))
                    return (ConfigEntry<T>)existente;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;

                string valorGuardado;
                if (OrphanedEntries.TryGetValue(configDefinition, out valorGuardado))
                {
                    OrphanedEntries.Remove(configDefinition);
                    entry.SetSerializedValue(valorGuardado);
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// This only saves, because unlike BepInEx the stub has no SettingChanged event to raise.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copia;
            lock (_ioLock) copia = Entries.ToList();
            return copia.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
