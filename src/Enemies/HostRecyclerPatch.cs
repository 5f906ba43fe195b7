using System;
using HarmonyLib;
using SoulstoneCoop.Net;

namespace SoulstoneCoop.Enemies
{
    // HOST ONLY. EntityRegistry.DefaultContinuousRecycler removes enemies that are far from the local
    // player. RemoteProxy prepares the registry before the recycler runs so that enemies near remote
    // players are kept, and restores it afterwards.
    [HarmonyPatch(typeof(EntityRegistry), nameof(EntityRegistry.DefaultContinuousRecycler))]
    public static class HostRecyclerPatch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // BeforeRecycler only runs on the host.
            try { if (CoopRole.IsHostSide) RemoteProxy.BeforeRecycler(); }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostRecyclerPatch.Prefix: {ex}"); }
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // This runs for every role, so AfterRecycler must do nothing when BeforeRecycler did
            // not run.
            try { RemoteProxy.AfterRecycler(); }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostRecyclerPatch.Postfix: {ex}"); }
        }
    }
}
