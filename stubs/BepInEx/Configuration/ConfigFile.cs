// Stand-in for the BepInEx mod loader: a plug-in's .cfg settings file, its entries and their acceptable values.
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
        public string ConfigFilePath { get; }
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _fileValues = new();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            // Saves only when the file had no value for the key, unlike BepInEx, which saves after
            // every new bind.
            if (_fileValues.TryGetValue((section, key), out var text)) entry.Load(text);
            else Save();
            return entry;
        }

        // Writes every bound entry: sections in order of first bind, keys in bind order.
        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            // Only bound entries are written, so file values for keys never bound are dropped on
            // save; BepInEx keeps such orphaned entries and sorts sections by name.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    foreach (var line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.ToText(e.BoxedValue)).Append("\n\n");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        // Numbers in the invariant culture, enums by name (or number when the value has no name).
        internal static string ToText(object value) =>
            value is Enum ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public override object BoxedValue => _value;

        // The file's text is taken as it is; an unreadable value keeps the default.
        internal void Load(string text)
        {
            // A loaded value is stored without the acceptable-value clamp and a failed parse is
            // silent; BepInEx sets it through the clamped value and logs a warning.
            try { _value = (T)FromText(text, typeof(T)); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException) { }
        }

        public T Value
        {
            get => _value;
            set
            {
                object v = value;
                if (Description.AcceptableValues != null) v = Description.AcceptableValues.Clamp(v, DefaultValue);
                if (EqualityComparer<T>.Default.Equals((T)v, _value)) return;
                _value = (T)v;
                ConfigFile.Save();
            }
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value, object fallback);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }

        internal override object Clamp(object value, object fallback)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override string Describe() => $"# Acceptable value range: From {ConfigEntryBase.ToText(MinValue)} to {ConfigEntryBase.ToText(MaxValue)}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        /// <summary>
        /// An empty list is accepted here, unlike BepInEx, which throws ArgumentException when no
        /// value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        /// <summary>
        /// A value outside the list falls back to the entry's default in this stub, while BepInEx
        /// returns the first acceptable value.
        /// </summary>
        internal override object Clamp(object value, object fallback) => AcceptableValues.Contains((T)value) ? value : fallback;

        internal override string Describe() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigEntryBase.ToText(v)));
    }
}
