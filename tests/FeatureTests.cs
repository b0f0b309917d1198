/*
 * Drives the plug-in end to end through the game's main menu, one test per feature. Each test
 * seeds a temp game folder and server list with TestGame.Menu, sends text commands such as
 * "click", "key" or "type" through Host.Run, and reads back panel rows, tooltips, the saved JSON
 * file or FejdStartup's join state. Status values appear only after background queries finish, so
 * those checks poll frames with Until rather than asserting at once.
 */
using System.IO;
using System.Linq;
using BifrostConnect.Models;
using BifrostConnect.UI;
using Newtonsoft.Json;
using Xunit;
using static BifrostConnect.Tests.TestGame;

namespace BifrostConnect.Tests
{
    /// <summary>One test a feature, each through the main menu as the example drives it.</summary>
    public class FeatureTests
    {
        [Fact]
        public void LoadsServerListAndCharacterSettings()
        {
            Menu();
            // The leading "//" and "#" lines check that comment lines are skipped before the JSON
            // object is parsed.
            WriteServers("// comment\n# another\n{ \"Servers\": [ { \"Name\": \"A\", \"IP\": \"127.0.0.1\", \"Port\": 2456, \"Password\": \"pw\" } ] }");
            Plugin.LoadServerConfig();

            ServerEntry a = Assert.Single(Plugin.ServerList);
            Assert.Equal(("A", "127.0.0.1", 2456, "pw"), (a.Name, a.IP, a.Port, a.Password));
            // The two auto-character settings are checked in the plug-in's generated .cfg file,
            // where both default to true.
            string cfg = File.ReadAllText(Path.Combine(Folder, "config", Plugin.ModGUID + ".cfg"));
            Assert.Contains("AutoSelectLastCharacter = true", cfg);
            Assert.Contains("AutoStartLastCharacter = true", cfg);
        }

        [Fact]
        public void OutsideEditIsReloadedIntoThePanel()
        {
            Menu(Server("Before", 70001));
            Run("click Bifrost Connect");

            // stamp: false sets the debounce stamp to DateTime.MinValue, so the file watcher
            // treats the write as an outside edit and reloads it while the panel is open.
            WriteServers(JsonConvert.SerializeObject(new { Servers = new[] { Server("After", 70002) } }), stamp: false);

            Until(() => Row("After", "Name") == "After", 10, "the reloaded row");
            Assert.Null(Row("Before", "Name"));
            Assert.Equal(1, MenuBuilder.GetServerCount());
        }

        [Fact]
        public void MainMenuButtonOpensPanelWithRowPerServer()
        {
            // While the panel is open the game's own main menu must be hidden, and each server in
            // the list must get exactly one row.
            FejdStartup startup = Menu(Server("One", 70003), Server("Two", 70004));
            Assert.Contains("[Bifrost Connect]", Host.Screen());

            Run("click Bifrost Connect");

            Assert.True(MenuBuilder.IsMenuOpen());
            Assert.False(startup.m_mainMenu.activeSelf);
            Assert.Equal(2, MenuBuilder.GetServerCount());
            Assert.Equal(new[] { "One", "Two" }, new[] { Row("One", "Name"), Row("Two", "Name") });
        }

        [Fact]
        public void RowsShowLiveStatusAndLoginRefreshes()
        {
            using var server = StandIn();
            server.Crossplay = true;
            Menu(Server("Live", server.Port - 1), Server("Unreachable", 70005));

            Run("click Bifrost Connect");

            Until(() => Row("Live", "Status").StartsWith("Online - 2/8 players"), what: "the online row");
            Assert.Equal("Version 0.219.16 | World Mistlands | Crossplay", Row("Live", "Info"));
            // While PlayFab is logged out, an unanswered server is shown as not checked instead of
            // offline. After the "login" command it is queried again and shown as Offline.
            Until(() => Row("Unreachable", "Status") == "Not checked - sign in to PlayFab", what: "the uncertain row");
            Run("login");
            Until(() => Row("Unreachable", "Status") == "Offline", what: "the offline row");
        }

        [Fact]
        public void WorldModifiersShowInRowAndTooltip()
        {
            using var server = StandIn();
            Menu(Server("Modded", server.Port - 1));

            Run("click Bifrost Connect");

            Until(() => Row("Modded", "Modifiers") == "Combat: Hard, Raids: None", what: "the modifier summary");
            // The row shows resolved text, but the tooltip keeps the game's $menu_ localization
            // tokens, then the game address and the server type.
            Assert.Equal($"$menu_combat: $menu_hard\n$menu_raids: $menu_none\n\n127.0.0.1:{server.Port - 1}\n(Dedicated)", Tooltip("Modded"));
        }

