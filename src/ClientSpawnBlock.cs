using System;
using BepInEx.Logging;
using HarmonyLib;
using SoulstoneCoop.Enemies;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Protects a CLIENT from the spawns it must never run.
///
/// Only the host spawns enemies; the client receives them over the network. The vanilla
/// spawn callers are made inert on the client here:
///   - GameManagerUtil.StartMatch() followed by StopSpawning();
///   - GameManagerUtil.ResumeSpawning() (blocked);
///   - QuestManager.Setup();
///   - BossSpawnProcessor.SpawnBosses();
///   - SurvivorsBossRoomGameManager.SpawnNextBoss() (BossRush arena);
///   - BossSpawnProcessor.SpawnSpecificBoss();
///   - BossSpawnProcessor.SpawnEtherealEntity();
///   - BossSpawnProcessor.MasterySpawnBosses();
///   - MasteryGameManager.SpawnBoss().
///
/// Entity.Setup is the safety net: an enemy team reaching Setup outside the host's network
/// spawn and not being a puppet counts as a "leak", i.e. a vanilla spawn caller still running
/// on the client. The patch logs its EntityName, object name, team and position.
/// </summary>
public static class ClientSpawnBlock
{
    /// <summary>True while Entity.Setup is running inside the host's own network spawn.</summary>
    public static bool NetworkSpawnInProgress;

    /// <summary>How many enemies leaked outside the network spawn, for the log.</summary>
    public static int LeakedEnemyCount;

    private static float _reapplyTimer;

    /// <summary>
    /// Expects unscaled time, so the re-stop keeps running while the game's time scale is zero.
    /// </summary>
    public static void Tick(float unscaledDeltaTime)
    {
        if (!CoopRole.IsClientSide) return;

        // Any `spawningAllowed` the game sets after connecting gets undone: re-stop every
        // two seconds.
        _reapplyTimer += unscaledDeltaTime;
        // The timer resets to zero rather than subtracting 2, so leftover time is dropped. At 60
        // fps that is roughly one re-stop every 120 frames.
        if (_reapplyTimer < 2.0f) return;
        _reapplyTimer = 0f;

        // With no game manager the tick is spent anyway, so the next attempt comes two seconds
        // later.
        if (!GameManagerUtil.HasGameManager) return;
        GameManagerUtil.StopSpawning();
    }

    internal static bool IsEnemyTeam(Entity entity)
    {
        var team = entity._team;
        if (team == null) return false;
        // Team is a flag set: either the Mob or the Boss bit is enough to count as an enemy. A
        // null team is never an enemy.
        return (team.Team & (Team.Mob | Team.Boss)) != 0;
    }
}

/// <summary>GameManagerUtil.StartMatch: host spawns, client doesn't.</summary>
[HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
public static class ClientStartMatchPatch
{
    [HarmonyPostfix]
    public static void Postfix(string mapId)
    {
        try
        {
            if (!CoopRole.IsClientSide) return;
            // As a postfix this runs after StartMatch has finished, overriding whatever spawning
            // state the match start left behind.
            GameManagerUtil.StopSpawning();
            // Resets per match, so LEAK numbering restarts at #1 on each StartMatch.
            ClientSpawnBlock.LeakedEnemyCount = 0;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][spawn] Client: StartMatch({mapId}) -> StopSpawning() applied.");
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientStartMatchPatch: {e}"); }
    }
}

/// <summary>GameManagerUtil.ResumeSpawning: no spawns on the client.</summary>
[HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.ResumeSpawning))]
public static class ClientResumeSpawningPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        // If the check throws, returning true runs the original ResumeSpawning; the Tick re-stop
        // and the Setup leak log still cover the client.
        try
        {
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked ResumeSpawning().");
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientResumeSpawningPatch: {e}"); return true; }
    }
}

/// <summary>BossSpawnProcessor.SpawnBosses: boss spawns go through here.</summary>
[HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnBosses))]
public static class ClientSpawnBossesPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        try
        {
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked BossSpawnProcessor.SpawnBosses().");
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientSpawnBossesPatch: {e}"); return true; }
    }
}

/// <summary>
/// SurvivorsBossRoomGameManager.SpawnNextBoss: the BossRush arena's boss spawner. Logs only
/// the first 20 blocked calls.
/// </summary>
[HarmonyPatch(typeof(SurvivorsBossRoomGameManager), nameof(SurvivorsBossRoomGameManager.SpawnNextBoss))]
public static class ClientBossRoomSpawnPatch
{
    private static int _blocked;

    [HarmonyPrefix]
    public static bool Prefix()
    {
        try
        {
            if (!CoopRole.IsClientSide) return true;
            // Post-increment logs calls 0 through 19 only, since SpawnNextBoss may be called
            // repeatedly in the arena.
            if (_blocked++ < 20)
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked SurvivorsBossRoomGameManager.SpawnNextBoss() (BossRush map).");
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientBossRoomSpawnPatch: {e}"); return true; }
    }
}

/// <summary>BossSpawnProcessor.MasterySpawnBosses: Mastery boss spawns.</summary>
[HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.MasterySpawnBosses))]
public static class ClientMasterySpawnBossesPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        try
        {
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked BossSpawnProcessor.MasterySpawnBosses().");
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientMasterySpawnBossesPatch: {e}"); return true; }
    }
}

