// Stand-in for BepInEx 5's BepInEx.Configuration.ConfigDefinition: a setting's section and key, equal by both.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        // Characters that would break a line of the .cfg file.
        private const string Forbidden = "=\n\r[]#";

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Length == 0 || value.Trim() != value || value.IndexOfAny(Forbidden.ToCharArray()) >= 0)
                throw new ArgumentException("Not a valid config " + name + ": '" + value + "'", name);
        }

        /// <summary>
        /// Only this typed Equals compares section and key; Equals(object) and == compare
        /// references here, unlike BepInEx, which overrides both.
        /// </summary>
        public bool Equals(ConfigDefinition other)
        {
            return other is object && Section == other.Section && Key == other.Key;
        }

        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }
}
