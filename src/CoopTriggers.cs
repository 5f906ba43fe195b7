using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SoulstoneCoop;

// Bookkeeping for the game's interactable triggers while several heroes play.
internal static class CoopTriggers
{
    private static readonly Dictionary<nint, Collider[]> _colliders = new();
    private static readonly Dictionary<nint, nint> _assigned = new();
    private static readonly HashSet<long> _logged = new();
    private static readonly HashSet<nint> _barLogged = new();
    private static bool _failed;

    private static void LogBar(InteractableOneTimeTrigger t, Entity who)
    {
        // Nothing is logged until the trigger has been held for half a second.
        if (t.TimeInteracting < 0.5f) return;
        // Each trigger is described once per match, however long it is held.
        if (!_barLogged.Add(t.Pointer)) return;
        try
        {
            var bar = t.ProgressBarRenderer;
            var desc = bar == null ? "no bar renderer" :
                "bar '" + bar.name + "' layer " + LayerMask.LayerToName(bar.gameObject.layer) +
                ", object " + (bar.gameObject.activeInHierarchy ? "on" : "off") +
                ", renderer " + (bar.enabled ? "on" : "off") +
                ", visible " + bar.isVisible +
                ", " + (bar.GetComponentInParent<WorldSpaceSpriteRendererReferences>() != null ? "follower" : "no follower") +
                ", " + (bar.transform.position - t.transform.position).magnitude.ToString("0.0") + " m from the trigger";
            Plugin.Log.LogInfo($"[Triggers] P{CoopPlayers.SlotOf(who) + 1} filling '{t.name}' ({t.InteractionTime:0.0} s, bar threshold {t._progressBarTimeThreshold:0.0} s): {desc}; split screen {(CoopSplitScreen.Split ? "on" : "off")}.");
        }
        catch (System.Exception e) { Plugin.Log.LogInfo($"[Triggers] bar: {e.Message}"); }
    }

    // Whether a position lies inside one of the colliders. The height is clamped to
    // each collider's bounds, so only the distance in the ground plane counts.
    private static bool Inside(Collider[] cols, Vector3 pos)
    {
        foreach (var c in cols)
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            var b = c.bounds;
            var on = new Vector3(pos.x, Mathf.Clamp(pos.y, b.min.y, b.max.y), pos.z);
            // The height was clamped to the bounds above, so this test only compares ground-plane
            // position.
            if (!b.Contains(on)) continue;

            // ClosestPoint does not work on a concave mesh, so its bounds have to do.
            var mesh = c.TryCast<MeshCollider>();
            if (mesh != null && !mesh.convex) return true;
            // A point counts as inside when the closest point on the collider is within 1 cm of
            // it.
            if ((c.ClosestPoint(on) - on).sqrMagnitude < 0.0001f) return true;
        }
        return false;
    }

    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    [HarmonyPostfix]
    private static void NewMatch()
    {
        // Pointers from the last match may be reused by new objects, so every per-pointer record
        // is dropped.
        _colliders.Clear();
        _assigned.Clear();
        _logged.Clear();
        _barLogged.Clear();
    }
}
