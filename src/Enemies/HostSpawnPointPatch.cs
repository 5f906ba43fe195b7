using System;
using HarmonyLib;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies
{
    // HOST ONLY. After the game picks a spawn point outside of view, RemoteProxy may redirect it
    // so that remote players are taken into account as well.
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.GetRandomSpawnPointOutsideOfView))]
    public static class HostSpawnPointPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Vector3 referencePoint, float extraDistanceMultiplier, ref Vector3 __result)
        {
            // If MaybeRedirectSpawn throws, the catch clears InSpawnRedirect so the flag is not
            // left set. __result keeps the game's pick unless it was redirected.
            try
            {
                if (!CoopRole.IsHostSide) return;
                RemoteProxy.MaybeRedirectSpawn(referencePoint, extraDistanceMultiplier, ref __result);
            }
            catch (Exception ex) { RemoteProxy.InSpawnRedirect = false; Plugin.StaticLog.LogError($"[SoulstoneCoop] HostSpawnPointPatch: {ex}"); }
        }
    }
}
