using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SoulstoneCoop;

// In co-op the machine spirit's mineral triggers react only to colliders that
// belong to the mineral's own target entity. Stock UpdateAll can throw
// mid-iteration. Its exception is swallowed here, and the spirit's counters are
// trimmed back into range.
static class CoopMachineSpirit
{
    static float _nextLog, _nextRepair;
    static int _swallowed;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MachineSpiritMineral), nameof(MachineSpiritMineral.OnTriggerEnter))]
    static bool OnEnter(MachineSpiritMineral __instance, Collider other) => Allowed(__instance, other);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MachineSpiritMineral), nameof(MachineSpiritMineral.OnTriggerStay))]
    static bool OnStay(MachineSpiritMineral __instance, Collider other) => Allowed(__instance, other);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MachineSpiritMineral), nameof(MachineSpiritMineral.OnTriggerExit))]
    static bool OnExit(MachineSpiritMineral __instance, Collider other) => Allowed(__instance, other);

    static bool Allowed(MachineSpiritMineral mineral, Collider other)
    {
        // Without extra players, or with no mineral, the stock trigger behaviour runs unchanged.
        if (CoopPlayers.Extras.Count == 0 || mineral == null) return true;
        try
        {
            // Only the mineral's own target entity may touch this crystal.
            return CoopPlayers.OwnerOnly(other, mineral._targetEntity);
        }
        catch { return true; }
    }

    // Swallow UpdateAll's exception. At most every half second, clamp the
    // mining counters to what the visual arrays can hold. The log is written
    // at most every ten seconds.
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(MachineSpiritComponent), nameof(MachineSpiritComponent.UpdateAll))]
    static Exception UpdateAllFailed(Exception __exception)
    {
        if (__exception == null) return null;
        _swallowed++;
        // Failures inside the half-second window are still counted and swallowed, but nothing is
        // repaired.
        if (Time.unscaledTime < _nextRepair) return null;
        _nextRepair = Time.unscaledTime + 0.5f;
        bool log = Time.unscaledTime >= _nextLog;
        if (log) _nextLog = Time.unscaledTime + 10f;
        // A failing repair must not throw out of the finalizer. Doing so would bring back the
        // exception just swallowed.
        try { Repair(log, __exception); }
        catch (Exception e) { if (log) Plugin.Log.LogWarning("[MachineSpirit] repair: " + e.Message); }
        // A null return tells Harmony the original exception is handled.
        return null;
    }

    static void Repair(bool log, Exception ex)
    {
        // Only the first line of the message is logged.
        if (log) Plugin.Log.LogWarning("[MachineSpirit] UpdateAll failed (" + _swallowed + " so far): " + ex.Message.Split('\n')[0]);
        // Fall back to every machine spirit in the scene when no player entity carries one.
        var spirits = new List<MachineSpiritComponent>();
        var ents = GameManagerUtil.PlayerEntities;
        for (int i = 0; ents != null && i < ents.Count; i++)
        {
            var s = ents[i] != null ? ents[i].GetComponent<MachineSpiritComponent>() : null;
            if (s != null) spirits.Add(s);
        }
        if (spirits.Count == 0) foreach (var s in UnityEngine.Object.FindObjectsOfType<MachineSpiritComponent>()) spirits.Add(s);
        foreach (var s in spirits)
        {
            if (s == null) continue;
            // The mining-stage count must fit the head and binding VFX
            // arrays. The spawned-mineral count must stay below the
            // crystal's model array length.
            int head = s._headCrystalVfxInstances?.Length ?? -1;
            int rings = s._crystalBindingVfxLines?.Length ?? -1;
            int models = s.MineralCrystalInstance?.MineralModelPerMiningCycle?.Length ?? -1;
            if (log) Plugin.Log.LogWarning("[MachineSpirit] " + s.TargetEntity?.name + ": stages " + s.MiningStages +
                ", progress " + s.CurrentMiningProgress + ", " +
                "pending " + s._mineralsPendingProcessing + ", ascension active " + s.IsAscensionActive + ", setup " + s._hasCompletedSetup + ", " +
                "head vfx " + head + ", lines " + rings + ", mineral models " + models + ", minerals spawned " + s.MineralCrystalInstance?._totalMineralSpawned + ".");
            // Both array lengths are -1 when missing and 0 when empty, and neither may cap. With
            // head 4 and rings 3 the cap is 3. With neither usable, MiningStages is left alone.
            int cap = int.MaxValue;
            if (head > 0) cap = Math.Min(cap, head);
            if (rings > 0) cap = Math.Min(cap, rings);
            if (cap != int.MaxValue && s.MiningStages > cap) s.MiningStages = cap;
            // A negative stage count is read as 0 for the progress and pending bounds, but the
            // field itself keeps its value.
            int stages = Math.Max(0, s.MiningStages);
            if (s.CurrentMiningProgress > stages) s.CurrentMiningProgress = stages;
            if (s.CurrentMiningProgress < 0) s.CurrentMiningProgress = 0;
            // Pending minerals may not exceed the stages still left. With 3 stages and progress 2,
            // at most 1 stays pending.
            if (s._mineralsPendingProcessing > stages - s.CurrentMiningProgress)
                s._mineralsPendingProcessing = Math.Max(0, stages - s.CurrentMiningProgress);
            var crystal = s.MineralCrystalInstance;
            // The spawned count is kept below the model array length. Five models leave it at 4 at
            // most.
            if (crystal != null && models > 0 && crystal._totalMineralSpawned >= models)
                crystal._totalMineralSpawned = models - 1;
        }
    }

}
