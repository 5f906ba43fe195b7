using System;
using HarmonyLib;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    // HOST ONLY. While LootUtil.ProcessLoot runs, RemoteProxy adjusts the loot team so that kills
    // made by a remote player also hand out loot; the change is undone afterwards.
    [HarmonyPatch(typeof(LootUtil), nameof(LootUtil.ProcessLoot))]
    public static class HostLootProxyTeamPatch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // BeforeLoot only runs on the host.
            try { if (CoopRole.IsHostSide) RemoteProxy.BeforeLoot(); }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostLootProxyTeamPatch.Prefix: {ex}"); }
        }

        [HarmonyFinalizer] // also runs when ProcessLoot throws, so the loot team is always restored
        public static void Finalizer()
        {
            // This runs for every role, so AfterLoot must do nothing when BeforeLoot did not run.
            try { RemoteProxy.AfterLoot(); }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostLootProxyTeamPatch.Finalizer: {ex}"); }
        }
    }
}
