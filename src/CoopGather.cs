using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
namespace SoulstoneCoop;

/// <summary>
/// Co-op help around the mine's barriers. When a boss room door opens, the other players are brought next to whoever
/// opened it. While a barrier is up, players who were outside it when it was first measured may walk in through its
/// walls, and are held by them again once they are well inside or the barrier goes down.
/// </summary>
internal static class CoopGather
{
    /// <summary>How far from the opener the other players are placed, spread around a circle.</summary>
    private const float Spacing = 1.2f;

    private static readonly List<CrusadeDoorObject> _doors = [];
    private static bool _searchedDoors;
    /// <summary>
    /// Each trigger's state from the previous frame, by pointer. A gather happens only on a change
    /// to Opened.
    /// </summary>
    private static readonly Dictionary<IntPtr, InteractableTriggerState> _lastState = [];
    private static readonly HashSet<IntPtr> _doorPointers = [];

    /// <summary>How far inside the barrier's ring a player who was let through must be before its walls hold them
    /// again.</summary>
    private const float InsideMargin = 1.5f;

    /// <summary>A barrier seen this match: the source component, its radius once measured, the wall colliders that were
    /// measured, and the players currently let through them.</summary>
    private sealed class Barrier
    {
        public CrusadePlayerBarrier Source;
        public float Radius;
        public List<Collider> Walls = [];
        public readonly Dictionary<IntPtr, Entity> Passing = [];
    }

    private static readonly Dictionary<IntPtr, Barrier> _barriers = [];
    private static bool _searchedBarriers;
    private static bool _loggedLayers;
    private static readonly Dictionary<IntPtr, int> _savedMasks = [];

    /// <summary>The widest barrier ring seen so far (45 m to begin with); never lowered.</summary>
    internal static float LargestRadius = 45f;

    /// <summary>Fills the list with the centre and radius of every measured barrier that still exists.</summary>
    internal static void ActiveBarriers(List<(Vector3 Pos, float Radius)> into)
    {
        into.Clear();
        foreach (Barrier bar in _barriers.Values)
        {
            if (bar.Walls.Count == 0) continue; // not measured yet
            if (bar.Source == null || bar.Source.WasCollected) continue;
            into.Add((bar.Source.transform.position, bar.Radius));
        }
    }

