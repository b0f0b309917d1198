using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BifrostConnect.Helpers;
using BifrostConnect.Models;
using BifrostConnect.Network;
using BifrostConnect.Patches;
using Xunit;
using static BifrostConnect.Tests.TestGame;

namespace BifrostConnect.Tests
{
    /// <summary>The rules and error paths that the features rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void ServerListFormats()
        {
            Menu();

            // A bare JSON array with no wrapping Servers object is accepted too.
            WriteServers("[ { \"Name\": \"Bare\", \"IP\": \"127.0.0.1\", \"Port\": 2600 } ]");
            Plugin.LoadServerConfig();
            Assert.Equal("Bare", Assert.Single(Plugin.ServerList).Name);

            // Flat lines use Name:IP:Port with an optional :Password, which becomes empty when
            // left out. The line with a non-numeric port and the line without colons are both
            // dropped.
            WriteServers("# flat\n// lines\nAlpha:127.0.0.1:2601:pw\nBeta:127.0.0.1:2602\nGamma:127.0.0.1:port\nnot a server\n");
            Plugin.LoadServerConfig();
            Assert.Equal(new[] { ("Alpha", 2601, "pw"), ("Beta", 2602, "") }, Plugin.ServerList.Select(s => (s.Name, s.Port, s.Password)));

            // An empty file is replaced by the default template, and its three sample servers are
            // loaded.
            WriteServers(string.Empty);
            Plugin.LoadServerConfig();
            Assert.Contains("// BifrostConnect Server Configuration", File.ReadAllText(ServersFile));
            Assert.Equal(new[] { "My Survival Server", "Community Dedicated Server", "Modded World" }, Plugin.ServerList.Select(s => s.Name));
        }

