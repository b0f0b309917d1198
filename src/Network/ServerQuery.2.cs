/*
 * Probes game servers for live status and copies the result onto ServerEntry fields.
 * QueryServerAsync resolves the host to an address and starts an ICMP ping alongside A2S_INFO UDP
 * queries. The queries use retries and a single challenge round, first on the query port and then,
 * when none is configured, on the game port. A valid A2S reply supplies players, map, version,
 * crossplay and modifiers; otherwise the ping decides online versus offline. Each finished probe
 * with a non-blank address is stored in a static endpoint-keyed cache, which ApplyCachedStatus
 * copies back onto entries while reporting whether it is younger than 45 seconds.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using BifrostConnect.Models;
using BifrostConnect.Helpers;

namespace BifrostConnect.Network
{
        /// <summary>
        /// Static apart from _statusCache; because QueryAllServersAsync starts every probe at once,
        /// the cache is a ConcurrentDictionary that parallel writes can share.
        /// </summary>
        public static class ServerQuery
        {
                /// <summary>
                /// Bounds each wait for a UDP reply; the socket timeouts take the same value, but
                /// the Task.WhenAny race in TryQueryA2SAsync is what limits the async receives.
                /// </summary>
                private const int A2STimeoutMs = 1000;
                /// <summary>
                /// The ping runs alongside the A2S attempts, so with this limit it has normally
                /// finished by the time they give up.
                /// </summary>
                private const int PingTimeoutMs = 1500;
                /// <summary>
                /// Per port, three unanswered attempts cost about 3 × 1000 ms plus 2 × 150 ms
                /// pauses, roughly 3.3 s; with the game-port fallback a silent server takes about
                /// 6.6 s before the ping result is consulted.
                /// </summary>
                private const int A2SMaxAttempts = 3;
                // Core-game dedicated servers have no REST API, so online/player/keyword state
                // can only ever come from these live probes — which are UDP and drop packets.
                // Remembering the last result for a short window keeps Refresh from painting
                // a healthy server as offline just because one query got lost.
                private const double StatusCacheTtlSeconds = 45.0;

                // "\xFF\xFF\xFF\xFF" + 'T' + "Source Engine Query\0"
                private static readonly byte[] A2S_INFO_PAYLOAD = new byte[]
                { 
                    0xFF, 0xFF, 0xFF, 0xFF, 
                    0x54, 0x53, 0x6F, 0x75, 0x72, 0x63, 0x65, 0x20, 0x45, 0x6E, 0x67, 0x69, 0x6E, 0x65, 0x20, 
                    0x51, 0x75, 0x65, 0x72, 0x79, 0x00 
                };

                // Last probe result, keyed by endpoint.
                private static readonly ConcurrentDictionary<string, CachedStatus> _statusCache
                        = new ConcurrentDictionary<string, CachedStatus>();

                /// <summary>
                /// Snapshot of the transient status fields plus the write time; ModifierSummary,
                /// ModifierDetails and the mod-check fields are not part of it.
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
                        /// <summary>
                        /// Set to UtcNow by CacheStatus and compared against StatusCacheTtlSeconds
                        /// in ApplyCachedStatus.
                        /// </summary>
                        public DateTime TimestampUtc;
                        public string GameVersion = string.Empty;
                        public string MapName = string.Empty;
                        public string[] Modifiers = Array.Empty<string>();
                }

                /// <summary>
                /// Queries a single server via UDP Valve A2S protocol or IP Ping, with ICMP fallback and limited retries.
                /// Populates the transient properties and caches the result.
                /// </summary>
                public static async Task QueryServerAsync(ServerEntry server)
                {
                        // The core catches all of its own exceptions and marks the entry offline,
                        // so this cache write follows every probe and a failed one replaces an
                        // earlier online entry.
                        await QueryServerCoreAsync(server);
                        CacheStatus(server);
                }

                /// <summary>
                /// Key is the trimmed, lower-cased host text plus the game port, e.g. " MyHost "
                /// with port 2456 gives "myhost:2456"; QueryPort is not included, and a hostname
                /// and its resolved address form different keys.
                /// </summary>
                private static string CacheKey(ServerEntry s)
                        => $"{(s.IP ?? string.Empty).Trim().ToLowerInvariant()}:{s.Port}";

                /// <summary>
                /// Copies the cached probe result onto a server. Returns true when a cached result exists;
                /// <paramref name="fresh"/> tells whether it is still recent enough to skip re-probing.
                /// </summary>
                public static bool ApplyCachedStatus(ServerEntry server, out bool fresh)
                {
                        // Assigned first so the out parameter is defined on every early return.
                        fresh = false;
                        // A blank address is never cached, so it is treated as a miss without a
                        // lookup.
                        if (string.IsNullOrWhiteSpace(server.IP)
                                || !_statusCache.TryGetValue(CacheKey(server), out var cached))
                        {
                                return false;
                        }

                        server.IsOnline = cached.IsOnline;
                        server.HasPlayerCount = cached.HasPlayerCount;
                        server.CurrentPlayers = cached.CurrentPlayers;
                        server.MaxPlayers = cached.MaxPlayers;
                        server.PingMs = cached.PingMs;
                        server.GameVersion = cached.GameVersion;
                        server.MapName = cached.MapName;
                        server.IsCrossplay = cached.IsCrossplay;
                        server.StatusUncertain = cached.StatusUncertain;
                        // ModifierSummary and ModifierDetails are not touched here; they keep
                        // whatever the entry already held.
                        server.Modifiers = cached.Modifiers;

                        // Example: an entry written 30 s ago gives 30 < 45, so fresh is true; at
                        // 50 s the data is still copied and the method still returns true, only
                        // fresh is false.
                        fresh = (DateTime.UtcNow - cached.TimestampUtc).TotalSeconds < StatusCacheTtlSeconds;
                        return true;
                }

                /// <summary>
                /// Overwrites any earlier entry for the same key with the server's current
                /// transient state; null strings and arrays are stored as empty so
                /// ApplyCachedStatus never copies nulls back.
                /// </summary>
                public static void CacheStatus(ServerEntry server)
                {
                        // Same guard as ApplyCachedStatus, keeping blank addresses out of the
                        // cache.
                        if (string.IsNullOrWhiteSpace(server.IP)) return;

                        _statusCache[CacheKey(server)] = new CachedStatus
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

                /// <summary>
                /// Decides the transient status in a fixed order: input check, address resolution,
                /// A2S on the query port, A2S on the game port, then the ICMP ping; the first
                /// success stops the chain, and any exception ends in MarkOffline.
                /// </summary>
                private static async Task QueryServerCoreAsync(ServerEntry server)
                {
                        try
                        {
                                // Ports outside 1 to 65535 cannot form an endpoint, so the entry
                                // is marked offline without any network traffic.
                                if (string.IsNullOrWhiteSpace(server.IP) || server.Port <= 0 || server.Port > UInt16.MaxValue)
                                {
                                        MarkOffline(server);
                                        return;
                                }

                                // Resolve the target IP address first (handles both literal IP addresses and DNS hostnames)
                                IPAddress targetIp;
                                // A literal address, including an IPv6 one, is used as is;
                                // anything else is resolved through DNS.
                                if (!IPAddress.TryParse(server.IP.Trim(), out var parsedIp))
                                {
                                        try
                                        {
                                                var hostAddresses = await Dns.GetHostAddressesAsync(server.IP.Trim());
                                                // Only an IPv4 result is taken; a host with only
                                                // IPv6 records yields null here and is marked
                                                // offline by the check below.
                                                targetIp = hostAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                                        }
                                        catch (Exception dnsEx)
                                        {
                                                Plugin.Log.LogWarning($"BifrostConnect: DNS resolution failed for '{server.IP}': {dnsEx.Message}");
                                                MarkOffline(server);
                                                return;
                                        }
                                }
                                else
                                {
                                        targetIp = parsedIp;
                                }

                                if (targetIp == null)
                                {
                                        MarkOffline(server);
                                        return;
                                }

                                // 1. Start ICMP Ping check asynchronously
                                var pingTask = CheckIcmpPingAsync(targetIp);

                                // The ping task started above runs while the A2S attempts are
                                // made; it is awaited only if they all fail, and since
                                // CheckIcmpPingAsync catches its own errors it can be left
                                // unawaited on success.
                                bool a2sSuccess = false;

                                // 2. Try to query A2S_INFO on the server's query port (game port + 1 or explicit QueryPort) with retries.
                                int primaryQueryPort = server.QueryPort > 0 ? server.QueryPort : server.Port + 1;
                                // Example: Port 65535 with no QueryPort gives 65536, which is
                                // skipped, so only the game-port fallback below is tried.
                                if (primaryQueryPort <= UInt16.MaxValue)
                                {
                                        a2sSuccess = await TryQueryA2SWithRetriesAsync(targetIp, primaryQueryPort, server);
                                }

                                // 3. Without an explicit query port, try the game port as fallback.
                                if (!a2sSuccess && server.QueryPort == 0)
                                {
                                        // An explicit QueryPort disables this fallback, so a
                                        // silent query port goes straight to the ping check.
                                        a2sSuccess = await TryQueryA2SWithRetriesAsync(targetIp, server.Port, server);
                                }

                                // A true result only comes through ParseA2SInfoResponse, which has
                                // already filled counts, ping, map and whatever trailing fields it
                                // could read.
                                if (a2sSuccess)
                                {
                                        server.IsOnline = true;
                                        server.HasPlayerCount = true;
                                        return;
                                }

                                // 4. Fallback: Check Ping result from step 1
                                var pingResult = await pingTask;
                                if (pingResult.Success)
                                {
                                        // A ping carries no player count; an earlier one is not
                                        // shown as current.
                                        server.IsOnline = true;
                                        server.HasPlayerCount = false;
                                        // Example: a 42 ms ping reply sets PingMs to 42; earlier
                                        // player numbers stay on the entry but HasPlayerCount is
                                        // false.
                                        server.PingMs = pingResult.RoundTripTimeMs;
                                        Plugin.Log.LogInfo(
                                            $"BifrostConnect: Server '{server.Name}' ({server.IP}:{server.Port}) responded to Ping ({server.PingMs}ms) - Host Online.");
                                }
                                else
                                {
                                        // An online state from an earlier probe is not kept: with no
                                        // answer at all the server is marked offline, and the cache
                                        // written after this replaces the earlier online entry.
                                        MarkOffline(server);
                                        // ICMP may simply be blocked on the host. If we are not signed in to
                                        // PlayFab, flag this verdict as uncertain rather than asserting the
                                        // server is certainly down.
                                        server.StatusUncertain = !IsPlayFabLoggedIn();
                                }
                        }
                        catch (Exception ex)
                        {
                                // Unexpected errors anywhere in the probe end as offline, with
                                // StatusUncertain cleared by MarkOffline.
                                Plugin.Log.LogWarning($"BifrostConnect: Query error for '{server.Name}' ({server.IP}:{server.Port}): {ex.Message}");
                                MarkOffline(server);
                        }
                }

                /// <summary>
                /// Any exception while reading the login flag counts as not signed in, which makes
                /// an unanswered server uncertain rather than definitely offline.
                /// </summary>
                private static bool IsPlayFabLoggedIn()
                {
                        try
                        {
                                return PlayFabManager.IsLoggedIn;
                        }
                        catch
                        {
                                return false;
                        }
                }

                /// <summary>
                /// Returns (true, round trip ms) on a successful reply and (false, -1) on timeout,
                /// any other status or any exception, matching the -1 convention of PingMs.
                /// </summary>
                private static async Task<(bool Success, int RoundTripTimeMs)> CheckIcmpPingAsync(IPAddress ip)
                {
                        try
                        {
                                using (Ping ping = new Ping())
                                {
                                        PingReply reply = await ping.SendPingAsync(ip, PingTimeoutMs);
                                        if (reply != null && reply.Status == IPStatus.Success)
                                        {
                                                // RoundtripTime is a long in milliseconds; it is
                                                // narrowed to int for PingMs.
                                                return (true, (int)reply.RoundtripTime);
                                        }
                                }
                        }
                        catch
                        {
                                // Failed or host blocked ICMP
                        }
                        return (false, -1);
                }

                /// <summary>
                /// Up to three tries with a 150 ms pause between them and none after the last; the
                /// first success returns true at once.
                /// </summary>
                private static async Task<bool> TryQueryA2SWithRetriesAsync(IPAddress ip, int port, ServerEntry server)
                {
                        for (int attempt = 1; attempt <= A2SMaxAttempts; attempt++)
                        {
                                if (await TryQueryA2SAsync(ip, port, server))
                                {
                                        return true;
                                }
                                if (attempt < A2SMaxAttempts)
                                {
                                        await Task.Delay(150);
                                }
                        }
                        return false;
                }

                /// <summary>
                /// One full A2S_INFO exchange on a fresh UDP socket: send the request, answer at
                /// most one challenge, and accept only a 0x49 reply that parses; every timeout,
                /// short or unexpected packet, or exception returns false so the retry loop can try
                /// again.
                /// </summary>
                private static async Task<bool> TryQueryA2SAsync(IPAddress ip, int port, ServerEntry server)
                {
                        // Timing starts before the socket is created, so the reported ping
                        // includes setup and, after a challenge, both round trips.
                        Stopwatch sw = Stopwatch.StartNew();
                        try
                        {
                                using (UdpClient udpClient = new UdpClient())
                                {
                                        udpClient.Client.ReceiveTimeout = A2STimeoutMs;
                                        udpClient.Client.SendTimeout = A2STimeoutMs;

                                        var endpoint = new IPEndPoint(ip, port);
                                        // Connecting a UDP socket fixes the default remote
                                        // endpoint, so the plain SendAsync calls need no address
                                        // and datagrams from other endpoints are not received.
                                        udpClient.Connect(endpoint);

                                        // Send A2S_INFO Request
                                        await udpClient.SendAsync(A2S_INFO_PAYLOAD, A2S_INFO_PAYLOAD.Length);

                                        // Start asynchronous receive
                                        var receiveTask = udpClient.ReceiveAsync();
                                        var timeoutTask = Task.Delay(A2STimeoutMs);
                                        var completed = await Task.WhenAny(receiveTask, timeoutTask);

                                        // On timeout the receive is abandoned; leaving the using
                                        // block disposes the socket it was waiting on.
                                        if (completed != receiveTask) return false;

                                        byte[] response = receiveTask.Result.Buffer;
                                        // Fewer than five bytes cannot hold the four 0xFF bytes
                                        // plus a type byte.
                                        if (response == null || response.Length < 5) return false;

                                        // Valid A2S_INFO response code is 0x49 ('I')
                                        // Or challenge 0x41 ('A').
                                        if (response[0] == 0xFF && response[1] == 0xFF && response[2] == 0xFF && response[3] == 0xFF)
                                        {
                                                byte headerType = response[4];

                                                // Handle A2S Challenge (0x41 'A')
                                                if (headerType == 0x41 && response.Length >= 9)
                                                {
                                                        // A challenge reply needs at least nine bytes:
                                                        // header, type and a four-byte challenge at offsets
                                                        // 5 to 8, which is appended to the 25-byte request
                                                        // to make a 29-byte retry.
                                                        byte[] challengePayload = new byte[A2S_INFO_PAYLOAD.Length + 4];
                                                        Buffer.BlockCopy(A2S_INFO_PAYLOAD, 0, challengePayload, 0, A2S_INFO_PAYLOAD.Length);
                                                        Buffer.BlockCopy(response, 5, challengePayload, A2S_INFO_PAYLOAD.Length, 4);

                                                        await udpClient.SendAsync(challengePayload, challengePayload.Length);

                                                        // Receive challenge response
                                                        var challengeReceiveTask = udpClient.ReceiveAsync();
                                                        var challengeTimeoutTask = Task.Delay(A2STimeoutMs);
                                                        var challengeCompleted = await Task.WhenAny(challengeReceiveTask, challengeTimeoutTask);

                                                        if (challengeCompleted != challengeReceiveTask) return false;

                                                        response = challengeReceiveTask.Result.Buffer;
                                                        if (response == null || response.Length < 5) return false;
                                                        // The second reply must also carry the four 0xFF
                                                        // header bytes.
                                                        if (response[0] != 0xFF || response[1] != 0xFF || response[2] != 0xFF || response[3] != 0xFF) return false;
                                                        headerType = response[4];
                                                }

                                                // Any other type here, including a second challenge,
                                                // falls through to false.
                                                if (headerType == 0x49) // 'I' response
                                                {
                                                        sw.Stop();
                                                        // Parsing decides the result: a packet with this
                                                        // header that is too short to hold the counts still
                                                        // fails.
                                                        return ParseA2SInfoResponse(server, response, (int)sw.ElapsedMilliseconds);
                                                }
                                        }
                                        return false;
                                }
                        }
                        catch
                        {
                                // Socket errors such as a refused port count as one failed
                                // attempt.
                                return false;
                        }
                }

                /// <summary>
                /// Walks the A2S_INFO layout after the five header bytes: protocol byte, four
                /// null-terminated strings (name, map, folder, game), a two-byte app id, then
                /// player and max-player bytes. Only the map and counts are stored; the other
                /// values are read just to move the offset. Optional trailing fields are parsed in
                /// their own try block so a failure there leaves the core result standing.
                /// </summary>
                private static bool ParseA2SInfoResponse(ServerEntry server, byte[] data, int pingMs)
                {
                        try
                        {
                                int offset = 5; // skip header bytes [FF FF FF FF 49]
                                // A bare five-byte header has no body and is rejected.
                                if (offset >= data.Length) return false;

                                byte protocol = data[offset++]; // protocol version

                                // Read custom server name
                                string name = ReadNullTerminatedString(data, ref offset);
                                string map = ReadNullTerminatedString(data, ref offset);
                                string folder = ReadNullTerminatedString(data, ref offset);
                                string game = ReadNullTerminatedString(data, ref offset);

                                // If a string ran to the end of the packet,
                                // ReadNullTerminatedString left the offset at the length, so this
                                // check rejects the truncated reply.
                                if (offset + 2 > data.Length) return false;
                                short appId = BitConverter.ToInt16(data, offset);
                                offset += 2;

                                // Both count bytes must still be present.
                                if (offset + 2 > data.Length) return false;
                                byte players = data[offset++];
                                byte maxPlayers = data[offset++];

                                // From here the method returns true even if the trailing section
                                // is missing or malformed.
                                server.IsOnline = true;
                                server.HasPlayerCount = true;
                                server.CurrentPlayers = players;
                                server.MaxPlayers = maxPlayers;
                                server.PingMs = pingMs;
                                server.MapName = map;

                                // Parse trailing A2S_INFO fields (bots, server type, environment, visibility, VAC,
                                // Version, EDF) to extract game version and crossplay flags.
                                try
                                {
                                        // The five single-byte fields must all be present before
                                        // the version string is read.
                                        if (offset + 5 <= data.Length)
                                        {
                                                offset += 5; // skip bots, server type, environment, visibility, VAC

                                                // Read Version string
                                                server.GameVersion = ReadNullTerminatedString(data, ref offset);

                                                // Parse Extra Data Flag (EDF)
                                                if (offset < data.Length)
                                                {
                                                        byte edf = data[offset++];
                                                        // Each set flag adds a block to skip; e.g. flags
                                                        // 0xB0 (0x80 | 0x20 | 0x10) skip 2 bytes of port and
                                                        // 8 of SteamID, then read keywords. The skips are
                                                        // not bounds-checked, but the offset check before
                                                        // the keywords and ReadNullTerminatedString's guard
                                                        // turn an offset past the end into an empty result.
                                                        if ((edf & 0x80) != 0) offset += 2;    // Port
                                                        if ((edf & 0x10) != 0) offset += 8;    // SteamID
                                                        if ((edf & 0x40) != 0)
                                                        {
                                                                offset += 2;    // SourceTV port
                                                                ReadNullTerminatedString(data, ref offset);  // SourceTV Name
                                                        }
                                                        if ((edf & 0x20) != 0 && offset < data.Length)
                                                        {
                                                                string keywords = ReadNullTerminatedString(data, ref offset);

                                                                // Crossplay shows up in the keyword string as the token "CP".
                                                                var tokens = keywords
                                                                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                                        .Select(t => t.Trim())
                                                                        .Where(t => t.Length > 0)
                                                                        .ToList();

                                                                // Example: keywords "cp, x,," split into ["cp",
                                                                // "x"], and the case-insensitive match sets
                                                                // crossplay; a token like "CPX" does not.
                                                                // IsCrossplay is only assigned when the keyword flag
                                                                // is present.
                                                                server.IsCrossplay = tokens.Any(t => string.Equals(t, "CP", StringComparison.OrdinalIgnoreCase));

                                                                // Diagnostic: log raw keyword blob once per query so new tag formats are visible.
                                                                Plugin.Log.LogInfo($"BifrostConnect: Server '{server.Name}' A2S keywords: '{keywords}'");

                                                                // Modifier keys are advertised on the same A2S keyword blob.
                                                                // Stock servers emit no such tokens, so this simply finds nothing on them.
                                                                if (WorldModifierHelper.TryExtractModifiersFromTags(keywords, out var keyModifiers))
                                                                {
                                                                        // Modifiers is replaced only when the helper reports
                                                                        // success; otherwise the entry keeps its current
                                                                        // array.
                                                                        server.Modifiers = keyModifiers;
                                                                        Plugin.Log.LogInfo(
                                                                                $"BifrostConnect: Extracted {keyModifiers.Length} world modifier keys for '{server.Name}' from A2S keywords.");
                                                                }
                                                        }
                                                }
                                        }
                                }
                                catch (Exception trailEx)
                                {
                                        // Trailing-field errors are only logged; counts and map
                                        // set above stay and the method still returns true.
                                        Plugin.Log.LogWarning($"BifrostConnect: Could not parse A2S trailing fields for '{server.Name}': {trailEx.Message}");
                                }

                                Plugin.Log.LogInfo($"BifrostConnect: Server '{server.Name}' responded to A2S ({players}/{maxPlayers} players, {pingMs}ms).");
                                return true;
                        }
                        catch (Exception ex)
                        {
                                // A failure in the core fields returns false, which the retry loop
                                // treats like a lost packet.
                                Plugin.Log.LogWarning($"BifrostConnect: Error parsing A2S response for '{server.Name}': {ex.Message}");
                                return false;
                        }
                }

                /// <summary>
                /// Reads bytes up to the next 0x00 as UTF-8 and steps past the terminator; e.g.
                /// bytes 'a', 'b', 0x00, 'c' from offset 0 return "ab" with offset 3. With no
                /// terminator it reads to the end and leaves the offset at the length; an offset
                /// already at or past the end returns empty without moving.
                /// </summary>
                private static string ReadNullTerminatedString(byte[] data, ref int offset)
                {
                        if (offset >= data.Length) return string.Empty;
                        int start = offset;
                        while (offset < data.Length && data[offset] != 0x00)
                        {
                                offset++;
                        }
                        string str = Encoding.UTF8.GetString(data, start, offset - start);
                        if (offset < data.Length && data[offset] == 0x00)
                        {
                                offset++;
                        }
                        return str;
                }

                /// <summary>
                /// Resets every probe-driven status field, including the modifier summary and
                /// details; the mod-check fields are left as they are.
                /// </summary>
                private static void MarkOffline(ServerEntry server)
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
                /// Queries all servers in parallel.
                /// </summary>
                public static async Task QueryAllServersAsync(List<ServerEntry> servers)
                {
                        // All probes start at once with no limit on how many run together; each
                        // writes its own entry and the shared cache, and the method completes when
                        // the slowest probe does, several seconds for silent servers.
                        var tasks = new List<Task>();
                        foreach (var server in servers)
                        {
                                tasks.Add(QueryServerAsync(server));
                        }
                        await Task.WhenAll(tasks);
                }
        }
}
