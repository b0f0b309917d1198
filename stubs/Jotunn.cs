// Stand-in for the Jotunn library: its plug-in (for the BepInDependency on Jotunn.Main.ModGuid)
// and the NetworkCompatibility attribute, which has no effect here.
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
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}