        [Fact]
        public void RowShowsMissingAndMatchedModsWithRemoteManifest()
        {
            using var manifest = new ManifestServer("[\"Jotunn\", \"ServerDevcommands\"]");
            ServerEntry entry = Server("Mods", 70006);
            entry.RequiredMods = new() { "Jotunn", "ValheimPlus" };
            entry.ModpackUrl = manifest.Url;
            Menu(entry);

            Run("click Bifrost Connect");

            // ValheimPlus is required by the entry, and ServerDevcommands is added from the remote
            // manifest after the entry's own list. Jotunn is installed, so it is listed as
            // installed rather than missing.
            Until(() => Row("Mods", "Mods") == "Missing mods: ValheimPlus, ServerDevcommands (installed: Jotunn)", what: "the merged manifest");
        }

        [Fact]
        public void ImportAddsTheGamesRecentAndFavoriteServersOnce()
        {
            Menu(Server("Existing", 2470));
            string lists = Path.Combine(SaveFolder, "serverlist_local");
            // "Existing" repeats a server already in the list and "Recent One" appears in both
            // game lists. Only two new servers should therefore be offered, with the favorite one
            // marked by a star.
            Host.WriteServerList(Path.Combine(lists, "recent"), ("Dedicated", "Recent One", "127.0.0.1", 2480), ("Dedicated", "Existing", "127.0.0.1", 2470));
            Host.WriteServerList(Path.Combine(lists, "favorite"), ("Dedicated", "Recent One", "127.0.0.1", 2480), ("PlayFab user", "Fav", "127.0.0.1:2490", 0));
            Run("click Bifrost Connect");

            string shown = Run("click Import");
            Assert.Contains("Recent One (127.0.0.1:2480)\n  \u2605 Fav (127.0.0.1:2490)", shown);
            // The first Import click only shows what was found. The second one adds those servers,
            // and a third finds nothing new.
            Run("click Import");

            Assert.Equal(new[] { "Existing", "Recent One", "Fav" }, Saved().Select(s => s.Name));
            Assert.Equal(3, MenuBuilder.GetServerCount());
            Assert.Contains("No new servers found", Run("click Import"));
        }

        [Fact]
        public void ConnectQueuesJoinStartsRememberedCharacterAndRemembersChoice()
        {
            ServerEntry entry = Server("Joinable", 2500);
            entry.Password = "old";
            entry.LastCharacterName = "Ragnar";
            FejdStartup startup = Menu(entry);
            Run("click Bifrost Connect");
            // The stored password is shown masked until a new one is typed, and that typed value
            // replaces the old one in the saved file.
            Assert.Contains("Password: [***]", Run("click Joinable"));

            Run("type secret");
            Run("click Connect");

            Assert.Equal("secret", FejdStartup.ServerPassword);
            Assert.Equal("127.0.0.1:2500", startup.m_queuedJoinServer.ToString());
            Until(() => FejdStartup.LastJoin == "Joining 127.0.0.1:2500 as Ragnar (password given)", 5, "the auto-start");
            Assert.Equal("secret", Saved()[0].Password);

            // Booting again opens a fresh main menu, so choosing a character by hand is tested
            // apart from the auto-start above. The choice that is started is also the one saved.
            Host.Boot(Folder);
            Run("click Bifrost Connect");
            Run("click Joinable");
            Assert.Contains("Character: Freya", Run("click Choose character"));
            Run("click Ragnar");
            Run("click Freya");
            Run("click Start");

            Assert.Equal("Joining 127.0.0.1:2500 as Freya (password given)", FejdStartup.LastJoin);
            Assert.Equal("Freya", Saved()[0].LastCharacterName);
        }

        [Fact]
        public void KeysMoveHighlightConnectAndClose()
        {
            FejdStartup startup = Menu(Server("K1", 2510), Server("K2", 2511));
            Run("click Bifrost Connect");

            // Three Down presses on a two-row list move past the last row. The highlight must end
            // on K2, and one Up press brings it back to K1.
            Run("key DownArrow");
            Run("key DownArrow");
            Run("key DownArrow");
            Assert.True(Highlighted("K2") && !Highlighted("K1"));
            Run("key UpArrow");
            Assert.True(Highlighted("K1") && !Highlighted("K2"));

            Assert.Contains("127.0.0.1:2510", Run("key Return"));
            Assert.True(MenuBuilder.IsConfirmPanelOpen());
            // Escape closes only the confirm panel and leaves the server panel open. The joystick
            // button then closes the panel and shows the main menu again.
            Run("key Escape");
            Assert.True(MenuBuilder.IsMenuOpen() && !MenuBuilder.IsConfirmPanelOpen());
            Run("joy JoyButton1");
            Assert.False(MenuBuilder.IsMenuOpen());
            Assert.True(startup.m_mainMenu.activeSelf);
        }

        [Fact]
        public void DisconnectReasonIsAppendedToConnectError()
        {
            FejdStartup startup = Menu();

            // The "Disconnect: " prefix is stripped from the reason before it is appended as a
            // styled Diagnosis block.
            Run("disconnect Disconnect: Incompatible version of game");

            Assert.Equal("Failed to connect to the server\n\n<size=18><color=#FF6B6B><b>Diagnosis:</b> Incompatible version of game</color></size>",
                startup.m_connectionFailedError.text);
        }
    }
}
