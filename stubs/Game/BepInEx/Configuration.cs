// Stand-in for BepInEx.Configuration: settings bound from and saved to an INI-style .cfg file ([Section] then Key = Value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// This stub does not check section or key text, unlike BepInEx, whose ConfigDefinition
        /// throws on characters such as '=', brackets or new lines.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\u0000" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        /// <summary>
        /// This stub ignores acceptableValues, so values are never limited or checked. BepInEx
        /// keeps an AcceptableValueBase and clamps values set on the entry.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description ?? ""; Tags = tags; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Parse(text, SettingType); }
            catch (Exception) { Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + text); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// This stub accepts any T, whereas BepInEx throws an ArgumentException when T has no TOML
        /// type converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (entries)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase known)) return (ConfigEntry<T>)known;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                if (orphans.TryGetValue(definition, out string text)) { entry.SetSerializedValue(text); orphans.Remove(definition); }
                // This stub saves on every new binding, unlike BepInEx, which saves here only
                // while SaveOnConfigSet is true.
                Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            lock (entries)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(text); else orphans[def] = text;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n').Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
                var all = entries.Keys.Select(d => d.Section).Concat(orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in all)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (ConfigEntryBase e in entries.Values.Where(v => v.Definition.Section == section).OrderBy(v => v.Definition.Key, StringComparer.Ordinal))
                    {
                        if (e.Description.Description.Length > 0) foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").Append(l).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Serialize(e.DefaultValue)).Append('\n');
                        if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                        sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var o in orphans.Where(o => o.Key.Section == section)) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
