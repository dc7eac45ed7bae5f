// Stand-in for BepInEx's config entries (BepInEx.Configuration): ConfigDefinition, ConfigDescription,
// ConfigEntryBase / ConfigEntry<T> with SettingChanged, AcceptableValueRange<T> (clamps values), and the
// value <-> text conversion of the .cfg file (bool, int, float invariant, string, enums, KeyboardShortcut).
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only null is checked here; BepInEx also throws ArgumentException for a section or key
        /// that has whitespace at either end or contains characters such as '=', '[', ']' or a
        /// newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigValueText.ToText(MinValue, typeof(T)) +
            " to " + ConfigValueText.ToText(MaxValue, typeof(T));
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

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

        internal string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);

        // Sets the value from .cfg text; text that does not parse leaves the value as it is.
        internal abstract void SetSerializedValue(string text, bool raiseEvents);

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(typedValue, clamped)) return;
                typedValue = clamped;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => typedValue;
            set => Value = (T)value;
        }

        /// <summary>
        /// Text that does not parse is dropped silently here, while BepInEx logs a warning naming
        /// the setting and the text.
        /// </summary>
        internal override void SetSerializedValue(string text, bool raiseEvents)
        {
            if (!ConfigValueText.TryParse(text, typeof(T), out object parsed)) return;
            if (raiseEvents) Value = (T)parsed;
            else typedValue = (T)ClampValue(parsed);
        }
    }

    // Text form of the values in the .cfg file.
    internal static class ConfigValueText
    {
        /// <summary>
        /// This stub converts only bool, int, float, string, enums and KeyboardShortcut; BepInEx's
        /// TomlTypeConverter also handles other numeric types such as double, long and byte, so
        /// Bind throws here for some types that BepInEx accepts.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) ||
            type.IsEnum || type == typeof(KeyboardShortcut);

        internal static string ToText(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Escape((string)value ?? string.Empty);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return value?.ToString() ?? string.Empty;
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text ??= string.Empty;
            if (type == typeof(string)) { value = Unescape(text); return true; }
            text = text.Trim();
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                value = b; return true;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                value = i; return true;
            }
            if (type == typeof(float))
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                value = f; return true;
            }
            if (type == typeof(KeyboardShortcut)) { value = KeyboardShortcut.Deserialize(text); return true; }
            if (type.IsEnum)
            {
                if (!Enum.TryParse(type, text, true, out object e)) return false;
                value = e; return true;
            }
            return false;
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
