/*
 * Heals the whole party from one health crystal and tracks which skill is being cast. The crystal
 * postfix re-runs the game's pickup once for each other standing player, briefly pointing the
 * crystal's collector at that player and guarding against its own re-entry. The skill tracking
 * uses prefix and finalizer pairs that save the outer value in Harmony's state and restore it
 * afterwards, so nested casts unwind like a stack.
 */
using System;
using HarmonyLib;

namespace SoulstoneCoop
{
    /// <summary>Sharing within the party, only in a match with 2+ players: a health crystal heals
    /// every standing player, and the skill being cast is tracked around the game's casting.</summary>
    static class CoopSharing
    {
        static bool Active() => CoopPlayers.CoopEnabled && CoopInput.InMatch()
            && GameManagerUtil.PlayerEntities.Count >= 2;

        static bool Standing(Entity e) => CoopPlayers.IsStanding(e);

        /// <summary>
        /// Re-entry guard: the postfix calls DoOnReachedTarget itself, which would otherwise fire
        /// this postfix again for every extra player.
        /// </summary>
        static bool _sharingHeal;
        static bool _sharingBuff;

        /// <summary>A health crystal restores the whole party.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CollectableHealth), nameof(CollectableHealth.DoOnReachedTarget))]
        static void HealthCollected(CollectableHealth __instance)
        {
            if (_sharingHeal || !Plugin.SharedHealing.Value || __instance == null || !Active()) return;
            var collected = __instance._collectingEntity;
            if (collected == null) return;
            _sharingHeal = true;
            try
            {
                var players = GameManagerUtil.PlayerEntities;
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    // The collector already got the heal from the game's own call. Players are
                    // compared by native pointer rather than by wrapper reference.
                    if (!Standing(player) || player.Pointer == collected.Pointer) continue;
                    __instance._collectingEntity = player;
                    __instance.DoOnReachedTarget();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Sharing] health crystal: " + e.Message); }
            finally
            {
                // Restored in finally so the crystal keeps its real collector even if one of the
                // extra pickups throws.
                __instance._collectingEntity = collected;
                _sharingHeal = false;
            }
        }

        /// <summary>Which skill is being cast right now (set around the game's skill casting).</summary>
        static Skill _skill;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27), nameof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27.MoveNext))]
        static void AutoCastPre(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27 __instance, out Skill __state)
        {
            // Example: an auto-cast sets skill A, then a nested CastSkillAtTarget sets B, and B's
            // finalizer restores A.
            __state = _skill;
            // If reading the skill fails, the previous value stays in place.
            try { _skill = __instance.skill; } catch { }
        }

        /// <summary>
        /// A finalizer runs even when MoveNext throws. It returns the exception unchanged, so the
        /// game still sees its own error.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27), nameof(PlayerSkillAutoCastComponent._CastSkillMultipleTimes_d__27.MoveNext))]
        static Exception AutoCastEnd(Exception __exception, Skill __state) { _skill = __state; return __exception; }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkillAtTarget))]
        static void CastPre(Skill skillToCast, out Skill __state)
        {
            __state = _skill;
            _skill = skillToCast;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkillAtTarget))]
        static Exception CastEnd(Exception __exception, Skill __state) { _skill = __state; return __exception; }

        static bool InSkillBar(Entity e, Skill skill)
        {
            // A missing slot list counts as not in the bar. Slots are matched by native pointer.
            var list = e._playerSkillSlots?.Slots;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i] != null && list[i].Pointer == skill.Pointer) return true;
            return false;
        }
    }
}
