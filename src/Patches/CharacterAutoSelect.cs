using System;
using System.Collections;
using System.Reflection;
using BifrostConnect.Models;
using HarmonyLib;
using UnityEngine;

namespace BifrostConnect.Patches
{
    /// <summary>
    /// Remembers the character used for a successful Bifrost connection and, when the
    /// player comes back through the normal Resume -> Start Game -> Character Start flow,
    /// pre-selects that remembered profile. If it no longer exists, leave the native
    /// character list visible instead of silently making an unexpected character choice.
    /// </summary>
    public static class CharacterAutoSelect
    {
        /// <summary>Server the player is about to join, or null.</summary>
        public static ServerEntry PendingServer;

        /// <summary>True when the user explicitly asked to choose a character this time.</summary>
        private static bool _skipAutoStart;

        /// <summary>Set once automatic setup has been handled for the coming character list.</summary>
        private static bool _autoSelectDone;

        /// <summary>Start the connect flow for a server.</summary>
        public static void BeginConnect(ServerEntry server, bool skipAutoStart = false)
        {
            // Resetting the done flag gives each new connect exactly one auto-select pass, shared
            // between the ShowCharacterSelection postfix and the delayed fallback.
            PendingServer = server;
            _skipAutoStart = skipAutoStart;
            _autoSelectDone = false;
        }

        /// <summary>Clear pending state if the user abandons the flow.</summary>
        public static void ClearPending()
        {
            PendingServer = null;
            _skipAutoStart = false;
            _autoSelectDone = false;
        }

