// Stand-in for BepInEx's configuration system (BepInEx.Configuration): a .cfg file of
// "[Section]" groups and "Key = Value" lines with "##"/"#" comments, typed entries bound to it,
// value ranges that clamp, change events, saving on every change and reloading from disk.
// Values of string, bool, enum and the number types are supported (numbers in invariant culture).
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

        public ConfigDefinition(string section, string key)
        {
            Section = Check(section, "section", "[]\r\n");
            Key = Check(key, "key", "=\r\n");
        }

        static string Check(string text, string what, string forbidden)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text) || text.IndexOfAny(forbidden.ToCharArray()) >= 0 || text.StartsWith("#"))
                throw new ArgumentException("Invalid config " + what + ": '" + text + "'");
            return text;
        }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        /// <summary>The nearest acceptable value to value.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The "#" comment line written above the entry in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null || maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("The range's maximum must not be below its minimum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value) =>
            value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("The acceptable values of " + definition + " are not of type " + settingType.Name);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the .cfg file writes it.</summary>
        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        /// <summary>Parses text as the .cfg file would (FormatException when it can't) and sets it.</summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigText.Read(value, SettingType);

        // For the ServerSync stand-in: a server value covers the entry's own (local) value, which
        // stays what the file keeps and what comes back on release.
        internal abstract object LocalValue { get; }
        internal abstract void SetServerValue(object value);
        internal abstract void ReleaseServerValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value, _local;
        private bool _serverHeld;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Raised after Value has really changed.</summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// Setting clamps through the description's acceptable values; a real change saves the file
        /// (when SaveOnConfigSet) and raises SettingChanged. While a server value holds the entry,
        /// a set changes only the local value kept in the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (_serverHeld)
                {
                    if (Same(_local, value)) return;
                    _local = value;
                    ConfigFile.OnValueSet();
                    return;
                }
                if (Same(_value, value)) return;
                _value = value;
                ConfigFile.OnValueSet();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override object LocalValue => _serverHeld ? _local : _value;

        internal override void SetServerValue(object value)
        {
            if (!_serverHeld) { _local = _value; _serverHeld = true; }
            SetEffective(Clamp((T)value));
        }

        internal override void ReleaseServerValue()
        {
            if (!_serverHeld) return;
            _serverHeld = false;
            SetEffective(_local);
        }

        private void SetEffective(T value)
        {
            if (Same(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }

        private static bool Same(T a, T b) => EqualityComparer<T>.Default.Equals(a, b);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose entries are not bound (yet); they are written back as read.
        private Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private int _quiet;

        public string ConfigFilePath { get; }
        /// <summary>When true, every change of a value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>The bound entry; KeyNotFoundException when there is none.</summary>
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    definition + " is already bound with type " + existing.SettingType.Name);
            if (!ConfigText.Supports(typeof(T)))
                throw new ArgumentException("Config values of type " + typeof(T).Name + " are not supported");

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_unbound.TryGetValue(definition, out string text))
            {
                _unbound.Remove(definition);
                _quiet++;
                try { SetFromFile(entry, text); } finally { _quiet--; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again and sets every bound entry whose value there differs (raising its
        /// SettingChanged). The file is not rewritten by this.
        /// </summary>
        public void Reload()
        {
            var read = new Dictionary<ConfigDefinition, string>();
            if (File.Exists(ConfigFilePath))
            {
                string section = null;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || string.IsNullOrEmpty(section)) continue;
                    try { read[new ConfigDefinition(section, line.Substring(0, eq))] = line.Substring(eq + 1).Trim(); }
                    catch (ArgumentException) { }
                }
            }

            _quiet++;
            try
            {
                foreach (ConfigEntryBase entry in _entries.Values.ToList())
                    if (read.TryGetValue(entry.Definition, out string text))
                    {
                        read.Remove(entry.Definition);
                        SetFromFile(entry, text);
                    }
            }
            finally { _quiet--; }
            _unbound = read;
        }

        /// <summary>Writes every entry, grouped by section, with its description comments.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append('\n').Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");

            var all = _entries.Keys.Concat(_unbound.Keys);
            foreach (var section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (!_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        sb.Append(definition.Key).Append(" = ").Append(_unbound[definition]).Append("\n\n");
                        continue;
                    }
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    sb.Append(definition.Key).Append(" = ").Append(ConfigText.Write(entry.LocalValue, entry.SettingType)).Append("\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnValueSet()
        {
            if (SaveOnConfigSet && _quiet == 0) Save();
        }

        /// <summary>
        /// Parse failures are caught here and logged, so a bad value in the file keeps the entry's
        /// current value. Outside this method, SetSerializedValue in this stub throws, unlike
        /// BepInEx, whose SetSerializedValue catches a parse failure itself and only logs a
        /// warning.
        /// </summary>
        private void SetFromFile(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                UnityEngine.Debug.LogWarning("[Config] " + Path.GetFileName(ConfigFilePath) + ": \"" + text + "\" is not a valid " +
                    entry.SettingType.Name + " for [" + entry.Definition.Section + "] " + entry.Definition.Key + "; keeping " + entry.GetSerializedValue());
            }
        }
    }

    /// <summary>How a value of each supported type is written in and read from a .cfg file.</summary>
    internal static class ConfigText
    {
        internal static bool Supports(Type type) =>
            type == typeof(string) || type.IsEnum || type == typeof(decimal) ||
            (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type));

        internal static string Write(object value, Type type)
        {
            if (type == typeof(string))
                return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (text == null) throw new FormatException("No value");
            if (type == typeof(string)) return Unescape(text);
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
