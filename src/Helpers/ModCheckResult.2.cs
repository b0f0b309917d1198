/*
 * Records the outcome of checking one required mod: the name asked for, whether it was found, and
 * the installed match's name, version and GUID.
 */
using BepInEx;
using BifrostConnect.Models;
using Newtonsoft.Json.Linq;

namespace BifrostConnect.Helpers
{
    public class ModCheckResult
    {
        public string RequiredModName = string.Empty;
        public bool IsInstalled = false;
        public string InstalledName = string.Empty;
        public string InstalledVersion = string.Empty;
        public string InstalledGuid = string.Empty;
    }
}
