/*
 * Describes one saved server. Connection settings, favourite flag, required mods, character and
 * notes are serialized, while fields marked NonSerialized hold live query and mod-check results
 * that are rebuilt at run time.
 */
using System;
using System.Collections.Generic;

namespace BifrostConnect.Models
{
    /// <summary>
    /// Represents a Valheim dedicated server entry in the browser.
    /// </summary>
    [Serializable]
    public class ServerEntry
    {
        // Configured connection details (persisted)
        public string Name = string.Empty;
        public string IP = string.Empty;
        public int Port = 2456;
        public int QueryPort = 0; // 0 means auto-adjust (Steam query is often Game Port + 1)
        public string Password = string.Empty;
        public bool IsFavorite = false;
        public List<string> RequiredMods = new List<string>();
        public string ModpackUrl = string.Empty;
        public string LastCharacterName = string.Empty;
        public string Notes = string.Empty;

        // Transient live UDP/PlayFab query status (runtime only)
        [NonSerialized] public bool IsOnline = false;
        [NonSerialized] public bool HasPlayerCount = false;
        [NonSerialized] public int CurrentPlayers = 0;
        [NonSerialized] public int MaxPlayers = 0;
        /// <summary>
        /// -1 means no latency is known; the query code resets it to -1 when marking a server
        /// offline or uncertain.
        /// </summary>
        [NonSerialized] public int PingMs = -1;
        [NonSerialized] public bool IsQuerying = false;
        [NonSerialized] public string GameVersion = string.Empty;
        [NonSerialized] public string MapName = string.Empty;
        [NonSerialized] public bool IsCrossplay = false;
        [NonSerialized] public bool StatusUncertain = false;

        // World modifiers and client-side mod detection traits
        [NonSerialized] public string[] Modifiers = Array.Empty<string>();
        [NonSerialized] public string ModifierSummary = string.Empty;
        [NonSerialized] public string ModifierDetails = string.Empty;
        [NonSerialized] public List<string> MissingMods = new List<string>();
        [NonSerialized] public List<string> MatchedMods = new List<string>();
        [NonSerialized] public bool HasModRequirements = false;
        [NonSerialized] public bool ModsChecked = false;
        
        /// <summary>
        /// Has no NonSerialized mark, so it is saved. It is compared in local-clock ticks against a
        /// 15-minute recently-played window when status is cached.
        /// </summary>
        public long LastPlayedTicks = 0;
    }
}
