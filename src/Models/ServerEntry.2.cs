/*
 * Describes one saved server bookmark. The first group holds what the user enters or the plugin
 * remembers, such as address, ports, password, favorites, required mods and last character. The
 * [NonSerialized] group is refilled by ServerQuery on each probe or copied in from its status
 * cache. ServerListWrapper puts the list under one root object so the whole set serializes
 * together.
 */
using System;
using System.Collections.Generic;

namespace BifrostConnect.Models
{
    [Serializable]
    public class ServerEntry
    {
        // Persistent Data (Saved to JSON)
        public string Name = string.Empty;
        public string IP = string.Empty;
        /// <summary>
        /// Game port; ServerQuery accepts only 1 to 65535 and otherwise marks the entry offline
        /// without probing.
        /// </summary>
        public int Port = 2456;
        /// <summary>
        /// When set above zero, ServerQuery probes only this port and skips its fallback to the
        /// game port; it is not part of the status cache key.
        /// </summary>
        public int QueryPort = 0; // Optional dedicated A2S query port (0 = Port + 1)
        public string Password = string.Empty;
        public bool IsFavorite = false;
        public long LastPlayedTicks = 0;
        public List<string> RequiredMods = new List<string>();
        public string ModpackUrl = string.Empty;
        /// <summary>
        /// Written by CharacterAutoSelect when a character is started for this server, and matched
        /// against profile names ignoring case when restoring.
        /// </summary>
        public string LastCharacterName = string.Empty; // Remembered character for this server
        public string Notes = string.Empty;

        // Dynamic Status Properties (Non-serialized, updated on refresh)
        [NonSerialized]
        public bool IsOnline = false;
        /// <summary>
        /// False when the host answered only an ICMP ping, which carries no player count.
        /// </summary>
        [NonSerialized]
        public bool HasPlayerCount = false;
        [NonSerialized]
        public int CurrentPlayers = 0;
        [NonSerialized]
        public int MaxPlayers = 0;
        /// <summary>
        /// -1 means no measured round trip; otherwise milliseconds from either the A2S exchange or
        /// the ICMP reply.
        /// </summary>
        [NonSerialized]
        public int PingMs = -1;
        [NonSerialized]
        public bool IsQuerying = false;
        /// <summary>
        /// Set by ServerQuery when neither A2S nor ping answered and PlayFab is not signed in,
        /// marking the offline verdict as unconfirmed.
        /// </summary>
        [NonSerialized]
        public bool StatusUncertain = false;
        [NonSerialized]
        public string GameVersion = string.Empty;
        [NonSerialized]
        public string MapName = string.Empty;
                [NonSerialized]
                public bool IsCrossplay = false;
                /// <summary>
                /// Modifier keys taken from the A2S keyword string; emptied by MarkOffline.
                /// </summary>
                [NonSerialized]
                public string[] Modifiers = Array.Empty<string>();
        [NonSerialized]
        public string ModifierSummary = string.Empty;
        [NonSerialized]
        public string ModifierDetails = string.Empty;
        [NonSerialized]
        public bool HasModRequirements = false;
        [NonSerialized]
        public bool ModsChecked = false;
        [NonSerialized]
        public List<string> MissingMods = new List<string>();
        [NonSerialized]
        public List<string> MatchedMods = new List<string>();
    }

    [Serializable]
    public class ServerListWrapper
    {
        public List<ServerEntry> Servers = new List<ServerEntry>();
    }
}