        [Fact]
        public void SaveWritesPersistedFieldsOnlyAndReloads()
        {
            Menu();
            ServerEntry entry = Server("Saved", 2610, 2620);
            entry.RequiredMods = new List<string> { "Jotunn" };
            entry.LastCharacterName = "Freya";
            entry.IsOnline = true;
            Plugin.ServerList = new List<ServerEntry> { entry };

            // IsOnline is runtime state, so it is not written to the file and reads back as false.
            // QueryPort, LastCharacterName and RequiredMods survive the save and reload.
            Plugin.SaveServerConfig();
            Plugin.LoadServerConfig();

            Assert.DoesNotContain("IsOnline", File.ReadAllText(ServersFile));
            ServerEntry loaded = Assert.Single(Plugin.ServerList);
            Assert.Equal(("Saved", 2610, 2620, "Freya", "Jotunn", false),
                (loaded.Name, loaded.Port, loaded.QueryPort, loaded.LastCharacterName, loaded.RequiredMods.Single(), loaded.IsOnline));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task A2SInfoWithAndWithoutChallenge(bool challenge)
        {
            Menu();
            using var server = StandIn();
            server.RequireChallenge = challenge;
            ServerEntry entry = Server("A2S", 2456, server.Port);

            Assert.True(await ServerQuery.QueryServerNetworkAsync(entry));

            Assert.Equal((true, true, 2, 8, "Mistlands", "0.219.16", false), (entry.IsOnline, entry.HasPlayerCount,
                entry.CurrentPlayers, entry.MaxPlayers, entry.MapName, entry.GameVersion, entry.IsCrossplay));
            Assert.Equal(new[] { "combat_hard", "raids_none" }, entry.Modifiers);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(0)]
        [InlineData(1)]
        public async Task WithoutQueryPortTriesPortPlusOnePortAndPortMinusOne(int offset)
        {
            Menu();
            using var server = StandIn();
            ServerEntry entry = Server("Ports", server.Port + offset);

            Assert.True(await ServerQuery.QueryServerNetworkAsync(entry));
            Assert.True(entry.HasPlayerCount);
        }

        [Fact]
        public async Task LateReplyFromAnotherPortLeavesTheAnsweredStatus()
        {
            Menu();
            using var late = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            int port = ((System.Net.IPEndPoint)late.Client.LocalEndPoint).Port;
            using var server = StandIn(port + 1);
            ServerEntry entry = Server("Late", port);
            // The receive is started before the query so that the query packet sent to the game
            // port is caught. The late reply is then sent back to the address that packet came
            // from.
            var asked = late.ReceiveAsync();

            await ServerQuery.QueryServerAsync(entry);
            // The game port answers only after port+1 has: 7 of 9 players on map "Late".
            byte[] reply = { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, 0, (byte)'L', 0, 0, 0, 0, 0, 7, 9 };
            await late.SendAsync(reply, reply.Length, (await asked).RemoteEndPoint);
            await Task.Delay(500);

            ServerEntry cached = Server("Late", port);
            // A new entry for the same server still finds the cached status from the earlier
            // query.
            Assert.True(ServerQuery.ApplyCachedStatus(cached, out _));
            Assert.Equal((2, "Mistlands", 2, "Mistlands"), (entry.CurrentPlayers, entry.MapName, cached.CurrentPlayers, cached.MapName));
        }

        [Fact]
        public async Task ExplicitQueryPortIsTheOnlyPortTriedThenPingAnswers()
        {
            Menu();
            using var server = StandIn();
            // The game-port neighbour answers A2S, but only the explicit query port is asked.
            ServerEntry entry = Server("Ping", server.Port - 1, server.Port + 7);

            Assert.True(await ServerQuery.QueryServerNetworkAsync(entry));

            Assert.True(entry.IsOnline);
            Assert.False(entry.HasPlayerCount);
            Assert.True(entry.PingMs >= 0);
            Assert.Equal(string.Empty, entry.MapName);
        }

        /// <summary>
        /// Port 70000 is above 65535, so the query returns false without sending anything.
        /// </summary>
        [Fact]
        public async Task InvalidPortFailsWithoutQuerying()
        {
            Menu();
            Assert.False(await ServerQuery.QueryServerNetworkAsync(Server("Invalid", 70000)));
        }

        [Fact]
        public async Task ExtraDataFieldsAreSkippedInOrderAndKeywordsAreOptional()
        {
            Menu();
            using var server = StandIn();
            server.Crossplay = true;
            // 0xF1 sets every extra-data flag the A2S info format defines: port, SteamID,
            // spectator, keywords and game ID. The parser has to skip each field in order to reach
            // the keywords that carry the crossplay flag and the modifiers.
            server.ExtraDataFlags = 0xF1;
            ServerEntry entry = Server("Edf", 2456, server.Port);

            Assert.True(await ServerQuery.QueryServerNetworkAsync(entry));
            Assert.True(entry.IsCrossplay);
            Assert.Equal(new[] { "combat_hard", "raids_none" }, entry.Modifiers);

            server.ExtraDataFlags = 0x80;
            server.Crossplay = false;
            server.Version = "0.220.1";
            Assert.True(await ServerQuery.QueryServerNetworkAsync(entry));
            Assert.Equal(("0.220.1", true, 2), (entry.GameVersion, entry.IsCrossplay, entry.Modifiers.Length));
        }

        [Fact]
        public void CachedStatusFreshnessAndOnlineGrace()
        {
            Menu();
            ServerEntry offline = Server("Cache offline", 70010);
            ServerQuery.MarkOffline(offline);
            ServerQuery.CacheStatus(offline);
            Assert.True(ServerQuery.ApplyCachedStatus(offline, out bool fresh) && fresh);
            // After a wait of just over three seconds the cached status is still applied but no
            // longer reported as fresh.
            Thread.Sleep(3100);
            Assert.True(ServerQuery.ApplyCachedStatus(offline, out fresh) && !fresh);

            ServerEntry online = Server("Cache online", 70011);
            online.IsOnline = online.HasPlayerCount = true;
            online.CurrentPlayers = 4;
            ServerQuery.CacheStatus(online);
            // An offline result cached right after an online one must not hide it. The entry keeps
            // showing online with 4 players.
            ServerQuery.MarkOffline(online);
            ServerQuery.CacheStatus(online);
            Assert.True(ServerQuery.HadRecentOnlineCache(online));
            Assert.True(ServerQuery.ApplyCachedStatus(online, out fresh) && fresh);
            Assert.Equal((true, 4), (online.IsOnline, online.CurrentPlayers));
        }

        [Fact]
        public void ReopenShowsFreshCacheWhileRefreshRereadsAndQueriesAgain()
        {
            using var server = StandIn();
            Menu(Server("Cached", server.Port - 1));
            Run("click Bifrost Connect");
            Until(() => Row("Cached", "Status").StartsWith("Online"), what: "the first status");

            Run("key Escape");
            Run("click Bifrost Connect");
            // Reopening the panel shows the cached online status at once, without waiting on
            // frames.
            Assert.StartsWith("Online - 2/8 players", Row("Cached", "Status"));

            WriteServers(Newtonsoft.Json.JsonConvert.SerializeObject(new { Servers = new[] { Server("Cached", server.Port - 1), Server("Added", 70012) } }));
            // Refresh rereads the stamped file that the watcher ignored, which adds the "Added"
            // row, and resets every status to Querying... before querying again.
            Run("click Refresh");
            Assert.Equal("Querying...", Row("Cached", "Status"));
            Assert.Equal("Added", Row("Added", "Name"));
            Until(() => Row("Cached", "Status").StartsWith("Online"), what: "the refreshed status");
        }

        [Fact]
        public void ModifiersFromTagDictionaryOrFromSteamTags()
        {
            Menu();
            string compact = StringUtils.EncodeDictionaryAsString(new Dictionary<string, string> { ["combat"] = "hard" });
            // The modifiers sit as a compact dictionary under the "m" key of the outer tag
            // dictionary.
            string tags = StringUtils.EncodeDictionaryAsString(new Dictionary<string, string> { ["v"] = "1", ["m"] = compact });

            Assert.True(WorldModifierHelper.TryExtractModifiersFromTags(tags, out string[] fromDictionary));
            Assert.Equal(new[] { "combat_hard" }, fromDictionary);
            // A bare flag makes the tags no dictionary; the Steam tag decoder still reads them.
            Assert.True(WorldModifierHelper.TryExtractModifiersFromTags("CP," + tags, out string[] fromSteamTags));
            Assert.Equal(new[] { "combat_hard" }, fromSteamTags);
            // Tags without an "m" entry yield false and an empty array.
            Assert.False(WorldModifierHelper.TryExtractModifiersFromTags("CP,v=1", out string[] none));
            Assert.Empty(none);
        }

        [Fact]
        public void RequiredModsMatchExactlyThenBySubstring()
        {
            Menu();
            ServerEntry entry = Server("Match", 2630);
            entry.RequiredMods = new List<string> { "com.jotunn.jotunn", "BIFROST CONNECT", "garvania", " ", "NotInstalled" };

            // " " is blank and is left out, so five required names give four results. A name with
            // no match gets an empty InstalledName.
            List<ModCheckResult> results = ModCompatibilityHelper.CheckServerMods(entry);

            Assert.Equal(new[] { ("com.jotunn.jotunn", "Jotunn"), ("BIFROST CONNECT", "Bifrost Connect"), ("garvania", "Bifrost Connect"), ("NotInstalled", "") },
                results.Select(r => (r.RequiredModName, r.InstalledName)));
            Assert.Equal(new[] { true, true, true, false }, results.Select(r => r.IsInstalled));
        }

        [Fact]
        public async Task ManifestDependenciesShapeIsMergedAndBadJsonIgnored()
        {
            Menu();
            // Manifest entries in Owner-Name-Version form are reduced to their middle name, and a
            // plain name is kept as it is.
            using var manifest = new ManifestServer("{ \"dependencies\": [ \"denikson-BepInExPack_Valheim-5.4.2202\", \"ValheimModding-Jotunn-2.20.0\", \"Plain\" ] }");
            ServerEntry entry = Server("Manifest", 2640);
            entry.RequiredMods = new List<string> { "jotunn" };
            entry.ModpackUrl = manifest.Url;

            await ModCompatibilityHelper.FetchRemoteManifestAsync(entry);
            Until(() => entry.RequiredMods.Count == 3, 5, "the merged manifest");
            // Jotunn is not added twice, because the entry already requires "jotunn" in another
            // case. Only the two added names that are not installed are reported as missing.
            Assert.Equal(new[] { "jotunn", "BepInExPack_Valheim", "Plain" }, entry.RequiredMods);
            Assert.Equal(new[] { "BepInExPack_Valheim", "Plain" }, entry.MissingMods);

            using var broken = new ManifestServer("not json");
            entry.ModpackUrl = broken.Url;
            // A body that is not JSON leaves the merged list unchanged.
            await ModCompatibilityHelper.FetchRemoteManifestAsync(entry);
            Assert.Equal(3, entry.RequiredMods.Count);
        }

        [Fact]
        public void VanillaListsGiveNewServersOnce()
        {
            Menu(Server("Known", 2704));
            string lists = Path.Combine(SaveFolder, "serverlist_local");
            Host.WriteServerList(Path.Combine(lists, "recent"),
                ("Dedicated", "A", "127.0.0.1", 2701), ("Dedicated", "Dup", "127.0.0.1", 2702),
                ("PlayFab user", "", "127.0.0.1:2703", 0), ("Dedicated", "Known again", "127.0.0.1", 2704));
            string favorite = Path.Combine(lists, "favorite");
            Host.WriteServerList(favorite, ("Dedicated", "Dup", "127.0.0.1", 2702), ("Steam user", "F", "127.0.0.1:2705", 0), ("Dedicated", "Cut", "127.0.0.1", 2706));
            byte[] bytes = File.ReadAllBytes(favorite);
            // Cutting the last three bytes truncates the final favorite. "Cut" is dropped while
            // the earlier entries of that file are still read.
            File.WriteAllBytes(favorite, bytes.Take(bytes.Length - 3).ToArray());

            List<ServerEntry> found = VanillaServerImporter.ReadVanillaCandidates();

            // Recent servers come before favorites, and Dup keeps its first, non-favorite entry. F
            // is marked as a favorite.
            Assert.Equal(new[] { ("A", 2701, false), ("Dup", 2702, false), ("127.0.0.1", 2703, false), ("F", 2705, true) },
                found.Select(s => (s.Name, s.Port, s.IsFavorite)));
        }

        [Theory]
        [InlineData(false, true, "Ragnar", "Freya")]
        [InlineData(true, false, "Ragnar", "Ragnar")]
        [InlineData(true, true, "Odin", "Freya")]
        public void RememberedCharacterIsOnlyStartedWhenFoundAndAllowed(bool autoSelect, bool autoStart, string remembered, string selected)
        {
            ServerEntry entry = Server("Chars", 2720);
            entry.LastCharacterName = remembered;
            Menu(entry);
            FejdStartup.LastJoin = string.Empty;
            // The config values are shared by every test in the process, so the finally block puts
            // them back to true even if a step fails.
            Plugin.CfgAutoSelectCharacter.Value = autoSelect;
            Plugin.CfgAutoStartCharacter.Value = autoStart;
            try {
                Run("click Bifrost Connect");
                Run("click Chars");
                Run("click Connect");
                Host.Wait(0.8);
            } finally {
                Plugin.CfgAutoSelectCharacter.Value = true;
                Plugin.CfgAutoStartCharacter.Value = true;
            }

            Assert.Contains("Character: " + selected, Host.Screen());
            // No case may join. The remembered character is selected only when auto-select is on
            // and the character exists, and it is never started in these three cases.
            Assert.Equal(string.Empty, FejdStartup.LastJoin);
        }

        [Fact]
        public void BackClearsThePendingConnect()
        {
            ServerEntry entry = Server("Leaving", 2730);
            entry.LastCharacterName = "Ragnar";
            Menu(entry);
            Run("click Bifrost Connect");
            Run("click Leaving");
            Run("click Choose character");

            // Back drops the pending server, so the next Start game begins a local world instead
            // of joining, and the remembered character stays Ragnar.
            Run("click Back");

            Assert.Null(CharacterAutoSelect.PendingServer);
            Assert.Contains("Character: Freya", Run("click Start game"));
            Run("click Start");
            Assert.Equal("Starting a local world as Freya", FejdStartup.LastJoin);
            Assert.Equal("Ragnar", Saved()[0].LastCharacterName);
        }

        [Fact]
        public void DiagnosisNeedsARecentReasonAndKeepsOtherReasonsWhole()
        {
            FejdStartup startup = Menu();
            Run("disconnect You were kicked from the server");
            Assert.EndsWith("<b>Diagnosis:</b> You were kicked from the server</color></size>", startup.m_connectionFailedError.text);

            // A reason recorded 21 seconds ago is too old, so after the dialog is dismissed the
            // error shows without a diagnosis.
            Plugin.LastDisconnectTime = DateTime.UtcNow.AddSeconds(-21);
            Run("click OK");
            startup.ShowConnectError();
            Assert.Equal("Failed to connect to the server", startup.m_connectionFailedError.text);
        }
    }
}
