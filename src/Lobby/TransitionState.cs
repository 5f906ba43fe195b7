/*
 * Harmony patches let the co-op run sync gate and report fight starts and restarts. Each fight
 * prefix asks RunSync.AllowFight for its game mode. A refusal sets the result to false and skips
 * the panel's own handler. The matching postfix, only when the result is still true, passes a map
 * identifier to RunSync.AfterHostFight. Exceptions are logged, and the prefix then falls through
 * to the unpatched behavior.
 */
using System;
using HarmonyLib;

namespace SoulstoneCoop.Lobby;

[HarmonyPatch(typeof(MapSelectionSurvivorsScreenPanel), "OnFightPressed")]
public static class SurvivorsFightPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        // An exception here is logged and the original handler still runs, so a fault in the sync
        // check does not block the press.
        try {
            if (!RunSync.AllowFight(GameModes.Survivors)) {
                __result = false;
                return false;
            }
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] SurvivorsFightPatch.Prefix: {ex}");
        }
        return true;
    }

    [HarmonyPostfix]
    public static void Postfix(MapSelectionSurvivorsScreenPanel __instance, bool __result)
    {
        // Harmony still runs postfixes when a prefix skipped the original. A refused fight leaves
        // __result false, so this return keeps a blocked press from being reported.
        if (!__result) return;
        try {
            // Null-conditional access passes null to AfterHostFight when no module or map is
            // selected, instead of throwing.
            RunSync.AfterHostFight(__instance.LevelSelectionModule?.SelectedMapItem?.MapId);
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] SurvivorsFightPatch.Postfix: {ex}");
        }
    }
}

[HarmonyPatch(typeof(MapSelectionMasteryScreenPanel), "OnFightPressed")]
public static class MasteryFightPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        try {
            if (!RunSync.AllowFight(GameModes.Mastery)) {
                __result = false;
                return false;
            }
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] MasteryFightPatch.Prefix: {ex}");
        }
        return true;
    }

    [HarmonyPostfix]
    public static void Postfix(MapSelectionMasteryScreenPanel __instance, bool __result)
    {
        if (!__result) return;
        try {
            RunSync.AfterHostFight(__instance._masteryConfig?.MasteryMapId);
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] MasteryFightPatch.Postfix: {ex}");
        }
    }
}

[HarmonyPatch(typeof(MapSelectionCrusadeScreenPanel), "OnFightPressed")]
public static class CrusadeFightPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ref bool __result)
    {
        try {
            if (!RunSync.AllowFight(GameModes.Crusade)) {
                __result = false;
                return false;
            }
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CrusadeFightPatch.Prefix: {ex}");
        }
        return true;
    }

    [HarmonyPostfix]
    public static void Postfix(bool __result)
    {
        if (!__result) return;
        try {
            // Crusade starts report a fixed lobby identifier rather than a map read from the
            // panel.
            RunSync.AfterHostFight("SurvivorsCrusadesLobby");
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CrusadeFightPatch.Postfix: {ex}");
        }
    }
}

[HarmonyPatch(typeof(EndGamePanelManager), "OnRestartPressed")]
public static class CoopRestartPatch
{
    [HarmonyPrefix]
    public static bool Prefix(EndGamePanelManager __instance, out bool __state)
    {
        // Defaults to true so the postfix still has a value if reading RequestedGoToMenu throws.
        __state = true;
        try {
            // Captured before the original handler runs, so the postfix sees the flag as it was at
            // the moment of the press.
            __state = __instance.RequestedGoToMenu;
            return RunSync.AllowRestart(__instance);
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopRestartPatch.Prefix: {ex}");
            return true;
        }
    }

    [HarmonyPostfix]
    public static void Postfix(EndGamePanelManager __instance, bool __state)
    {
        try {
            // Runs whether or not AllowRestart let the original handler execute.
            RunSync.AfterHostRestart(__instance, __state);
        } catch (Exception ex) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopRestartPatch.Postfix: {ex}");
        }
    }
}
