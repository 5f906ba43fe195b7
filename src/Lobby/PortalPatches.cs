/*
 * Hooks the game's portal-entry methods so that entering an endless, boss-rush or quest portal
 * goes through PortalSync. Each prefix asks PortalSync.OnPortalPrefix whether the game's own
 * method may run. The prefix passes a flag to the matching postfix through Harmony's __state, and
 * the postfix hands it to OnPortalPostfix. Two more hooks report each randomly drawn map and the
 * unsetting of the game manager. Every hook catches and logs its own exceptions so that errors do
 * not reach the game's code.
 */
using System;
using HarmonyLib;

namespace SoulstoneCoop.Lobby;

// ---------------------------------------------------------- Standard game manager

[HarmonyPatch(typeof(SurvivorsGameManager), nameof(SurvivorsGameManager.OnPlayerEnterEndlessPortal))]
public static class PortalEndlessPatch
{
    [HarmonyPrefix]
    public static bool Prefix(out bool __state)
    {
        // Pre-set so that, if OnPortalPrefix throws before writing its out value, the postfix
        // still receives true.
        __state = true;
        try
        {
            // Harmony reads the returned bool: false skips the game's OnPlayerEnterEndlessPortal,
            // and true lets it run.
            return PortalSync.OnPortalPrefix(PortalKind.Endless, out __state);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalEndlessPatch.Prefix: {e}");
            // With a peer connected this returns false, so a failed sync blocks the portal instead
            // of letting this game move on alone.
            return !Net.NetworkManager.HasPeer; // fail open when no peer is connected
        }
    }

    /// <summary>
    /// Harmony runs postfixes even when a prefix skipped the original method, so OnPortalPostfix
    /// must rely on the flag to know what the prefix decided.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(bool __state)
    {
        try { PortalSync.OnPortalPostfix(PortalKind.Endless, __state); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalEndlessPatch.Postfix: {e}"); }
    }
}

/// <summary>
/// This is the boss-rush counterpart of the endless hook, with identical error handling.
/// </summary>
[HarmonyPatch(typeof(SurvivorsGameManager), nameof(SurvivorsGameManager.OnPlayerEnterBossRushPortal))]
public static class PortalBossRushPatch
{
    [HarmonyPrefix]
    public static bool Prefix(out bool __state)
    {
        __state = true;
        try
        {
            // The same PortalKind values are used for both game managers, so PortalSync cannot
            // tell which manager raised the entry.
            return PortalSync.OnPortalPrefix(PortalKind.BossRush, out __state);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalBossRushPatch.Prefix: {e}");
            return !Net.NetworkManager.HasPeer; // fail open when no peer is connected
        }
    }

    [HarmonyPostfix]
    public static void Postfix(bool __state)
    {
        try { PortalSync.OnPortalPostfix(PortalKind.BossRush, __state); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalBossRushPatch.Postfix: {e}"); }
    }
}

// --------------------------------------------------------- Boss-room game manager

[HarmonyPatch(typeof(SurvivorsBossRoomGameManager), nameof(SurvivorsBossRoomGameManager.OnPlayerEnterEndlessPortal))]
public static class PortalBossRoomEndlessPatch
{
    /// <summary>
    /// The boss-room manager declares its own portal methods, so patching the standard manager
    /// alone would not catch portals entered from the boss room.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(out bool __state)
    {
        __state = true;
        try
        {
            return PortalSync.OnPortalPrefix(PortalKind.Endless, out __state);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalBossRoomEndlessPatch.Prefix: {e}");
            return !Net.NetworkManager.HasPeer; // fail open when no peer is connected
        }
    }

    [HarmonyPostfix]
    public static void Postfix(bool __state)
    {
        try { PortalSync.OnPortalPostfix(PortalKind.Endless, __state); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalBossRoomEndlessPatch.Postfix: {e}"); }
    }
}

[HarmonyPatch(typeof(SurvivorsBossRoomGameManager), nameof(SurvivorsBossRoomGameManager.OnPlayerEnterBossRushPortal))]
public static class PortalBossRoomBossRushPatch
{
    [HarmonyPrefix]
    public static bool Prefix(out bool __state)
    {
        __state = true;
        try
        {
            // This returns OnPortalPrefix's decision unchanged, exactly as the standard-manager
            // hook does.
            return PortalSync.OnPortalPrefix(PortalKind.BossRush, out __state);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalBossRoomBossRushPatch.Prefix: {e}");
            return !Net.NetworkManager.HasPeer; // fail open when no peer is connected
        }
    }

    [HarmonyPostfix]
    public static void Postfix(bool __state)
    {
        try { PortalSync.OnPortalPostfix(PortalKind.BossRush, __state); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalBossRoomBossRushPatch.Postfix: {e}"); }
    }
}

// ------------------------------------------------------------- Quest-portal reward

[HarmonyPatch(typeof(UnlockPortalQuestlineReward), nameof(UnlockPortalQuestlineReward.OnSpecialPortalEntered))]
public static class PortalQuestPatch
{
    [HarmonyPrefix]
    public static bool Prefix(UnlockPortalQuestlineReward __instance, out bool __state)
    {
        __state = true;
        try
        {
            // Set from the asset, not the map draw.
            PortalSync.QuestMap = __instance.TargetMapId;
            // QuestMap is assigned before OnPortalPrefix runs, so the quest's target map is
            // already recorded when the sync decision is made.
            return PortalSync.OnPortalPrefix(PortalKind.Quest, out __state);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalQuestPatch.Prefix: {e}");
            // On failure this falls back like the other hooks, but QuestMap may already hold the
            // new target.
            return !Net.NetworkManager.HasPeer; // fail open when no peer is connected
        }
    }

    [HarmonyPostfix]
    public static void Postfix(bool __state)
    {
        try { PortalSync.OnPortalPostfix(PortalKind.Quest, __state); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalQuestPatch.Postfix: {e}"); }
    }
}

/// <summary>Learns the randomly drawn map.</summary>
[HarmonyPatch(typeof(MapCollectionSO), nameof(MapCollectionSO.GetRandomMapExcluding))]
public static class PortalMapDrawPatch
{
    [HarmonyPostfix]

    public static void Postfix(MapDefinition? __result)
    {
        // __result can be null. It is forwarded as is, so OnMapDrawn receives every draw,
        // including empty ones.
        try { PortalSync.OnMapDrawn(__result); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalMapDrawPatch: {e}"); }
    }
}

/// <summary>Tells the portal sync that the local game manager has been unset.</summary>
[HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.UnsetGameManager))]
public static class PortalSceneGonePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        // This runs after UnsetGameManager has finished, so PortalSync learns that the scene is
        // gone only once the game has already unset its manager.
        try { PortalSync.OnLocalSceneGone(); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PortalSceneGonePatch: {e}"); }
    }
}
