using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using BifrostConnect.Models;

namespace BifrostConnect
{
    [BepInPlugin("com.garvania.bifrostconnect", "Bifrost Connect", "1.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Kept equal to the GUID in the BepInPlugin attribute; the Harmony instance is keyed on
        /// it, so a change here alone would split the patch owner from the plugin identity.
        /// </summary>
        public const string ModGUID = "com.garvania.bifrostconnect";
        public const string ModName = "Bifrost Connect";
        public const string ModVersion = "1.1.0";

        private readonly Harmony _harmony = new Harmony(ModGUID);
        internal static ManualLogSource Log;
        public static List<ServerEntry> ServerList = new List<ServerEntry>();
        private static string _jsonConfigPath;
        private static FileSystemWatcher _configWatcher;
        private static DateTime _lastConfigChange = DateTime.MinValue;
        /// <summary>
        /// Written by the watcher thread and read by Update on the main thread; volatile keeps the
        /// main thread from caching a stale false.
        /// </summary>
        private static volatile bool _reloadPending;

        /// <summary>
        /// The most recent disconnect or refusal line from the game's console
        /// (e.g. "Disconnect: Incompatible version of game."), captured by
        /// <see cref="OnLogMessageReceived"/>. Empty when nothing relevant was seen.
        /// </summary>
        public static string LastDisconnectDetail;
        /// <summary>
        /// Stamped in UTC by OnLogMessageReceived; stays DateTime.MinValue until a disconnect line
        /// has been seen.
        /// </summary>
        public static DateTime LastDisconnectTime = DateTime.MinValue;

        /// <summary>
        /// When enabled, the last character used when joining a server
        /// through BifrostConnect is pre-selected. Default on.
        /// </summary>
        public static ConfigEntry<bool> CfgAutoSelectCharacter;
        /// <summary>
        /// When character auto-select is on and a character is remembered,
        /// skip the character selection screen automatically instead of only
        /// pre-selecting it. Default on.
        /// </summary>
        public static ConfigEntry<bool> CfgAutoStartCharacter;

        private void Awake()
        {
            Log = Logger;
            // The server list is a separate JSON file next to the BepInEx config, not part of the
            // Config.Bind entries below.
            _jsonConfigPath = Path.Combine(Paths.ConfigPath, "BifrostConnect_Servers.json");

            CfgAutoSelectCharacter = Config.Bind("Character", "AutoSelectLastCharacter", true,
                "Pre-select the last character you used when joining a server through BifrostConnect.");
            CfgAutoStartCharacter = Config.Bind("Character", "AutoStartLastCharacter", true,
                "Also skip the character selection screen automatically when a remembered character is found. " +
                "Disable to only pre-select the character and press Start yourself.");

            // Loads before the watcher exists, so a default template written here cannot raise a
            // change event.
            LoadServerConfig();
            SetupConfigWatcher();

            Application.logMessageReceived += OnLogMessageReceived;

            Log.LogInfo("Initializing Bifrost Connect hooks...");
            // Patches are applied last so any patched code that reads ServerList or the config
            // entries finds them already set.
            _harmony.PatchAll();
        }

        private void SetupConfigWatcher()
        {
            try
            {
                string dir = Path.GetDirectoryName(_jsonConfigPath);
                // No directory means nothing to watch; the file is then loaded once and never
                // reloaded.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

                _configWatcher = new FileSystemWatcher(dir, Path.GetFileName(_jsonConfigPath))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };

                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                Log.LogInfo("Config file watcher initialized for " + _jsonConfigPath);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to setup config file watcher: " + ex.Message);
            }
        }

        private static void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            // Our own writes stamp _lastConfigChange first, so their events are ignored here.
            if ((DateTime.Now - _lastConfigChange).TotalSeconds < 2) return;

            // The watcher fires on a background thread, but reloading swaps
            // static lists while the main-thread menu may be iterating the old
            // ones. Defer to Update() on the main thread.
            Log.LogInfo("Config file changed externally, scheduling reload on main thread...");
            // Every outside event schedules a reload, so a later write of the same save is read
            // again rather than dropped.
            _reloadPending = true;
        }

