/*
 * Holds one mod check's outcome: an installed flag plus required and installed names, version and
 * GUID, defaulting to false or empty.
 */
using BepInEx;
using BepInEx.Bootstrap;

namespace BifrostConnect.Helpers
{
    public class ModCheckResult
    {
        public bool IsInstalled = false;
        public string RequiredModName = string.Empty;
        public string InstalledName = string.Empty;
        public string InstalledVersion = string.Empty;
        public string InstalledGuid = string.Empty;
    }
}
