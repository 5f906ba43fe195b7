/*
 * Hooks game methods into CoopLife so that downing, victory, portal exits and surrender follow the
 * co-op rules. Damage to an entity arms the downed state in a prefix, and a finalizer disarms it
 * after the health change. While the local player is downed, the player's UpdateAll is skipped.
 * The portal and surrender patches ignore calls made while CoopLife.FromNetwork is set, so only
 * the local player's own actions get reported. Every patch catches and logs its own exceptions, so
 * they never reach the game method.
 */
using HarmonyLib;

namespace SoulstoneCoop.Life;

// Arms the downed state while damage is applied to an entity, and disarms it afterwards.
[HarmonyPatch(typeof(UnitUtil), "ChangeEntityHealth")]
public static class CoopLifeDownPatch
{
    [HarmonyPrefix]
    public static void Prefix(Entity targetEntity, float healthChange, out bool __state)
    {
        // Starts false so the finalizer does nothing when the prefix returns early or throws.
        __state = false;
        try
        {
            // Only damage arms the downed state: a heal or a zero change leaves it alone.
            if (targetEntity == null || healthChange >= 0f) return;
            __state = CoopLife.TryArm(targetEntity);
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeDownPatch.Prefix: {e}");
        }
    }

    /// <summary>
    /// A Harmony finalizer runs even when the original method throws, so each arm gets its matching
    /// disarm.
    /// </summary>
    [HarmonyFinalizer]
    public static void Finalizer(bool __state)
    {
        // Disarms only when this call's own prefix armed, as reported by TryArm.
        if (!__state) return;
        try
        {
            CoopLife.Disarm();
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeDownPatch.Finalizer: {e}");
        }
    }
}

// No input or movement for the local player while downed.
[HarmonyPatch(typeof(ECM2.Characters.PlayerCharacter), "UpdateAll")]
public static class CoopLifeInputBlockPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        try
        {
            // Returning false skips the original UpdateAll. If the check throws, the method
            // returns true so the game's update still runs.
            return !CoopLife.LocalDowned;
        }
        catch
        {
            return true;
        }
    }
}

/// <summary>
/// Runs after the game opens the portal and objective. Only the host side reports the victory.
/// </summary>
[HarmonyPatch(typeof(GameManagerUtil), "OpenPortalAndObjective")]
public static class CoopLifeVictoryPatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        try
        {
            if (CoopRole.IsHostSide)
                CoopLife.OnHostVictory();
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeVictoryPatch: {e}");
        }
    }
}

[HarmonyPatch(typeof(SurvivorsGameManager), "OnPlayerEnterPortal")]
public static class CoopLifeHomePortalPatch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        try
        {
            // A portal entry replayed from the network is not reported again.
            if (!CoopLife.FromNetwork)
                CoopLife.OnLocalPortalEntered();
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeHomePortalPatch: {e}");
        }
    }
}

[HarmonyPatch(typeof(CrusadeGameManager), "OnPlayerEnterHomePortal")]
public static class CoopLifeCrusadeHomePortalPatch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        try
        {
            if (!CoopLife.FromNetwork)
                CoopLife.OnLocalPortalEntered();
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeCrusadeHomePortalPatch: {e}");
        }
    }
}

[HarmonyPatch(typeof(SurvivorsBossRoomGameManager), "OnPlayerEnterPortal")]
public static class CoopLifeBossRoomHomePortalPatch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        try
        {
            if (!CoopLife.FromNetwork)
                CoopLife.OnLocalPortalEntered();
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeBossRoomHomePortalPatch: {e}");
        }
    }
}

// A client that surrenders leaves the run alone; the host's surrender ends the run for everyone.
[HarmonyPatch(typeof(GameManagerUtil), "Surrender")]
public static class CoopLifeSurrenderPatch
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        try
        {
            // Network replays and sessions without a peer run the game's own surrender unchanged.
            if (CoopLife.FromNetwork || !SoulstoneCoop.Net.NetworkManager.HasPeer) return true;
            if (CoopRole.IsClientSide)
            {
                // The client returns true after sending the request, so the game's own surrender
                // also runs locally and takes this player out alone.
                CoopLife.PrepareToLeaveAlone();
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][life] Surrender pressed: leaving the run alone (the host and the others go on).");
                CoopLife.SendRequest(CoopLife.EndKind.Surrender);
                return true;
            }
            // The host always skips the game's surrender. EndRun ends the run, and once RunEnding
            // is set, further presses do nothing.
            if (CoopLife.RunEnding) return false;
            CoopLife.EndRun(CoopLife.EndKind.Surrender);
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopLifeSurrenderPatch: {e}");
            // On an error, the patch falls back to the game's own surrender.
            return true;
        }
    }
}
