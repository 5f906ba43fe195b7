using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SoulstoneCoop.Online;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop;

/// <summary>The coop XP-sharing mode: experience earned by any other player
/// goes into P1's pool (<see cref="AddExperience"/>), and the other living
/// players can pick up crystals too. Also caps the number of crystals on the
/// ground, paying what does not fit straight out as experience.</summary>
internal static class SharedXp
{
    // XpDropper.OnUpdate checks pickups against GameManagerUtil.PlayerEntities[0].
    // Each frame one player in turn is swapped into that slot by a Harmony
    // Prefix before the original call, and a Finalizer swaps it straight back.
    // A dead or missing player is skipped.
    private static int _swapped;

    private static int ChooseSwap()
    {
        if (!Plugin.SharedXp.Value || !CoopInput.InMatch()) return 0;
        var list = GameManagerUtil.PlayerEntities;
        if (list.Count < 2) return 0; // offline, solo
        // Rotates through the players frame by frame. With three players, frames 0, 3, 6 keep P1
        // and the others get one frame each in turn.
        int k = Time.frameCount % list.Count; // 0 keeps P1 first
        if (k == 0) return 0;
        var e = list[k];
        // A dead player's turn is skipped, and P1 keeps that frame.
        if (e == null || e._health == null || e._health.CurrentHealth <= 0f) return 0; // dead or gone
        return k;
    }

    private static void Swap(int k)
    {
        var list = GameManagerUtil.PlayerEntities;
        var tmp = list[0]; list[0] = list[k]; list[k] = tmp;
    }

    // Running totals of drops that hit the crystal cap, logged at most every
    // 30 seconds so it shows when the cap is actually firing.
    private static int _cappedXp;
    private static int _cappedDrops;
    private static float _nextCapLog;

    // XpDropper.Drop splits experienceAmount into
    // ceil(amount / experienceInterval) crystals. With Plugin.XpCrystalsMax set,
    // only the room left under the cap still becomes crystals; the rest is
    // added directly to the player's experience.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(XpDropper), nameof(XpDropper.Drop))]
    private static bool CapCrystals(ref int experienceAmount, int experienceInterval)
    {
        int cap = Plugin.XpCrystalsMax.Value;
        if (cap <= 0 || experienceAmount <= 0) return true;
        try
        {
            int current = XpDropper._xpCpuState.Count;
            // Guards the division against an interval of 0 or less.
            int interval = Math.Max(1, experienceInterval);
            int allowed = Math.Max(0, cap - current);
            // Ceiling division. Take 25 XP at interval 10: that wants 3 crystals. With cap 50 and
            // 49 on the ground, 1 is allowed, so 10 XP drops and 15 overflows.
            int wantedCount = (experienceAmount + interval - 1) / interval;
            if (wantedCount <= allowed) return true; // within the cap, unchanged

            int allowedXp = allowed * interval;
            int overflow = experienceAmount - allowedXp;
            // A guest in a match does not pay the overflow out itself.
            if (!OnlineSession.IsGuest || !CoopInput.InMatch())
            {
                // Goes through the patched AddExperience, so in a match it lands in P1's pool.
                var experience = GameManagerUtil.PlayerEntity?._experience;
                if (experience != null) experience.AddExperience(overflow);
            }

            _cappedXp += overflow;
            _cappedDrops++;
            if (Time.unscaledTime >= _nextCapLog)
            {
                _nextCapLog = Time.unscaledTime + 30f;
                Plugin.Log.LogInfo($"[XP] crystal limit {cap}: {_cappedDrops} drop(s) went straight to the team " +
                                   $"({_cappedXp} XP) since the last note; {current} crystals on the ground.");
                _cappedXp = _cappedDrops = 0;
            }

            // Returning false skips the original Drop, so no crystals spawn.
            if (allowedXp <= 0) return false; // full pool, nothing left to split
            experienceAmount = allowedXp;
            return true;
        }
        catch { return true; }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(XpDropper), nameof(XpDropper.OnUpdate))]
    private static void OnUpdatePrefix()
    {
        try
        {
            int k = ChooseSwap();
            // Records only a swap that happened, so the finalizer undoes exactly that one.
            if (k > 0) { Swap(k); _swapped = k; }
        }
        catch (Exception e) { Plugin.Log.LogError("[XP] error swapping pickup target: " + e.Message); }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(XpDropper), nameof(XpDropper.OnUpdate))]
    private static Exception OnUpdateFinalizer(Exception __exception)
    {
        // Runs even if OnUpdate throws; Swap is its own inverse. Returning __exception rethrows it
        // unchanged.
        if (_swapped > 0) { int k = _swapped; _swapped = 0; try { Swap(k); } catch (Exception e) { Plugin.Log.LogError("[XP] error swapping back: " + e.Message); } }
        return __exception;
    }

    // Experience any other player earns is added to P1's pool instead.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ExperienceComponent), nameof(ExperienceComponent.AddExperience))]
    private static bool AddExperience(ExperienceComponent __instance, float experienceAmount)
    {
        if (!Plugin.SharedXp.Value) return true;
        try
        {
            if (!CoopInput.InMatch()) return true;
            var first = GameManagerUtil.PlayerEntities[_swapped]; // P1 sits at the swapped slot during a swap
            var earner = __instance.Entity;
            // Compares native pointers, because two interop wrappers can stand for the same
            // object. P1's own experience passes through, and so does the recursive call from the
            // redirect below.
            if (first == null || earner == null || earner.Pointer == first.Pointer || !earner.IsPlayer()) return true;
            var pool = first._experience;
            if (pool == null) return true;
            pool.AddExperience(experienceAmount);
            // Skips the original, so the earner's own pool gets nothing.
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[XP] error redirecting XP: " + e.Message);
            return true;
        }
    }
}
