using System;
using HarmonyLib;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    // HOST ONLY. Before each PlayerSeekerAIComponent update, RemoteProxy may retarget the seeker
    // so that enemies can chase remote players as well as the host's own player.
    [HarmonyPatch(typeof(PlayerSeekerAIComponent), nameof(PlayerSeekerAIComponent.DoOnUpdate))]
    public static class HostPlayerSeekerPatch
    {
        [HarmonyPrefix]
        public static void Prefix(PlayerSeekerAIComponent __instance)
        {
            try
            {
                if (!CoopRole.IsHostSide || __instance == null) return;
                // Called before every update of every seeker. A failure is logged each time and
                // the update still runs.
                RemoteProxy.RetargetSeeker(__instance);
            }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostPlayerSeekerPatch: {ex}"); }
        }
    }
}
