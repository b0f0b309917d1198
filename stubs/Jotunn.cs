// Stand-in for the Jotunn library: its plug-in (for the BepInDependency on Jotunn.Main.ModGuid)
// and the NetworkCompatibility attribute, which only records its arguments here.
using System;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
