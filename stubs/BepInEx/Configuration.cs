// Stand-in for BepInEx 5 (the mod loader), a small working replacement: config files (.cfg)
// with bound entries, descriptions, acceptable value ranges and conversion of the supported types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file. It is read once at construction; Save writes every bound entry and keeps,
    /// in their sections, the entries read from the file that nothing has bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly object gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a bound section and key again returns the same entry; a value read from the file is taken.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("The acceptable values of " + section + "." + key + " are not of type " + typeof(T).Name + ".");
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (gate)
            {
                if (entries.TryGetValue(definition, out var bound))
                    return bound as ConfigEntry<T> ?? throw new ArgumentException(definition + " is already bound as " + bound.SettingType.Name + ".");
                unbound.TryGetValue(definition, out string stored);
                unbound.Remove(definition);
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""), stored);
                entries.Add(definition, entry);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            lock (gate)
            {
                var text = new StringWriter { NewLine = "\n" };
                if (owner != null)
                {
                    text.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.WriteLine("## Plugin GUID: " + owner.GUID + "\n");
                }
                foreach (string section in entries.Keys.Concat(unbound.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section + "]\n");
                    foreach (var entry in entries.Values.Where(e => e.Definition.Section == section)) entry.Write(text);
                    foreach (var pair in unbound.Where(p => p.Key.Section == section)) text.WriteLine(pair.Key.Key + " = " + pair.Value + "\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        /// <summary>Reads "[Section]" and "Key = Value" lines; lines starting with # are comments.</summary>
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) unbound[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored as given here; BepInEx's ConfigDefinition throws
        /// ArgumentException for surrounding whitespace and for characters such as =, [, ] or a
        /// line break in either name.
        /// </summary>
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
            => (Description, AcceptableValues) = (description ?? throw new ArgumentNullException(nameof(description)), acceptableValues);
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the .cfg.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            (MinValue, MaxValue) = (minValue, maxValue);
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString()
            => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
            => (ConfigFile, Definition, SettingType, DefaultValue, Description) = (configFile, definition, settingType, defaultValue, description);
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>Text that does not convert leaves the value as it is, with a warning.</summary>

        private protected bool TryConvert(string text, out object value)
        {
            // Only format, argument and overflow errors are caught and logged; any other exception
            // goes to the caller, whereas BepInEx logs and ignores any exception when it applies a
            // stored value.
            try { value = TomlTypeConverter.ConvertToValue(text, SettingType); return true; }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Logger.Core.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text);
                value = null;
                return false;
            }
        }

        internal void Write(TextWriter text)
        {
            if (Description.Description.Length > 0) text.WriteLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", "\n## "));
            text.WriteLine("# Setting type: " + SettingType.Name);
            text.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) text.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            text.WriteLine(Definition.Key + " = " + GetSerializedValue() + "\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description, string stored)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            current = Clamp(defaultValue);
            if (stored != null && TryConvert(stored, out object converted)) current = Clamp((T)converted);
        }

        /// <summary>Raised, with the entry as sender, only when a set changes the value.</summary>
        public event EventHandler SettingChanged;

        /// <summary>A set is clamped to the acceptable values; a change is announced and then saved.</summary>
        public T Value
        {
            get => current;
            set
            {
                value = Clamp(value);
                if (Equals(current, value)) return;
                current = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>Text forms of the supported setting types: bool, int, float (invariant), string, enums by name, KeyboardShortcut.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Fewer types are supported than in BepInEx's converter, which also handles other numeric
        /// types such as long and double, so binding one of those throws here.
        /// </summary>
        public static bool CanConvert(Type type)
            => type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new ArgumentException("Type " + valueType + " is not supported by the config system.");
            return value is bool flag ? (flag ? "true" : "false")
                : value is float number ? number.ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value = (value ?? throw new ArgumentNullException(nameof(value))).Trim();
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (!valueType.IsEnum) throw new ArgumentException("Type " + valueType + " is not supported by the config system.");
            object parsed = Enum.Parse(valueType, value, true);
            if (!Enum.IsDefined(valueType, parsed) && !valueType.IsDefined(typeof(FlagsAttribute), false))
                throw new FormatException(value + " is not a value of " + valueType.Name);
            return parsed;
        }
    }
}
