/*
 * Puts a server browser on the game's main menu, built entirely from UI objects in code, and
 * drives the steps from choosing a server to joining it. InjectMainMenuButton adds the entry
 * button. BuildCustomPanel must run first on each new menu, because it creates the panel, its
 * hidden confirm and import sub-panels, and the rows that the other members read. Rows come from
 * Plugin.ServerList and sit in two parallel lists, which RebuildRows replaces as a whole whenever
 * the config is reloaded or servers are imported. Opening the panel rechecks mods and starts
 * status queries, whose results update the rows one at a time. Picking a row fills the confirm
 * panel, and Connect saves the choice, queues the join and hands over to character selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BifrostConnect.Helpers;
using BifrostConnect.Models;
using BifrostConnect.Network;
using BifrostConnect.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BifrostConnect.UI
{
    /// <summary>
    /// Builds the server panel from Unity UI objects in code and joins the parts behind it: status
    /// queries, world modifiers, mod checks, vanilla import and the connect flow. All members run
    /// on Unity's main thread; query results come back through MenuEscapeHandler.RunOnMainThread.
    /// </summary>
    public static class MenuBuilder
    {
        private const string MainMenuButtonName = Plugin.ModName;
        /// <summary>
        /// Row i is centred at y = 225 - 90·i and is 84 tall, leaving a 6-unit gap. For example,
        /// row 0 is at 225 and row 3 at -45. Six rows fit inside the 540-tall container, and a
        /// seventh (y = -315) falls below its edge.
        /// </summary>
        private const float RowHeight = 90f;

        /// <summary>
        /// The menu most recently passed to a public entry point. OpenPanel, ClosePanel and Connect
        /// all act on this menu.
        /// </summary>
        private static FejdStartup _startup;
        private static GameObject _panel;
        private static Transform _rowContainer;
        private static GameObject _confirmPanel;
        private static TMP_Text _confirmTitle;
        private static TMP_Text _confirmAddress;
        private static TMP_InputField _passwordField;
        private static GameObject _importPanel;
        private static TMP_Text _importList;
        /// <summary>
        /// Set by ConnectToSelectedServer and read by Connect. It stays set after the confirm panel
        /// closes.
        /// </summary>
        private static ServerEntry _confirmServer;
        /// <summary>
        /// Filled by OnImportClicked and emptied by OnImportConfirmed, so a second confirm adds
        /// nothing.
        /// </summary>
        private static List<ServerEntry> _importCandidates = new List<ServerEntry>();
        /// <summary>Rows in config order; _rowServers[i] is the entry shown by _rows[i].</summary>
        private static readonly List<GameObject> _rows = new List<GameObject>();
        private static readonly List<ServerEntry> _rowServers = new List<ServerEntry>();

        public static void InjectMainMenuButton(FejdStartup startup)
        {
            _startup = startup;
            // WHY: Start can run again on the same menu (returning from a game); one button only.
            if (startup.m_mainMenu == null || startup.m_mainMenu.transform.Find(MainMenuButtonName) != null) {
                return;
            }
            // The button's object name doubles as the marker that the Find check above looks for.
            CreateButton(startup.m_mainMenu.transform, MainMenuButtonName, Plugin.ModName, new Vector2(0f, -200f), new Vector2(260f, 40f), OpenPanel);
        }

        public static void BuildCustomPanel(FejdStartup startup)
        {
            _startup = startup;
            // A panel of a destroyed menu compares equal to null, so a new menu gets a new panel.
            if (_panel != null) {
                return;
            }

            // The panel is parented to the menu, so destroying the menu also destroys the panel
            // and every row under it.
            _panel = CreatePanel(startup.transform, "BifrostConnectPanel", new Vector2(900f, 700f));
            CreateText(_panel.transform, "Title", Plugin.ModName + " - Servers", new Vector2(0f, 320f), new Vector2(860f, 40f), 28f);
            _rowContainer = CreateUIObject("Rows", _panel.transform, new Vector2(0f, 20f), new Vector2(860f, 540f)).transform;
            CreateButton(_panel.transform, "Refresh", "Refresh", new Vector2(-300f, -310f), new Vector2(180f, 40f), OnRefreshClicked);
            CreateButton(_panel.transform, "Import", "Import", new Vector2(0f, -310f), new Vector2(180f, 40f), OnImportClicked);
            CreateButton(_panel.transform, "Back", "Back", new Vector2(300f, -310f), new Vector2(180f, 40f), ClosePanel);

            // Both sub-panels are children of _panel, so they disappear with it, but they keep
            // their own active flags. That is why ClosePanel and Connect switch them off one by
            // one.
            _confirmPanel = CreatePanel(_panel.transform, "ConfirmPanel", new Vector2(520f, 320f));
            _confirmTitle = CreateText(_confirmPanel.transform, "ServerName", string.Empty, new Vector2(0f, 120f), new Vector2(480f, 40f), 24f);
            _confirmAddress = CreateText(_confirmPanel.transform, "Address", string.Empty, new Vector2(0f, 80f), new Vector2(480f, 30f), 18f);
            GameObject passwordObject = CreateUIObject("Password", _confirmPanel.transform, new Vector2(0f, 20f), new Vector2(400f, 40f));
            passwordObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f);
            _passwordField = passwordObject.AddComponent<TMP_InputField>();
            _passwordField.contentType = TMP_InputField.ContentType.Password;
            CreateButton(_confirmPanel.transform, "Connect", "Connect", new Vector2(-160f, -100f), new Vector2(150f, 40f), ConfirmCurrentServer);
            // This does the same as Connect except for skipAutoStart, which CharacterAutoSelect
            // receives.
            CreateButton(_confirmPanel.transform, "Choose character", "Choose character", new Vector2(0f, -100f), new Vector2(150f, 40f), () => Connect(skipAutoStart: true));
            CreateButton(_confirmPanel.transform, "Cancel", "Cancel", new Vector2(160f, -100f), new Vector2(150f, 40f), () => _confirmPanel.SetActive(false));
            _confirmPanel.SetActive(false);

            _importPanel = CreatePanel(_panel.transform, "ImportPanel", new Vector2(620f, 460f));
            CreateText(_importPanel.transform, "ImportTitle", "Import from the game's server lists", new Vector2(0f, 190f), new Vector2(580f, 40f), 24f);
            _importList = CreateText(_importPanel.transform, "Candidates", string.Empty, new Vector2(0f, 20f), new Vector2(580f, 280f), 18f);
            CreateButton(_importPanel.transform, "Import", "Import", new Vector2(-100f, -180f), new Vector2(160f, 40f), OnImportConfirmed);
            CreateButton(_importPanel.transform, "Cancel", "Cancel", new Vector2(100f, -180f), new Vector2(160f, 40f), () => _importPanel.SetActive(false));
            _importPanel.SetActive(false);

            _panel.SetActive(false);
            // Rows are built while the panel is hidden. UpdateServerRowUI, called per row, still
            // fills their texts.
            RebuildRows();

            // An existing handler on this menu object is reused, so calling this again does not
            // stack handlers. Instance is repointed at this menu either way.
            MenuEscapeHandler handler = startup.gameObject.GetComponent<MenuEscapeHandler>();
            if (handler == null) {
                handler = startup.gameObject.AddComponent<MenuEscapeHandler>();
            }
            handler.Instance = startup;
        }

        private static void OpenPanel()
        {
            if (_panel == null) {
                return;
            }
            _startup.m_mainMenu.SetActive(false);
            _panel.SetActive(true);
            MenuEscapeHandler.ResetSelection();
            // Mod status is recomputed on every open, before any query starts, so the mod lines
            // reflect the plug-ins installed now.
            foreach (ServerEntry server in _rowServers) {
                ModCompatibilityHelper.UpdateServerModStatus(server);
                if (!string.IsNullOrWhiteSpace(server.ModpackUrl)) {
                    // The fetch hands its result back to the main thread itself.
                    _ = ModCompatibilityHelper.FetchRemoteManifestAsync(server);
                }
                UpdateServerRowUI(server);
            }
            // Passing false lets servers with a fresh cached status skip a network query.
            TriggerBackgroundQueries(false);
        }

        private static void ClosePanel()
        {
            if (_panel == null) {
                return;
            }
            _confirmPanel.SetActive(false);
            _importPanel.SetActive(false);
            _panel.SetActive(false);
            if (_startup != null && _startup.m_mainMenu != null) {
                _startup.m_mainMenu.SetActive(true);
            }
        }

        public static void TriggerBackgroundQueries(bool force)
        {
            foreach (ServerEntry server in _rowServers.ToList()) {
                // IsQuerying is cleared only in ApplyQueryResult, so a server never has two
                // queries in flight from this method.
                if (server.IsQuerying) {
                    continue;
                }
                // WHY: A fresh cached status is shown as it is, so reopening the panel does not
                // flood every server with queries.
                if (ServerQuery.ApplyCachedStatus(server, out bool fresh) && fresh && !force) {
                    WorldModifierHelper.UpdateModifierStrings(server);
                    UpdateServerRowUI(server);
                    continue;
                }

                server.IsQuerying = true;
                UpdateServerRowUI(server);
                ServerEntry target = server;
                // The query runs on a pool thread. An exception becomes success = false, and the
                // result is always posted back, so IsQuerying is always reset and the row never
                // stays at "Querying...".
                Task.Run(async () =>
                {
                    bool success = false;
                    try {
                        success = await ServerQuery.QueryServerNetworkAsync(target);
                    } catch (Exception ex) {
                        Plugin.Log.LogWarning($"BifrostConnect: Query failed for '{target.Name}': {ex.Message}");
                    }
                    MenuEscapeHandler.RunOnMainThread(() => ApplyQueryResult(target, success));
                });
            }
        }

        private static void ApplyQueryResult(ServerEntry server, bool success)
        {
            // Three outcomes: a success is cached; a failure with a recent online cache restores
            // that status; any other failure becomes offline or uncertain and is cached too.
            server.IsQuerying = false;
            if (success) {
                ServerQuery.CacheStatus(server);
            } else if (ServerQuery.HadRecentOnlineCache(server)) {
                // A server seen online moments ago keeps that state through a missed reply.
                ServerQuery.ApplyCachedStatus(server, out _);
            } else {
                // Without a PlayFab login a crossplay server cannot be reached, so no answer is
                // not proof that it is down.
                if (PlayFabManager.IsLoggedIn) {
                    ServerQuery.MarkOffline(server);
                } else {
                    ServerQuery.MarkUncertain(server);
                }
                ServerQuery.CacheStatus(server);
            }
            WorldModifierHelper.UpdateModifierStrings(server);
            UpdateServerRowUI(server);
        }

        public static void UpdateServerRowUI(ServerEntry server)
        {
            // A result for an entry that is no longer in the rows, for example one left over from
            // before RebuildRows, finds no index and is ignored. A destroyed row compares equal to
            // null and is skipped.
            int index = _rowServers.IndexOf(server);
            if (index < 0 || _rows[index] == null) {
                return;
            }
            Transform row = _rows[index].transform;

            SetText(row, "Name", (server.IsFavorite ? "\u2605 " : string.Empty) + server.Name);

            string status;
            // The checks go in order, so "Querying..." hides any cached online state. Worked
            // example: online, 3 of 10 players, 42 ms gives "Online - 3/10 players, 42 ms". Online
            // with no player count and a negative PingMs gives plain "Online".
            if (server.IsQuerying) {
                status = "Querying...";
            } else if (server.IsOnline && server.HasPlayerCount) {
                status = $"Online - {server.CurrentPlayers}/{server.MaxPlayers} players, {server.PingMs} ms";
            } else if (server.IsOnline) {
                status = server.PingMs >= 0 ? $"Online (ping {server.PingMs} ms)" : "Online";
            } else if (server.StatusUncertain) {
                status = "Not checked - sign in to PlayFab";
            } else {
                status = "Offline";
            }
            SetText(row, "Status", status);

            var info = new List<string>();
            if (!string.IsNullOrEmpty(server.GameVersion)) info.Add("Version " + server.GameVersion);
            if (!string.IsNullOrEmpty(server.MapName)) info.Add("World " + server.MapName);
            // Crossplay or Dedicated is shown only together with a player count.
            if (server.IsOnline && server.HasPlayerCount) info.Add(server.IsCrossplay ? "Crossplay" : "Dedicated");
            SetText(row, "Info", string.Join(" | ", info));
            SetText(row, "Modifiers", server.ModifierSummary ?? string.Empty);

            string mods = string.Empty;
            if (server.HasModRequirements) {
                // Example: Jotunn installed and ValheimPlus missing gives "Missing mods:
                // ValheimPlus (installed: Jotunn)".
                mods = server.MissingMods.Count > 0
                    ? "Missing mods: " + string.Join(", ", server.MissingMods)
                        + (server.MatchedMods.Count > 0 ? " (installed: " + string.Join(", ", server.MatchedMods) + ")" : string.Empty)
                    : "All required mods installed: " + string.Join(", ", server.MatchedMods);
            }
            SetText(row, "Mods", mods);
            SetText(row, "Notes", server.Notes ?? string.Empty);

            // Every row gets a UITooltip in RebuildRows before this first runs, so GetComponent
            // finds one. The prefab is assigned again on every update.
            UITooltip tooltip = row.GetComponent<UITooltip>();
            tooltip.m_tooltipPrefab = WorldModifierHelper.GetTooltipPrefab(_startup);
            tooltip.Set(server.Name, WorldModifierHelper.BuildTooltipBody(server));
        }

        public static void RefreshAfterConfigReload()
        {
            if (_panel == null) {
                return;
            }
            // Status is recomputed for the whole list, including entries not yet shown, because
            // the rows are rebuilt from this list next.
            foreach (ServerEntry server in Plugin.ServerList) {
                ModCompatibilityHelper.UpdateServerModStatus(server);
            }
            RebuildRows();
            MenuEscapeHandler.ResetSelection();
            // Queries start only when the panel is visible. Otherwise OpenPanel starts them later.
            if (IsMenuOpen()) {
                TriggerBackgroundQueries(false);
            }
        }

        private static void RebuildRows()
        {
            // Unity destroys objects at the end of the frame, so old rows linger briefly. They are
            // removed from both lists at once, so nothing looks them up.
            foreach (GameObject row in _rows) {
                UnityEngine.Object.Destroy(row);
            }
            _rows.Clear();
            _rowServers.Clear();

            for (int i = 0; i < Plugin.ServerList.Count; i++) {
                ServerEntry server = Plugin.ServerList[i];
                // A C# for-loop variable is shared by all iterations. Each row's click handler
                // needs its own copy, or every row would open the last index plus one.
                int index = i;
                // Rows are buttons named after their server, with no Label child because the label
                // is empty. Their texts are added as named children below.
                GameObject row = CreateButton(_rowContainer, server.Name, string.Empty,
                    new Vector2(0f, 225f - i * RowHeight), new Vector2(860f, RowHeight - 6f),
                    () => ConnectToSelectedServer(_startup, index)).gameObject;
                CreateText(row.transform, "Highlight", ">", new Vector2(-415f, 0f), new Vector2(20f, 30f), 22f).gameObject.SetActive(false);
                CreateText(row.transform, "Name", server.Name, new Vector2(-220f, 28f), new Vector2(380f, 28f), 22f);
                CreateText(row.transform, "Status", string.Empty, new Vector2(200f, 28f), new Vector2(420f, 28f), 18f);
                CreateText(row.transform, "Info", string.Empty, new Vector2(-220f, 4f), new Vector2(380f, 22f), 16f);
                CreateText(row.transform, "Modifiers", string.Empty, new Vector2(200f, 4f), new Vector2(420f, 22f), 16f);
                CreateText(row.transform, "Mods", string.Empty, new Vector2(-220f, -20f), new Vector2(380f, 22f), 16f);
                CreateText(row.transform, "Notes", string.Empty, new Vector2(200f, -20f), new Vector2(420f, 22f), 16f);
                // Added before UpdateServerRowUI, which reads this component without a null check.
                row.AddComponent<UITooltip>();
                _rows.Add(row);
                _rowServers.Add(server);
                UpdateServerRowUI(server);
            }
        }

        private static void OnRefreshClicked()
        {
            // The config is reloaded from disk and the rows are rebuilt. If the panel is open,
            // that rebuild starts non-forced queries. The forced pass then skips those servers,
            // because IsQuerying is already set, and queries only the ones whose fresh cache was
            // reused. Each server therefore gets one query.
            Plugin.LoadServerConfig();
            RefreshAfterConfigReload();
            TriggerBackgroundQueries(true);
        }

        private static void OnImportClicked()
        {
            // The candidates are only read here and shown in the list. Nothing joins the config
            // until Import is confirmed.
            _importCandidates = VanillaServerImporter.ReadVanillaCandidates();
            _importList.text = _importCandidates.Count == 0
                ? "No new servers found in the game's recent and favorite lists."
                : string.Join("\n", _importCandidates.Select(c => (c.IsFavorite ? "\u2605 " : string.Empty) + $"{c.Name} ({c.IP}:{c.Port})"));
            _importPanel.SetActive(true);
        }

        private static void OnImportConfirmed()
        {
            _importPanel.SetActive(false);
            if (_importCandidates.Count == 0) {
                return;
            }
            // Imported entries are appended after the existing ones, saved to the config, and then
            // shown by rebuilding the rows.
            Plugin.ServerList.AddRange(_importCandidates);
            Plugin.Log.LogInfo($"BifrostConnect: Imported {_importCandidates.Count} server(s) from the game's server lists.");
            _importCandidates = new List<ServerEntry>();
            Plugin.SaveServerConfig();
            RefreshAfterConfigReload();
        }

        public static void ConnectToSelectedServer(FejdStartup startup, int index)
        {
            // An index outside the current rows is ignored, so stale indices from input handling
            // do nothing.
            if (index < 0 || index >= _rowServers.Count) {
                return;
            }
            if (startup != null) {
                _startup = startup;
            }
            _confirmServer = _rowServers[index];
            _confirmTitle.text = _confirmServer.Name;
            _confirmAddress.text = $"{_confirmServer.IP}:{_confirmServer.Port}";
            // Prefilled with the stored password, or empty if none is stored.
            _passwordField.text = _confirmServer.Password ?? string.Empty;
            _confirmPanel.SetActive(true);
        }

        public static void ConfirmCurrentServer()
        {
            Connect(skipAutoStart: false);
        }

        private static void Connect(bool skipAutoStart)
        {
            ServerEntry server = _confirmServer;
            if (server == null || _startup == null) {
                return;
            }
            try {
                string password = _passwordField.text ?? string.Empty;
                // The typed password and the time of play are written to the config before the
                // join is queued, even when the password field was left unchanged.
                server.Password = password;
                server.LastPlayedTicks = DateTime.Now.Ticks;
                Plugin.SaveServerConfig();

                FejdStartup.ServerPassword = password;
                // The IP is trimmed of whitespace, and the port is cast to ushort, which keeps
                // only the low 16 bits. For example, 70000 becomes 4464.
                _startup.m_queuedJoinServer = new ServerJoinDataDedicated(server.IP.Trim(), (ushort)server.Port);
                CharacterAutoSelect.BeginConnect(server, skipAutoStart);
                Plugin.Log.LogInfo($"BifrostConnect: Connecting to '{server.Name}' ({server.IP}:{server.Port}).");

                _confirmPanel.SetActive(false);
                _importPanel.SetActive(false);
                _panel.SetActive(false);
                // The ShowCharacterSelection postfix pre-selects the remembered character; the
                // fallback covers a selection screen that is not ready yet.
                _startup.ShowCharacterSelection();
                CharacterAutoSelect.ScheduleFallback(_startup);
            } catch (Exception ex) {
                Plugin.Log.LogWarning($"BifrostConnect: Connect to '{server.Name}' failed: {ex.Message}");
            }
        }

        public static bool IsMenuOpen() => _panel != null && _panel.activeSelf;

        public static bool IsConfirmPanelOpen() => IsMenuOpen() && _confirmPanel.activeSelf;

        public static bool IsAnyModalOpen() => IsConfirmPanelOpen() || (IsMenuOpen() && _importPanel.activeSelf);

        public static int GetServerCount() => _rows.Count;

        /// <summary>
        /// Escape closes the innermost layer first: confirm, then import, then the panel itself. If
        /// confirm and import are both open, only confirm closes.
        /// </summary>
        public static void HandleEscape(FejdStartup startup)
        {
            if (IsConfirmPanelOpen()) {
                _confirmPanel.SetActive(false);
            } else if (IsAnyModalOpen()) {
                _importPanel.SetActive(false);
            } else if (IsMenuOpen()) {
                ClosePanel();
            }
        }

        public static void HighlightServer(int index)
        {
            for (int i = 0; i < _rows.Count; i++) {
                // An index of -1 or any other out-of-range value hides every marker.
                _rows[i].transform.Find("Highlight").gameObject.SetActive(i == index);
            }
        }

        public static void ClearHighlight()
        {
            HighlightServer(-1);
        }

        private static GameObject CreateUIObject(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local layout, so the position and size set below are
            // relative to the parent.
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return go;
        }

        private static GameObject CreatePanel(Transform parent, string name, Vector2 size)
        {
            GameObject panel = CreateUIObject(name, parent, new Vector2(0f, 0f), size);
            panel.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.1f, 0.95f);
            return panel;
        }

        private static TMP_Text CreateText(Transform parent, string name, string text, Vector2 position, Vector2 size, float fontSize)
        {
            var label = CreateUIObject(name, parent, position, size).AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            return label;
        }

        private static Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 size, UnityAction onClick)
        {
            GameObject go = CreateUIObject(name, parent, position, size);
            go.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f);
            var button = go.AddComponent<Button>();
            button.onClick.AddListener(onClick);
            if (!string.IsNullOrEmpty(label)) {
                // The text is named "Label" and has the button's full size, so it covers the whole
                // button face.
                CreateText(go.transform, "Label", label, new Vector2(0f, 0f), size, 20f);
            }
            return button;
        }

        private static void SetText(Transform row, string child, string text)
        {
            // There is no null check. Rows from RebuildRows always carry every child name this is
            // called with.
            row.Find(child).GetComponent<TMP_Text>().text = text;
        }
    }
}
