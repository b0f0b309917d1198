using BifrostConnect.Models;
using HarmonyLib;
using UnityEngine;

namespace BifrostConnect.Patches
{
    /// <summary>
    /// Pre-selects the remembered character when the user pressed Resume (Connect) for a
    /// remembered Bifrost server, so they land straight on the right character without
    /// having to click it again. Falls back gracefully to the standard character list when
    /// the remembered character no longer exists or none was ever recorded.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "ShowCharacterSelection")]
    public static class CharacterSelectionShownPatch
    {
        /// <summary>
        /// Runs after the native list is built, so the selection call has profiles to act on. Calls
        /// without a pending server return immediately.
        /// </summary>
        public static void Postfix(FejdStartup __instance)
        {
            CharacterAutoSelect.TryAutoSelect(__instance);
        }
    }

    /// <summary>
    /// Starts with the character exposed by Valheim's native list. The native list may
    /// differ from a remembered name when that profile is missing or unavailable.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "OnCharacterStart")]
    public static class CharacterStartPatch
    {
        /// <summary>
        /// A prefix, so the selected profile is read before the native start handler runs.
        /// </summary>
        public static void Prefix(FejdStartup __instance)
        {
            CharacterAutoSelect.CaptureSelectedCharacter(__instance);
        }
    }

    /// <summary>
    /// Backing out of character selection clears the pending-connect state so a later
    /// visit without going through Resume doesn't unexpectedly auto-select a character.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "OnSelelectCharacterBack")]
    public static class CharacterSelectionBackPatch
    {
        /// <summary>
        /// After this runs, a later ShowCharacterSelection finds no PendingServer and leaves the
        /// list untouched.
        /// </summary>
        public static void Postfix()
        {
            CharacterAutoSelect.ClearPending();
        }
    }
}
