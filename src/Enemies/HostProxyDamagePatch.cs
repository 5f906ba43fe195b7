using System;
using HarmonyLib;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    // HOST ONLY. Health changes aimed at a remote player's proxy entity are not applied on the host;
    // RemoteProxy forwards them to the owning client, whose ClientIncomingDamage applies them to
    // the real player entity.
    //
    // Damage dealt by or to a remote caster is dropped. Hits on the host's own player are counted
    // while a remote proxy is active.
    [HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
    public static class HostProxyDamagePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Entity attackerEntity, Entity targetEntity, float healthChange,
                                  ref float effectiveHealthChange, ref float absorbedDamage, ref bool isImmune)
        {
            try
            {
                // Returning true lets the game apply the change as usual.
                if (!CoopRole.IsHostSide || targetEntity == null) return true;
                // Remote casters neither deal nor take damage on the host.
                if (RemoteCaster.IsCaster(attackerEntity) || RemoteCaster.IsCaster(targetEntity)) return false;

                if (RemoteProxy.TryGetProxySlot(targetEntity, out byte slot))
                {
                    RemoteProxy.ForwardDamage(slot, attackerEntity, healthChange);
                    // Callers see a full, non-immune hit even though the proxy's health is
                    // untouched. -10 reports -10, and +5 reports 0.
                    effectiveHealthChange = healthChange < 0f ? healthChange : 0f;
                    absorbedDamage = 0f;
                    isImmune = false;
                    return false;
                }

                if (RemoteProxy.Active && targetEntity == GameState.LocalPlayerEntity)
                    RemoteProxy.CountHostHit(healthChange);
            }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostProxyDamagePatch: {ex}"); }
            // After an exception this also returns true, so the original call still runs.
            return true;
        }
    }
}
