using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SoulstoneCoop.Lobby;
using UnityEngine;

namespace SoulstoneCoop.Life;

// SPEC §8.3: while a partner is downed in a run, their model lies down.
public static partial class GhostDowned
{
    private static readonly Dictionary<byte, State> _down = new Dictionary<byte, State>();
    private static int _laid, _raised;
    // The down state each slot had at the last Tick, so OnDowned runs on changes only.
    private static readonly bool[] _seenDown = new bool[8];

    // ================================================================= API

    /// <summary>
    /// Follows CoopLife's down state of every partner in the run: a change lays the ghost down or
    /// stands it up. Out of the run (or the session), everyone still lying gets up.
    /// </summary>
    public static void Tick()
    {
        if (!CoopSession.Connected || !CoopSession.LocalInRun)
        {
            if (_down.Count > 0) OnRunEnded();
            System.Array.Clear(_seenDown);
            return;
        }
        foreach (var r in CoopSession.Remotes)
        {
            if (r.Slot >= _seenDown.Length) continue;
            bool down = r.InRun && CoopLife.IsRemoteDown(r.Slot);
            if (down != _seenDown[r.Slot])
            {
                _seenDown[r.Slot] = down;
                OnDowned(r.Slot, down);
            }
            // Still down with no model lying for the slot: the ghost was not there yet, or was
            // rebuilt standing. LayDown tries again until it has a model.
            else if (down && (!_down.TryGetValue(r.Slot, out var st) || st.Model == null))
                OnDowned(r.Slot, true);
        }
    }

    internal static void OnDowned(byte slot, bool downed)
    {
        if (downed)
            LayDown(CoopSession.Get(slot));
        else
        {
            if (_down.TryGetValue(slot, out var st))
                Raise(slot, st);
            var r = CoopSession.Get(slot);
            // The look is re-applied on every raise, even when no lying state was stored for the
            // slot.
            if (r != null) LobbyClient.ApplyLook(r.Slot);
        }
    }

    internal static void OnRunEnded()
    {
        // Raise removes entries from _down, so the loop walks a copy; enumerating the dictionary
        // itself while it changes would throw.
        foreach (var st in _down.ToList())
            Raise(st.Key, st.Value);
        _down.Clear();
    }

    // ============================================================== ROLLER

    private static void LayDown(RemotePlayer r)
    {
        var model = ModelRoot(r);
        if (model == null) return;
        // The original pose is saved before tilting so Raise can restore it exactly. The tilt is
        // multiplied onto the saved rotation, so the model lies back from whatever facing it had.
        var st = new State { Model = model, Rotation = model.localRotation, Position = model.localPosition };
        // Tip the model onto its back, then lift it slightly above the floor.
        model.localRotation = Quaternion.Euler(-90f, 0f, 0f) * st.Rotation;
        model.localPosition = st.Position + new Vector3(0f, 0.25f, 0f);
        if (r.ModelAnimator != null)
        {
            // The speed is saved before freezing so Raise can restore it. Without an animator,
            // AnimatorSpeed stays 0.
            st.AnimatorSpeed = r.ModelAnimator.speed;
            r.ModelAnimator.speed = 0f;
        }
        _down[r.Slot] = st;
        _laid++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Ghost of slot {r.Slot} ({r.Name}) lies down.");
    }

    // The model inside the ghost, the part that is tipped over (the ghost's root follows the
    // partner's position): the object carrying PlayerPrefabReferences, or else the ghost's child
    // that holds the slot's model animator. Null without a ghost or model.
    private static Transform ModelRoot(RemotePlayer r)
    {
        var ghost = r?.Ghost;
        if (ghost == null) return null;
        var refs = ghost.GetComponentInChildren<PlayerPrefabReferences>(true);
        if (refs != null) return refs.transform;
        // An animator on the ghost's root itself walks past it to null: nothing to tip over then.
        var t = r.ModelAnimator != null ? r.ModelAnimator.transform : null;
        while (t != null && t.parent != ghost.transform) t = t.parent;
        return t;
    }

    // Restores the saved rotation, position and animator speed (SPEC §8.3).
    private static void Raise(byte slot, State st)
    {
        _down.Remove(slot);
        if (st.Model != null)
        {
            st.Model.localRotation = st.Rotation;
            st.Model.localPosition = st.Position;
        }
        var r = CoopSession.Get(slot);
        if (r != null && r.ModelAnimator != null)
            r.ModelAnimator.speed = st.AnimatorSpeed > 0f ? st.AnimatorSpeed : 1f;
        _raised++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Ghost of slot {slot} gets up.");
    }

    internal static string TestInfo(string[] args) =>
        $"lying=[{string.Join(",", _down.Keys)}] laid={_laid} raised={_raised}";

    private sealed class State
    {
        public Transform Model;
        public Quaternion Rotation;
        public Vector3 Position;
        public float AnimatorSpeed;
    }
}
