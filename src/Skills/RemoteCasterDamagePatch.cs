using System;
using HarmonyLib;

namespace SoulstoneCoop.Skills;

/// <summary>
/// Drops any damage dealt by or to the remote caster.
/// Vanilla applies hits through UnitUtil.ChangeEntityHealth. Zeroing the three
/// outputs there cancels the whole hit. A blocked hit the caster dealt is also
/// reported to ReplicaCombatText so that its vanilla damage number is hidden.
/// </summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
public static class RemoteCasterDamageBlockPatch
{
    /// <summary>
    /// Runs first among prefixes on this method, so the hit is dropped before other prefixes handle
    /// it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    public static bool Prefix(
        Entity attackerEntity,
        Entity targetEntity,
        float healthChange,
        ref float effectiveHealthChange,
        ref float absorbedDamage,
        ref bool isImmune)
    {
        try
        {
            bool fromCaster = RemoteCaster.IsCaster(attackerEntity);
            // The hit is blocked whether the caster is the attacker or the target. Any other hit
            // falls through to vanilla untouched.
            if (!fromCaster && !RemoteCaster.IsCaster(targetEntity))
            {
                return true;
            }

            CastSync.CountBlockedDamage();
            if (fromCaster)
            {
                // Only hits the caster dealt are reported. Hits taken by the caster leave no
                // pending entry, so their numbers are not hidden here.
                ReplicaCombatText.OnBlockedHit(targetEntity, healthChange);
            }
            // All three outputs are cleared so the caller sees no damage, no absorption and no
            // immunity for this hit.
            effectiveHealthChange = 0f;
            absorbedDamage = 0f;
            isImmune = false;
            return false;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] RemoteCasterDamageBlockPatch: {e}");
            // If this prefix throws, the vanilla method runs, so the hit lands rather than being
            // silently lost.
            return true;
        }
    }
}

/// <summary>
/// Cancels the effect application of statuses the remote caster applies, and
/// counts each one cancelled.
/// </summary>
[HarmonyPatch(typeof(AbnormalStatusComponent), nameof(AbnormalStatusComponent.ApplyEffects))]
public static class RemoteCasterStatusBlockPatch
{
    [HarmonyPrefix]
    public static bool Prefix(Entity applyingEntity)
    {
        try
        {
            if (!RemoteCaster.IsCaster(applyingEntity))
            {
                return true;
            }

            CastSync.CountBlockedEffects();
            // Returning false skips ApplyEffects entirely for this status.
            return false;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] RemoteCasterStatusBlockPatch: {e}");
            return true;
        }
    }
}

/// <summary>
/// Zeroes the pushback force multiplier computed for the remote caster's stats,
/// and counts each one zeroed.
/// </summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.CalculatePushbackForceMultiplier))]
public static class RemoteCasterPushbackBlockPatch
{
    [HarmonyPostfix]
    public static void Postfix(StatsComponent casterStats, ref float __result)
    {
        try
        {
            if (!RemoteCaster.IsCasterStats(casterStats))
            {
                return;
            }
            CastSync.CountBlockedEffects();
            // A zero multiplier leaves the target with no knockback force from this caster.
            __result = 0f;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError(
                $"[SoulstoneCoop] RemoteCasterPushbackBlockPatch: {e}");
        }
    }
}
