// Stand-in for BepInEx 5's ConfigEntryBase and ConfigEntry<T> (BepInEx.Configuration): one bound setting of
// a ConfigFile; a change is clamped, saved when the file's SaveOnConfigSet is on, and raises SettingChanged.
using System;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription(string.Empty);
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("The acceptable values are not of the setting's type " + settingType.Name);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from the file's text; text that does not convert leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored."
                    + " Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        /// <summary>
        /// Every line ends with \n on any platform, unlike BepInEx, whose save writes with
        /// WriteLine and so uses Environment.NewLine.
        /// </summary>
        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                sb.Append("## ").Append(Description.Description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // For a [Flags] enum no line about setting several values at once is written, unlike
            // BepInEx, which adds one after the acceptable values.
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType).Distinct())).Append('\n');
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
