/*
 * Harmony patches for co-op enemy casting. On the host, a postfix on CastSkill passes each
 * successful cast by a tracked enemy that has not yet been reported dead to EnemyCasts, but only
 * while a peer is connected. On the client, four patches stop puppet enemies from acting locally:
 * they block damage, status application, pushback force and proxy god skill activation, and each
 * block is counted in EnemyCasts. Each patch catches its own exceptions and logs them. The
 * prefixes then return true, so on an error the game's original method runs unchanged.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using System;
using System.Reflection;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Host-side: capture successful casts of tracked, still-living enemies while a peer
/// is connected, and hand them to EnemyCasts.
/// </summary>
[HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkill))]
public static class HostEnemyCastCapturePatch
{
    [HarmonyPostfix]
    public static void Postfix(SkillCasterComponent __instance, Skill skill,
        SkillActivationParameters parameters, bool __result) {
        try {
            // __result is CastSkill's return value, so casts that failed are ignored; nothing is
            // captured on the client or while no peer is connected.
            if (!__result || !CoopRole.IsHostSide || __instance == null ||
                !NetworkManager.HasPeer) return;
            Entity entity = __instance.Entity;
            // Tracked enemies are looked up by their native Il2Cpp pointer; once DiedSent is set,
            // casts from that enemy are no longer forwarded.
            if (entity == null ||
                !HostEnemySync.TryGetTracked(((Il2CppObjectBase)entity).Pointer, out var tracked) ||
                tracked.DiedSent) return;
            EnemyCasts.OnHostCast(tracked, skill, parameters);
        } catch (Exception e) {
            // Capture failures are counted before logging, so the error tally also reflects
            // exceptions thrown inside OnHostCast.
            EnemyCasts.CountCaptureError();
            Plugin.StaticLog.LogError($"[SoulstoneCoop] HostEnemyCastCapturePatch: {e}");
        }
    }
}

/// <summary>
/// Client-side: damage dealt by a puppet enemy is blocked, since the host owns it.
/// Hits on players are still reported to the combat text. Network-applied damage
/// and everything that doesn't come from a puppet pass through.
/// </summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
public static class ClientPuppetEffectDamageBlockPatch
{
    /// <summary>
    /// Priority.First makes this prefix run ahead of other prefixes on ChangeEntityHealth.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    public static bool Prefix(Entity attackerEntity, Entity targetEntity,
        float healthChange, ref float effectiveHealthChange,
        ref float absorbedDamage, ref bool isImmune) {
        try {
            // Damage being applied from a host message (ApplyingNetworkDamage) must reach the
            // original, or replicated hits would never land on the client.
            if (!CoopRole.IsClientSide || attackerEntity == null || ClientIncomingDamage.ApplyingNetworkDamage) return true;
            if (!ClientPuppets.IsPuppet(attackerEntity)) return true;
            EnemyCasts.CountBlockedDamage();
            if (targetEntity != null && targetEntity.IsPlayer())
                Skills.ReplicaCombatText.OnBlockedHit(targetEntity, healthChange);
            // The out-style results are zeroed before the original is skipped, so the caller reads
            // no health change, no absorption and no immunity.
            effectiveHealthChange = 0f; absorbedDamage = 0f; isImmune = false;
            return false;
        } catch (Exception e) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientPuppetEffectDamageBlockPatch: {e}");
            // On an exception the original runs, so a fault here lets damage through rather than
            // dropping it.
            return true;
        }
    }
}

// The client must never run attacker-side effect lifecycles for puppets: the host
// already ran them where they belong.
[HarmonyPatch(typeof(AbnormalStatusComponent), nameof(AbnormalStatusComponent.ApplyEffects))]
public static class ClientPuppetStatusBlockPatch
{
    [HarmonyPrefix]
    public static bool Prefix(Entity applyingEntity) {
        try {
            if (!CoopRole.IsClientSide || applyingEntity == null) return true;
            if (!ClientPuppets.IsPuppet(applyingEntity)) return true;
            // Statuses applied from a network message pass through, just as network damage does in
            // the damage block patch.
            if (ProxyStatusForward.ApplyingNetworkStatus) return true;
            EnemyCasts.CountBlockedStatus();
            return false;
        } catch (Exception e) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientPuppetStatusBlockPatch: {e}");
            return true;
        }
    }
}

/// <summary>
/// Postfix forcing the pushback multiplier to 0 whenever the caster's stats belong to a puppet;
/// every other caster keeps the computed value.
/// </summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.CalculatePushbackForceMultiplier))]
public static class ClientPuppetPushbackBlockPatch
{
    [HarmonyPostfix]
    public static void Postfix(StatsComponent casterStats, ref float __result) {
        try {
            if (!CoopRole.IsClientSide ||
                !ClientPuppets.IsPuppetStats(casterStats)) return;
            EnemyCasts.CountBlockedPush();
            __result = 0f;
        } catch (Exception e) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientPuppetPushbackBlockPatch: {e}");
        }
    }
}

/// <summary>
/// Skips ProxyGodSkill activation when its caster is a puppet; a null caster or a non-puppet caster
/// runs normally.
/// </summary>
[HarmonyPatch(typeof(ProxyGodSkill), nameof(ProxyGodSkill.DoActivate))]
public static class ClientPuppetProxyGodSkillBlockPatch
{
    [HarmonyPrefix]
    public static bool Prefix(ProxyGodSkill __instance) {
        try {
            if (!CoopRole.IsClientSide || __instance == null) return true;
            Entity caster = __instance.CasterEntity;
            if (caster == null || !ClientPuppets.IsPuppet(caster)) return true;
            EnemyCasts.CountBlockedGodProxy();
            return false;
        } catch (Exception e) {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] ClientPuppetProxyGodSkillBlockPatch: {e}");
            return true;
        }
    }
}
