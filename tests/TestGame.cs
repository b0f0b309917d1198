using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BifrostConnect;
using BifrostConnect.Models;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Xunit;

// One game world and one loaded plug-in per process: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BifrostConnect.Tests
{
    /// <summary>The plug-in loaded once through the example's host part, in a temp game folder.</summary>
    internal static class TestGame
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "BifrostConnectTests-" + Guid.NewGuid().ToString("N"));
        public static string ServersFile => Path.Combine(Folder, "config", "BifrostConnect_Servers.json");
        public static string SaveFolder => Path.Combine(Folder, "save");

        /// <summary>Writes the server list, loads it as the plug-in does, and opens a new main menu.</summary>
        public static FejdStartup Menu(params ServerEntry[] servers)
        {
            Host.Seed(Folder);
            WriteServers(JsonConvert.SerializeObject(new { Servers = servers }));
            // The first boot loads the plug-in, whose Awake reads the file itself.
            if (Plugin.Log != null) Plugin.LoadServerConfig();
            PlayFabManager.IsLoggedIn = false;
            return Host.Boot(Folder);
        }

        /// <summary>Writes the file with the plug-in's own debounce stamp, so the watcher leaves it alone.</summary>
        public static void WriteServers(string text, bool stamp = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ServersFile));
            typeof(Plugin).GetField("_lastConfigChange", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, stamp ? DateTime.Now : DateTime.MinValue);
            File.WriteAllText(ServersFile, text);
        }

        public static ServerEntry Server(string name, int port, int queryPort = 0) =>
            new ServerEntry { Name = name, IP = "127.0.0.1", Port = port, QueryPort = queryPort };

        public static DedicatedServerStandIn StandIn(int port = 0) => new DedicatedServerStandIn(port) {
            Name = "Test World", Map = "Mistlands", Players = 2, MaxPlayers = 8,
            Modifiers = { ["combat"] = "hard", ["raids"] = "none" },
        };

        public static string Run(string command) => Host.Run(command);

        /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
        public static void Until(Func<bool> condition, double seconds = 15, string what = "condition")
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what + "\n" + Host.Screen());
                PlayerLoop.Step();
                Thread.Sleep(15);
            }
        }

        /// <summary>The texts of the panel's row for a server, by child name.</summary>
        public static string Row(string server, string child)
        {
            Transform row = FejdStartup.instance.transform.Find("BifrostConnectPanel/Rows/" + server);
            return row?.Find(child).GetComponent<TMP_Text>().text;
        }

        public static bool Highlighted(string server) =>
            FejdStartup.instance.transform.Find("BifrostConnectPanel/Rows/" + server + "/Highlight").gameObject.activeSelf;

        public static string Tooltip(string server) =>
            FejdStartup.instance.transform.Find("BifrostConnectPanel/Rows/" + server).GetComponent<UITooltip>().m_text;

        public static List<ServerEntry> Saved() =>
            JsonConvert.DeserializeObject<ServerListWrapper>(File.ReadAllText(ServersFile)).Servers;
    }
}

namespace BifrostConnect.Tests
{
    /// <summary>Serves one manifest body over HTTP on 127.0.0.1.</summary>
    internal sealed class ManifestServer : IDisposable
    {
        private readonly System.Net.HttpListener _listener = new System.Net.HttpListener();

        public string Url { get; }

        public ManifestServer(string body)
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/manifest.json";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            System.Threading.Tasks.Task.Run(async () => {
                try {
                    while (true) {
                        var context = await _listener.GetContextAsync();
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                } catch (Exception) {
                    // The listener was stopped.
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
