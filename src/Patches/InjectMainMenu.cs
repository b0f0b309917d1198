/*
 * Hooks two FejdStartup methods with Harmony postfixes. After Start it adds the Bifrost main-menu
 * button and builds the custom panel. After ShowConnectError it appends the most recent disconnect
 * diagnosis to the error text, provided one was recorded in the last 20 seconds. Both catch every
 * exception, so a UI failure is logged instead of escaping into the game's own menu code.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BifrostConnect.Models;
using BifrostConnect.Network;
using BifrostConnect.UI;

namespace BifrostConnect.Patches
{
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class MainMenuPatch
    {
        public static void Postfix(FejdStartup __instance)
        {
            try
            {
                Plugin.Log.LogInfo("FejdStartup Start detected. Injecting Bifrost UI.");
                MenuBuilder.InjectMainMenuButton(__instance);
                MenuBuilder.BuildCustomPanel(__instance);
            }
            catch (Exception ex)
            {
                // Logs the whole exception including its stack trace, since the message alone
                // rarely locates a UI injection failure.
                Plugin.Log.LogError($"Exception during Bifrost UI injection: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    public static class ConnectionErrorPatch
    {
        public static void Postfix(FejdStartup __instance)
        {
            try
            {
                // Needs both the game's error text component and a recorded diagnosis.
                if (__instance.m_connectionFailedError != null && !string.IsNullOrEmpty(Plugin.LastDisconnectDetail))
                {
                    var timeSince = (DateTime.UtcNow - Plugin.LastDisconnectTime).TotalSeconds;
                    // Only a disconnect recorded within the last 20 s is shown; e.g. one from 25 s
                    // ago is ignored, so an old cause is not attached to a new error.
                    if (timeSince < 20.0)
                    {
                        var origText = __instance.m_connectionFailedError.text;
                        var detail = Plugin.LastDisconnectDetail;
                        if (detail != null && detail.StartsWith("Disconnect:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: "Disconnect: Timed out" becomes "Timed out"; the prefix
                            // check ignores case.
                            detail = detail.Substring("Disconnect:".Length).Trim();
                        }

                        Plugin.Log.LogInfo($"BifrostConnect: Augmenting disconnect screen with diagnosis: {detail}");
                        // The diagnosis is appended below the game's own message using rich-text
                        // size, color and bold tags.
                        __instance.m_connectionFailedError.text = origText +
                            $"\n\n<size=18><color=#FF6B6B><b>Diagnosis:</b> {detail}</color></size>";
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"BifrostConnect: Error augmenting connect error: {ex.Message}");
            }
        }
    }
}
