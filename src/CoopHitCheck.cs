/*
 * Every five seconds of unscaled time during a match, checks each extra player that is alive and
 * not deregistered. If EntityRegistry doesn't map the player's rigidbody back to that same entity,
 * it unregisters and registers the player again and registers each of its colliders by instance
 * id. Reset clears the timer so the next GameLoop update checks at once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop
{
    /// <summary>
    /// Makes sure the extra players stay registered so that attacks can find them.
    /// </summary>
    internal static class CoopHitCheck
    {
        private static float _nextCheck;

        private static void Info(string msg)
        {
            Plugin.Log.LogInfo("[Damage] " + msg);
        }

        internal static void Reset()
        {
            _nextCheck = 0f;
        }

        internal static void Ensure(Entity e, string label)
        {
            if (e == null || e.WasCollected)
                return;
            try
            {
                HealthComponent health = e._health;
                if (health != null)
                {
                    // Dead, zero-health or deregistered entities are left alone.
                    if (health.HasBeenKilled || health.CurrentHealth <= 0f || health.DegisteredEntity)
                        return;
                }
                if (health != null && health.InvulnerabilityTime > Time.time + 60f)
                    health.InvulnerabilityTime = 0f;

                PhysicalComponent physical = e._physical;
                Rigidbody body = physical?.Rigidbody;
                // Without a rigidbody on the physical component, the collider's attached rigidbody
                // is tried. With none at all, the check can't run and returns.
                if (body == null)
                {
                    if (physical?.Collider != null)
                        body = physical.Collider.attachedRigidbody;
                }
                // Comparing Pointer compares the native objects, so the entity counts as
                // registered only when the lookup finds this exact one.
                if (body == null
                    || (EntityRegistry.TryGetEntityByRigidbody(body, out Entity found)
                        && found != null && found.Pointer == e.Pointer))
                    return;

                Info(label + ": attacks couldn't find the character; registering it again.");
                try
                {
                    // A failure to unregister is ignored, so registration is still attempted.
                    EntityRegistry.UnregisterEntity(e);
                }
                catch
                {
                }
                try
                {
                    EntityRegistry.RegisterEntity(e);
                }
                catch (Exception ex)
                {
                    Info("RegisterEntity: " + ex.Message);
                }
                // The true argument includes inactive colliders, and each failure is skipped so
                // the rest still register.
                foreach (Collider collider in e.GetComponentsInChildren<Collider>(true))
                {
                    try
                    {
                        EntityRegistry.RegisterEntityByColliderInstanceId(collider.GetInstanceID(), e);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Damage] error checking {label}: {ex.Message}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameLoop), "Update")]
        private static void GameLoopUpdate()
        {
            try
            {
                if (CoopPlayers.Extras.Count == 0 || Time.unscaledTime < _nextCheck || !CoopInput.InMatch())
                    return;
                // The next check is scheduled before the players are checked, so an error still
                // leads to a five-second wait.
                _nextCheck = Time.unscaledTime + 5f;
                foreach (Entity extra in CoopPlayers.Extras)
                    Ensure(extra, "P" + (CoopPlayers.SlotOf(extra) + 1).ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Damage] " + ex.Message);
            }
        }
    }
}
