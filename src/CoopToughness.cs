/*
 * Reduces damage taken by bosses, elites and wave enemies in co-op matches, so they last longer
 * with more heroes. A Harmony prefix on UnitUtil.ChangeEntityHealth divides negative health
 * changes by a factor, and Refresh rebuilds the set of elite and boss pointers at most twice a
 * second.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;

namespace SoulstoneCoop;

internal static class CoopToughness
{
    private static readonly HashSet<nint> _tough = new HashSet<nint>();
    private static float _nextRefresh;

    private static void Refresh()
    {
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.5f;
        _tough.Clear();
        try
        {
            var e = GameManagerUtil.EliteEntities;
            for (var i = 0; e != null && i < e.Count; i++) if (e[i] != null) _tough.Add(e[i].Pointer);
            var b = GameManagerUtil.BossEntities;
            for (var i = 0; b != null && i < b.Count; i++) if (b[i] != null) _tough.Add(b[i].Pointer);
        }
        catch {}
    }

    [HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
    [HarmonyPrefix]
    private static void ScaleDamage(Entity targetEntity, ref float healthChange)
    {
        if (healthChange >= 0f || targetEntity == null || !CoopPlayers.CoopEnabled) return;
        Refresh();
        var p = targetEntity.Pointer;
        var elite = _tough.Contains(p);
        if (!elite && !CoopSpawns.IsWaveEnemy(p)) return;

        if (!CoopInput.InMatch()) return;

        var heroes = GameManagerUtil.PlayerEntities.Count;
        // Example for a wave enemy: 4 heroes and 0.25 per player above two give a factor of 1.5. A
        // Toughness of 1.2 makes that 1.8, so a hit of -90 becomes -50. Elites and bosses get only
        // the Toughness part.
        var factor = elite
            ? 1f
            : 1f + Math.Max(0f, Plugin.RegularToughnessPerPlayerAbove2.Value)
                * Math.Max(0, heroes - 2);
        if (heroes >= 2) factor *= Mathf.Clamp(Plugin.Toughness.Value, 1f, 1.5f);
        if (factor > 1f) healthChange = healthChange / factor;
    }
}
