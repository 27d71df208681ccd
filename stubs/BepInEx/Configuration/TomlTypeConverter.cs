// Stand-in for BepInEx 5's BepInEx.Configuration.TomlTypeConverter: values to and from the text of a .cfg
// file, for bool, int, float (invariant culture) and any enum.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // Accepts only bool, int, float and enums; BepInEx also converts string, double, long
            // and other primitive types.
            return type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(float);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            Check(valueType);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            Check(valueType);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Enum.Parse(valueType, value.Trim(), true);
        }

        private static void Check(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!CanConvert(type)) throw new ArgumentException("No TOML converter for type " + type.FullName, nameof(type));
        }
    }
}
