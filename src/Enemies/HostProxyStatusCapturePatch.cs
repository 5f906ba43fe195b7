/*
 * Postfix hooks on the game's status-apply and ragdoll-stun calls pass each hit on a host-side
 * proxy body to ProxyStatusForward for sending to that slot's peer. Each hook first asks
 * ProxyStatusForward whether the component belongs to a watched proxy and which slot it maps to.
 * It then checks that this side is the host, a peer is connected and the slot's proxy is alive.
 * Any exception is counted and logged and not rethrown into the game's call.
 */
using System;
using HarmonyLib;
using SoulstoneCoop.Net;

namespace SoulstoneCoop.Enemies
{
    /// <summary>
    /// Runs after the game's ApplyEffects returns, so it sees the same apply data the host just
    /// used on the proxy.
    /// </summary>
    [HarmonyPatch(typeof(AbnormalStatusComponent), nameof(AbnormalStatusComponent.ApplyEffects))]
    public static class HostProxyStatusCapturePatch
    {
        [HarmonyPostfix]
        public static void Postfix(AbnormalStatusComponent __instance, Entity applyingEntity, AbnormalStatusApplyData data, bool ignoreWounds, bool ignoreSynergies)
        {
            try
            {
                // The cheap pointer lookup comes first, so every apply on an ordinary enemy leaves
                // after one dictionary miss.
                if (__instance == null || !ProxyStatusForward.IsProxyAbnormal(__instance, out byte slot)) return;
                if (!CoopRole.IsHostSide || !NetworkManager.HasPeer || !RemoteProxy.IsAlive(slot)) return;
                ProxyStatusForward.OnHostAbnormal(slot, applyingEntity, in data, ignoreWounds, ignoreSynergies);
            }
            catch (Exception ex)
            {
                // Counted here so the five-second telemetry in ProxyStatusForward.Tick reports
                // capture failures.
                ProxyStatusForward.CountCaptureError();
                SoulstoneCoop.Plugin.StaticLog.LogError($"[SoulstoneCoop] HostProxyStatusCapturePatch: {ex}");
            }
        }
    }

    /// <summary>
    /// Same filter chain as the status patch, applied to ragdoll stuns on a proxy's stun component.
    /// </summary>
    [HarmonyPatch(typeof(StunnableComponent), nameof(StunnableComponent.SetToRagdoll))]
    public static class HostProxyStunCapturePatch
    {
        [HarmonyPostfix]
        public static void Postfix(StunnableComponent __instance, float duration, bool penetrateSoftImmunity)
        {
            try
            {
                if (__instance == null || !ProxyStatusForward.IsProxyStunnable(__instance, out byte slot)) return;
                if (!CoopRole.IsHostSide || !NetworkManager.HasPeer || !RemoteProxy.IsAlive(slot)) return;
                ProxyStatusForward.OnHostStun(slot, duration, penetrateSoftImmunity);
            }
            catch (Exception ex)
            {
                ProxyStatusForward.CountCaptureError();
                SoulstoneCoop.Plugin.StaticLog.LogError($"[SoulstoneCoop] HostProxyStunCapturePatch: {ex}");
            }
        }
    }
}
