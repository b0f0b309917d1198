// The start: does the hosts' part and no more. BepInEx's part: set the config folder, load
// Jotunn and the plug-in through the stand-in Chainloader. The game's part: the save folder,
// the main menu (FejdStartup), frames, and a stand-in dedicated server on 127.0.0.1:2457.
// Then it reads commands from standard input, one a line, and prints the screen after each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main(string[] args)
    {
        // With no argument, the game folder is a fixed directory under the system temp path, so
        // state carries over between runs.
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "BifrostConnectExample");
        Console.WriteLine("Game folder: " + Path.GetFullPath(folder));
        // Seeding happens before the server starts and the plug-ins load, because loading reads
        // the config and save files written here.
        Host.Seed(folder);
        // `using var` keeps the server alive until Main returns, and it is disposed when the input
        // loop ends.
        using var server = new DedicatedServerStandIn(2457) {
            Name = "Bifrost Test Server", Map = "Ashlands", Players = 3, MaxPlayers = 10, Crossplay = true,
            Modifiers = { ["combat"] = "hard", ["raids"] = "none" },
        };
        // The server already listens when the plug-ins load, so the first panel open can get an
        // answer.
        Host.Boot(folder);
        Console.WriteLine(Host.Screen());
        string line;
        // The loop ends at the end of input or on a line that trims to "quit". Each command is
        // echoed before its result.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
            Console.WriteLine("> " + line);
            Console.WriteLine(Host.Run(line.Trim()));
        }
    }
}

