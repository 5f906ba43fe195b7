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

    // ================================================================= API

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
