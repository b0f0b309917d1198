/*
 * Finds the game's local server-list folder and reads its "recent" and "favorite" binary files
 * into new ServerEntry objects that are not already in Plugin.ServerList. Three locations are
 * tried in turn, a failure at each moving on to the next, and an empty list is returned if no
 * folder exists. Each file is parsed on its own, so a corrupt file loses only its own remaining
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BifrostConnect.Models;

namespace BifrostConnect.Helpers
{
    public static class VanillaServerImporter
    {
        public static List<ServerEntry> ReadVanillaCandidates()
        {
            var candidates = new List<ServerEntry>();
            string serverListFolder = null;

            try
            {
                // First choice is the path ServerListGui reports; any exception leaves the folder
                // null so the fallbacks run.
                serverListFolder = ServerListGui.GetServerListFolderPath(FileHelpers.FileSource.Legacy);
            }
            catch { }

            if (string.IsNullOrEmpty(serverListFolder) || !Directory.Exists(serverListFolder))
            {
                try
                {
                    string savePath = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
                    string localList = Path.Combine(savePath, "serverlist_local");
                    if (Directory.Exists(localList))
                    {
                        serverListFolder = localList;
                    }
                }
                catch { }
            }

            if (string.IsNullOrEmpty(serverListFolder) || !Directory.Exists(serverListFolder))
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Built relative to LocalApplicationData and used only if that directory actually
                // exists.
                string lowLocalList = Path.Combine(appData, "..", "LocalLow", "IronGate", "Valheim", "serverlist_local");
                if (Directory.Exists(lowLocalList))
                {
                    serverListFolder = lowLocalList;
                }
            }

            if (string.IsNullOrEmpty(serverListFolder) || !Directory.Exists(serverListFolder))
            {
                Plugin.Log.LogInfo("BifrostConnect: No vanilla serverlist_local directory found.");
                return candidates;
            }

            string[] listTypes = new[] { "recent", "favorite" };
            // "recent" is read before "favorite", so a server listed in both is kept from the
            // recent file and its favorite copy is skipped as a batch duplicate, leaving
            // IsFavorite false.
            foreach (var type in listTypes)
            {
                string filePath = Path.Combine(serverListFolder, type);
                if (!File.Exists(filePath)) continue;

                try
                {
                    byte[] compressed = File.ReadAllBytes(filePath);
                    // Fewer than 12 bytes cannot hold the three Int32 header values read below.
                    if (compressed.Length < 12) continue;

                    using (var ms = new MemoryStream(compressed))
                    using (var reader = new BinaryReader(ms))
                    {
                        int version = reader.ReadInt32();
                        int count = reader.ReadInt32();
                        // The third header value bounds the loop; the position check stops early
                        // if the stream ends before that many entries.
                        int total = reader.ReadInt32();

                        for (int i = 0; i < total; i++)
                        {
                            if (ms.Position >= ms.Length) break;

                            // Each entry is three length-prefixed strings, followed by an Int32
                            // port only for "Dedicated" entries; other types keep 2456 unless the
                            // address carries a port.
                            string entryType = reader.ReadString();
                            string id = reader.ReadString();
                            string address = reader.ReadString();
                            int port = 2456;

                            if (entryType == "Dedicated")
                            {
                                port = reader.ReadInt32();
                            }
                            else if (entryType == "PlayFab user")
                            {
                            }

                            if (string.IsNullOrWhiteSpace(address)) continue;
                            
                            // "host:2457" becomes address "host" and port 2457, replacing any port
                            // read above; if the text after the colon does not parse, the earlier
                            // port stays.
                            if (address.Contains(":"))
                            {
                                var parts = address.Split(':');
                                address = parts[0];
                                if (parts.Length > 1 && int.TryParse(parts[1], out int p))
                                {
                                    port = p;
                                }
                            }

                            string name = string.IsNullOrWhiteSpace(id) ? address : id.Trim();
                            string cleanAddr = address.Trim();

                            // A duplicate is the same IP, ignoring case, with the same port,
                            // checked against the saved list and against candidates gathered
                            // earlier in this call.
                            bool exists = Plugin.ServerList.Any(s => string.Equals(s.IP, cleanAddr, StringComparison.OrdinalIgnoreCase) && s.Port == port);
                            bool duplicateInBatch = candidates.Any(c => string.Equals(c.IP, cleanAddr, StringComparison.OrdinalIgnoreCase) && c.Port == port);

                            if (exists || duplicateInBatch) continue;

                            // Password is empty and LastPlayedTicks is the import time, since the
                            // file entries supply neither.
                            candidates.Add(new ServerEntry
                            {
                                Name = name,
                                IP = cleanAddr,
                                Port = port,
                                Password = string.Empty,
                                IsFavorite = (type == "favorite"),
                                LastPlayedTicks = DateTime.Now.Ticks
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Entries added from this file before the error are kept, and reading goes on
                    // with the next file.
                    Plugin.Log.LogWarning($"BifrostConnect: Error reading vanilla {type}: {ex.Message}");
                }
            }

            Plugin.Log.LogInfo($"BifrostConnect: Found {candidates.Count} importable vanilla server(s).");
            return candidates;
        }
    }
}
