/*
 * Restores a per-server remembered character around the game's character picker. BeginConnect
 * stores the target ServerEntry in static state. When ShowCharacterSelection runs, the postfix
 * calls TryAutoSelect, which finds a saved profile by name, selects it through reflection and, if
 * enabled, invokes OnCharacterStart after a short delay. ScheduleFallback repeats that attempt
 * after 0.4 s for flows that reach the picker later. When OnCharacterStart runs, the prefix reads
 * the selected profile, saves it to the server entry if it changed, and clears the pending state
 * for the next Connect flow.
 */
using BepInEx;
using BifrostConnect.Models;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BifrostConnect.Patches
{
        /// <summary>
        /// Remembers the character used on a server, can skip the picker entirely, and captures a new pick
        /// to remember for next time. Per-server, so the same or different characters are fine on each world.
        /// </summary>
        public static class CharacterAutoSelect
        {
                /// <summary>Server whose character we want to restore; null outside a Connect flow.</summary>
                public static ServerEntry PendingServer;
                /// <summary>
                /// Makes one auto-select attempt per Connect flow; set before the profile lookup so
                /// a missing profile or method is not retried by the fallback or by the picker
                /// showing again.
                /// </summary>
                private static bool _autoSelectDone;

                /// <summary>Called by MenuBuilder right before entering a Connect flow.</summary>
                public static void BeginConnect(ServerEntry server)
                {
                        // Clearing the flag here lets the next showing of the picker attempt the
                        // restore for this server.
                        PendingServer = server;
                        _autoSelectDone = false;
                }

                /// <summary>
                /// Pre-selects (and optionally auto-starts) the remembered character once the selection screen is open.
                /// </summary>
                public static void TryAutoSelect(FejdStartup startup)
                {
                        try
                        {
                                // Also returns at once on the fallback call when the postfix
                                // already made the attempt.
                                if (startup == null || _autoSelectDone) return;

                                var server = PendingServer;
                                if (server == null || string.IsNullOrEmpty(server.LastCharacterName)) return;
                                // A missing config entry counts as enabled; only an explicit false
                                // stops the restore, and it returns before the flag is set.
                                if (Plugin.CfgAutoSelectCharacter != null && !Plugin.CfgAutoSelectCharacter.Value) return;
                                _autoSelectDone = true;

                                // Names are compared ignoring case and the first matching profile
                                // wins.
                                var profile = FindProfileByName(server.LastCharacterName);
                                if (profile == null)
                                {
                                        Plugin.Log.LogInfo(
                                                $"BifrostConnect: Remembered character '{server.LastCharacterName}' not found for '{server.Name}'; leaving character selection open.");
                                        return;
                                }

                                // Looked up by name and a single string parameter; a null result
                                // means the game type has no such method.
                                var setProfileMethod = AccessTools.Method(
                                        typeof(FejdStartup),
                                        "SetSelectedProfile",
                                        new[] { typeof(string) });
                                if (setProfileMethod == null)
                                {
                                        Plugin.Log.LogWarning(
                                                "BifrostConnect: FejdStartup.SetSelectedProfile not found; cannot auto-select character.");
                                        return;
                                }

                                // The game method receives the profile's file name, not its
                                // display name.
                                setProfileMethod.Invoke(startup, new object[] { profile.GetFilename() });
                                Plugin.Log.LogInfo(
                                        $"BifrostConnect: Auto-selected character '{profile.GetName()}' for server '{server.Name}'.");

                                // Unlike auto-select, a missing auto-start config entry means off.
                                if (Plugin.CfgAutoStartCharacter != null && Plugin.CfgAutoStartCharacter.Value)
                                {
                                        // Runs as a coroutine on the startup object so the start
                                        // happens after a short real-time delay rather than inside
                                        // this call.
                                        startup.StartCoroutine(AutoStartCoroutine(startup, server.Name, profile.GetName()));
                                }
                        }
                        catch (Exception ex)
                        {
                                Plugin.Log.LogWarning($"BifrostConnect: Auto-select failed: {ex.Message}");
                        }
                }

                /// <summary>
                /// Belt-and-braces for async flows that don't hit <c>ShowCharacterSelection</c> immediately;
                /// waits a moment before trying the auto-select.
                /// </summary>
                public static void ScheduleFallback(FejdStartup startup)
                {
                        try
                        {
                                if (startup != null)
                                {
                                        startup.StartCoroutine(FallbackCoroutine(startup));
                                }
                        }
                        catch (Exception ex)
                        {
                                Plugin.Log.LogWarning($"BifrostConnect: Could not schedule auto-select fallback: {ex.Message}");
                        }
                }

                /// <summary>Records the user's actual character choice for whichever server triggered this.</summary>
                public static void CaptureSelectedCharacter(FejdStartup startup)
                {
                        try
                        {
                                // The pending server is read before being cleared so the capture
                                // still knows which entry to update.
                                var server = PendingServer;
                                // Always reset for the next Connect flow.
                                PendingServer = null;
                                _autoSelectDone = false;

                                // The reset above still happens when there is nothing to record.
                                if (server == null || startup == null) return;

                                var current = GetSelectedProfileName(startup);
                                // No readable selection leaves the stored name unchanged.
                                if (string.IsNullOrEmpty(current)) return;
                                // An ordinal, case-sensitive compare: a change only in letter case
                                // is saved, even though the restore lookup ignores case.
                                if (string.Equals(server.LastCharacterName, current, StringComparison.Ordinal)) return;

                                server.LastCharacterName = current;
                                // The config is written only when the remembered name actually
                                // changed.
                                Plugin.SaveServerConfig();
                                Plugin.Log.LogInfo($"BifrostConnect: Remembered character '{current}' for server '{server.Name}'.");
                        }
                        catch (Exception ex)
                        {
                                Plugin.Log.LogWarning($"BifrostConnect: Character capture failed: {ex.Message}");
                        }
                }

                private static IEnumerator FallbackCoroutine(FejdStartup startup)
                {
                        // Real-time wait, unaffected by Time.timeScale; if the picker postfix ran
                        // during it, the done flag makes the call below return at once.
                        yield return new WaitForSecondsRealtime(0.4f);
                        TryAutoSelect(startup);
                }

                private static IEnumerator AutoStartCoroutine(FejdStartup startup, string serverName, string charName)
                {
                        yield return new WaitForSecondsRealtime(0.25f);
                        try
                        {
                                // If the game type has no OnCharacterStart, nothing happens and
                                // nothing is logged.
                                var start = AccessTools.Method(typeof(FejdStartup), "OnCharacterStart");
                                if (start != null)
                                {
                                        // This call goes through the CharacterStartPatch prefix,
                                        // which records the selection and clears PendingServer.
                                        start.Invoke(startup, null);
                                        Plugin.Log.LogInfo($"BifrostConnect: Auto-started into '{serverName}' as '{charName}'.");
                                }
                        }
                        catch (Exception ex)
                        {
                                Plugin.Log.LogWarning($"BifrostConnect: Auto-start failed for '{serverName}': {ex.Message}");
                        }
                }

                private static PlayerProfile FindProfileByName(string name)
                {
                        var profiles = SaveSystem.GetAllPlayerProfiles();
                        // A null profile list from the save system is treated as no match.
                        if (profiles == null) return null;
                        foreach (var p in profiles)
                        {
                                if (p != null && string.Equals(p.GetName(), name, StringComparison.OrdinalIgnoreCase))
                                {
                                        return p;
                                }
                        }
                        return null;
                }

                private static string GetSelectedProfileName(FejdStartup startup)
                {
                        try
                        {
                                // Both private fields are read by reflection; if either is missing
                                // the selection is reported as unknown.
                                var profilesField = AccessTools.Field(typeof(FejdStartup), "m_profiles");
                                var indexField = AccessTools.Field(typeof(FejdStartup), "m_profileIndex");
                                if (profilesField == null || indexField == null) return null;

                                var profiles = profilesField.GetValue(startup) as List<PlayerProfile>;
                                if (profiles == null) return null;
                                // A non-int value becomes -1 and is rejected by the range check.
                                var index = indexField.GetValue(startup) is int i ? i : -1;
                                if (index < 0 || index >= profiles.Count) return null;
                                return profiles[index]?.GetName();
                        }
                        catch (Exception ex)
                        {
                                Plugin.Log.LogWarning($"BifrostConnect: Could not read selected profile: {ex.Message}");
                                return null;
                        }
                }
        }

        // Fires whenever the game shows its character picker — by a real button press or by us.
        [HarmonyPatch(typeof(FejdStartup), "ShowCharacterSelection")]
        public static class CharacterSelectionShownPatch
        {
                /// <summary>
                /// Runs every time the picker opens; TryAutoSelect's flag limits it to one attempt
                /// per Connect flow.
                /// </summary>
                public static void Postfix(FejdStartup __instance)
                {
                        CharacterAutoSelect.TryAutoSelect(__instance);
                }
        }

        // Captures the user's pick so the next Connect flow to this server can restore it.
        [HarmonyPatch(typeof(FejdStartup), "OnCharacterStart")]
        public static class CharacterStartPatch
        {
                /// <summary>
                /// A prefix, so the selection is read before the game's own start logic runs.
                /// </summary>
                public static void Prefix(FejdStartup __instance)
                {
                        CharacterAutoSelect.CaptureSelectedCharacter(__instance);
                }
        }
}
