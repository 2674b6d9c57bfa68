/*
 * Stand-in for BepInEx's configuration (BepInEx.Configuration): ConfigFile reads its .cfg file on
 * creation, binds typed entries keyed by (section, key), and writes every section sorted by name
 * with each entry's description, type, default and value. An entry's value is clamped by its
 * AcceptableValueRange; a change raises SettingChanged and, with SaveOnConfigSet, saves the file.
 * Values are written and read as invariant-culture text (bool as true/false, enums by name).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// ConfigFile reads its file when it is created and keeps values whose (section, key) is not
    /// bound yet. A later Bind hands each such value to a new ConfigEntry, which converts it and
    /// clamps it. Setting Value clamps it, skips a value equal to the current one, then saves (with
    /// SaveOnConfigSet) and raises the file's SettingChanged. Save writes sections in ordinal
    /// order: bound entries with their comment block, then unbound values as they were read.
    /// Section and key are used as given, unlike BepInEx, whose ConfigDefinition throws on
    /// characters such as '=' or brackets.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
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
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// The minimum and maximum are stored unchecked, unlike BepInEx, which throws when the
        /// minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigEntryBase.ToText(MinValue)} to {ConfigEntryBase.ToText(MaxValue)}";
    }

    /// <summary>
    /// These arguments carry nothing here, unlike BepInEx, whose arguments name the changed setting
    /// through ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ToText(BoxedValue);

        /// <summary>Converts the text to the entry's type and sets it (clamped); bad text keeps the value.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryFromText(value, out object v)) BoxedValue = v;
        }

        protected bool TryFromText(string text, out object value)
        {
            try
            {
                value = FromText(text, SettingType);
                return true;
            }
            catch (Exception)
            {
                System.Console.Out.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {text}");
                value = null;
                return false;
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal static string ToText(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Write(StringBuilder sb)
        {
            foreach (string line in Description.Description.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ToText(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            sb.AppendLine($"{Definition.Key} = {GetSerializedValue()}").AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description, string text)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            // A value read from the file is taken (clamped) without raising SettingChanged.
            _value = (T)ClampValue(text != null && TryFromText(text, out object v) ? v : defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Only the file's SettingChanged fires here, whereas in BepInEx the entry also
                // raises its own SettingChanged event.
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for entries nobody has bound (yet); kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Host helper: the first bound entry with this key in any section (case ignored), or null.</summary>
        public ConfigEntryBase Find(string key) => _entries.Values.FirstOrDefault(e => string.Equals(e.Definition.Key, key, StringComparison.OrdinalIgnoreCase));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            _orphans.Remove(def, out string text);
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription, text);
            _entries[def] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file: "[Section]" lines, "Key = Value" lines; '#' lines are comments.</summary>
        public void Reload()
        {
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
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    entry.Write(sb);
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }
    }
}
