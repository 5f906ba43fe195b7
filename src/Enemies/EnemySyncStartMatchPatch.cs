/*
 * Harmony patches that reset match state when a match starts and, on the host, record spawn
 * details for the enemy sync. The StartMatch postfix clears per-match data in a fixed order across
 * the sync, life, scaling and session modules. Around each SpawnEnemyEntity call, the host fills
 * HostEnemySync's static Ctx fields in the prefix and clears them in the postfix. Summon setups
 * and three boss SetupWithTier methods add entries to HostEnemySync dictionaries keyed by the
 * entity's Pointer. Each patch logs its own exception instead of letting it reach the patched game
 * method.
 */
using System;
using HarmonyLib;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Skills;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

[HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
public static class EnemySyncStartMatchPatch
{
    [HarmonyPostfix]
    public static void Postfix(string mapId)
    {
        try
        {
            EnemyPrefabKeys.Reset();
            // Clears a spawn context that may still be set when a spawn threw before its postfix
            // could run, because Harmony skips postfixes when the original throws.
            HostEnemySync.CtxActive = false;
            HostEnemySync.ResetMatchContext();
            ClientPuppets.ResetMatchContext();
            // ClientPuppets is reset before it receives the new map id.
            ClientPuppets.OnMatchStarted(mapId);
            RemoteProxy.OnMatchStarted();
            RemoteCaster.OnMatchStarted();
            CoopLife.OnMatchStarted();
            EnemyScaling.OnMatchStarted();
            Lobby.CoopSession.OnLocalMatchStarted();
        }
        catch (Exception e)
        {
            // Any exception skips every later call in the list, and it is not rethrown into
            // StartMatch.
            Plugin.StaticLog.LogError($"[SoulstoneCoop] EnemySyncStartMatchPatch: {e}");
        }
    }
}

/// <summary>Captures the host-set context for the spawn about to happen (HOST only).</summary>
[HarmonyPatch(typeof(EnemyPrefabsUtil), nameof(EnemyPrefabsUtil.SpawnEnemyEntity))]
public static class HostSpawnEnemyEntityPatch
{
    /// <summary>
    /// No attribute is needed here: Harmony binds methods named Prefix and Postfix by name.
    /// </summary>
    public static void Prefix(EntityByEnemyPrefabData prefabData, bool isElite)
    {
        try
        {
            if (!CoopRole.IsHostSide) return;
            HostEnemySync.CtxActive = true;
            HostEnemySync.CtxPrefab = prefabData?.Prefab;
            // The tier is clamped to fit an sbyte. For example, 200 becomes 127 and -5 becomes -1.
            // A null prefabData also gives -1.
            HostEnemySync.CtxTier = prefabData != null ? (sbyte)Mathf.Clamp(prefabData.Tier, -1, 127) : (sbyte)-1;
            HostEnemySync.CtxElite = isElite;
            var pd = prefabData?.PrefabData;
            // When this is false, CtxType, CtxDataElite and CtxDataEndless are not written and
            // keep their values from an earlier spawn.
            HostEnemySync.CtxHasType = pd != null;
            if (pd != null)
            {
                HostEnemySync.CtxType = (int)pd.Type;
                HostEnemySync.CtxDataElite = pd.IsElite;
                HostEnemySync.CtxDataEndless = pd.IsEndless;
            }
        }
        catch (Exception e)
        {
            // A capture that fails partway is marked inactive, so its half-written fields are not
            // treated as valid.
            HostEnemySync.CtxActive = false;
            Plugin.StaticLog.LogError($"[SoulstoneCoop] HostSpawnEnemyEntityPatch.Prefix: {e}");
        }
    }

    /// <summary>
    /// Runs on every side and clears unconditionally. CtxTier, CtxElite and CtxType are left as
    /// they are, but CtxActive being false marks them as stale.
    /// </summary>
    public static void Postfix()
    {
        HostEnemySync.CtxActive = false;
        HostEnemySync.CtxPrefab = null;
        HostEnemySync.CtxHasType = false;
    }
}

/// <summary>
/// Summons (HOST only): capture (summoned, caster, original prefab), keyed by the summoned entity.
/// </summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.SetupSummonStats))]
public static class HostSummonCapturePatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity casterEntity, Entity summonedEntity, Entity originalSummonPrefab)
    {
        try
        {
            if (!CoopRole.IsHostSide || summonedEntity == null) return;
            // The indexer overwrites any earlier entry for the same Pointer, so a repeated setup
            // keeps only the latest caster and prefab.
            HostEnemySync.SummonCtx[summonedEntity.Pointer] = (casterEntity, originalSummonPrefab);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] HostSummonCapturePatch: {e}");
        }
    }
}

/// <summary>Captures the (currentTier, skillsTier, lootTier) handed to the plaguebringer
/// SetupWithTier, keyed by the boss entity (HOST only).</summary>
[HarmonyPatch(typeof(PlaguebringerComponent), nameof(PlaguebringerComponent.SetupWithTier))]
public static class HostPlaguebringerTierPatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity entity, int currentTier, int skillsTier, int lootTier)
    {
        try
        {
            // Plaguebringer, mastery and curse bosses all write to the same BossTierCtx. A later
            // SetupWithTier for the same entity replaces the earlier tiers.
            if (CoopRole.IsHostSide && entity != null)
                HostEnemySync.BossTierCtx[entity.Pointer] = (currentTier, skillsTier, lootTier);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostPlaguebringerTierPatch: {e}"); }
    }
}

/// <summary>
/// Same capture as the plaguebringer patch, applied to mastery bosses.
/// </summary>
[HarmonyPatch(typeof(MasteryBossComponent), nameof(MasteryBossComponent.SetupWithTier))]
public static class HostMasteryBossTierPatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity entity, int currentTier, int skillsTier, int lootTier)
    {
        try
        {
            if (CoopRole.IsHostSide && entity != null)
                HostEnemySync.BossTierCtx[entity.Pointer] = (currentTier, skillsTier, lootTier);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostMasteryBossTierPatch: {e}"); }
    }
}

/// <summary>Captures tier state for BossAIBasedOnCurseLevelComponent bosses, keyed by the boss
/// entity (HOST only).</summary>
[HarmonyPatch(typeof(BossAIBasedOnCurseLevelComponent), nameof(BossAIBasedOnCurseLevelComponent.SetupWithTier))]
public static class HostCurseBossTierPatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity entity, int currentTier, int skillsTier, int lootTier)
    {
        try
        {
            if (CoopRole.IsHostSide && entity != null)
                HostEnemySync.BossTierCtx[entity.Pointer] = (currentTier, skillsTier, lootTier);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostCurseBossTierPatch: {e}"); }
    }
}