/// <summary>BossSpawnProcessor.SpawnSpecificBoss: single boss spawns; returns null on the client.</summary>
[HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnSpecificBoss))]
public static class ClientSpawnSpecificBossPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ref Entity __result, string bossName)
    {
        try
        {
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogWarning(
                $"[SoulstoneCoop][spawn] Client: blocked BossSpawnProcessor.SpawnSpecificBoss({bossName}), returning null.");
            // Skipping the original leaves __result unset, so it is set to null here. Callers of
            // SpawnSpecificBoss on the client must cope with a null boss.
            __result = null;
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientSpawnSpecificBossPatch: {e}"); return true; }
    }
}

/// <summary>BossSpawnProcessor.SpawnEtherealEntity: the ethereal entity spawned after a boss.</summary>
[HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnEtherealEntity))]
public static class ClientSpawnEtherealPatch
{
    [HarmonyPrefix]
    public static bool Prefix(string lastBossEntityName)
    {
        try
        {
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][spawn] Client: blocked BossSpawnProcessor.SpawnEtherealEntity({lastBossEntityName}).");
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientSpawnEtherealPatch: {e}"); return true; }
    }
}

/// <summary>
/// QuestManager.Setup: spawns the level's quest entities. Blocked on the client so the host's
/// quest entities arrive as puppets instead of a second local copy running.
/// </summary>
[HarmonyPatch(typeof(QuestManager), nameof(QuestManager.Setup))]
public static class ClientQuestManagerPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        try
        {
            if (!CoopRole.IsClientSide) return true;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][spawn] Client: blocked QuestManager.Setup() (the host's quest entities come as puppets).");
            return false;
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientQuestManagerPatch: {e}"); return true; }
    }
}

/// <summary>
/// The safety net: an enemy team reaching Entity.Setup OUTSIDE the network spawn is a vanilla
/// spawn caller the patches above don't cover. Warns with the EntityName, object name, team
/// and position.
/// </summary>
[HarmonyPatch(typeof(Entity), nameof(Entity.Setup))]
public static class ClientEntitySetupLeakPatch
{
    [HarmonyPostfix]
    public static void Postfix(Entity __instance)
    {
        try
        {
            // Entities set up by the host's network spawn are expected, so this flag must be true
            // only for the duration of that spawn.
            if (!CoopRole.IsClientSide || ClientSpawnBlock.NetworkSpawnInProgress) return;
            if (__instance == null || __instance.IsPlayer()) return;
            if (!ClientSpawnBlock.IsEnemyTeam(__instance)) return;
            // Puppets are the client's copies of host entities and are never leaks.
            if (ClientPuppets.IsPuppet(__instance)) return;
            if (!GameManagerUtil.HasGameManager) return;
            // The god entity is excluded by name and by reference. The null-conditional keeps a
            // missing GameData from throwing here.
            if (__instance.EntityName == "EntityNameGod"
                || (__instance == GameManagerUtil.GameData?.GodEntity)) return;

            ClientSpawnBlock.LeakedEnemyCount++;
            // Position is read from the transform at the end of Setup.
            var pos = __instance.gameObject.transform.position;
            Plugin.StaticLog.LogWarning(
                $"[SoulstoneCoop][spawn] Client LEAK #{ClientSpawnBlock.LeakedEnemyCount}: enemy '{__instance.EntityName}' " +
                $"({__instance.gameObject.name}) team={__instance._team.Team} pos={pos} set up outside the network.");
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientEntitySetupLeakPatch: {e}"); }
    }
}

/// <summary>MasteryGameManager.SpawnBoss: Mastery's own boss spawn.</summary>
[HarmonyPatch(typeof(MasteryGameManager), nameof(MasteryGameManager.SpawnBoss))]
public static class ClientMasterySpawnBossPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        // A failure in the role check returns true, so the original boss spawn runs rather than
        // being skipped on guesswork.
        try { return !CoopRole.IsClientSide; }
        catch { return true; }
    }
}

/// <summary>
/// ECM2's example CharacterAnimator can throw from UpdateAll on the client. Inside
/// MonoBehaviour.Update that would stop the animator's update for the frame, so on the client
/// the exception is swallowed (the first three are logged).
/// </summary>
[HarmonyPatch(typeof(ECM2.Examples.Animation.UnityCharacterAnimatorExample.CharacterAnimator),
    nameof(ECM2.Examples.Animation.UnityCharacterAnimatorExample.CharacterAnimator.UpdateAll))]
public static class CharacterAnimatorUpdateGuardPatch
{
    private static int _swallowed;

    [HarmonyFinalizer]
    public static Exception Finalizer(Exception __exception)
    {
        // Returning the exception rethrows it unchanged, so on the host every exception propagates
        // as before. Returning null below swallows it on the client.
        if (__exception == null || !CoopRole.IsClientSide) return __exception;
        // Post-increment logs only the first three (counter values 0, 1 and 2); later ones are
        // swallowed silently.
        if (_swallowed++ < 3)
            Plugin.StaticLog.LogWarning(
                $"[SoulstoneCoop][puppets] CharacterAnimator.UpdateAll threw on the client (kept the frame going): {__exception.Message}");
        return null;
    }
}