    private static void Info(string msg) => Plugin.Log.LogInfo("[Gather] " + msg);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), "Update")]
    private static void Tick()
    {
        if (!Plugin.GatherForBossRoom.Value || CoopPlayers.Extras.Count == 0) return;
        // Leaving a match drops cached doors, so stale objects are not kept into the next one.
        if (!CoopInput.InMatch()) { _doors.Clear(); _doorPointers.Clear(); _lastState.Clear(); return; }
        try
        {
            if (!_searchedDoors)
            {
                _searchedDoors = true;
                foreach (CrusadeDoorObject d in UnityEngine.Object.FindObjectsOfType<CrusadeDoorObject>()) AddDoor(d);
            }
            _doors.RemoveAll(d =>
            {
                bool gone = d == null || d.WasCollected;
                if (gone && d != null)
                {
                    // The pointer of a destroyed wrapper may throw, and the entry is only skipped
                    // when it does.
                    try { _doorPointers.Remove(d.Pointer); } catch { }
                }
                return gone;
            });
            foreach (CrusadeDoorObject door in _doors)
            {
                InteractableOneTimeTrigger trigger = door.BossRoomTrigger;
                if (trigger == null) continue;
                InteractableTriggerState now = trigger.State;
                bool had = _lastState.TryGetValue(trigger.Pointer, out InteractableTriggerState before);
                _lastState[trigger.Pointer] = now;
                // Requiring an earlier reading means a door already open when first seen does not
                // pull anybody.
                if (had && before != InteractableTriggerState.Opened && now == InteractableTriggerState.Opened)
                    Gather(trigger);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Gather] " + ex.Message);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), "StartMatch")]
    private static void NewMatch()
    {
        // Doors and barriers are searched again in each new match. OnEnable patches catch any that
        // appear later.
        _searchedDoors = false; _searchedBarriers = false;
    }

    private static void AddDoor(CrusadeDoorObject d)
    {
        if (d == null || !_doorPointers.Add(d.Pointer)) return;
        _doors.Add(d);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CrusadeDoorObject), "OnEnable")]
    private static void DoorEnabled(CrusadeDoorObject __instance) => AddDoor(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CrusadePlayerBarrier), "OnEnable")]
    private static void BarrierEnabled(CrusadePlayerBarrier __instance) => AddBarrier(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CrusadePlayerBarrier), "EnableBarrier")]
    private static void BarrierRaised(CrusadePlayerBarrier __instance) => AddBarrier(__instance);

    private static void AddBarrier(CrusadePlayerBarrier b)
    {
        // The first sighting is kept, so a repeated OnEnable or EnableBarrier does not reset its
        // measured walls or passing players.
        if (b != null && !_barriers.ContainsKey(b.Pointer)) _barriers[b.Pointer] = new Barrier { Source = b };
    }

    private static void Gather(InteractableOneTimeTrigger trigger)
    {
        var players = GameManagerUtil.PlayerEntities;
        if (players == null || players.Count < 2) return;

        int pulled = -1;
        Entity who = trigger.InteractingEntity;
        if (who != null) pulled = CoopPlayers.SlotOf(who);
        if (pulled < 0)
        {
            // No opener reported: take the living player nearest the door.
            float best = float.MaxValue;
            Vector3 at = trigger.transform.position;
            for (int i = 0; i < players.Count; i++)
            {
                // Only the fallback skips downed players. An opener who was reported is used as
                // they are.
                if (players[i] == null || CoopDeath.IsDowned(players[i])) continue; // a downed player must not be the gathering point
                float d = (players[i].transform.position - at).sqrMagnitude;
                if (d < best) { best = d; pulled = i; }
            }
        }
        if (pulled < 0) return;

        Vector3 to = players[pulled].transform.position;
        int moved = 0;
        for (int i = 0; i < players.Count; i++)
        {
            if (i == pulled || players[i] == null) continue;
            // Each player's angle comes from its slot index. With 4 players, P2 is 90° and P3 180°
            // around the opener, each 1.2 m out.
            float angle = i * 2f * Mathf.PI / players.Count;
            Vector3 spot = to + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Spacing;
            if (MoveTo(players[i], spot)) moved++;
        }
        Info($"boss room gate: P{pulled + 1} went in; {moved} other player(s) brought in.");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), "FixedUpdate")]
    private static void BarrierTick()
    {
        if (!Plugin.OneWayBarriers.Value || CoopPlayers.Extras.Count == 0) return;
        // Clearing here does not put collisions or masks back for players let through.
        if (!CoopInput.InMatch()) { _barriers.Clear(); return; }
        try
        {
            if (!_searchedBarriers)
            {
                _searchedBarriers = true;
                foreach (CrusadePlayerBarrier b in UnityEngine.Object.FindObjectsOfType<CrusadePlayerBarrier>()) AddBarrier(b);
            }
            if (_barriers.Count == 0) return;
            var players = GameManagerUtil.PlayerEntities;
            // Barriers that are gone are removed after the loop.
            var toRemove = new List<IntPtr>();
            foreach (KeyValuePair<IntPtr, Barrier> entry in _barriers)
            {
                Barrier bar = entry.Value;
                if (bar.Source == null || bar.Source.WasCollected) { Release(bar); toRemove.Add(entry.Key); continue; }
                GameObject colliders = bar.Source._colliderHolder;
                bool up = colliders != null && colliders.activeInHierarchy;
                // When a barrier drops, everyone let through is held again and its measurement is
                // cleared, so the next raise measures again.
                if (!up) { Release(bar); continue; }

                Vector3 center = bar.Source.transform.position;
                // Measured once, when first seen up: its radius and wall colliders. Players outside it at that moment are
                // let through its walls until they are well inside.
                bool measure = bar.Walls.Count == 0;
                if (measure)
                {
                    bar.Radius = RadiusOf(bar.Source, bar.Walls);
                    // This widens the spacing that CoopEventSpacing requires between events.
                    if (bar.Radius > LargestRadius) LargestRadius = bar.Radius;
                    Info($"barrier up: {bar.Walls.Count} wall collider(s), radius {bar.Radius:0.0} m; {Drawing(bar.Source, center)}.");
                }

                if (bar.Walls.Count == 0) continue; // nothing measurable yet: leave the game's own wall alone
                for (int i = 0; i < players.Count; i++)
                {
                    Entity player = players[i];
                    if (player == null) continue;

                    Vector3 off = player.transform.position - center;
                    off.y = 0f;
                    float dist = off.magnitude;
                    bool passing = bar.Passing.ContainsKey(player.Pointer);
                    // Only players outside at the moment of measuring are let through. Anyone who
                    // walks out later is held by the walls.
                    if (measure && dist >= bar.Radius)
                    {
                        Ignore(player, bar, true);
                        bar.Passing[player.Pointer] = player;
                        Info($"P{i + 1} is outside a barrier ({dist:0.0} m from its center): may walk in.");
                    }
                    else if (passing && dist < bar.Radius - InsideMargin)
                    {
                        Ignore(player, bar, false);
                        bar.Passing.Remove(player.Pointer);
                        Info($"P{i + 1} is inside the barrier now (held from here on).");
                    }
                }
            }
            // Removal waits until after the loop, because a dictionary cannot change while it is
            // being enumerated.
            foreach (IntPtr p in toRemove) _barriers.Remove(p);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Gather] barrier: " + ex.Message);
        }
    }

    /// <summary>The barrier is down: everybody let through is held by its walls again, and it is measured anew the next
    /// time it is up.</summary>
    private static void Release(Barrier bar)
    {
        foreach (Entity e in bar.Passing.Values)
        {
            if (e != null && !e.WasCollected) Ignore(e, bar, false);
        }
        bar.Passing.Clear();
        bar.Walls.Clear();
    }

    /// <summary>For the log: where the barrier's renderers and walls sit relative to its centre, and its scale.</summary>
    private static string Drawing(CrusadePlayerBarrier b, Vector3 center)
    {
        string Box(Bounds? v) => v == null ? "none"
            : $"center off by ({v.Value.center.x - center.x:0.0}, {v.Value.center.z - center.z:0.0}) m, half size ({v.Value.extents.x:0.0} x {v.Value.extents.z:0.0}) m";
        try
        {
            Bounds? plates = null, walls = null;
            foreach (Renderer r in b.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                plates = plates == null ? r.bounds : Union(plates.Value, r.bounds);
            }
            GameObject holder = b._colliderHolder;
            if (holder != null)
            {
                foreach (Collider c in holder.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger) continue;
                    walls = walls == null ? c.bounds : Union(walls.Value, c.bounds);
                }
            }
            return $"drawing {Box(plates)}; walls {Box(walls)}; scale {b.transform.lossyScale.x:0.00}";
        }
        catch (Exception ex)
        {
            return "drawing ?: " + ex.Message;
        }
    }

    private static Bounds Union(Bounds a, Bounds b)
    {
        a.Encapsulate(b);
        return a;
    }

    /// <summary>Where the barrier's walls stand right now, as the average flat distance from the barrier's own
    /// position to the collider centers.
    /// <param name="walls">If given, filled with the same colliders that were measured.</param></summary>
    internal static float RadiusOf(CrusadePlayerBarrier barrier, List<Collider> walls = null)
    {
        GameObject colliders = barrier?._colliderHolder;
        if (colliders == null) return 0f;
        // Colliders must be where their transforms say before their bounds are read.
        Physics.SyncTransforms();
        Vector3 center = barrier.transform.position;
        float sum = 0f;
        int n = 0;
        foreach (Collider c in colliders.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || c.isTrigger) continue;
            walls?.Add(c);
            Vector3 off = c.bounds.center - center;
            off.y = 0f;
            sum += off.magnitude;
            n++;
        }
        // No solid colliders gives 0, and callers read an empty wall list as not measured.
        return n <= 0 ? 0f : sum / n;
    }

    /// <summary>Lets an entity's colliders (its children's too) through one barrier's walls, or stops them.
    /// Physics.IgnoreCollision is per collider pair, so every pair of the entity's colliders and the barrier's walls is
    /// set.</summary>
    private static void Ignore(Entity e, Barrier bar, bool ignore)
    {
        foreach (Collider mine in e.GetComponentsInChildren<Collider>(true))
        {
            if (mine == null || mine.isTrigger) continue;
            foreach (Collider wall in bar.Walls)
            {
                if (wall != null) Physics.IgnoreCollision(mine, wall, ignore);
            }
        }
        // The character movement also checks against its own collision mask, so while a player is let through, the
        // walls' layers are taken out of it, and the saved mask is put back afterwards.
        try
        {
            ECM2.Components.CharacterMovement move = e.GetComponentInChildren<ECM2.Components.CharacterMovement>(true);
            if (move == null) return;
            int walls = 0; // the walls' layers
            foreach (Collider c in bar.Walls)
            {
                if (c != null) walls |= 1 << c.gameObject.layer;
            }
            if (ignore)
            {
                // Only the first mask is saved, so several barriers stacked on one player still
                // put back the original.
                if (!_savedMasks.ContainsKey(move.Pointer)) _savedMasks[move.Pointer] = move._collisionMask.value;
                move._collisionMask = new LayerMask { value = move._collisionMask.value & ~walls };
            }
            else if (_savedMasks.TryGetValue(move.Pointer, out int saved))
            {
                move._collisionMask = new LayerMask { value = saved };
                _savedMasks.Remove(move.Pointer);
            }

            // The layers are logged only once per session.
            if (_loggedLayers) return;
            _loggedLayers = true;
            var names = new List<string>();
            for (int bit = 0; bit < 32; bit++) if ((walls & (1 << bit)) != 0) names.Add($"{bit} '{LayerMask.LayerToName(bit)}'");
            Info($"barrier walls on layer(s) " + string.Join(", ", names) + "; hero collision mask " + (_savedMasks.TryGetValue(move.Pointer, out int s) ? s : move._collisionMask.value).ToString("X8") + ".");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Gather] collision mask: " + ex.Message);
        }
    }

    private static bool MoveTo(Entity e, Vector3 to)
    {
        try
        {
            Vector3 from = e.transform.position;
            var character = e.GetComponent<ECM2.Characters.PlayerCharacter>();
            // Teleporting the character moves it through its movement component instead of only
            // its transform.
            if (character != null) character.Teleport(to); else e.transform.position = to;
            RagdollComponent ragdoll = e._ragdoll;
            // A ragdolled body is moved by the same offset, so it goes along with the entity.
            if (ragdoll != null && ragdoll.Ragdolled && ragdoll.RagdollRootBone != null)
                ragdoll.RagdollRootBone.position += to - from;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Gather] move: " + ex.Message);
            return false;
        }
    }
}
