// Stand-in for Jotunn's network-compatibility and synchronization attributes.
using System;
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped, whereas Jotunn's attribute keeps them for its version check.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness version) { }
    }

    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness mode) { }
    }
}