        private void Update()
        {
            if (!_reloadPending) return;
            // Cleared before loading so a change arriving during the reload schedules another one
            // rather than being lost.
            _reloadPending = false;
            try
            {
                LoadServerConfig();
                // Runs only after the new list is in place, so the menu rebuilds from the reloaded
                // entries.
                UI.MenuBuilder.RefreshAfterConfigReload();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Reload after external config change failed: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            // Null when SetupConfigWatcher returned early or failed.
            _configWatcher?.Dispose();
            Application.logMessageReceived -= OnLogMessageReceived;
        }

        private static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            if (string.IsNullOrEmpty(condition)) return;

            // Only the game's own disconnect/refusal lines are interesting;
            // everything else (mod chatter, exceptions) would be noise.
            bool disconnectLine =
                condition.StartsWith("Disconnect:", StringComparison.OrdinalIgnoreCase) ||
                condition.IndexOf("doesn't have the correct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                condition.IndexOf("version mismatch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                condition.IndexOf("not authorized", StringComparison.OrdinalIgnoreCase) >= 0 ||
                condition.IndexOf("banned", StringComparison.OrdinalIgnoreCase) >= 0 ||
                condition.IndexOf("kicked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                condition.IndexOf("Incompatible version", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!disconnectLine) return;

            // Keep the full line so details such as version numbers are retained.
            LastDisconnectDetail = condition.Trim();
            LastDisconnectTime = DateTime.UtcNow;
        }

        private static string StripComments(string text)
        {
            // Splitting on all three line endings means files saved on any platform are handled
            // the same way.
            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // Only whole lines are removed; a trailing comment after JSON on the same line is
                // left in and would break the strict parse.
                if (trimmed.StartsWith("//") || trimmed.StartsWith("#"))
                {
                    continue;
                }
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        internal static void LoadServerConfig()
        {
            // An empty file is handled like a missing one and replaced by the template.
            if (!File.Exists(_jsonConfigPath) || new FileInfo(_jsonConfigPath).Length == 0)
            {
                Log.LogInfo($"Server config not found at '{_jsonConfigPath}'. Generating default template with examples.");
                GenerateDefaultConfig();
            }

            try
            {
                string rawJson = File.ReadAllText(_jsonConfigPath);
                // Reset first so a failed parse leaves an empty list instead of entries from the
                // previous load.
                ServerList = new List<ServerEntry>();

                // Strip comments for standard JSON parsing
                string cleanedJson = StripComments(rawJson);

                // Try JSON deserialization first
                try
                {
                    // An array cannot be read as the wrapper object, so it goes straight to the
                    // bare-array attempt instead of throwing past it.
                    var parsedList = cleanedJson.TrimStart().StartsWith("[") ? null : JsonConvert.DeserializeObject<ServerListWrapper>(cleanedJson);
                    // An empty Servers array counts as a failure and falls through to the
                    // bare-array attempt and then the line parser.
                    if (parsedList != null && parsedList.Servers != null && parsedList.Servers.Count > 0)
                    {
                        ServerList = parsedList.Servers;
                    }
                    else
                    {
                        // Try direct list deserialization as a fallback
                        var directList = JsonConvert.DeserializeObject<List<ServerEntry>>(cleanedJson);
                        if (directList != null && directList.Count > 0)
                        {
                            ServerList = directList;
                        }
                    }
                }
                catch (Exception jsonEx)
                {
                    Log.LogWarning($"JSON parse attempt failed: {jsonEx.Message}. Proceeding to line-by-line fallback.");
                }

                // If JSON parsing completely failed to find any entries, try extracting from raw lines
                if (ServerList.Count == 0)
                {
                    // Reads rawJson, not cleanedJson, and skips comment lines itself.
                    string[] rawLines = rawJson.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (var rawLine in rawLines)
                    {
                        string trimmed = rawLine.Trim();
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("{") || trimmed.StartsWith("}") || 
                            trimmed.StartsWith("[") || trimmed.StartsWith("]") || trimmed.StartsWith("//") || trimmed.StartsWith("#"))
                        {
                            continue;
                        }

                        // Fallback line parser: Expected "Name: IP: Port: Password"
                        string[] parts = trimmed.Split(':');
                        if (parts.Length >= 3)
                        {
                            string name = parts[0].Trim();
                            string ip = parts[1].Trim();
                            // Lines whose third field is not an integer are skipped silently.
                            if (int.TryParse(parts[2].Trim(), out int port))
                            {
                                string password = parts.Length > 3 ? parts[3].Trim() : string.Empty;
                                ServerList.Add(new ServerEntry
                                {
                                    Name = name,
                                    IP = ip,
                                    Port = port,
                                    Password = password
                                });
                            }
                        }
                    }
                }

                Log.LogInfo($"Loaded {ServerList.Count} servers from config: {_jsonConfigPath}");
                foreach (var server in ServerList)
                {
                    Log.LogInfo($"  - Server: '{server.Name}' ({server.IP}:{server.Port})");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to load server config: {ex.Message}");
            }
        }

        internal static void SaveServerConfig()
        {
            try
            {
                var wrapper = new ServerListWrapper
                {
                    Servers = ServerList
                };
                // The saved file is plain JSON with no comments, so the template's explanatory
                // header is lost after the first save.
                string json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
                // Set before writing so the watcher event for this write falls inside the debounce
                // window.
                _lastConfigChange = DateTime.Now; // Prevent our own write from triggering watcher
                File.WriteAllText(_jsonConfigPath, json);
                Log.LogInfo($"Saved {ServerList.Count} servers to config");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to save server config: {ex.Message}");
            }
        }

        private static void GenerateDefaultConfig()
        {
            // Use a more robust raw template with inline explanation comments
            string defaultJson = @"// ====================================================================
// BifrostConnect Server Configuration
// ====================================================================
// Add your Valheim dedicated servers to the 'Servers' list below.
//
// Fields:
//   - Name:     The display name shown on the button in the main menu.
//   - IP:       The server IPv4 address or domain (e.g. 192.168.1.50 or valheim.myserver.com).
//   - Port:     The connection port (default Valheim server port is 2456).
//   - Password: The server password (leave as """" if password is not required).
//
// You can add as many servers as you like to this list!
// ====================================================================
{
  ""Servers"": [
    {
      ""Name"": ""My Survival Server"",
      ""IP"": ""127.0.0.1"",
      ""Port"": 2456,
      ""Password"": """"
    },
    {
      ""Name"": ""Community Dedicated Server"",
      ""IP"": ""192.168.1.100"",
      ""Port"": 2456,
      ""Password"": ""secretpassword""
    },
    {
      ""Name"": ""Modded World"",
      ""IP"": ""valheim.example.com"",
      ""Port"": 2456,
      ""Password"": ""valheim123""
    }
  ]
}
";
            // Same self-write guard as in SaveServerConfig.
            _lastConfigChange = DateTime.Now; // Prevent our own write from triggering watcher
            File.WriteAllText(_jsonConfigPath, defaultJson);
        }
    }
}
