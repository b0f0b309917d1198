// Stand-in for the game Valheim's own types, in the global namespace as the game has them: the
// main menu (FejdStartup) with its character selection and connect-error screens, player
// profiles in a save folder, the server-list folder, tooltips, localization, world-modifier
// tables, the Steam tag decoder, controller input and the PlayFab login. Joining a server is not
// rebuilt: OnCharacterStart with a queued server records and shows what it would join.
// Tags and world modifiers use one plain encoding of this stand-in's own (StringUtils):
// "key=value" pairs joined by ',', keys and values percent-escaped, so a dictionary can nest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public static string ServerPassword = string.Empty;
    /// <summary>Stand-in only: the last join or start that OnCharacterStart made.</summary>
    public static string LastJoin = string.Empty;

    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    public ServerOptionsGUI m_serverOptions;
    public ServerJoinData m_queuedJoinServer;

    private List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    private int m_profileIndex = -1;
    private Transform m_characterList;
    private TMP_Text m_selectedCharacter;
    private GameObject m_joinScreen;
    private TMP_Text m_joinText;

    private void Awake()
    {
        instance = this;
        new GameObject("EventSystem", typeof(EventSystem)).transform.SetParent(transform);

        m_mainMenu = Screen("Menu", true);
        var tooltipPrefab = new GameObject("UITooltipPrefab");
        tooltipPrefab.SetActive(false);
        Button(m_mainMenu.transform, "Start game", ShowCharacterSelection).gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;

        m_characterSelectScreen = Screen("CharacterSelection", false);
        m_selectedCharacter = Text(m_characterSelectScreen.transform, "Selected");
        m_characterList = new GameObject("Characters").transform;
        m_characterList.SetParent(m_characterSelectScreen.transform);
        Button(m_characterSelectScreen.transform, "Start", OnCharacterStart);
        Button(m_characterSelectScreen.transform, "Back", OnSelelectCharacterBack);

        m_connectionFailedPanel = Screen("ConnectionFailed", false);
        m_connectionFailedError = Text(m_connectionFailedPanel.transform, "Error");
        Button(m_connectionFailedPanel.transform, "OK", () => m_connectionFailedPanel.SetActive(false));

        var options = new GameObject("ServerOptions");
        options.SetActive(false);
        options.transform.SetParent(transform);
        m_serverOptions = options.AddComponent<ServerOptionsGUI>();

        m_joinScreen = Screen("Joining", false);
        m_joinText = Text(m_joinScreen.transform, "Join");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_mainMenu.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowCharacterSelection()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(true);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = m_profiles.Count > 0 ? 0 : -1;
        foreach (Transform child in m_characterList) Destroy(child.gameObject);
        foreach (PlayerProfile p in m_profiles) {
            Button(m_characterList, p.GetName(), () => SetSelectedProfile(p.GetFilename()));
        }
        ShowSelected();
    }

    private void SetSelectedProfile(string filename)
    {
        int index = m_profiles.FindIndex(p => p.GetFilename() == filename);
        if (index >= 0) m_profileIndex = index;
        ShowSelected();
    }

    private void ShowSelected()
    {
        m_selectedCharacter.text = m_profileIndex >= 0 ? "Character: " + m_profiles[m_profileIndex].GetName() : "No character";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterStart()
    {
        if (m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
        string character = m_profiles[m_profileIndex].GetName();
        LastJoin = m_queuedJoinServer == null
            ? "Starting a local world as " + character
            : $"Joining {m_queuedJoinServer} as {character} ({(string.IsNullOrEmpty(ServerPassword) ? "no password" : "password given")})";
        Debug.Log(LastJoin);
        m_characterSelectScreen.SetActive(false);
        m_joinText.text = LastJoin;
        m_joinScreen.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelelectCharacterBack()
    {
        m_queuedJoinServer = null;
        m_characterSelectScreen.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        // Every failure shows this one fixed message, while the game picks its message by the
        // reason the connection failed.
        m_connectionFailedError.text = "Failed to connect to the server";
        m_connectionFailedPanel.SetActive(true);
    }

    private GameObject Screen(string name, bool active)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform);
        go.SetActive(active);
        return go;
    }

    private static TMP_Text Text(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.AddComponent<TextMeshProUGUI>();
    }

    private static Button Button(Transform parent, string name, UnityAction onClick)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        var button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}

public abstract class ServerJoinData { }

public class ServerJoinDataDedicated : ServerJoinData
{
    private readonly string m_host;
    private readonly ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }

    public override string ToString() => m_host + ":" + m_port;
}

public class PlayerProfile
{
    private readonly string m_filename;
    private readonly string m_playerName;

    public PlayerProfile(string filename, string playerName)
    {
        m_filename = filename;
        m_playerName = playerName;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
}

public static class SaveSystem
{
    /// <summary>Each characters_local/&lt;file&gt;.fch in the save folder holds a character's name.</summary>
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        string folder = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters_local");
        if (!Directory.Exists(folder)) return new List<PlayerProfile>();
        // Each .fch file is read as plain text holding only the character's name, while the game's
        // .fch files are binary profiles.
        return Directory.GetFiles(folder, "*.fch").OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => new PlayerProfile(Path.GetFileNameWithoutExtension(f), File.ReadAllText(f).Trim()))
            .ToList();
    }
}

