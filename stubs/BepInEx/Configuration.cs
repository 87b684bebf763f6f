// Stand-in for BepInEx's configuration (BepInEx.Configuration): settings bound to a .cfg file in BepInEx's format
// (sections, "## description" lines, type, default and range comments, "Key = Value"), with values kept in the
// invariant culture, enums by name, ranges clamped and keys that no Bind claims kept and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws an ArgumentException when minValue is not lower than maxValue; this stub
        /// accepts any pair, even a reversed one.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = (T)Clamp(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        public override Type SettingType => typeof(T);

        private object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet; they are written back as they are.</summary>
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx's Bind throws an ArgumentException for a type its TOML converter cannot handle;
        /// this stub binds any T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(null));
            _entries[(section, key)] = entry;
            if (_orphans.Remove((section, key), out string text) && TryParse(text, typeof(T), out object value))
                entry.BoxedValue = value;
            else if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, other keys are kept as orphans.</summary>
        public void Reload()
        {
            _orphans.Clear();
            string section = string.Empty;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var id = (section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(id, out var entry) && TryParse(text, entry.SettingType, out object value))
                        entry.BoxedValue = value;
                    else if (entry == null)
                        _orphans[id] = text;
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var text = new StringBuilder();
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in _entries.Values.Where(e => e.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (line.Length > 0) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Item1 == section))
                    text.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty,
        };

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type.IsEnum)
                    value = Enum.Parse(type, text, true);
                else if (type == typeof(bool))
                    value = bool.Parse(text);
                else
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
