// Stand-in for the BepInEx plugin loader's configuration: a plain .cfg file of sections and
// "key = value" lines, read when opened and written on Save (and on each change of a value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key bound again with another type T gets a second entry in this stub, while
            // BepInEx casts the entry already bound and throws.
            ConfigEntry<T> existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                try { entry.SetSilently((T)ConfigEntryBase.Parse(text, typeof(T))); }
                catch (Exception) { }
            }
            entries.Add(entry);
            // This stub saves on every new bind whatever SaveOnConfigSet says, while BepInEx saves
            // here only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Reload()
        {
            Load();
            // Stored text that fails to parse throws out of Reload in this stub, while BepInEx
            // logs a warning and leaves that entry's value as it was.
            foreach (ConfigEntryBase e in entries)
                if (stored.TryGetValue((e.Definition.Section, e.Definition.Key), out string text)) e.BoxedValue = ConfigEntryBase.Parse(text, e.SettingType);
        }

        public void Save()
        {
            foreach (ConfigEntryBase e in entries) stored[(e.Definition.Section, e.Definition.Key)] = ConfigEntryBase.Format(e.BoxedValue);
            var sb = new StringBuilder();
            foreach (IGrouping<string, (string, string)> section in stored.Keys.GroupBy(k => k.Item1))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach ((string, string) key in section)
                {
                    ConfigEntryBase e = entries.FirstOrDefault(x => x.Definition.Section == key.Item1 && x.Definition.Key == key.Item2);
                    if (!string.IsNullOrEmpty(e?.Description)) sb.Append("## ").AppendLine(e.Description.Replace("\n", "\n## "));
                    if (e != null) sb.Append("# Setting type: ").AppendLine(e.SettingType.Name).Append("# Default value: ").AppendLine(ConfigEntryBase.Format(e.DefaultValue));
                    sb.Append(key.Item2).Append(" = ").AppendLine(stored[key]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Load()
        {
            stored.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.IndexOf('=') is int eq && eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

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

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public string Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value?.ToString() ?? "";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void SetSilently(T v) => value = v;
    }
}