public static class FileHelpers
{
    public enum FileSource { Legacy, Local }
}

public static class Utils
{
    /// <summary>Stand-in only: the save folder, set by the host.</summary>
    public static string SaveDataPath = string.Empty;

    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
}

public class ServerListGui : MonoBehaviour
{
    public static ServerListGui s_instance;
    public GameObject m_serverListElement;

    public static string GetServerListFolderPath(FileHelpers.FileSource source)
    {
        return Path.Combine(Utils.GetSaveDataPath(source), "serverlist_local");
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = string.Empty;
    public string m_text = string.Empty;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>Replaces each $menu_word token by the word, capitalised.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$menu_(\w)(\w*)", m => m.Groups[1].Value.ToUpperInvariant() + m.Groups[2].Value);
    }
}

public static class StringUtils
{
    public static string EncodeDictionaryAsString(IDictionary<string, string> dict)
    {
        return string.Join(",", dict.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
    }

    /// <summary>Fails on any entry without '='.</summary>
    public static bool TryDecodeStringAsIDictionary<T>(string encoded, out T dict) where T : IDictionary<string, string>, new()
    {
        dict = new T();
        foreach (string entry in encoded.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
            int eq = entry.IndexOf('=');
            if (eq <= 0) return false;
            dict[Uri.UnescapeDataString(entry.Substring(0, eq))] = Uri.UnescapeDataString(entry.Substring(eq + 1));
        }
        return dict.Count > 0;
    }
}

public class ServerOptionsGUI : MonoBehaviour
{
    /// <summary>Filled by Awake; null until one has run.</summary>
    public static List<string> m_presets;
    public static Dictionary<string, string[]> m_modifiers;

    public void Awake()
    {
        m_presets = new List<string> { "casual", "easy", "normal", "hard", "hardcore", "immersive", "hammer" };
        m_modifiers = new Dictionary<string, string[]> {
            ["combat"] = new[] { "veryeasy", "easy", "hard", "veryhard" },
            ["deathpenalty"] = new[] { "casual", "veryeasy", "easy", "hard", "hardcore" },
            ["resources"] = new[] { "muchless", "less", "more", "muchmore", "most" },
            ["raids"] = new[] { "none", "muchless", "less", "more", "muchmore" },
            ["portals"] = new[] { "casual", "hard", "veryhard" },
        };
    }

    /// <summary>Each compact pair modifier=value becomes the key "modifier_value".</summary>
    public static bool TryConvertCompactKVPToModifierKeys<T>(T kvp, out string[] keys) where T : IDictionary<string, string>
    {
        keys = kvp.Select(kv => kv.Key.ToLowerInvariant() + "_" + kv.Value.ToLowerInvariant()).ToArray();
        return keys.Length > 0;
    }

    /// <summary>
    /// One "$menu_modifier: $menu_value" line a known key. Unless alwaysShowModifiers, a preset
    /// key stands for the whole set.
    /// </summary>
    public static string GetWorldModifierSummary(IEnumerable<string> keys, bool alwaysShowModifiers, string divider)
    {
        var lines = new List<string>();
        foreach (string key in keys) {
            int sep = key.IndexOf('_');
            if (sep <= 0) continue;
            string modifier = key.Substring(0, sep), value = key.Substring(sep + 1);
            if (modifier == "preset" && m_presets.Contains(value)) {
                if (!alwaysShowModifiers) return "$menu_preset: $menu_" + value;
                lines.Add("$menu_preset: $menu_" + value);
            } else if (m_modifiers.TryGetValue(modifier, out string[] values) && values.Contains(value)) {
                lines.Add($"$menu_{modifier}: $menu_{value}");
            }
        }
        return string.Join(divider, lines);
    }
}

public static class ZSteamMatchmaking
{
    /// <summary>Reads the key=value tags (v, m) and skips bare flags such as CP.</summary>
    public static void DecodeTags(string tags, out string version, out uint networkVersion, out string[] modifiers)
    {
        version = string.Empty;
        networkVersion = 0;
        modifiers = Array.Empty<string>();
        string pairs = string.Join(",", tags.Split(',').Where(t => t.Contains('=')));
        if (!StringUtils.TryDecodeStringAsIDictionary(pairs, out Dictionary<string, string> dict)) return;
        if (dict.TryGetValue("v", out string v)) version = v;
        if (dict.TryGetValue("m", out string m) && StringUtils.TryDecodeStringAsIDictionary(m, out Dictionary<string, string> kvp)) {
            ServerOptionsGUI.TryConvertCompactKVPToModifierKeys(kvp, out modifiers);
        }
    }
}

public class ZInput
{
    public static ZInput instance { get; } = new ZInput();

    /// <summary>Stand-in only: the controller button counts as pressed during the next frame.</summary>
    public static void Press(string button) => Input.s_buttons.Add(button);

    public static bool GetButtonDown(string button) => Input.s_buttons.Contains(button);
}

public enum LoginType { Success, Failed }

public class PlayFabManager
{
    public static bool IsLoggedIn { get; set; }

    /// <summary>Stand-in only: the login finishes and its callback runs.</summary>
    public static void Login()
    {
        IsLoggedIn = true;
        new PlayFabManager().OnLoginFinished(LoginType.Success);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLoginFinished(LoginType loginType) { }
}
