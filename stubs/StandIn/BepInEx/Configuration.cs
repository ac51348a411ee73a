// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry): plain, written from what the mod calls; not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; equal by value, so it can key a dictionary.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? "";
            Key = key ?? "";
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other is not null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return a is null ? b is null : a.Equals(b); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigFile.ToText(BoxedValue); }

        /// <summary>Sets the value from file text; text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string text)
        {
            object value;
            try { value = ConfigFile.FromText(text, SettingType); }
            catch (Exception) { return; }
            BoxedValue = value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnValueSet();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// A real .cfg file: "[Section]" headers, "key = value" lines, "## description", "# Setting type:" and
    /// "# Default value:" comments above each bound entry. Lines no Bind claims are kept in OrphanedEntries and
    /// written back by Save.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Lines of the file that no Bind claimed: definition -> value text.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException("Setting " + definition + " is already bound with type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                Load(entry, text);
                OrphanedEntries.Remove(definition);
            }
            _entries[definition] = entry;
            _order.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the other lines become the orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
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
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) Load(entry, value);
                else OrphanedEntries[definition] = value;
            }
        }

        /// <summary>Writes every bound entry and every orphaned line, grouped by section.</summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _order)
                if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (ConfigDefinition d in OrphanedEntries.Keys)
                if (!sections.Contains(d.Section)) sections.Add(d.Section);

            var sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _order.Where(x => x.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description))
                        foreach (string d in e.Description.Replace("\r", "").Split('\n'))
                            sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (KeyValuePair<ConfigDefinition, string> o in OrphanedEntries.Where(x => x.Key.Section == section))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnValueSet()
        {
            if (!_loading && SaveOnConfigSet) Save();
        }

        private void Load(ConfigEntryBase entry, string text)
        {
            _loading = true;
            try { entry.SetSerializedValue(text); }
            finally { _loading = false; }
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
