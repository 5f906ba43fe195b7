using System;
using BepInEx.Logging;
using ECM2.Characters;
using HarmonyLib;

namespace SoulstoneCoop;

/// <summary>
/// THE PORTAL: when P1 goes through the portal in co-op, the other players are
/// hidden and frozen in place (see Vanish), and Entered is set.
/// </summary>
internal static class CoopPortal
{
    /// <summary>
    /// Set when P1 entered the portal during co-op; cleared when a new match starts.
    /// </summary>
    internal static bool Entered { get; private set; }

    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.ProcessOnPlayerEnterPortal))]
    [HarmonyPostfix]
    private static void AfterP1Entered(bool __result)
    {
        try
        {
            // When the game refused P1's entry, or outside co-op, the flag stays false and no one is
            // hidden.
            if (!__result || !CoopPlayers.CoopEnabled) return;
            Entered = true;
            var list = GameManagerUtil.PlayerEntities; // index 0 = P1
            int n = 0;
            // Starts at 1 so that P1, who actually entered the portal, is left untouched.
            for (int i = 1; list != null && i < list.Count; i++)
            {
                var e = list[i];
                // Skips entries whose native object is already gone. These aren't counted in the
                // log.
                if (e == null || e.WasCollected) continue;
                Vanish(e);
                n++;
            }
            Plugin.Log.LogInfo($"[Portal] P1 went through the portal; {n} other player(s) went with them.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Portal] " + ex.Message); }
    }

    /// <summary>
    /// "Parks" a player: disables the movement, hides the damage/decal renderers
    /// and the entity's active renderers, and recycles its buffs.
    /// </summary>
    private static void Vanish(Entity e)
    {
        // Only objects that are still active get deactivated.
        void Off(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Renderer> rs)
        {
            if (rs == null) return;
            foreach (var r in rs)
                if (r != null && r.gameObject.activeSelf) r.gameObject.SetActive(false);
        }
        try
        {
            // Each step has its own try, so a failure in one still lets the rest of the player be
            // hidden and frozen.
            var character = e.Character.Reference;
            if (character != null) character.SetMovementMode(MovementMode.None);
        }
        catch { }
        var hp = e.Health.Reference;
        if (hp != null)
        {
            try { Off(hp.TakeDamageShaderRenderers); } catch { }
            try { Off(hp.DecalShaderRenderers); } catch { }
        }
        try
        {
            // Passing false returns only active children. Objects already deactivated above are
            // not touched again.
            foreach (var r in e.GetComponentsInChildren<UnityEngine.Renderer>(false))
                if (r != null && r.enabled) r.enabled = false;
        }
        catch { }
        try
        {
            var buffs = e.BuffStatus;
            if (buffs.HasReference && buffs.Reference != null) buffs.Reference.Recycle();
        }
        catch { }
    }

    /// <summary>A new match resets the flag.</summary>
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    [HarmonyPostfix]
    private static void NewMatch() => Entered = false;
}
