/*
 * Harmony patches gate the machine spirit's mineral triggers and skill modifier calls, and recover
 * from failures in its per-frame UpdateAll. The three trigger prefixes share Allowed and the three
 * modifier prefixes share SetUp; true lets the game's method run and false skips it. The
 * UpdateAllFailed finalizer counts each exception in _swallowed and throttles its work by two
 * unscaled-time deadlines. It then calls Repair, which collects components from player entities
 * (or the whole scene) and clamps their counters in place.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>Co-op handling for the machine spirit skill. While extra players
/// are present, mineral triggers react only to the mineral's owner. Skill
/// modifier bookkeeping runs only once setup is complete. A failing
/// UpdateAll is swallowed, and its stage and progress counters are clamped
/// to the live arrays.</summary>
internal static class CoopMachineSpirit {
    /// <summary>
    /// Deadlines use unscaled time, so pausing or slowing game time does not stall repairs or
    /// logging.
    /// </summary>
    private static float _nextLog, _nextRepair;
    /// <summary>
    /// Counts every swallowed exception, including those inside the throttle window; the total is
    /// only reported in the log.
    /// </summary>
    private static int _swallowed;

    [HarmonyPrefix, HarmonyPatch(typeof(MachineSpiritMineral), "OnTriggerEnter")]
    private static bool OnEnter(MachineSpiritMineral __instance, Collider other)
        => Allowed(__instance, other);

    [HarmonyPrefix, HarmonyPatch(typeof(MachineSpiritMineral), "OnTriggerStay")]
    private static bool OnStay(MachineSpiritMineral __instance, Collider other)
        => Allowed(__instance, other);

    [HarmonyPrefix, HarmonyPatch(typeof(MachineSpiritMineral), "OnTriggerExit")]
    private static bool OnExit(MachineSpiritMineral __instance, Collider other)
        => Allowed(__instance, other);

    private static bool Allowed(MachineSpiritMineral mineral, Collider other) {
        // With no extra players or no mineral, the original trigger always runs.
        if (CoopPlayers.Extras.Count == 0 || mineral == null) return true;
        // Any failure in the owner check falls back to running the original, so an error never
        // blocks the trigger.
        try {
            return CoopPlayers.OwnerOnly(other, mineral._targetEntity);
        } catch { return true; }
    }

    /// <summary>Lets the skill modifier calls run only once the component has
    /// completed setup and has a skill (or when there is no component).</summary>
    private static bool SetUp(MachineSpiritComponent s) {
        try {
            // && binds tighter than ||, so a missing component passes; otherwise both completed
            // setup and a skill are required.
            return s == null || s._hasCompletedSetup && s._skill != null;
        } catch { return true; }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(MachineSpiritComponent), "AddSkillModifiers")]
    private static bool AddMods(MachineSpiritComponent __instance) => SetUp(__instance);

    [HarmonyPrefix, HarmonyPatch(typeof(MachineSpiritComponent), "RemoveSkillModifiers")]
    private static bool RemoveMods(MachineSpiritComponent __instance) => SetUp(__instance);

    [HarmonyPrefix, HarmonyPatch(typeof(MachineSpiritComponent), "FinishOrClearAscension")]
    private static bool FinishAscension(MachineSpiritComponent __instance) => SetUp(__instance);

    /// <summary>Swallows an UpdateAll failure. It repairs the counters at most
    /// every 0.5 s and logs at most every 10 s.</summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(MachineSpiritComponent), "UpdateAll")]
    private static Exception UpdateAllFailed(Exception __exception) {
        if (__exception == null) return null;
        _swallowed++;
        // Inside the 0.5 s window the exception is still swallowed; only the repair is skipped.
        if (Time.unscaledTime < _nextRepair) return null;
        _nextRepair = Time.unscaledTime + 0.5f;
        bool log = Time.unscaledTime >= _nextLog;
        if (log) _nextLog = Time.unscaledTime + 10f;
        // A failing repair is caught too, so the finalizer returns null on every path and the
        // original exception never propagates.
        try { Repair(log, __exception); } catch (Exception ex) {
            if (log) Plugin.Log.LogWarning($"[MachineSpirit] repair: {ex.Message}");
        }
        return null;
    }

    private static void Repair(bool log, Exception ex) {
        if (log) {
            // Only the first line of the exception message is logged.
            Plugin.Log.LogWarning($"[MachineSpirit] UpdateAll failed ({_swallowed} so far): {ex.Message.Split('\n')[0]}");
        }
        var heads = new List<MachineSpiritComponent>();
        var ents = GameManagerUtil.PlayerEntities;
        for (int i = 0; ents != null && i < ents.Count; i++) {
            var r = ents[i] != null ? ents[i].GetComponent<MachineSpiritComponent>() : null;
            if (r != null) heads.Add(r);
        }
        // Falls back to a scene-wide search only when no player entity carries the component.
        if (heads.Count == 0) foreach (var h in UnityEngine.Object.FindObjectsOfType<MachineSpiritComponent>()) heads.Add(h);
        foreach (var h in heads) {
            if (h == null) continue;
            // -1 marks a missing array, and such counts are ignored by the clamping below.
            int meshRenderers = h._headCrystalVfxInstances?.Length ?? -1;
            int lines = h._crystalBindingVfxLines?.Length ?? -1;
            int models = h.MineralCrystalInstance?.MineralModelPerMiningCycle?.Length ?? -1;
            if (log)
                Plugin.Log.LogWarning($"[MachineSpirit] {h.TargetEntity?.name}: " +
                    $"stages {h.MiningStages}, progress {h.CurrentMiningProgress}, " +
                    $"pending {h._mineralsPendingProcessing}, ascension active {h.IsAscensionActive}, setup {h._hasCompletedSetup}, " +
                    $"head vfx {meshRenderers}, lines {lines}, mineral models {models}, " +
                    $"minerals spawned {h.MineralCrystalInstance?._totalMineralSpawned}.");
            // MiningStages is capped to the smaller positive length of the head VFX and binding
            // line arrays; e.g. lengths 3 and 5 with 7 stages give 3, and stages stay unchanged if
            // both arrays are missing or empty.
            int best = int.MaxValue;
            if (meshRenderers > 0) best = Math.Min(best, meshRenderers);
            if (lines > 0) best = Math.Min(best, lines);
            if (best != int.MaxValue && h.MiningStages > best) h.MiningStages = best;
            int clampedStages = Math.Max(0, h.MiningStages);
            // Progress is clamped into 0..stages, with negative stages treated as 0.
            if (h.CurrentMiningProgress > clampedStages) h.CurrentMiningProgress = clampedStages;
            if (h.CurrentMiningProgress < 0) h.CurrentMiningProgress = 0;
            // Pending minerals are capped at the stages still left; e.g. 3 stages, progress 2 and
            // 4 pending leave 1.
            if (h._mineralsPendingProcessing > clampedStages - h.CurrentMiningProgress)
                h._mineralsPendingProcessing = Math.Max(0, clampedStages - h.CurrentMiningProgress);
            var live = h.MineralCrystalInstance;
            // The spawn total is kept below the model count, e.g. 4 models cap it at 3; nothing
            // changes when the model array is missing or empty.
            if (live != null && models > 0 && live._totalMineralSpawned >= models)
                live._totalMineralSpawned = models - 1;
        }
    }
}
