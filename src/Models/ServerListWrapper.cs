using System.Collections.Generic;

namespace BifrostConnect.Models
{
    /// <summary>
    /// Wrapper for serializing/deserializing list of servers to JSON.
    /// </summary>
    [System.Serializable]
    public class ServerListWrapper
    {
        /// <summary>
        /// Initialized so a wrapper created without data holds an empty list instead of null.
        /// </summary>
        public List<ServerEntry> Servers = new List<ServerEntry>();
    }
}