        /// <summary>Entry point once the native character selection is shown.</summary>
        public static void TryAutoSelect(FejdStartup startup)
        {
            try
            {
                // Both the postfix and the 0.4 s fallback reach this point, so whichever call
                // first sets _autoSelectDone makes the other a no-op.
                if (startup == null || _autoSelectDone)
                {
                    return;
                }

                ServerEntry server = PendingServer;
                if (server == null)
                {
                    return;
                }

                // The flag is marked done here so the fallback cannot pick a character after the
                // user asked to choose one manually.
                if (_skipAutoStart)
                {
                    _autoSelectDone = true;
                    Plugin.Log.LogInfo("BifrostConnect: Connecting to '" + server.Name
                        + "' with manual character selection requested. Skipping auto-start.");
                    return;
                }

                // The flag stays unset here and in the next check, so nothing is consumed when
                // there is no remembered name or the feature is off.
                if (string.IsNullOrEmpty(server.LastCharacterName))
                {
                    return;
                }

                if (Plugin.CfgAutoSelectCharacter != null && !Plugin.CfgAutoSelectCharacter.Value)
                {
                    // Keep the remembered name without changing the current native choice.
                    return;
                }

                // The flag is set before the lookup so that a missing profile or a failed
                // reflection call is not retried by the fallback.
                _autoSelectDone = true;

                PlayerProfile profile = FindProfileByName(server.LastCharacterName);
                if (profile == null)
                {
                    Plugin.Log.LogInfo("BifrostConnect: Remembered character '" + server.LastCharacterName
                        + "' not found for '" + server.Name + "'; leaving character selection open.");
                    return;
                }

                // Always go through Valheim's own selection method rather than writing
                // cached private fields directly. This lets the native list and profile
                // preview stay in sync with the remembered profile.
                MethodInfo setProfile = AccessTools.Method(
                    typeof(FejdStartup), "SetSelectedProfile", new Type[] { typeof(string) });
                if (setProfile == null)
                {
                    Plugin.Log.LogWarning("BifrostConnect: FejdStartup.SetSelectedProfile not found; cannot auto-select character.");
                    return;
                }

                // SetSelectedProfile takes the profile's file name, but the remembered value is
                // the display name, so the profile found by name supplies it.
                setProfile.Invoke(startup, new object[] { profile.GetFilename() });
                Plugin.Log.LogInfo("BifrostConnect: Auto-selected character '" + profile.GetName()
                    + "' for server '" + server.Name + "'.");

                // Fall through to the normal character-start handler once Unity has
                // activated the same preview/start-game button used by Valheim.
                if (Plugin.CfgAutoStartCharacter != null && Plugin.CfgAutoStartCharacter.Value)
                {
                    // The coroutine runs on the startup object, so it stops if that object is
                    // destroyed during the wait.
                    startup.StartCoroutine(AutoStartCoroutine(startup, server.Name, profile.GetName()));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Auto-select failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Schedule a short safety attempt after the character-selection object is requested.
        /// The Harmony postfix usually handles this, but a delayed fallback protects against
        /// unusual popup/dialog lifecycles.
        /// </summary>
        public static void ScheduleFallback(FejdStartup startup)
        {
            try
            {
                // No fallback is scheduled when manual selection was requested, because
                // TryAutoSelect would only mark the flag done again.
                if (startup != null && !_skipAutoStart)
                {
                    startup.StartCoroutine(FallbackCoroutine(startup));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Could not schedule auto-select fallback: " + ex.Message);
            }
        }

        /// <summary>
        /// Record whichever profile the native character list eventually uses for a Bifrost
        /// server. This intentionally keys off pending durable state rather than a coroutine
        /// whose lifetime may be tied to the character-selection dialog.
        /// </summary>
        public static void CaptureSelectedCharacter(FejdStartup startup)
        {
            try
            {
                ServerEntry server = PendingServer;
                // Pending state is cleared before any early return, so it is used once per
                // character start. This also runs for starts that were not Bifrost connects, where
                // PendingServer is already null.
                ClearPending();

                if (server == null || startup == null)
                {
                    return;
                }

                string selectedName = GetSelectedProfileName(startup);
                if (string.IsNullOrEmpty(selectedName))
                {
                    return;
                }

                // The ordinal comparison avoids a config save when nothing changed. Lookup is
                // case-insensitive, so a name that differs only in case is still rewritten and
                // saved.
                if (string.Equals(server.LastCharacterName, selectedName, StringComparison.Ordinal))
                {
                    return;
                }

                server.LastCharacterName = selectedName;
                Plugin.SaveServerConfig();
                Plugin.Log.LogInfo("BifrostConnect: Remembered character '" + selectedName
                    + "' for server '" + server.Name + "'.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Character capture failed: " + ex.Message);
            }
        }

        private static IEnumerator FallbackCoroutine(FejdStartup startup)
        {
            // Realtime wait, so the delay does not depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(0.40f);
            TryAutoSelect(startup);
        }

        private static IEnumerator AutoStartCoroutine(FejdStartup startup, string serverName, string charName)
        {
            // Let the native selected-profile highlight/preview and button states settle first.
            yield return new WaitForSecondsRealtime(0.25f);

            try
            {
                // Invoking OnCharacterStart also runs CharacterStartPatch's prefix, which captures
                // this character and clears the pending state.
                MethodInfo onCharStart = AccessTools.Method(typeof(FejdStartup), "OnCharacterStart");
                // If the method cannot be found, nothing starts and nothing is logged; the
                // selection made above remains.
                if (onCharStart != null)
                {
                    onCharStart.Invoke(startup, null);
                    Plugin.Log.LogInfo("BifrostConnect: Auto-started into '" + serverName + "' as '" + charName + "'.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Auto-start failed for '" + serverName + "': " + ex.Message);
            }
        }

        private static PlayerProfile FindProfileByName(string name)
        {
            var profiles = SaveSystem.GetAllPlayerProfiles();
            if (profiles == null)
            {
                return null;
            }

            foreach (PlayerProfile p in profiles)
            {
                // Names match case-insensitively, and the first match in save-system order wins
                // when several profiles match.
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
                FieldInfo profilesField = AccessTools.Field(typeof(FejdStartup), "m_profiles");
                FieldInfo profileIndexField = AccessTools.Field(typeof(FejdStartup), "m_profileIndex");
                if (profilesField == null || profileIndexField == null)
                {
                    return null;
                }

                var profiles = profilesField.GetValue(startup) as System.Collections.Generic.List<PlayerProfile>;
                if (profiles == null)
                {
                    return null;
                }

                object indexValue = profileIndexField.GetValue(startup);
                // A missing or non-int index becomes -1, which the bounds check turns into "no
                // selection".
                int index = indexValue is int ? (int)indexValue : -1;
                if (index < 0 || index >= profiles.Count)
                {
                    return null;
                }

                return profiles[index]?.GetName();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Could not read selected profile: " + ex.Message);
                return null;
            }
        }
    }
}
