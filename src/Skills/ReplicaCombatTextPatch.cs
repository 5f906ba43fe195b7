using System;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop.Skills;

/// <summary>The targets of the replica's blocked hits in the current frame, and the
/// count of combat text lines hidden for them, which the patch below reads.</summary>
internal static class ReplicaCombatText
{
    /// <summary>
    /// Caps the entries kept per frame. Blocked hits past 64 in one frame add no entry, so their
    /// vanilla text still shows.
    /// </summary>
    const int MaxPending = 64;

    // Transform pointers of targets hit by a blocked hit this frame. The list is
    // cleared on the first blocked hit of a new frame, and HasPending only holds
    // within the frame it was filled in.
    static readonly System.Collections.Generic.List<nint> Pending = new System.Collections.Generic.List<nint>();
    static int _hidden;
    static int _frame = -1;
    static int _registerErrors;

    internal static int TakeHidden()
    {
        int n = _hidden;
        _hidden = 0;
        return n;
    }

    /// <summary>
    /// Entries from an earlier frame stay in the list until the next blocked hit clears them. The
    /// frame check makes them count as empty meanwhile.
    /// </summary>
    internal static bool HasPending => Pending.Count > 0 && _frame == Time.frameCount;

    // Keyed by the target's own transform, which is what RequestCombatText is given.
    internal static void OnBlockedHit(Entity target, float healthChange)
    {
        // Only damage (a negative change) is tracked. Heals and zero changes add no entry, so
        // their text is never hidden.
        if (target == null || healthChange >= 0f)
        {
            return;
        }
        try
        {
            int frame = Time.frameCount;
            // The first blocked hit of a new frame drops the previous frame's unconsumed entries.
            if (frame != _frame)
            {
                Pending.Clear();
                _frame = frame;
            }
            if (Pending.Count >= MaxPending)
            {
                return;
            }
            var t = UnitUtil.GetTargetTransform(target, PlaceholderType.Default);
            if (t != null)
            {
                // Entries are added once per hit, so two blocked hits on one target in a frame
                // hide two text lines.
                Pending.Add(t.Pointer);
            }
        }
        catch (Exception ex)
        {
            // Only the first three failures are logged, so a repeating error cannot flood the log.
            if (++_registerErrors <= 3)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][casts] ReplicaCombatText.OnBlockedHit: {ex.Message}");
            }
        }
    }

    internal static bool TryConsume(Transform t)
    {
        if (t == null || !HasPending)
        {
            return false;
        }
        // Matched by native transform pointer, the same key OnBlockedHit stored.
        int i = Pending.IndexOf(t.Pointer);
        if (i < 0)
        {
            return false;
        }
        Pending.RemoveAt(i);
        _hidden++;
        return true;
    }
}

/// <summary>Hides the vanilla number or text line requested for a target whose
/// hit by the replica was blocked this frame. Each hidden line consumes its
/// pending entry and is counted.</summary>
[HarmonyPatch(typeof(OverheadCombatTextPanelManager), nameof(OverheadCombatTextPanelManager.RequestCombatText))]
public static class ReplicaCombatTextPatch
{
    [HarmonyPrefix]
    public static bool Prefix(CombatTextType type, Transform transform)
    {
        try
        {
            if (!ReplicaCombatText.HasPending)
            {
                return true;
            }
            // Other text types for the target still show, and they leave its entry pending.
            if (type != CombatTextType.Number && type != CombatTextType.Text)
            {
                return true;
            }
            // Skips vanilla only when a pending entry matched and was consumed.
            return !ReplicaCombatText.TryConsume(transform);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] ReplicaCombatTextPatch: {e}");
            return true;
        }
    }
}
