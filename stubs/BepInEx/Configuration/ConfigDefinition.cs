// Stand-in for BepInEx's ConfigDefinition: section + key naming one setting (compared by value).
using System;
namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected, whereas BepInEx also throws on a section or key holding
            // characters such as '=', newlines or brackets.
            if (section == null) throw new ArgumentNullException(nameof(section));
            if (key == null) throw new ArgumentNullException(nameof(key));
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            if (ReferenceEquals(other, null)) return false;
            return string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            unchecked { return (Key.GetHashCode() * 397) ^ Section.GetHashCode(); }
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => Equals(left, right);
        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !Equals(left, right);

        public override string ToString() => Section + "." + Key;
    }
}
