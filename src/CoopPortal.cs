/*
 * When the game accepts P1 into a portal during co-op, hides every other live player entity so
 * they seem to leave with P1, and sets Entered until the next match starts. Hiding stops movement,
 * turns off damage and decal renderer objects, disables all child renderers and recycles the buff
 * status, and each step is guarded so one failure does not stop the others.
 */
using HarmonyLib;
using ECM2.Characters;
using UnityEngine;

namespace SoulstoneCoop;

internal static class CoopPortal
{
    internal static bool Entered { get; private set; }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.ProcessOnPlayerEnterPortal))]
    private static void AfterP1Entered(bool __result)
    {
        try
        {
            // Acts only when the game's own call returned true.
            if (!__result || !CoopPlayers.CoopEnabled) return;
            Entered = true;
            var list = GameManagerUtil.PlayerEntities;
            int others = 0;
            for (int i = 1; list != null && i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || e.WasCollected) continue;
                Vanish(e);
                others++;
            }
            Plugin.Log.LogInfo($"[Portal] P1 went through the portal; {others} other player(s) went with them.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[Portal] " + e.Message);
        }
    }

    private static void Vanish(Entity e)
    {
        // Deactivates the game object of each renderer that is still active.
        void Off(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> rs)
        {
            if (rs == null) return;
            foreach (var r in rs)
                if (r != null && r.gameObject.activeSelf) r.gameObject.SetActive(false);
        }

        try
        {
            var m = e.Character.Reference;
            if (m != null) m.SetMovementMode(MovementMode.None);
        }
        catch { }

        var h = e.Health.Reference;
        if (h != null)
        {
            try { Off(h.TakeDamageShaderRenderers); } catch { }
            try { Off(h.DecalShaderRenderers); } catch { }
        }

        try
        {
            foreach (var r in e.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled) r.enabled = false;
        }
        catch { }

        try
        {
            var buff = e.BuffStatus;
            if (buff.HasReference && buff.Reference != null)
                buff.Reference.Recycle();
        }
        catch { }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void NewMatch()
    {
        Entered = false;
    }
}
