using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using BifrostConnect.Models;
using Newtonsoft.Json;

namespace BifrostConnect
{
    /// <summary>
    /// Jotunn is told not to enforce this plugin in the connection handshake, so servers and other
    /// clients need not have it installed.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.garvania.bifrostconnect";
        public const string ModName = "Bifrost Connect";
        public const string ModVersion = "1.2.0";

        private readonly Harmony _harmony = new Harmony(ModGUID);

        /// <summary>
        /// Set in Awake; the static handlers below assume Awake has already run.
        /// </summary>
        internal static ManualLogSource Log = null!;
        public static List<ServerEntry> ServerList = new List<ServerEntry>();
        private static string _jsonConfigPath = null!;
        private static System.IO.FileSystemWatcher? _configWatcher;

        /// <summary>
        /// WHY: The file watcher's FileSystemEventHandler runs on a background thread, and
        /// anything that touches Unity UI (Text, Image, Transform.Find, Destroy) from there
        /// throws "can only be called from the main thread" or silently corrupts the UI.
        /// We only flag the change here - LoadServerConfig happens on Update() (main thread).
        /// </summary>
        private static volatile bool _reloadPending;
        /// <summary>
        /// Debounce stamp of our own writes. Both file writers set it, and any watcher event within
        /// two seconds of it is dropped.
        /// </summary>
        private static System.DateTime _lastConfigChange = System.DateTime.MinValue;

        /// <summary>
        /// The last log line that carried an explicit disconnect reason (version mismatch,
        /// kicked, banned, not authorized) and the UTC time it was seen.
        /// </summary>
        public static string LastDisconnectDetail = null;
        /// <summary>
        /// Both stay at null and MinValue until a matching log line is seen. The time is UTC.
        /// </summary>
        public static System.DateTime LastDisconnectTime = System.DateTime.MinValue;

        public static ConfigEntry<bool> CfgAutoSelectCharacter = null!;
        public static ConfigEntry<bool> CfgAutoStartCharacter = null!;

        private void Awake()
        {
            Log = Logger;
            _jsonConfigPath = System.IO.Path.Combine(Paths.ConfigPath, "BifrostConnect_Servers.json");

            // Character-selection settings; both default to on.
            CfgAutoSelectCharacter = Config.Bind("Character", "AutoSelectLastCharacter", true,
                "Pre-select the last character you used when joining a server through BifrostConnect.");
            CfgAutoStartCharacter = Config.Bind("Character", "AutoStartLastCharacter", true,
                "Also skip the character selection screen automatically when a remembered " +
                "character is found. Disable to only pre-select the character and press Start yourself.");

            // Loading runs before the watcher exists, so a template written by the first load does
            // not trigger a reload.
            LoadServerConfig();
            SetupConfigWatcher();

            // WHY: Valheim disconnect reasons are logged through Unity's log callback
            // ("Disconnect: ...", version mismatch, kicked/banned), so we listen for them there.
            UnityEngine.Application.logMessageReceived += OnLogMessageReceived;

            Log.LogInfo("Initializing Bifrost Connect hooks...");
            _harmony.PatchAll();
        }

