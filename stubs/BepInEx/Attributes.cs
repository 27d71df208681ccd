// Stand-in for BepInEx 5's plugin attributes (BepInEx.BepInPlugin, BepInEx.BepInDependency).
using System;

namespace BepInEx
{
    /// <summary>
    /// Plugin metadata attributes that are read by reflection. Unlike BepInEx, which keeps a
    /// dependency's GUID and flags, this stub's dependency attribute ignores both and stores
    /// nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        internal static BepInPlugin FromType(Type type)
        {
            var attributes = type.GetCustomAttributes(typeof(BepInPlugin), false);
            return attributes.Length > 0 ? (BepInPlugin)attributes[0] : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }
}
