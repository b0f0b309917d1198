/*
 * Compares a server's required-mod strings against the BepInEx plugins loaded in this game, and
 * can add more requirements from a remote JSON manifest. CheckServerMods matches each requirement
 * to an installed plugin. UpdateServerModStatus turns those results into the server's matched and
 * missing lists. FetchRemoteManifestAsync downloads a manifest, merges new names into
 * RequiredMods, then reruns the status update and the row refresh. All three work on one
 * ServerEntry, whose RequiredMods, MatchedMods, MissingMods, HasModRequirements and ModsChecked
 * fields carry the state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using BifrostConnect.UI;

namespace BifrostConnect.Helpers
{
    public static class ModCompatibilityHelper
    {
        /// <summary>
        /// Returns the Chainloader's plugin table, or a new empty dictionary when that table is
        /// null or reading it throws, so callers can iterate the result without null checks.
        /// </summary>
        public static Dictionary<string, PluginInfo> GetInstalledPlugins()
        {
            try
            {
                return BepInEx.Bootstrap.Chainloader.PluginInfos ?? new Dictionary<string, PluginInfo>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Error accessing Chainloader.PluginInfos: " + ex.Message);
                return new Dictionary<string, PluginInfo>();
            }
        }

        /// <summary>
        /// Builds one result per non-blank requirement, in RequiredMods order and keyed by its
        /// trimmed text; a null or empty list returns an empty list without reading the plugin
        /// table.
        /// </summary>
        public static List<ModCheckResult> CheckServerMods(Models.ServerEntry server)
        {
            var results = new List<ModCheckResult>();
            if (server.RequiredMods == null || server.RequiredMods.Count == 0)
                return results;

            var installedPlugins = GetInstalledPlugins();

            foreach (var rawMod in server.RequiredMods)
            {
                if (string.IsNullOrWhiteSpace(rawMod)) continue;

                string trimmed = rawMod.Trim();

                // 1st pass: try exact match on BepInEx GUID or Mod Name
                var exactMatch = installedPlugins.Values.FirstOrDefault(p =>
                    string.Equals(p.Metadata.GUID, trimmed, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.Metadata.Name, trimmed, StringComparison.OrdinalIgnoreCase));

                // 2nd pass: try fuzzy contains match if exact failed
                if (exactMatch == null)
                {
                    // Substring fallback: the first plugin whose Name or GUID contains the
                    // requirement, ignoring case, is taken, so "abc" matches a plugin named
                    // "xabcx"; when several contain it, the dictionary's enumeration order
                    // decides.
                    exactMatch = installedPlugins.Values.FirstOrDefault(p =>
                        (p.Metadata.Name != null && p.Metadata.Name.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (p.Metadata.GUID != null && p.Metadata.GUID.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0));
                }

                if (exactMatch != null)
                {
                    // InstalledName falls back to the GUID when the plugin has no Name; version
                    // and GUID become empty strings rather than null.
                    results.Add(new ModCheckResult
                    {
                        RequiredModName = trimmed,
                        IsInstalled = true,
                        InstalledName = exactMatch.Metadata.Name ?? exactMatch.Metadata.GUID,
                        InstalledVersion = exactMatch.Metadata.Version?.ToString() ?? "",
                        InstalledGuid = exactMatch.Metadata.GUID ?? ""
                    });
                }
                else
                {
                    results.Add(new ModCheckResult
                    {
                        RequiredModName = trimmed,
                        IsInstalled = false
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Recomputes the status fields from scratch, and sets ModsChecked true on both paths,
        /// including when there are no requirements.
        /// </summary>
        public static void UpdateServerModStatus(Models.ServerEntry server)
        {
            if (server.RequiredMods == null || server.RequiredMods.Count == 0)
            {
                server.HasModRequirements = false;
                server.MissingMods.Clear();
                server.MatchedMods.Clear();
                server.ModsChecked = true;
                return;
            }

            server.HasModRequirements = true;
            var checkResults = CheckServerMods(server);
            
            // Matched entries hold the installed plugin's display name while missing entries hold
            // the requirement text, so the two lists use different naming.
            server.MatchedMods = checkResults.Where(r => r.IsInstalled).Select(r => r.InstalledName).ToList();
            server.MissingMods = checkResults.Where(r => !r.IsInstalled).Select(r => r.RequiredModName).ToList();
            server.ModsChecked = true;
        }

        /// <summary>
        /// Returns at once without a ModpackUrl; download, parse and other exceptions are caught
        /// and logged, so the task completes normally and the server keeps its current
        /// requirements.
        /// </summary>
        public static async Task FetchRemoteManifestAsync(Models.ServerEntry server)
        {
            if (string.IsNullOrWhiteSpace(server.ModpackUrl)) return;

            try
            {
                Plugin.Log.LogInfo($"BifrostConnect: Fetching remote modpack manifest from {server.ModpackUrl} for '{server.Name}'...");
                
                string response;
                // TimeoutWebClient puts this value, in milliseconds, on each request it creates;
                // 8000 is 8 seconds.
                using (var wc = new TimeoutWebClient { Timeout = 8000 })
                {
                    response = await wc.DownloadStringTaskAsync(new Uri(server.ModpackUrl.Trim()));
                }

                if (string.IsNullOrWhiteSpace(response)) return;

                var parsed = JToken.Parse(response);
                var fetchedMods = new List<string>();

                // A top-level array is read as mod names, an object is read through its
                // "dependencies" array, and any other JSON yields no mods and changes nothing.
                if (parsed is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        string mod = item.ToString().Trim();
                        if (!string.IsNullOrEmpty(mod)) fetchedMods.Add(mod);
                    }
                }
                else if (parsed is JObject obj && obj["dependencies"] is JArray deps)
                {
                    foreach (var dep in deps)
                    {
                        string depStr = dep.ToString().Trim();
                        // Keeps the second dash-separated piece, so "Author-ModName-1.0.0" becomes
                        // "ModName"; a string without a dash is kept whole.
                        var parts = depStr.Split(new[] { '-' });
                        if (parts.Length >= 2)
                        {
                            fetchedMods.Add(parts[1]);
                        }
                        else
                        {
                            fetchedMods.Add(depStr);
                        }
                    }
                }

                if (fetchedMods.Count > 0)
                {
                    // The merge and UI refresh are handed to MenuEscapeHandler.RunOnMainThread
                    // rather than run on whatever thread resumes after the download.
                    MenuEscapeHandler.RunOnMainThread(() =>
                    {
                        foreach (var mod in fetchedMods)
                        {
                            // Adds only names not already present, compared ignoring case, so
                            // fetching the same manifest again does not grow the list.
                            if (!server.RequiredMods.Any(r => string.Equals(r, mod, StringComparison.OrdinalIgnoreCase)))
                            {
                                server.RequiredMods.Add(mod);
                            }
                        }

                        UpdateServerModStatus(server);
                        UI.MenuBuilder.UpdateServerRowUI(server);
                        // The logged count is every name in the manifest, including ones that were
                        // already required.
                        Plugin.Log.LogInfo($"BifrostConnect: Loaded {fetchedMods.Count} required mods from remote manifest for '{server.Name}'.");
                    });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"BifrostConnect: Failed to fetch remote manifest for '{server.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// WebClient whose only change is putting Timeout on each WebRequest the base class
        /// creates; a null request is passed through unchanged.
        /// </summary>
        private sealed class TimeoutWebClient : System.Net.WebClient
        {
            public int Timeout { get; set; } = 8000;

            protected override System.Net.WebRequest GetWebRequest(Uri address)
            {
                var req = base.GetWebRequest(address);
                if (req != null)
                {
                    req.Timeout = this.Timeout;
                }
                return req;
            }
        }
    }
}
