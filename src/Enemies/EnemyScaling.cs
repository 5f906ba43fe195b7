/*
 * Scales the host's enemy spawn caps by the number of players in the run, rechecking once per
 * second from Tick. Apply computes a multiplier and writes scaled values into regular-spawn and
 * spawn-queue components. For each component, keyed by native pointer in Seen, it remembers the
 * game's base numbers and what it last wrote. OnMatchStarted clears that memory and the throttle
 * timer for a new match.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace SoulstoneCoop.Enemies;

public static class EnemyScaling
{
    /// <summary>
    /// Upper bound for scaled alive caps; it never pulls a cap below its base.
    /// </summary>
    private const int MaxAlive = 200;
    private const float CheckInterval = 1f;

    private static float _timer;

    // per spawn component the host scales: first seen -> base numbers
    private static readonly Dictionary<nint, Applied> Seen = new();
    /// <summary>
    /// Multiplier from the previous pass; lets one more pass run after players drop back to solo,
    /// so base values are written back.
    /// </summary>
    private static float _lastMult = 1f;
    private static int _lastPlayers = 1;

    internal static void OnMatchStarted()
    {
        Seen.Clear();
        _lastMult = 1f;
        _timer = 0f;
    }

    public static void Tick(float dt)
    {
        if (!CoopRole.IsHostSide) return;
        _timer -= dt;
        if (_timer > 0f) return;
        _timer = CheckInterval;
        try
        {
            Apply();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][balance] {e.Message}");
        }
    }

    private static void Apply()
    {
        // A missing config entry counts as 0, which disables scaling; values are clamped to 0..2.
        float k = Math.Clamp(Plugin.EnemyScalePerPlayer?.Value ?? 0f, 0f, 2f);
        if (!GameManagerUtil.HasGameManager || !Lobby.CoopSession.LocalInRun) return;

        int players = 1;
        foreach (Lobby.RemotePlayer r in Lobby.CoopSession.Remotes)
            if (r.InRun) players++;
        // Worked example: k=0.5 with two remotes in the run gives players=3 and mult=1+0.5*2=2.
        float mult = 1f + k * (players - 1);

        // nothing needed while solo at the base curve
        if (Math.Abs(mult - 1f) < 0.001f && Math.Abs(_lastMult - 1f) < 0.001f) return;

        Il2CppSystem.Collections.Generic.List<GameManagerBaseComponent>? comps = GameManagerUtil.GameData?.GameManagerComponents;
        if (comps == null) return;

        var lines = new List<string>();
        for (int i = 0; i < comps.Count; i++)
        {
            GameManagerBaseComponent c = comps[i];
            if (c == null) continue;

            nint ptr = c.Pointer;
            // A component not seen before gets a fresh record, so its current values become its
            // base below.
            if (!Seen.TryGetValue(ptr, out Applied? seen))
            {
                seen = new Applied();
                Seen[ptr] = seen;
            }

            var regular = c.TryCast<GameManagerRegularEnemyContinuousSpawnComponent>();
            if (regular != null)
            {
                // A live value that differs from the last written one means the game changed it,
                // so it is taken as the new base.
                if (!seen.HasRegular || regular.MaxTargetEnemiesAlive != seen.WroteMax) seen.BaseMax = regular.MaxTargetEnemiesAlive;
                if (!seen.HasRegular || Math.Abs(regular.TargetEnemiesAliveDifficultyFactor - seen.WroteFactor) > 1e-4f) seen.BaseFactor = regular.TargetEnemiesAliveDifficultyFactor;
                seen.HasRegular = true;

                // Worked example: base 60 at mult 2 gives 120; base 150 would give 300, clamped to
                // 200. The outer Max keeps it at or above base.
                int desiredMax = Math.Max(seen.BaseMax, Math.Min(MaxAlive, (int)Math.Round(seen.BaseMax * mult)));
                float desiredFactor = seen.BaseFactor * mult;
                if (regular.MaxTargetEnemiesAlive != desiredMax) regular.MaxTargetEnemiesAlive = desiredMax;
                if (Math.Abs(regular.TargetEnemiesAliveDifficultyFactor - desiredFactor) > 1e-4f) regular.TargetEnemiesAliveDifficultyFactor = desiredFactor;
                seen.WroteMax = desiredMax;
                seen.WroteFactor = desiredFactor;
                lines.Add($"MaxTarget {seen.BaseMax}->{desiredMax} factor {seen.BaseFactor:0.##}->{desiredFactor:0.##}");
            }

            var queues = c.TryCast<GameManagerSpawnQueuesBaseComponent>();
            if (queues != null)
            {
                if (!seen.HasQueue || queues.AliveUnitLimit != seen.WroteLimit) seen.BaseLimit = queues.AliveUnitLimit;
                seen.HasQueue = true;

                int desiredLimit = Math.Max(seen.BaseLimit, Math.Min(MaxAlive, (int)Math.Round(seen.BaseLimit * mult)));
                if (queues.AliveUnitLimit != desiredLimit) queues.AliveUnitLimit = desiredLimit;
                seen.WroteLimit = desiredLimit;
                lines.Add($"AliveUnitLimit {seen.BaseLimit}->{desiredLimit}");
            }
        }

        // Logs only when the multiplier or player count changed, not every second.
        if (Math.Abs(mult - _lastMult) > 1e-3f || players != _lastPlayers)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][balance] players={players} k={k:0.##} mult={mult:0.##}: {string.Join(", ", lines)}");
        _lastMult = mult;
        _lastPlayers = players;
    }

    /// <summary>
    /// Per-component memory: base values plus last-written values for the regular-spawn and queue
    /// parts.
    /// </summary>
    private sealed class Applied
    {
        public int BaseMax, WroteMax, BaseLimit, WroteLimit;
        public float BaseFactor, WroteFactor;
        public bool HasRegular, HasQueue;
    }
}
