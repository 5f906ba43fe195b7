using System;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Sharing between the players in the same match. Health that one of them gathers heals the other standing
/// players too, each through their own pickup. The skill being cast is tracked while its cast runs, so a buff
/// that a player's own cast gives them goes to the other standing players too.
/// </summary>
internal static class CoopSharing
{
    private static bool _sharingHeal, _sharingBuff;
    private static Skill _skill;
    private static int _areaSwallowed;
    private static float _areaNextLog;

    /// <summary>
    /// Sharing needs at least two players in a running co-op match.
    /// </summary>
    private static bool Active() => CoopPlayers.CoopEnabled && CoopInput.InMatch() && GameManagerUtil.PlayerEntities.Count >= 2;
    private static bool Standing(Entity e) => CoopPlayers.IsStanding(e);

    // ----- 1) health: the player who gathers the crystal shares it with the other ones -----

    [HarmonyPostfix, HarmonyPatch(typeof(CollectableHealth), nameof(CollectableHealth.DoOnReachedTarget))]
    private static void HealthCollected(CollectableHealth __instance)
    {
        // _sharingHeal stops the recursion: the loop calls DoOnReachedTarget, which runs this
        // postfix again.
        if (_sharingHeal || !Plugin.SharedHealing.Value || __instance == null || !Active()) return;
        var gatherer = __instance._collectingEntity;
        if (gatherer == null) return;
        _sharingHeal = true;
        try
        {
            var players = GameManagerUtil.PlayerEntities;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // The gatherer was already healed by the original call, and downed players get
                // nothing. Identity is compared by native pointer.
                if (!Standing(p) || p.Pointer == gatherer.Pointer) continue;
                // The pickup is re-aimed and run once per other player, so each heal goes through
                // that player's own pickup.
                __instance._collectingEntity = p;                    // aim the crystal at this player
                __instance.DoOnReachedTarget();                      // heals THAT player
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Sharing] health crystal: {ex.Message}"); }
        finally { __instance._collectingEntity = gatherer; _sharingHeal = false; }
    }

    // ----- 2) the skill being cast -----

    /// <summary>Auto-cast: remembers which skill is being used.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27), nameof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27.MoveNext))]
    private static void AutoCastPre(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27 __instance, out Skill __state)
    {
        // The previous skill is kept in __state, so a cast nested in another cast puts the outer
        // skill back when it ends.
        __state = _skill;
        try { _skill = __instance.skill; } catch { }
    }
    [HarmonyFinalizer, HarmonyPatch(typeof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27), nameof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27.MoveNext))]
    private static Exception AutoCastEnd(Exception __exception, Skill __state) { _skill = __state; return __exception; }

    [HarmonyPrefix, HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkillAtTarget))]
    private static void CastPre(Skill skillToCast, out Skill __state) { __state = _skill; _skill = skillToCast; }
    [HarmonyFinalizer, HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkillAtTarget))]
    private static Exception CastEnd(Exception __exception, Skill __state) { _skill = __state; return __exception; }

    // ----- 3) buffs: what a player's own cast gives them goes to the other ones too -----

    /// <summary>
    /// A buff that a player gains while casting a skill of their own skill bar (a unique skill is not in the bar)
    /// is given to every other standing player too, while the group fits the shared screen (not split).
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(BuffStatusComponent), nameof(BuffStatusComponent.ApplyBuff))]
    private static void BuffGained(BuffStatusComponent __instance, BuffStatusType type, float duration)
    {
        // _sharingBuff stops the recursion: the calls below run this postfix again.
        if (_sharingBuff || !Plugin.SharedBuffs.Value || _skill == null || __instance == null || !Active()) return;
        _sharingBuff = true;
        try
        {
            if (CoopSplitScreen.Split) return;
            var players = GameManagerUtil.PlayerEntities;
            Entity gainer = null;
            for (int i = 0; i < players.Count && gainer == null; i++)
            {
                var buffs = players[i] != null ? players[i].BuffStatus : default;
                if (buffs.HasReference && buffs.Reference != null && buffs.Reference.Pointer == __instance.Pointer) gainer = players[i];
            }
            // Only a gain from the gainer's own cast counts: the skill being cast is in their bar.
            if (gainer == null || !InSkillBar(gainer, _skill)) return;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (!Standing(p) || p.Pointer == gainer.Pointer) continue;
                var buffs = p.BuffStatus;
                if (buffs.HasReference && buffs.Reference != null) buffs.Reference.ApplyBuff(type, duration);
            }
            if (!_loggedBuff)
            {
                _loggedBuff = true;
                Plugin.Log.LogInfo($"[Sharing] P{CoopPlayers.SlotOf(gainer) + 1}'s {_skill.SkillName} buff ({type}, {duration:0.#} s) given to the other players.");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Sharing] buff: {ex.Message}"); }
        finally { _sharingBuff = false; }
    }

    private static bool _loggedBuff;

    /// <summary>
    /// Area skills that spread over a distance and duration can fail inside OnUpdate. The exception is
    /// swallowed and counted, and logged at most once every 10 seconds.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(SpawnAreaEffectByDistanceOverDurationEffect), nameof(SpawnAreaEffectByDistanceOverDurationEffect.OnUpdate))]
    private static Exception AreaEffectUpdateFailed(Exception __exception)
    {
        if (__exception == null) return null;
        _areaSwallowed++;
        // _areaNextLog starts at 0, so the first failure is logged at once. Later ones are logged
        // at most every 10 s.
        if (Time.unscaledTime >= _areaNextLog)
        {
            _areaNextLog = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning($"[Sharing] a skill's area effect failed in OnUpdate ({_areaSwallowed} so far, swallowed): {__exception.Message.Split('\n')[0]}");
        }
        return null;
    }

    /// <summary>Does this skill come from the player's skill bar?</summary>
    private static bool InSkillBar(Entity e, Skill skill)
    {
        var slots = e._playerSkillSlots?.Slots;
        for (int i = 0; slots != null && i < slots.Count; i++)
            if (slots[i] != null && slots[i].Pointer == skill.Pointer) return true;
        return false;
    }
}

/// <summary>
/// Skill-modifier cards hold the slot they modify as an index into the player's skill bar. Before the card
/// is applied, that index is checked against the entity's own bar. If the index does not hold the skill the
/// card modifies, it is moved to that skill's place in the bar. If the skill is not in the bar at all, the
/// index is cleared.
/// </summary>
internal static class CoopSkillModifierTarget
{
    [HarmonyPrefix, HarmonyPatch(typeof(SkillModifierPowerUpData), nameof(SkillModifierPowerUpData.Apply))]
    private static void FixTarget(SkillModifierPowerUpData __instance, Entity entity)
    {
        try
        {
            Il2CppSystem.Nullable<int> target = __instance.TargetPlayerSkillSlotIndex;
            if (target == null || !target.HasValue || entity == null) return;
            string skillId = __instance.SkillToModify?.GetData()?.Id;
            var slots = entity._playerSkillSlots?.Slots;
            if (string.IsNullOrEmpty(skillId) || slots == null) return;
            int index = target.Value;
            // The index already holds the card's skill: nothing to change.
            if (index >= 0 && index < slots.Count && slots[index] != null && slots[index].SkillName == skillId) return;
            int found = -1;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i] != null && slots[i].SkillName == skillId) { found = i; break; }
            if (found >= 0) __instance.TargetPlayerSkillSlotIndex = new Il2CppSystem.Nullable<int>(found);
            else { target.hasValue = false; __instance.TargetPlayerSkillSlotIndex = target; } // no specific slot
        }
        catch { }
    }
}
