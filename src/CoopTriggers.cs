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

    // The game fills a circle only for P1. Before each trigger's update, a free circle with
    // another standing hero inside is assigned to that hero as its interacting entity, so the
    // game's own hold runs for them; the hero lets go when they step out or go down.
    [HarmonyPatch(typeof(InteractableOneTimeTrigger), nameof(InteractableOneTimeTrigger.OnUpdate))]
    [HarmonyPrefix]
    private static void AnyHero(InteractableOneTimeTrigger __instance)
    {
        if (_failed || !Plugin.AnyPlayerTriggers.Value || __instance == null || CoopPlayers.Extras.Count == 0) return;
        try
        {
            if (!CoopInput.InMatch()) return;
            var t = __instance;
            // The colliders are looked up once per trigger and match.
            if (!_colliders.TryGetValue(t.Pointer, out var cols))
            {
                cols = t.ColliderHolder != null ? (Collider[])t.ColliderHolder.GetComponentsInChildren<Collider>(true) : new Collider[0];
                _colliders[t.Pointer] = cols;
            }
            if (_assigned.TryGetValue(t.Pointer, out nint mine))
            {
                var held = t.InteractingEntity;
                if (held != null && held.Pointer == mine)
                {
                    if (CoopPlayers.IsStanding(held) && Inside(cols, held.transform.position))
                    {
                        LogBar(t, held);
                        return;
                    }
                    // A hold still running is given up; a trigger that already fired stays as it is.
                    if (t.State == InteractableTriggerState.ASSIGNED || t.State == InteractableTriggerState.Working)
                    {
                        t.InteractingEntity = null;
                        t.InteractingEntityTargetTransform = null;
                        t.State = InteractableTriggerState.IDLE;
                    }
                }
                // Let go, or taken over by the game (P1 stepped in).
                _assigned.Remove(t.Pointer);
            }
            // Only a free circle is assigned; P1's own hold is the game's.
            if (t.InteractingEntity != null || t.State != InteractableTriggerState.IDLE) return;
            var players = GameManagerUtil.PlayerEntities;
            for (int i = 1; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || !CoopPlayers.IsStanding(p) || !Inside(cols, p.transform.position)) continue;
                t.InteractingEntity = p;
                t.InteractingEntityTargetTransform = p.transform;
                t.State = InteractableTriggerState.ASSIGNED;
                _assigned[t.Pointer] = p.Pointer;
                // One line per trigger and player in a match.
                if (_logged.Add((long)t.Pointer * CoopPlayers.Max + i))
                    Plugin.Log.LogInfo($"[Triggers] P{i + 1} is filling '{t.name}' ({t.InteractionTime:0.0} s).");
                return;
            }
        }
        catch (System.Exception e)
        {
            // One failure turns the job off for the session, so it doesn't throw every frame.
            _failed = true;
            Plugin.Log.LogWarning($"[Triggers] any-player fill: {e.Message}");
        }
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
