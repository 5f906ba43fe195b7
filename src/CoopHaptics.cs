/*
 * Routes the game's damage rumble to the pad of the co-op player who was hurt, instead of the
 * shared gamepad. A prefix and a finalizer on ChangeEntityHealth hold the damaged entity in a
 * static field only while that call runs, so DamageRumble, reached from inside it, can look up
 * that entity's slot and pad. The haptics update prefix then puts the slot 0 pad back as the
 * current gamepad, and zeroes the motors of the last rumbled pad once its deadline has passed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop
{
    /// <summary>
    /// Sends damage rumble to the controller of the player who was hurt, keeps the host's
    /// pad as the game's current gamepad, and stops a rumble once its short burst is over.
    /// </summary>
    internal static class CoopHaptics
    {
        /// <summary>
        /// Set only for the span of a ChangeEntityHealth call and null outside it, which makes
        /// DamageRumble fall back to the game's own rumble.
        /// </summary>
        private static Entity _damageTarget;
        /// <summary>
        /// The pad left rumbling and the unscaled time at which BeforeHapticsUpdate stops it.
        /// </summary>
        private static Gamepad _rumblingPad;
        private static float _rumbleUntil;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UnitUtil), "ChangeEntityHealth")]
        private static void BeforeDamage(Entity targetEntity)
        {
            _damageTarget = targetEntity;
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so the target is cleared either
        /// way, and returning the exception unchanged lets it propagate.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(UnitUtil), "ChangeEntityHealth")]
        private static Exception AfterDamage(Exception __exception)
        {
            _damageTarget = null;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(HapticsManager), "DoGameplayDamageRumble")]
        private static bool DamageRumble(float healthPercentageLost)
        {
            // Returning true lets the game's own rumble run, and returning false skips it.
            if (!Plugin.SplitGamepads.Value)
                return true;
            try
            {
                Entity target = _damageTarget;
                if (target == null || !CoopInput.InMatch())
                    return true;
                int slot = CoopPlayers.SlotOf(target);
                // Slot 0 and anything below fall through to the game's rumble.
                if (slot <= 0)
                    return true;
                Gamepad pad = CoopPlayers.PadOf(slot);
                if (pad != null)
                {
                    // Loss is scaled by four and clamped: 10% lost gives 0.4, 2% is raised to
                    // 0.25, and 50% caps at 1. With a multiplier of 1, a strength of 0.4 drives
                    // the motors at 0.24 and 0.4.
                    float strength = Mathf.Clamp(healthPercentageLost * 4f, 0.25f, 1f)
                        * HapticsManager.GlobalIntensityMultiplier;
                    pad.SetMotorSpeeds(0.6f * strength, strength);
                    // Only one pad rumbles at a time, so a different pad that is still running is
                    // stopped.
                    if (_rumblingPad != null && _rumblingPad != pad)
                        _rumblingPad.SetMotorSpeeds(0f, 0f);
                    _rumblingPad = pad;
                    // Unscaled time keeps the 0.18 s burst the same length when the game's time
                    // scale changes.
                    _rumbleUntil = Time.unscaledTime + 0.18f;
                }
                // The game's rumble is skipped even when the slot has no pad.
                return false;
            }
            catch
            {
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(HapticsManager), "OnUpdate")]
        private static void BeforeHapticsUpdate()
        {
            if (!Plugin.SplitGamepads.Value || !CoopPlayers.CoopEnabled || !CoopInput.InMatch())
                return;
            try
            {
                Gamepad hostPad = CoopPlayers.PadOf(0);
                if (hostPad != null && Gamepad.current != null
                    && Gamepad.current.deviceId != hostPad.deviceId)
                {
                    hostPad.MakeCurrent();
                }
                if (_rumblingPad != null && Time.unscaledTime >= _rumbleUntil)
                {
                    _rumblingPad.SetMotorSpeeds(0f, 0f);
                    _rumblingPad = null;
                }
            }
            catch
            {
            }
        }
    }
}
