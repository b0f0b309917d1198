/*
 * Decodes world-modifier keys from server tag strings and builds the text a server row shows in
 * its tooltip. TryExtractModifiersFromTags gets keys from a keyword string. UpdateModifierStrings
 * formats a server's Modifiers array into ModifierSummary and ModifierDetails through the game's
 * ServerOptionsGUI, first making sure that class's static tables are filled. BuildTooltipBody
 * combines those details with query status and the address. GetTooltipPrefab finds a UITooltip
 * prefab in the live UI and caches it in a static field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BifrostConnect.Models;
using HarmonyLib;

namespace BifrostConnect.Helpers
{
    public static class WorldModifierHelper
    {
        /// <summary>
        /// Returns true with a non-empty array, or false with an empty one; whitespace input,
        /// decoding failures and exceptions all give false.
        /// </summary>
        public static bool TryExtractModifiersFromTags(string keywords, out string[] modifiers)
        {
            modifiers = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(keywords)) return false;

            try
            {
                // 1. Primary: compact modifier block stored under the "m" tag
                if (StringUtils.TryDecodeStringAsIDictionary<Dictionary<string, string>>(keywords, out var tagDict) && tagDict != null)
                {
                    if (tagDict.TryGetValue("m", out string compactBlock) && !string.IsNullOrEmpty(compactBlock))
                    {
                        if (StringUtils.TryDecodeStringAsIDictionary<Dictionary<string, string>>(compactBlock, out var kvpDict) && kvpDict != null)
                        {
                            if (ServerOptionsGUI.TryConvertCompactKVPToModifierKeys(kvpDict, out string[] modifierKeys) &&
                                modifierKeys != null && modifierKeys.Length > 0)
                            {
                                modifiers = modifierKeys;
                                return true;
                            }
                        }
                    }
                }

                // 2. Standard vanilla steam tags parsed via ZSteamMatchmaking.DecodeTags
                var method = AccessTools.Method(typeof(ZSteamMatchmaking), "DecodeTags");
                if (method != null)
                {
                    // Invoke copies ref and out results back into the argument array, so the
                    // modifiers are read from args[3] after the call.
                    object[] args = new object[] { keywords, null, 0u, null };
                    method.Invoke(null, args);
                    string[] vanillaModifiers = args[3] as string[];
                    if (vanillaModifiers != null && vanillaModifiers.Length > 0)
                    {
                        modifiers = vanillaModifiers;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Error extracting world modifiers from tags: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Clears both strings when there are no modifiers; if the static tables are still missing
        /// after initialization, or formatting throws, both strings keep their previous values.
        /// </summary>
        public static void UpdateModifierStrings(ServerEntry server)
        {
            if (server.Modifiers == null || server.Modifiers.Length == 0)
            {
                server.ModifierSummary = string.Empty;
                server.ModifierDetails = string.Empty;
                return;
            }

            try
            {
                EnsureServerOptionsInitialized();

                if (ServerOptionsGUI.m_presets != null && ServerOptionsGUI.m_modifiers != null)
                {
                    // The summary is the ", "-joined form from the call with true, localized when
                    // Localization exists; the details come from the call with false, joined by
                    // newlines and not localized here.
                    string localizedKeys = ServerOptionsGUI.GetWorldModifierSummary(server.Modifiers, true, ", ");
                    if (Localization.instance != null && !string.IsNullOrEmpty(localizedKeys))
                    {
                        server.ModifierSummary = Localization.instance.Localize(localizedKeys);
                    }
                    else
                    {
                        server.ModifierSummary = localizedKeys;
                    }
                    server.ModifierDetails = ServerOptionsGUI.GetWorldModifierSummary(server.Modifiers, false, "\n");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"BifrostConnect: Failed to format modifier strings for '{server.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Fills ServerOptionsGUI's static m_presets and m_modifiers by calling Awake on an
        /// existing instance, taken from FejdStartup or found in the scene; it only does so while
        /// either table is null, and does nothing when no instance exists.
        /// </summary>
        private static void EnsureServerOptionsInitialized()
        {
            if (ServerOptionsGUI.m_presets != null && ServerOptionsGUI.m_modifiers != null)
                return;

            try
            {
                ServerOptionsGUI instance = FejdStartup.instance?.m_serverOptions ?? UnityEngine.Object.FindFirstObjectByType<ServerOptionsGUI>();
                if (instance != null && (ServerOptionsGUI.m_presets == null || ServerOptionsGUI.m_modifiers == null))
                {
                    instance.Awake();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Could not initialize ServerOptionsGUI: " + ex.Message);
            }
        }

        public static string BuildTooltipBody(ServerEntry server)
        {
            var sb = new StringBuilder();

            // Exactly one status line is chosen, in this priority: querying, unreachable with
            // uncertain status, offline, modifier details, then a dash.
            if (server.IsQuerying)
            {
                sb.Append("Querying server status...");
            }
            else if (!server.IsOnline && server.StatusUncertain)
            {
                sb.Append("Status unknown - could not reach via A2S/ping.\nSign in to PlayFab to check crossplay servers.");
            }
            else if (!server.IsOnline)
            {
                sb.Append("Server is currently offline");
            }
            else if (!string.IsNullOrEmpty(server.ModifierDetails))
            {
                sb.Append(server.ModifierDetails);
            }
            else
            {
                sb.Append("-");
            }

            // Appended only when an IP is set and the port is positive, giving for example
            // "\n\nhost:2456\n(Dedicated)".
            if (!string.IsNullOrEmpty(server.IP) && server.Port > 0)
            {
                sb.Append("\n\n");
                sb.Append($"{server.IP}:{server.Port}");
                sb.Append("\n(");
                sb.Append(server.IsCrossplay ? "Crossplay" : "Dedicated");
                sb.Append(")");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Kept across calls once found; a failed search leaves it null, so the next call searches
        /// again.
        /// </summary>
        private static UnityEngine.GameObject _cachedTooltipPrefab;

        /// <summary>
        /// Looks first in the server list's element template, then in the given FejdStartup, then
        /// in every loaded UITooltip; the true argument and FindObjectsOfTypeAll also include
        /// inactive objects.
        /// </summary>
        public static UnityEngine.GameObject GetTooltipPrefab(FejdStartup instance = null)
        {
            if (_cachedTooltipPrefab != null)
                return _cachedTooltipPrefab;

            try
            {
                if (ServerListGui.s_instance != null && ServerListGui.s_instance.m_serverListElement != null)
                {
                    var existingRow = ServerListGui.s_instance.m_serverListElement.GetComponentInChildren<UITooltip>(true);
                    if (existingRow != null && existingRow.m_tooltipPrefab != null)
                    {
                        _cachedTooltipPrefab = existingRow.m_tooltipPrefab;
                        return _cachedTooltipPrefab;
                    }
                }

                if (instance != null)
                {
                    var comp = instance.GetComponentInChildren<UITooltip>(true);
                    if (comp != null && comp.m_tooltipPrefab != null)
                    {
                        _cachedTooltipPrefab = comp.m_tooltipPrefab;
                        return _cachedTooltipPrefab;
                    }
                }

                UITooltip[] all = UnityEngine.Resources.FindObjectsOfTypeAll<UITooltip>();
                foreach (var t in all)
                {
                    if (t.m_tooltipPrefab != null)
                    {
                        _cachedTooltipPrefab = t.m_tooltipPrefab;
                        return _cachedTooltipPrefab;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"BifrostConnect: Error finding UITooltip prefab: {ex.Message}");
            }
            return null;
        }
    }
}
