using System;
using BifrostConnect.Models;
using BifrostConnect.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BifrostConnect.Patches
{
    /// <summary>
    /// Injects the dynamic Bifrost UI into Valheim's starting main menu.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class MainMenuPatch
    {
        /// <summary>
        /// Postfix method that executes after FejdStartup.Start() initializes.
        /// </summary>
        public static void Postfix(FejdStartup __instance)
        {
            // Exceptions are caught so that a UI injection failure does not propagate out of the
            // patched Start.
            try
            {
                Plugin.Log.LogInfo("FejdStartup Start detected. Injecting Bifrost UI.");
                MenuBuilder.InjectMainMenuButton(__instance);
                MenuBuilder.BuildCustomPanel(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Exception during Bifrost UI injection: {ex}");
            }
        }
    }

    /// <summary>
    /// Appends the recent disconnect diagnosis to Valheim's native connect-error screen
    /// after it has been populated for this attempt.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    public static class ConnectionErrorPatch
    {
        public static void Postfix(FejdStartup __instance)
        {
            try
            {
                if (__instance.m_connectionFailedError != null && !string.IsNullOrEmpty(Plugin.LastDisconnectDetail))
                {
                    // Only if the disconnect detail was recent (< 20s)
                    if ((DateTime.UtcNow - Plugin.LastDisconnectTime).TotalSeconds < 20.0)
                    {
                        // In a postfix this text has already been filled in by the native method,
                        // so the diagnosis is appended after it.
                        string originalText = __instance.m_connectionFailedError.text;
                        string diagnosedDetail = Plugin.LastDisconnectDetail;
                        // Removes a redundant prefix, for example "Disconnect: Version mismatch"
                        // becomes "Version mismatch".
                        if (diagnosedDetail != null && diagnosedDetail.StartsWith("Disconnect:", StringComparison.OrdinalIgnoreCase))
                        {
                            diagnosedDetail = diagnosedDetail.Substring("Disconnect:".Length).Trim();
                        }
                        
                        Plugin.Log.LogInfo("BifrostConnect: Augmenting disconnect screen with diagnosis: " + diagnosedDetail);
                        // The size, color and bold tags are Unity rich text. Only a disconnect
                        // detail recorded less than 20 s ago is appended, so a stale reason does
                        // not label a later failure.
                        __instance.m_connectionFailedError.text = originalText + "\n\n<size=18><color=#FF6B6B><b>Diagnosis:</b> " + diagnosedDetail + "</color></size>";
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("BifrostConnect: Error augmenting connect error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Retries server reachability after PlayFab is authenticated. Initial refreshes can
    /// start before PlayFab finishes restoring an existing login; without this hook the
    /// list would remain "Not checked" until the user refreshed manually.
    /// </summary>
    [HarmonyPatch(typeof(PlayFabManager), "OnLoginFinished")]
    public static class PlayFabLoginPatch
    {
        /// <summary>
        /// Postfix executed once per completed PlayFab login callback. The panel/cache work
        /// is handed to Unity's main thread.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(LoginType loginType)
        {
            MenuEscapeHandler.RunOnMainThread(() =>
            {
                Plugin.Log.LogInfo($"BifrostConnect: PlayFab login finished ({loginType}). Refreshing server reachability...");
                // The refresh is skipped when the menu is closed; the log line is still written.
                if (MenuBuilder.IsMenuOpen()) MenuBuilder.TriggerBackgroundQueries(force: true);
            });
        }
    }
}
