/*
 * Works out whether saved servers are reachable and fills their runtime status fields. A query
 * resolves the host to an IPv4 address and starts an ICMP ping alongside. It sends A2S_INFO over
 * UDP to the set query port, or else to the game port and both its neighbours at once; the first
 * reply that parses wins, and the ping counts only when every A2S attempt fails. Successful
 * results go into a process-wide cache keyed by host and game port, read back through
 * ApplyCachedStatus and HadRecentOnlineCache, and CacheStatus will not let an offline result
 * replace a recent online one.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using BifrostConnect.Helpers;
using BifrostConnect.Models;

namespace BifrostConnect.Network
{
    /// <summary>
    /// Handles asynchronous UDP client-side queries to Valheim dedicated game servers.
    /// Uses two-step A2S_INFO protocol (sending challenge request if required) with a short
    /// Steam query timeout and ICMP ping fallback.
    /// </summary>
    public static class ServerQuery
    {
        /// <summary>
        /// Each UDP receive, including the one after a challenge, waits up to this long, so one
        /// attempt on one port can take about twice this.
        /// </summary>
        private const int A2STimeoutMs = 2000;
        private const int PingTimeoutMs = 2000;
        /// <summary>
        /// With the 200 ms pause between attempts, a port that never replies is abandoned after
        /// about 4.2 seconds, and one that sends a challenge and then goes quiet after about 8.2.
        /// </summary>
        private const int A2SMaxAttempts = 2;

        /// <summary>
        /// Snapshot of the status fields copied out of a ServerEntry. The modifier summary,
        /// modifier details and mod-check fields are not part of it, so ApplyCachedStatus leaves
        /// those untouched.
        /// </summary>
        private sealed class CachedStatus
        {
            public bool IsOnline;
            public bool HasPlayerCount;
            public bool IsCrossplay;
            public bool StatusUncertain;
            public int CurrentPlayers;
            public int MaxPlayers;
            public int PingMs;
            public string GameVersion = string.Empty;
            public string MapName = string.Empty;
            public string[] Modifiers = Array.Empty<string>();
            /// <summary>
            /// Set in UTC when stored; every age check against the TTLs and grace periods measures
            /// from here.
            /// </summary>
            public DateTime TimestampUtc;
        }

        /// <summary>
        /// Connection reliability has priority over brief display smoothing. Query handles
        /// are capable of timing out while the server process is still running.
        /// </summary>
        private const double OnlineCacheTtlSeconds = 45.0;
        /// <summary>
        /// Offline entries go stale after 3 seconds against 45 for online ones. Example: an entry
        /// cached offline 5 s ago gives fresh = false, while one cached online 30 s ago gives fresh
        /// = true.
        /// </summary>
        private const double OfflineCacheTtlSeconds = 3.0;

        /// <summary>
        /// During a world transition or local relog, an LD_PROBLEM/RE_CONSOLECONNECT
        /// stop can end the query socket even though the dedicated server remains alive.
        /// Treat a server that was known ONLINE in the current process as temporarily
        /// reachable for a bounded interval instead of displaying a false OFFLINE state.
        /// </summary>
        private const double RecentlyOnlineGraceSeconds = 120.0;
        /// <summary>
        /// Compared with ServerEntry.LastPlayedTicks in CacheStatus: a server played within the
        /// last 15 minutes keeps its online cache entry even after the 120-second grace has passed.
        /// </summary>
        private const double RecentlyPlayedGraceMinutes = 15.0;

        /// <summary>
        /// Shared by all concurrent query tasks for the life of the process. Keys come from
        /// CacheKey, so entries with the same host and game port but different query ports share
        /// one slot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedStatus> _statusCache
            = new ConcurrentDictionary<string, CachedStatus>();

        // A2S_INFO Request: FF FF FF FF 54 ("Source Engine Query\0")
        private static readonly byte[] A2S_INFO_PAYLOAD = new byte[]
        {
            0xFF, 0xFF, 0xFF, 0xFF, 0x54,
            0x53, 0x6F, 0x75, 0x72, 0x63, 0x65, 0x20, // "Source "
            0x45, 0x6E, 0x67, 0x69, 0x6E, 0x65, 0x20, // "Engine "
            0x51, 0x75, 0x65, 0x72, 0x79, 0x00        // "Query\0"
        };

        /// <summary>
        /// Queries a single server asynchronously and updates its status fields.
        /// </summary>
        /// <param name="server">The server entry to query.</param>
        public static async Task QueryServerAsync(ServerEntry server)
        {
            // Only a successful query is cached here; on failure neither the entry's fields nor
            // the cache change in this method.
            if (await QueryServerNetworkAsync(server))
                CacheStatus(server);
        }

        private static string CacheKey(ServerEntry s)
        {
            // Trims and lowercases the host, so " MyHost " and "myhost" with port 2456 both give
            // "myhost:2456"; a null IP yields ":2456".
            return (s.IP ?? string.Empty).Trim().ToLowerInvariant() + ":" + s.Port;
        }

        public static bool HadRecentOnlineCache(ServerEntry server)
        {
            // Without an IP there is no key, so no grace can apply.
            if (string.IsNullOrWhiteSpace(server.IP)) return false;
            string key = CacheKey(server);
            // True only for an online entry stored less than 120 seconds ago; offline entries and
            // the 15-minute played window are not considered here.
            if (!_statusCache.TryGetValue(key, out var cached) || !cached.IsOnline) return false;
            return (DateTime.UtcNow - cached.TimestampUtc).TotalSeconds
                < RecentlyOnlineGraceSeconds;
        }

        /// <summary>
        /// Copies any cached entry into the server regardless of its age and returns true, while
        /// fresh separately says whether the entry is younger than its TTL. A stale state is
        /// therefore applied with fresh left false. A false return means no IP or no entry, and the
        /// server's fields are untouched.
        /// </summary>
        public static bool ApplyCachedStatus(ServerEntry server, out bool fresh)
        {
            fresh = false;
            if (string.IsNullOrWhiteSpace(server.IP)) return false;
            string key = CacheKey(server);
            if (!_statusCache.TryGetValue(key, out var cached)) return false;

            server.IsOnline = cached.IsOnline;
            server.HasPlayerCount = cached.HasPlayerCount;
            server.CurrentPlayers = cached.CurrentPlayers;
            server.MaxPlayers = cached.MaxPlayers;
            server.PingMs = cached.PingMs;
            server.GameVersion = cached.GameVersion;
            server.MapName = cached.MapName;
            server.IsCrossplay = cached.IsCrossplay;
            server.StatusUncertain = cached.StatusUncertain;
            // The cached array itself is assigned, so the server and the cache entry share one
            // Modifiers instance.
            server.Modifiers = cached.Modifiers;

            double ttl = cached.IsOnline ? OnlineCacheTtlSeconds : OfflineCacheTtlSeconds;
            fresh = (DateTime.UtcNow - cached.TimestampUtc).TotalSeconds < ttl;
            return true;
        }

        public static void CacheStatus(ServerEntry server)
        {
            if (string.IsNullOrWhiteSpace(server.IP)) return;
            string key = CacheKey(server);
            // Compares local-clock ticks; the default LastPlayedTicks of 0 lies far in the past
            // and never counts as recent.
            bool playedRecently = DateTime.Now.Ticks - server.LastPlayedTicks
                < TimeSpan.FromMinutes(RecentlyPlayedGraceMinutes).Ticks;
            // An offline result never replaces an online entry younger than 120 seconds, or one
            // for a server played in the last 15 minutes; the old online state and its timestamp
            // stay in place. Example: an entry cached online 60 s ago is kept when the server now
            // reads offline, but at 130 s it is overwritten unless the server was played recently.
            if (!server.IsOnline &&
                _statusCache.TryGetValue(key, out var prev) &&
                prev.IsOnline &&
                ((DateTime.UtcNow - prev.TimestampUtc).TotalSeconds < RecentlyOnlineGraceSeconds || playedRecently))
            {
                Plugin.Log.LogInfo(
                    $"BifrostConnect: Retaining recently-online cache for '{server.Name}' " +
                    "during relog grace period.");
                return;
            }

            // A new object replaces the entry rather than being mutated in place, so a concurrent
            // reader of the old entry never sees a half-updated mix; null strings and modifiers
            // are stored as empty.
            _statusCache[key] = new CachedStatus
            {
                IsOnline = server.IsOnline,
                HasPlayerCount = server.HasPlayerCount,
                CurrentPlayers = server.CurrentPlayers,
                MaxPlayers = server.MaxPlayers,
                PingMs = server.PingMs,
                GameVersion = server.GameVersion ?? string.Empty,
                MapName = server.MapName ?? string.Empty,
                IsCrossplay = server.IsCrossplay,
                StatusUncertain = server.StatusUncertain,
                Modifiers = server.Modifiers ?? Array.Empty<string>(),
                TimestampUtc = DateTime.UtcNow
            };
        }

        public static async Task<bool> QueryServerNetworkAsync(ServerEntry server)
        {
            try
            {
                // A blank host or an out-of-range port returns false without touching any status
                // field.
                if (string.IsNullOrWhiteSpace(server.IP) || server.Port <= 0 || server.Port > 65535)
                    return false;

                IPAddress targetIp = null;
                if (IPAddress.TryParse(server.IP.Trim(), out IPAddress parsed))
                {
                    targetIp = parsed;
                }
                else
                {
                    try
                    {
                        var addresses = await Dns.GetHostAddressesAsync(server.IP.Trim());
                        // Only an IPv4 address is taken, the first one the resolver lists; a host
                        // that resolves only to IPv6 leaves targetIp null, and the query then
                        // returns false.
                        targetIp = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    }
                    catch (Exception dnsEx)
                    {
                        Plugin.Log.LogWarning($"BifrostConnect: DNS resolution failed for '{server.IP}': {dnsEx.Message}");
                        return false;
                    }
                }

                if (targetIp == null) return false;

                // Telemetry candidates: always try configured query port if explicitly set,
                // else try port, port+1 (query port often game port + 1), and port - 1
                var pingTask = CheckIcmpPingAsync(targetIp);
                // The ping above already runs while A2S is tried, so its result is ready or nearly
                // so if the fallback needs it; it is awaited only when A2S fails.
                bool a2sSuccess = false;
                // Set by the first reply that parses; later replies of this query are not parsed.
                var answered = new StrongBox<bool>();

                // An explicit query port is tried alone, with no fallback to neighbouring ports.
                if (server.QueryPort > 0)
                {
                    a2sSuccess = await TryQueryA2SWithRetriesAsync(targetIp, server.QueryPort, server, answered);
                }
                else
                {
                    // Run port queries in parallel
                    var portTasks = new System.Collections.Generic.List<Task<bool>>();
                    // For example, game port 2456 tries 2457, 2456 and 2455 concurrently. All
                    // three share one ServerEntry, so only the first reply is parsed into it: a
                    // later one cannot mix into it or change it after caching. The first success
                    // ends the wait.
                    if (server.Port + 1 <= 65535) portTasks.Add(TryQueryA2SWithRetriesAsync(targetIp, server.Port + 1, server, answered));
                    if (server.Port <= 65535) portTasks.Add(TryQueryA2SWithRetriesAsync(targetIp, server.Port, server, answered));
                    if (server.Port - 1 > 0) portTasks.Add(TryQueryA2SWithRetriesAsync(targetIp, server.Port - 1, server, answered));

                    // Waits on whichever port finishes next, and a false result just drops that
                    // task. Tasks still running after a success are not awaited, but the shared
                    // answered flag stops them from parsing into the server.
                    while (portTasks.Count > 0)
                    {
                        var completed = await Task.WhenAny(portTasks);
                        portTasks.Remove(completed);
                        bool result = await completed;
                        if (result)
                        {
                            a2sSuccess = true;
                            break;
                        }
                    }
                }

                // Parsing already set the counts, ping, map and online flag; this also clears a
                // StatusUncertain left by an earlier MarkUncertain.
                if (a2sSuccess)
                {
                    server.IsOnline = true;
                    server.HasPlayerCount = true;
                    server.StatusUncertain = false;
                    return true;
                }

                // Fallback to ICMP ping
                var pingRes = await pingTask;
                if (pingRes.success)
                {
                    // A ping shows only that the host answers; version and map keep whatever values
                    // they already had, and an earlier player count is no longer shown as current.
                    server.IsOnline = true;
                    server.HasPlayerCount = false;
                    // Ping latency replaces any earlier A2S latency, while CurrentPlayers and
                    // MaxPlayers keep their old values behind HasPlayerCount = false.
                    server.PingMs = pingRes.latency;
                    server.StatusUncertain = false;
                    Plugin.Log.LogInfo($"BifrostConnect: Server '{server.Name}' ({server.IP}:{server.Port}) responded to Ping ({server.PingMs}ms) - Host Online.");
                    return true;
                }
                // Neither A2S nor ping answered: the status fields are left as they were, and only
                // the false return reports it.
                return false;
            }
            catch (Exception ex)
            {
                // Any unexpected failure is logged and counts as not reachable.
                Plugin.Log.LogWarning($"BifrostConnect: Network query error for '{server.Name}' ({server.IP}:{server.Port}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Never throws: any exception or non-success status yields (false, -1).
        /// </summary>
        private static async Task<(bool success, int latency)> CheckIcmpPingAsync(IPAddress ip)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(ip, PingTimeoutMs);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        // RoundtripTime is a long in milliseconds and is narrowed to int here.
                        return (true, (int)reply.RoundtripTime);
                    }
                }
            }
            catch { }
            return (false, -1);
        }

        private static async Task<bool> TryQueryA2SWithRetriesAsync(IPAddress ip, int port, ServerEntry server, StrongBox<bool> answered)
        {
            for (int attempt = 1; attempt <= A2SMaxAttempts; attempt++)
            {
                // Each attempt opens a fresh UDP socket, so a late reply to the first attempt
                // cannot be read by the second.
                bool success = await TryQueryA2SAsync(ip, port, server, answered);
                if (success) return true;
                // No pause follows the last attempt, so a final failure returns at once.
                if (attempt < A2SMaxAttempts)
                {
                    await Task.Delay(200);
                }
            }
            return false;
        }

        private static async Task<bool> TryQueryA2SAsync(IPAddress ip, int port, ServerEntry server, StrongBox<bool> answered)
        {
            // Started before the socket is created, so the reported ping covers the whole
            // exchange, including any challenge round trip.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (var udpClient = new UdpClient())
                {
                    // Any exception from this socket control call is ignored, and the query goes
                    // on either way.
                    try { udpClient.Client.IOControl(-1744830452, new byte[4], null); } catch { }
                    udpClient.Client.ReceiveTimeout = A2STimeoutMs;
                    udpClient.Client.SendTimeout = A2STimeoutMs;

                    var endpoint = new IPEndPoint(ip, port);

                    // Send initial A2S_INFO request
                    await udpClient.SendAsync(A2S_INFO_PAYLOAD, A2S_INFO_PAYLOAD.Length, endpoint);

                    // The socket timeouts set above govern synchronous calls, not ReceiveAsync, so
                    // each receive is raced against a delay instead. When the delay wins, the
                    // pending receive is left to end when the socket is disposed.
                    var receiveTask = udpClient.ReceiveAsync();
                    var timeoutTask = Task.Delay(A2STimeoutMs);
                    var completed = await Task.WhenAny(receiveTask, timeoutTask);

                    if (completed != receiveTask) return false;

                    var result = await receiveTask;
                    byte[] data = result.Buffer;
                    if (data == null || data.Length < 5) return false;
                    // A reply must start with four 0xFF bytes; anything else ends this attempt.
                    if (data[0] != 0xFF || data[1] != 0xFF || data[2] != 0xFF || data[3] != 0xFF) return false;

                    byte header = data[4];

                    // A2S_CHALLENGE (0x41 'A')
                    if (header == 0x41 && data.Length >= 9)
                    {
                        // The challenge reply carries four bytes after its header, and they are
                        // appended to the original request, so the 25-byte payload becomes 29
                        // bytes. The data.Length >= 9 check guarantees those four bytes exist.
                        byte[] reqWithChallenge = new byte[A2S_INFO_PAYLOAD.Length + 4];
                        Buffer.BlockCopy(A2S_INFO_PAYLOAD, 0, reqWithChallenge, 0, A2S_INFO_PAYLOAD.Length);
                        Buffer.BlockCopy(data, 5, reqWithChallenge, A2S_INFO_PAYLOAD.Length, 4);

                        // Sent to the endpoint that actually replied, which may differ from the
                        // one first addressed.
                        await udpClient.SendAsync(reqWithChallenge, reqWithChallenge.Length, result.RemoteEndPoint);

                        var challengeReceiveTask = udpClient.ReceiveAsync();
                        var challengeTimeoutTask = Task.Delay(A2STimeoutMs);
                        var challengeCompleted = await Task.WhenAny(challengeReceiveTask, challengeTimeoutTask);

                        if (challengeCompleted != challengeReceiveTask) return false;

                        var challengeResult = await challengeReceiveTask;
                        data = challengeResult.Buffer;
                        if (data == null || data.Length < 5) return false;
                        if (data[0] != 0xFF || data[1] != 0xFF || data[2] != 0xFF || data[3] != 0xFF) return false;

                        // A second challenge is not answered again; only header 0x49 below is
                        // accepted.
                        header = data[4];
                    }

                    // A2S_INFO response header is 0x49 'I'
                    if (header == 0x49)
                    {
                        sw.Stop();
                        // The lock serialises the ports of one query, so only one parse writes
                        // into the shared server at a time. A failed parse leaves Value false, so
                        // a later port may still try.
                        lock (answered)
                        {
                            // Another port of this query answered first; its status stands.
                            if (answered.Value) return false;
                            return answered.Value = ParseA2SInfoResponse(server, data, (int)sw.ElapsedMilliseconds);
                        }
                    }
                }
                // Any other header, or a challenge reply shorter than 9 bytes, ends the attempt as
                // a failure.
                return false;
            }
            catch
            {
                // Socket errors count as a failed attempt and fall back to the retry loop.
                return false;
            }
        }

        /// <summary>
        /// Reads the A2S_INFO fields in protocol order with one running offset. Only the player
        /// counts, latency and map are required. The trailing version, crossplay and modifier data
        /// are read as far as the reply allows, so a truncated tail still returns true.
        /// </summary>
        private static bool ParseA2SInfoResponse(ServerEntry server, byte[] data, int pingMs)
        {
            try
            {
                // Header: FF FF FF FF 49 (5 bytes)
                int offset = 5;
                // A reply made of just the 5-byte header has nothing to parse.
                if (offset >= data.Length) return false;

                // Protocol version (1 byte)
                byte protocol = data[offset++];

                // Server Name (null-terminated string)
                string serverName = ReadNullTerminatedString(data, ref offset);

                // Map Name (null-terminated string)
                string mapName = ReadNullTerminatedString(data, ref offset);

                // Folder name (null-terminated string)
                string folder = ReadNullTerminatedString(data, ref offset);

                // Game description / product (null-terminated string)
                string gameDesc = ReadNullTerminatedString(data, ref offset);

                // Steam App ID (2 bytes)
                if (offset + 2 > data.Length) return false;
                short appId = BitConverter.ToInt16(data, offset);
                offset += 2;

                // Current Players (1 byte)
                if (offset + 2 > data.Length) return false;
                // The check above covers both count bytes, so maxPlayers is read without a check
                // of its own.
                byte currentPlayers = data[offset++];

                // Max Players (1 byte)
                byte maxPlayers = data[offset++];

                // The required fields are written only after all of them have been read, so a
                // short reply never leaves the server half-updated.
                server.IsOnline = true;
                server.HasPlayerCount = true;
                server.CurrentPlayers = currentPlayers;
                server.MaxPlayers = maxPlayers;
                server.PingMs = pingMs;
                server.MapName = mapName;

                // Parse tags / keywords field if available (version, world modifiers)
                try
                {
                    // The tail needs at least the five fixed bytes; otherwise version, crossplay
                    // and modifiers keep their earlier values.
                    if (offset + 5 <= data.Length)
                    {
                        // skip bots (1) + server type (1) + environment (1) + visibility (1) + VAC (1) = 5 bytes
                        offset += 5;

                        // Version string (null-terminated string)
                        server.GameVersion = ReadNullTerminatedString(data, ref offset);

                        // Extra data flags (1 byte EDF) if offset < data.Length
                        if (offset < data.Length)
                        {
                            // Optional blocks follow in flag order 0x80, 0x10, 0x40, 0x20, and
                            // each present block must be skipped to reach the keywords. Example:
                            // EDF 0xA0 skips 2 port bytes, then reads the keywords.
                            byte edf = data[offset++];
                            if ((edf & 0x80) != 0) // Port (2 bytes)
                            {
                                offset += 2;
                            }
                            if ((edf & 0x10) != 0) // SteamID (8 bytes)
                            {
                                offset += 8;
                            }
                            if ((edf & 0x40) != 0) // Spectator port (2 bytes) + Spectator name (null-terminated)
                            {
                                offset += 2;
                                // The spectator name is read only to move past it.
                                ReadNullTerminatedString(data, ref offset);
                            }
                            if ((edf & 0x20) != 0) // Keywords string (null-terminated)
                            {
                                // IsCrossplay and Modifiers change only when a keywords block is
                                // present; otherwise they keep their earlier values.
                                if (offset < data.Length)
                                {
                                    string keywords = ReadNullTerminatedString(data, ref offset);
                                    // A2S keywords are comma-separated in Valheim.
                                    var keywordList = keywords.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(t => t.Trim())
                                        .Where(t => t.Length > 0)
                                        .ToList();
                                    // Example: keywords "CP, foo,,bar" split into CP, foo and bar,
                                    // so IsCrossplay becomes true; matching is case-insensitive
                                    // and on whole entries only.
                                    server.IsCrossplay = keywordList.Any(t => string.Equals(t, "CP", StringComparison.OrdinalIgnoreCase));
                                    Plugin.Log.LogInfo($"BifrostConnect: Server '{server.Name}' A2S keywords: '{keywords}'");
                                    
                                    // The helper gets the raw keyword string, not the split list,
                                    // and Modifiers is replaced only when extraction succeeds.
                                    if (WorldModifierHelper.TryExtractModifiersFromTags(keywords, out string[] modifiers))
                                    {
                                        server.Modifiers = modifiers;
                                        Plugin.Log.LogInfo($"BifrostConnect: Extracted {modifiers.Length} world modifier keys for '{server.Name}' from A2S keywords.");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception tagEx)
                {
                    // A fault in the optional tail is logged but does not undo the required fields
                    // already set.
                    Plugin.Log.LogWarning($"BifrostConnect: Could not parse A2S trailing fields for '{server.Name}': {tagEx.Message}");
                }

                Plugin.Log.LogInfo($"BifrostConnect: Server '{server.Name}' responded to A2S ({currentPlayers}/{maxPlayers} players, {pingMs}ms).");
                // Reaching here means the required fields were set, so the caller records this
                // port as the answer.
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"BifrostConnect: Error parsing A2S response for '{server.Name}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Decodes UTF-8 up to the next zero byte and moves offset past it. Example: bytes
        /// 'a','b',0 at offset 0 give "ab" and offset 3. Without a terminator it reads to the end
        /// and leaves offset at data.Length, so later reads return empty.
        /// </summary>
        private static string ReadNullTerminatedString(byte[] data, ref int offset)
        {
            if (offset >= data.Length) return string.Empty;
            int start = offset;
            while (offset < data.Length && data[offset] != 0)
            {
                offset++;
            }
            string str = Encoding.UTF8.GetString(data, start, offset - start);
            if (offset < data.Length && data[offset] == 0)
            {
                offset++; // skip null byte
            }
            return str;
        }

        /// <summary>
        /// Clears the query results, including version, map, crossplay and modifier text, unlike
        /// MarkUncertain.
        /// </summary>
        public static void MarkOffline(ServerEntry server)
        {
            server.IsOnline = false;
            server.HasPlayerCount = false;
            server.StatusUncertain = false;
            server.CurrentPlayers = 0;
            server.MaxPlayers = 0;
            server.PingMs = -1;
            server.GameVersion = string.Empty;
            server.MapName = string.Empty;
            server.IsCrossplay = false;
            server.Modifiers = Array.Empty<string>();
            server.ModifierSummary = string.Empty;
            server.ModifierDetails = string.Empty;
        }

        /// <summary>
        /// Zeroes the counts and ping but keeps version, map, crossplay and modifiers; apart from
        /// that, only StatusUncertain separates this from an offline reading.
        /// </summary>
        public static void MarkUncertain(ServerEntry server)
        {
            server.IsOnline = false;
            server.HasPlayerCount = false;
            server.StatusUncertain = true;
            server.CurrentPlayers = 0;
            server.MaxPlayers = 0;
            server.PingMs = -1;
        }

        /// <summary>
        /// Queries all given servers concurrently using Task.WhenAll.
        /// </summary>
        public static async Task QueryAllServersAsync(System.Collections.Generic.List<ServerEntry> servers)
        {
            // Starts every query at once with no cap. Each server is cached on its own as its
            // query succeeds, and WhenAll completes after the slowest one.
            var tasks = new System.Collections.Generic.List<Task>();
            foreach (var s in servers)
            {
                tasks.Add(QueryServerAsync(s));
            }
            await Task.WhenAll(tasks);
        }
    }
}
