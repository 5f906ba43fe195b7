using System;
using HarmonyLib;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Reports every entity setup to the host's enemy sync. The prefix records whether this call
/// is the entity's first setup (it had not been set up before).
/// </summary>
[HarmonyPatch(typeof(Entity), nameof(Entity.Setup))]
public static class HostEntitySetupPatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity __instance, out bool __state)
    {
        // Defaults to a first setup, so an exception reading HasBeenSetUp still reports the entity
        // as new.
        __state = true;
        try
        {
            if (__instance != null) __state = !__instance.HasBeenSetUp;
        }
        catch
        {
        }
    }

    [HarmonyPostfix]
    public static void Postfix(Entity __instance, bool __state)
    {
        try
        {
            // Clients never record setups; only the host side forwards them.
            if (!CoopRole.IsHostSide || __instance == null) return;
            HostEnemySync.OnEntitySetup(__instance, __state);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] HostEntitySetupPatch: {e}");
        }
    }
}
