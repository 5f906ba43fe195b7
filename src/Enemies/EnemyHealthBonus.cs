using System;
using BepInEx.Logging;
using HarmonyLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Host-side multiplayer difficulty adjustment: damage dealt to enemies is scaled by
/// 1/(1+bonus) at the ChangeEntityHealth chokepoint, which acts as extra enemy health.
/// The bonus is the configured percent per remote player that is in the run.
/// </summary>
public static class EnemyHealthBonus
{
    private static float _bonus;
    private static float _refreshTimer;
    private static long _hits;

    /// <summary>Total multiplier applied to enemies: the slider percent, times the
    /// number of connected remotes that are actually in the run.</summary>
    internal static float CurrentBonus() {
        float per = Plugin.EnemyHealthBonus?.Value ?? 0f;
        // A slider at zero or below, or any role other than host, disables scaling.
        if (per <= 0f || NetworkManager.Role != NetRole.Host) return 0f;
        int active = 0;
        // Count only peers that are actually in (or moving into) the run. A lobby peer
        // that is not in the fight must not inflate the scaling.
        foreach (var remote in CoopSession.Remotes)
            if (remote.InRun || remote.ChangingScene) active++;
        // Example: a 25% slider with two remotes in the run gives 0.5, so a 30-point hit becomes
        // 30/1.5 = 20.
        return per / 100f * active;
    }

    /// <summary>Called from the plugin's unscaled update: recompute about once a second
    /// and log it when it changes, so the host sees what scaling is in effect.</summary>
    public static void Tick(float dt) {
        _refreshTimer -= dt;
        if (_refreshTimer > 0f) return;
        // Scale reads this cached value, so a change in players takes up to a second to apply. The
        // timer starts at zero, so the first tick computes it at once.
        _refreshTimer = 1f;
        float bonus = CurrentBonus();
        if (!Mathf.Approximately(bonus, _bonus))
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][hpbonus] Enemy health bonus now +{bonus:P0}.");
        _bonus = bonus;
    }

    internal static void Scale(Entity target, ref float healthChange) {
        // Zero and positive changes, healing included, are never scaled. Only damage is.
        if (_bonus <= 0f || healthChange >= 0f || target == null) return;
        TeamComponent team = target._team;
        // Only the enemy team counts: the players' team (their summons and a partner's stand-in
        // too) takes its damage whole. Players are excluded whatever their team flags.
        if (team == null || (team.Team & Team.EnemyTeam1) == 0 ||
            target.IsPlayer()) return;
        healthChange = healthChange / (1f + _bonus);
        _hits++;
    }

    internal static string TestInfo(string[] args) =>
        $"bonus=+{_bonus:P0} scaledHits={_hits}";
}

/// <summary>Damage chokepoint scaling: the prefix scales healthChange by ref.
/// Damage only, enemies only.</summary>
[HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
public static class EnemyHealthBonusPatch
{
    /// <summary>
    /// Default priority, so this runs after the client's puppet block prefix. On a client _bonus is
    /// never above zero.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(Entity targetEntity, ref float healthChange) {
        try {
            EnemyHealthBonus.Scale(targetEntity, ref healthChange);
        } catch (Exception e) {
            // On failure the damage goes through unscaled.
            Plugin.StaticLog.LogError($"[SoulstoneCoop] EnemyHealthBonusPatch: {e.Message}");
        }
    }
}