public static class Host
{
    /// <summary>On first run, lays out the folder as BepInEx and the game would have it.</summary>
    public static void Seed(string folder)
    {
        // The server config file serves as the first-run marker. If it exists, nothing in the save
        // folder is rewritten either.
        string config = Path.Combine(folder, "config", "BifrostConnect_Servers.json");
        if (File.Exists(config)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // The JSON begins with a // comment line. The second host uses the reserved .invalid
        // top-level domain, which never resolves, so that entry cannot be reached.
        File.WriteAllText(config, @"// Servers for the example: the stand-in dedicated server answers on 127.0.0.1:2457.
{
  ""Servers"": [
    { ""Name"": ""Bifrost Test Server"", ""IP"": ""127.0.0.1"", ""Port"": 2456, ""Password"": ""odin"",
      ""RequiredMods"": [ ""Jotunn"", ""ValheimPlus"" ], ""LastCharacterName"": ""Ragnar"",
      ""Notes"": ""Answered by the stand-in dedicated server"" },
    { ""Name"": ""Unreachable Server"", ""IP"": ""bifrost-example.invalid"", ""Port"": 2456 }
  ]
}
");
        string save = Path.Combine(folder, "save");
        Directory.CreateDirectory(Path.Combine(save, "characters_local"));
        File.WriteAllText(Path.Combine(save, "characters_local", "freya.fch"), "Freya");
        File.WriteAllText(Path.Combine(save, "characters_local", "ragnar.fch"), "Ragnar");
        Directory.CreateDirectory(Path.Combine(save, "serverlist_local"));
        // The recent list holds one Dedicated entry. The favorite list adds a PlayFab user entry
        // whose address string already holds host:port, so its port argument is never written.
        WriteServerList(Path.Combine(save, "serverlist_local", "recent"),
            ("Dedicated", "Friends Server", "127.0.0.1", 2466));
        WriteServerList(Path.Combine(save, "serverlist_local", "favorite"),
            ("Dedicated", "Friends Server", "127.0.0.1", 2466), ("PlayFab user", "Weekend World", "127.0.0.1:2476", 0));
    }

    /// <summary>The game's server-list file: version, count, total, then the entries.</summary>
    public static void WriteServerList(string path, params (string type, string name, string address, int port)[] entries)
    {
        // BinaryWriter writes each int as 4 little-endian bytes and each string with a
        // 7-bit-encoded length prefix followed by UTF-8 bytes.
        using var w = new BinaryWriter(File.Create(path));
        // Version 1, then the entry count twice. Two entries give 1, 2, 2.
        w.Write(1);
        w.Write(entries.Length);
        w.Write(entries.Length);
        foreach (var e in entries) {
            w.Write(e.type);
            w.Write(e.name);
            w.Write(e.address);
            // Only Dedicated entries carry a port field, so a reader must check the type to know
            // whether four more bytes follow.
            if (e.type == "Dedicated") w.Write(e.port);
        }
    }

    /// <summary>Loads the plug-ins once per process, then opens a new main menu.</summary>
    public static FejdStartup Boot(string folder)
    {
        // Both paths must be set before LoadPlugin, because the plug-in constructor builds its
        // .cfg path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(folder, "config");
        Utils.SaveDataPath = Path.Combine(folder, "save");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The check is keyed on the plug-in GUID, so repeated Boot calls in one process load
        // nothing twice. Jotunn is loaded first.
        if (!Chainloader.PluginInfos.ContainsKey(BifrostConnect.Plugin.ModGUID)) {
            Chainloader.LoadPlugin(typeof(Jotunn.Main));
            Chainloader.LoadPlugin(typeof(BifrostConnect.Plugin));
        }
        // Only one menu exists at a time. The previous one is destroyed before the new StartGui
        // object is made.
        if (FejdStartup.instance != null) UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
        var startup = new GameObject("StartGui").AddComponent<FejdStartup>();
        Frames(2);
        return startup;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) PlayerLoop.Step();
    }

    /// <summary>Runs frames for the given real time.</summary>
    public static void Wait(double seconds)
    {
        // The do-while steps at least once, even for zero or negative seconds. The 15 ms sleep
        // gives background queries real time between frames.
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        do {
            PlayerLoop.Step();
            Thread.Sleep(15);
        } while (DateTime.UtcNow < end);
    }

    public static string Run(string command)
    {
        // The verb ends at the first space and the rest is the argument. "click Choose character"
        // gives the verb click and the argument "Choose character".
        int space = command.IndexOf(' ');
        string verb = space < 0 ? command : command.Substring(0, space);
        string arg = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
        switch (verb) {
            case "click":
                // Names match case-insensitively and the last active match wins. With the import
                // panel open, "click Import" hits that panel's button, which comes after the main
                // panel's Import in sibling order. With it closed, that panel's subtree is
                // skipped.
                Button button = Active<Button>().LastOrDefault(b => string.Equals(b.gameObject.name, arg, StringComparison.OrdinalIgnoreCase));
                if (button == null) return $"No button '{arg}' on screen.\n" + Screen();
                button.onClick.Invoke();
                break;
            case "key":
                // An unknown key name returns the list of every KeyCode name instead of pressing
                // anything.
                if (!Enum.TryParse(arg, true, out KeyCode key)) return "Keys: " + string.Join(", ", Enum.GetNames(typeof(KeyCode)));
                Input.Press(key);
                break;
            case "joy":
                ZInput.Press(arg);
                break;
            case "type":
                TMP_InputField field = Active<TMP_InputField>().FirstOrDefault();
                if (field == null) return "No input field on screen.\n" + Screen();
                field.text = arg;
                break;
            case "wait":
                // Invariant culture makes "0.5" parse on any locale. An empty or unparsable
                // argument waits 1 second.
                Wait(double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 1);
                break;
            case "login":
                PlayFabManager.Login();
                break;
            case "disconnect":
                // The argument is written to the Unity log before the menu's connect-error screen
                // is shown.
                UnityEngine.Debug.Log(arg);
                FejdStartup.instance.ShowConnectError();
                break;
            case "screen":
                break;
            default:
                // Unknown verbs, like the failed click and type cases above, return without
                // stepping a frame.
                return "Commands: click <button>, key <KeyCode>, joy <button>, type <text>, wait <seconds>, login, disconnect <log line>, screen, quit";
        }
        // Exactly one frame runs after each command, before the screen is read.
        Frames(1);
        return Screen();
    }

    private static IEnumerable<T> Active<T>() where T : Component
    {
        // Yields the components in depth-first sibling order, and only from active subtrees.
        return Roots().SelectMany(Walk).Select(go => go.GetComponent<T>()).Where(c => c != null);
    }

    private static IEnumerable<GameObject> Roots()
    {
        // FindObjectsOfTypeAll also returns inactive objects. The filter keeps active roots only.
        return Resources.FindObjectsOfTypeAll<GameObject>().Where(go => go.transform.parent == null && go.activeInHierarchy);
    }

    private static IEnumerable<GameObject> Walk(GameObject go)
    {
        yield return go;
        foreach (Transform child in go.transform) {
            // An inactive child prunes its whole subtree, so hidden panels are neither printed nor
            // clickable.
            if (!child.gameObject.activeSelf) continue;
            foreach (GameObject inner in Walk(child.gameObject)) yield return inner;
        }
    }

    /// <summary>What is on screen: texts, [buttons], input fields and row tooltips of active objects.</summary>
    public static string Screen()
    {
        var sb = new StringBuilder("---- screen ----\n");
        foreach (GameObject go in Roots().SelectMany(Walk)) {
            // A button's "Label" child is skipped because the [name] line already shows the
            // button.
            if (go.transform.parent != null && go.transform.parent.GetComponent<Button>() != null && go.name == "Label") continue;
            if (go.GetComponent<Button>() != null) sb.AppendLine($"[{go.name}]");
            TMP_Text text = go.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) sb.AppendLine("  " + text.text.Replace("\n", "\n  "));
            TMP_InputField field = go.GetComponent<TMP_InputField>();
            if (field != null) {
                // Password fields print one asterisk per character.
                sb.AppendLine($"  {go.name}: [{(field.contentType == TMP_InputField.ContentType.Password ? new string('*', field.text.Length) : field.text)}]");
            }
            UITooltip tooltip = go.GetComponent<UITooltip>();
            if (tooltip != null && !string.IsNullOrEmpty(tooltip.m_text)) {
                sb.AppendLine("  (tooltip: " + Localization.instance.Localize(tooltip.m_text).Replace("\n", " / ") + ")");
            }
        }
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
