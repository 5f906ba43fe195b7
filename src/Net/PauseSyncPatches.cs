using System;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Ui;
using UnityEngine;

namespace SoulstoneCoop.Net;

/// <summary>
/// In co-op (connected, or started to host or connect) losing the window focus must not pause
/// the game: the others would freeze with it.
/// </summary>
[HarmonyPatch(typeof(GameplayUIManager), "OnApplicationFocus")]
public static class GameplayUIFocusPausePatch
{
    [HarmonyPrefix]
    public static bool Prefix(bool focus)
    {
        try
        {
            // Also counts as co-op when started with a host or connect argument, before the role
            // is set.
            bool coop = NetworkManager.Role != NetRole.None || Plugin.HostArg || Plugin.ConnectAddressArg != null;
            if (!coop || focus) return true;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][pause] Focus lost - skipped the game's pause-on-focus (co-op).");
            // Returning false skips the game's method; regaining focus still runs it.
            return false; // skip the original this one time
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] GameplayUIFocusPausePatch: {e}");
            // On an error the game's own focus handling runs.
            return true;
        }
    }
}

/// <summary>
/// After the game computes its clock, the co-op pause state is settled and applied.
/// </summary>
[HarmonyPatch(typeof(TimeUtil), "SetTime")]
public static class TimeUtilSetTimePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        // Exceptions are logged and swallowed so they do not propagate into the game's SetTime
        // caller.
        try { PauseSync.OnLocalTimeComputed(); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] TimeUtilSetTimePatch: {e}"); }
    }
}
