// Small working replacement of BepInEx's configuration: ConfigFile with Bind, Save, Reload and
// SaveOnConfigSet, typed ConfigEntry values and the SettingChanged events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Only trims the section and key; BepInEx also throws ArgumentException when either
        /// contains characters it forbids, such as '=', '[', ']' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section.Trim(); Key = key.Trim(); }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Holds only the text; BepInEx's ConfigDescription also carries AcceptableValues and Tags, so
    /// no value bound here is ever clamped or range-checked, and Save writes no acceptable range.
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; }

        /// <summary>
        /// Accepts a setting of any type; BepInEx throws ArgumentException when its TOML type
        /// converter cannot handle the type, so a bind that works here can fail there.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Serialize(BoxedValue);
        internal string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        /// <summary>Sets the value from its text; text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                Type type = SettingType;
                BoxedValue = type == typeof(string) ? value
                    : type.IsEnum ? Enum.Parse(type, value, true)
                    : type == typeof(bool) ? bool.Parse(value)
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                Console.WriteLine("[Warning:   BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);

        /// <summary>Takes a value read from the file without raising SettingChanged or saving.</summary>
        internal void Load(string text)
        {
            ConfigFile.Loading = true;
            try { SetSerializedValue(text); }
            finally { ConfigFile.Loading = false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description) { value = defaultValue; }
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.Loading) return;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        internal bool Loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries.Add(entry);
            if (orphaned.TryGetValue(definition, out string text))
            {
                entry.Load(text);
                orphaned.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values, the rest are kept for later binds.</summary>
        public void Reload()
        {
            orphaned.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals));
                string value = line.Substring(equals + 1).Trim();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (entry != null) entry.Load(value);
                else orphaned[definition] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every section in order with each entry's description, type, default and value.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            if (owner != null) lines.Add("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + Environment.NewLine + "## Plugin GUID: " + owner.GUID + Environment.NewLine);
            var sections = entries.Select(e => e.Definition.Section).Concat(orphaned.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]" + Environment.NewLine);
                foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0) lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + entry.Serialize(entry.DefaultValue));
                    if (entry.SettingType.IsEnum) lines.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue() + Environment.NewLine);
                }
                foreach (var pair in orphaned.Where(p => p.Key.Section == section)) lines.Add(pair.Key.Key + " = " + pair.Value + Environment.NewLine);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
