/*
 * Two Harmony prefixes connect game events to co-op sync code. One passes entity recycling to
 * host-side or client-side tracking, depending on the role. The other records and limits local
 * damage to client puppets before their health changes. Both log exceptions so nothing is thrown
 * into the patched method.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    [HarmonyPatch(typeof(Entity), nameof(Entity.Recycle))]
    public static class EnemySyncEntityRecyclePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Entity __instance)
        {
            try
            {
                if (__instance == null) return;
                if (CoopRole.IsHostSide) HostEnemySync.OnEntityRecycle(__instance);
                else if (CoopRole.IsClientSide) ClientPuppets.OnEntityRecycle(__instance);
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogError("[SoulstoneCoop] EnemySyncEntityRecyclePatch: " + ex);
            }
        }
    }

    // Client-side: damage dealt locally to a puppet is recorded, then clamped so
    // that it never takes the puppet below 1 HP.
    [HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
    public static class ClientPuppetHealthClampPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Entity attackerEntity, Entity targetEntity, ref float healthChange)
        {
            try
            {
                // Heals and zero changes pass through untouched, as does damage applied while a
                // network death is being carried out.
                if (healthChange >= 0f || ClientPuppets.ApplyingNetworkDeath || !CoopRole.IsClientSide) return;
                if (targetEntity == null || !ClientPuppets.IsPuppet(targetEntity)) return;
                // Hits from remote casters are neither recorded nor clamped.
                if (SoulstoneCoop.Skills.RemoteCaster.IsCaster(attackerEntity)) return;
                ClientPuppets.RecordDamage(attackerEntity, targetEntity, healthChange);
                var hc = targetEntity._health;
                if (hc == null) return;
                // Example: at 30 HP the floor is -29, so a -50 hit becomes -29 and leaves 1 HP.
                float floor = 1f - hc.CurrentHealth;
                if (healthChange < floor)
                {
                    // Min with zero means that at or below 1 HP (e.g. 0.5, floor 0.5) the hit
                    // becomes 0 rather than a heal.
                    healthChange = Mathf.Min(0f, floor);
                    ClientPuppets.CountClampedHit();
                }
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogError("[SoulstoneCoop] ClientPuppetHealthClampPatch: " + ex);
            }
        }
    }
}
