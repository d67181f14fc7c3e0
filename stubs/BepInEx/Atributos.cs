// Stand-in for BepInEx's plugin attributes (BepInPlugin, BepInDependency).
using System;
namespace BepInEx
{
    /// <summary>
    /// Plugin and dependency attributes that keep the GUID, name, flags and parsed version they are
    /// given; a version string that System.Version cannot parse leaves that version null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version v;
            Version = Version.TryParse(version, out v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        // A hard dependency on at least this version of the plugin.
        public Version MinimumVersion { get; protected set; }

        public BepInDependency(string guid, string minimumDependencyVersion) : this(guid)
        {
            Version v;
            MinimumVersion = Version.TryParse(minimumDependencyVersion, out v) ? v : null;
        }
    }
}
