// Stand-in for BepInEx 5's BepInEx.Configuration.TomlTypeConverter: values to and from the text of a .cfg
// file, for bool, int, float (invariant culture), string and any enum.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            return type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            Check(valueType);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(string)) return Escape((string)value ?? string.Empty);
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            Check(valueType);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(string)) return Unescape(value);
            return Enum.Parse(valueType, value.Trim(), true);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        private static void Check(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!CanConvert(type)) throw new ArgumentException("No TOML converter for type " + type.FullName, nameof(type));
        }

        // Strings stay on one line of the file.
        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