        private void SetupConfigWatcher()
        {
            try {
                string path = System.IO.Path.GetDirectoryName(_jsonConfigPath);
                // Without the directory no watcher is created, and external edits are not picked
                // up until something calls LoadServerConfig.
                if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path)) {
                    return;
                }
                _configWatcher = new System.IO.FileSystemWatcher(path, System.IO.Path.GetFileName(_jsonConfigPath));
                _configWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime;
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.EnableRaisingEvents = true;
                Log.LogInfo("Config file watcher initialized for " + _jsonConfigPath);
            } catch (System.Exception ex) {
                Log.LogWarning("Failed to setup config file watcher: " + ex.Message);
            }
        }

        private static void OnConfigFileChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            // WHY: Our own writes stamp _lastConfigChange first, so their events are ignored here.
            // Every outside event schedules a reload: the events of one save fold into the next
            // frame's reload, and a later write is read again rather than dropped.
            if ((System.DateTime.Now - _lastConfigChange).TotalSeconds < 2) {
                return;
            }
            Log.LogInfo("Config file changed externally, scheduling reload on main thread...");
            _reloadPending = true;
        }

        private void Update()
        {
            if (!_reloadPending) {
                return;
            }
            // Cleared before reloading, so a change flagged while the reload runs survives and
            // triggers another pass on a later frame.
            _reloadPending = false;
            try {
                LoadServerConfig();
                UI.MenuBuilder.RefreshAfterConfigReload();
            } catch (System.Exception ex) {
                Log.LogWarning("Reload after external config change failed: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            _configWatcher?.Dispose();
            UnityEngine.Application.logMessageReceived -= OnLogMessageReceived;
        }

        /// <summary>
        /// Records log lines that look like a disconnect reason so the cause of the last
        /// disconnect is known.
        /// </summary>
        private static void OnLogMessageReceived(string condition, string stackTrace, UnityEngine.LogType type)
        {
            if (string.IsNullOrEmpty(condition)) return;
            // Matching is case-insensitive and by substring, so any log line containing, say,
            // "kicked" counts. Each match overwrites the previous detail.
            if (condition.StartsWith("Disconnect:", System.StringComparison.OrdinalIgnoreCase)
                || condition.IndexOf("doesn't have the correct", System.StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("version mismatch", System.StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("not authorized", System.StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("banned", System.StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("kicked", System.StringComparison.OrdinalIgnoreCase) >= 0
                || condition.IndexOf("Incompatible version", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                LastDisconnectDetail = condition.Trim();
                LastDisconnectTime = System.DateTime.UtcNow;
            }
        }

        /// <summary>
        /// WHY: JsonConvert.DeserializeObject fails on JSON files with // or # comments.
        /// We pre-strip comments before deserialization.
        /// </summary>
        private static string StripComments(string text)
        {
            // Only lines whose first non-blank text is // or # are dropped. A comment after a
            // value on the same line stays in the text passed to the parser. Kept lines are
            // rejoined with Environment.NewLine.
            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string line in lines) {
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("//") && !trimmed.StartsWith("#")) {
                    sb.AppendLine(line);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// WHY: Must be public/internal so BifrostConnect.UI.MenuBuilder can hot-reload config from UI.
        /// </summary>
        internal static void LoadServerConfig()
        {
            // An empty file is treated like a missing one and replaced by the template.
            if (!System.IO.File.Exists(_jsonConfigPath) || new System.IO.FileInfo(_jsonConfigPath).Length == 0) {
                Log.LogInfo($"Server config not found at '{_jsonConfigPath}'. Generating default template with examples.");
                GenerateDefaultConfig();
            }

            try {
                // Read before ServerList is reset, so a read failure leaves the previous list in
                // place.
                string rawJson = System.IO.File.ReadAllText(_jsonConfigPath);
                ServerList = new List<ServerEntry>();

                string cleanedJson = StripComments(rawJson);

                try {
                    // An array cannot be read as the wrapper object, so it goes straight to the
                    // bare-array attempt instead of throwing past it.
                    var wrapper = cleanedJson.TrimStart().StartsWith("[") ? null : JsonConvert.DeserializeObject<ServerListWrapper>(cleanedJson);
                    // Formats are tried in order: first an object with a non-empty Servers array,
                    // then a bare array of entries. A parse error in either is logged and falls
                    // through to the line format below.
                    if (wrapper != null && wrapper.Servers != null && wrapper.Servers.Count > 0) {
                        ServerList = wrapper.Servers;
                    } else {
                        var directList = JsonConvert.DeserializeObject<List<ServerEntry>>(cleanedJson);
                        if (directList != null && directList.Count > 0) {
                            ServerList = directList;
                        }
                    }
                } catch (Exception jsonEx) {
                    Log.LogWarning($"JSON parse attempt failed: {jsonEx.Message}. Proceeding to line-by-line fallback.");
                }

                if (ServerList.Count == 0) {
                    // Uses the raw text, so comment lines are skipped again here.
                    string[] lines = rawJson.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (string line in lines) {
                        string trimmed = line.Trim();
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("{") || trimmed.StartsWith("}") || trimmed.StartsWith("[") || trimmed.StartsWith("]") || trimmed.StartsWith("//") || trimmed.StartsWith("#")) {
                            continue;
                        }

                        string[] parts = trimmed.Split(':');
                        if (parts.Length >= 3) {
                            string name = parts[0].Trim();
                            string ip = parts[1].Trim();
                            if (int.TryParse(parts[2].Trim(), out int port)) {
                                string password = parts.Length > 3 ? parts[3].Trim() : string.Empty;
                                ServerList.Add(new ServerEntry {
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
                foreach (var entry in ServerList) {
                    Log.LogInfo($"  - Server: '{entry.Name}' ({entry.IP}:{entry.Port})");
                }
            } catch (Exception ex) {
                Log.LogError($"Failed to load server config: {ex.Message}");
            }
        }

        /// <summary>
        /// WHY: Writes back JSON regardless of whether original config was .json or flat text.
        /// </summary>
        internal static void SaveServerConfig()
        {
            // Always writes the object form with a Servers key, so comments and flat-text lines in
            // the file are replaced.
            try {
                var wrapper = new ServerListWrapper { Servers = ServerList };
                string json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
                // Stamped before writing, so watcher events caused by this write fall inside the
                // two-second debounce and are ignored.
                _lastConfigChange = System.DateTime.Now;
                System.IO.File.WriteAllText(_jsonConfigPath, json);
                Log.LogInfo($"Saved {ServerList.Count} servers to config");
            } catch (Exception ex) {
                Log.LogError($"Failed to save server config: {ex.Message}");
            }
        }

        private static void GenerateDefaultConfig()
        {
            // Doubled quotes are verbatim-string escapes for one quote. The comment header parses
            // only because StripComments removes it. Line breaks are normalized to \n so the file
            // is the same whatever line endings the source had.
            string defaultTemplate = @"// ====================================================================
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
".Replace("\r\n", "\n");
            // Same debounce stamp as in SaveServerConfig, so creating the template does not
            // schedule a reload.
            _lastConfigChange = System.DateTime.Now;
            System.IO.File.WriteAllText(_jsonConfigPath, defaultTemplate);
        }
    }
}
