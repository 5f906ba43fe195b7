/*
 * Keeps a client's kill counters, tier and objectives in line with the host's run. On the host,
 * HostTick reads a State snapshot through TryRead and writes its ten fields in a fixed order. On
 * the client, OnObjectiveSync reads them back in that same order, stores the snapshot in _lastRecv
 * and passes it to Apply. ClientTick reuses _lastRecv to decide when to rebuild a missing
 * progression objective. Tick is the single entry point for both roles and also gathers per-period
 * counters for a telemetry log line. ResetForNewScene must run on a scene change so that stale
 * host state neither blocks a send nor triggers a catch-up.
 */
using System;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Kill counters, tier, completed progression and the main objective flow host -> client:
/// the host sends its state whenever it changes (checked every 0.25s) and at least every 2s
/// while it stays the same. Clients mirror the counters and raise their main objective, but
/// keep it one short of its total.
/// Plus a CLIENT-side self-heal: if the host has a kill objective, the client has none and no
/// boss is alive locally for 3s, the client creates the next progression objective itself.
/// </summary>
public static class ObjectiveSync
{
    // ---------------------------------------------------------------- host

    private const float CheckInterval = 0.25f;
    /// <summary>
    /// _refreshTimer advances on every tick, not only at checks. With an unchanged state, a resend
    /// therefore happens at the first 0.25s check after 2s have built up.
    /// </summary>
    private const float RefreshInterval = 2f;
    /// <summary>
    /// Seconds of unscaled time that the missing-objective condition must hold without a break.
    /// </summary>
    private const float CatchUpDelay = 3f;
    private const float TelemetryInterval = 10f;

    /// <summary>
    /// One snapshot of host progress. Its fields travel on the wire in declaration order.
    /// </summary>
    private struct State
    {
        /// <summary>
        /// MainCurrent and MainTotal are -1 when there is no main objective.
        /// </summary>
        public int Enemies, Elites, Bosses, Tier, Completed, MainCurrent, MainTotal;
        public bool HasProgress;
        /// <summary>
        /// Taken from the first progress objective only. Both stay 0 when HasProgress is false.
        /// </summary>
        public int ProgStarting, ProgTotal;

        public bool SameAs(in State o) =>
            Enemies == o.Enemies && Elites == o.Elites && Bosses == o.Bosses && Tier == o.Tier
            && Completed == o.Completed && MainCurrent == o.MainCurrent && MainTotal == o.MainTotal
            && HasProgress == o.HasProgress && ProgStarting == o.ProgStarting && ProgTotal == o.ProgTotal;
    }

    private static State _lastSent;
    private static bool _hasLastSent;
    private static float _checkTimer, _refreshTimer, _telemetryTimer;
    private static State _lastRecv;
    private static bool _hasRecv;
    /// <summary>
    /// Tick never resets _errors. Only the first five errors of the whole session are logged, and
    /// the errors count shown is cumulative.
    /// </summary>
    private static int _sent, _recv, _applied, _mainRaised, _catchUps, _errors;

    /// <summary>
    /// Runs the host or client side, then logs one summary line per 10s period when anything
    /// was sent, received or failed. The first 5 errors are logged.
    /// </summary>
    public static void Tick(float dt)
    {
        try
        {
            if (CoopRole.IsHostSide) HostTick(dt);
            else if (CoopRole.IsClientSide) ClientTick(dt);
        }
        catch (Exception e)
        {
            // The post-increment logs error counts 0 to 4, which is five errors in total.
            if (_errors++ < 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][objectives] Tick: {e}");
        }

        _telemetryTimer += dt;
        if (_telemetryTimer < TelemetryInterval) return;
        _telemetryTimer = 0f;
        // Because _errors is never cleared, the summary is printed every period once any error has
        // occurred.
        if (_sent + _recv + _errors > 0)
        {
            // Only the client sets _hasRecv, so a client reports the last state it received and
            // the host reports the last state it sent.
            var s = _hasRecv ? _lastRecv : _lastSent;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][objectives] {NetworkManager.Role}: sent={_sent} recv={_recv} applied={_applied} mainRaised={_mainRaised} " +
                $"catchUps={_catchUps} errors={_errors} | kills={s.Enemies}/{s.Elites}/{s.Bosses} tier={s.Tier} completed={s.Completed} " +
                $"main={s.MainCurrent}/{s.MainTotal} progress={(s.HasProgress ? $"start {s.ProgStarting} total {s.ProgTotal}" : "-")}{LocalSummary()}");
        }
        _catchUps = _mainRaised = _applied = _recv = _sent = 0;
    }

    /// <summary>
    /// Returns an empty string on the host.
    /// </summary>
    private static string LocalSummary() // cheap, no enemy scans
    {
        if (!CoopRole.IsClientSide) return "";
        var gm = GameManagerUtil.GameData?.SurvivorsGameManager;
        var main = gm != null ? gm.MainObjective : null;
        var list = gm != null ? gm.ProgressObjectives : null;
        // localProgress shows -1 when the list is null, which keeps it distinct from an empty
        // list.
        return $" | local main={(main != null ? $"{main.Current}/{main.Total}" : "-")} localProgress={(list != null ? list.Count : -1)} liveBosses={ClientPuppets.LiveBossCount}";
    }

    /// <summary>Scene change: forget the last received and last sent host state.</summary>
    internal static void ResetForNewScene()
    {
        _hasRecv = false;
        _lastRecv = default;
        // Cancels any pending catch-up countdown.
        _missingSince = -1f;
        // Forces the host's next check to send, whether or not the state changed.
        _hasLastSent = false;
    }

    private static void HostTick(float dt)
    {
        // Timers do not advance here. Clearing _hasLastSent makes the first check after a peer or
        // game manager returns send immediately.
        if (!NetworkManager.HasPeer || !GameManagerUtil.HasGameManager) { _hasLastSent = false; return; }

        _checkTimer += dt;
        _refreshTimer += dt;
        if (_checkTimer < CheckInterval) return;
        _checkTimer = 0f;

        // _checkTimer is already zero, so a failed read is retried 0.25s later.
        if (!TryRead(out var s)) return;
        // Sends when nothing has been sent yet, when any field changed, or when 2s have passed
        // since the last send.
        if (_hasLastSent && s.SameAs(in _lastSent) && _refreshTimer < RefreshInterval) return;

        // Reset only when a packet actually goes out.
        _refreshTimer = 0f;
        var w = new NetDataWriter();
        // The type byte comes first, followed by the fields in the exact order OnObjectiveSync
        // reads them. Both sides must change together.
        w.Put((byte)PacketType.ObjectiveSync);
        w.Put(s.Enemies);
        w.Put(s.Elites);
        w.Put(s.Bosses);
        w.Put(s.Tier);
        w.Put(s.Completed);
        w.Put(s.MainCurrent);
        w.Put(s.MainTotal);
        w.Put(s.HasProgress);
        w.Put(s.ProgStarting);
        w.Put(s.ProgTotal);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        _lastSent = s;
        _hasLastSent = true;
        _sent++;
    }

    private static bool TryRead(out State s)
    {
        // When this returns false, the caller receives an all-default State.
        s = default;
        var gd = GameManagerUtil.GameData;
        var stats = GameManagerUtil.GameStats;
        var gm = gd?.SurvivorsGameManager;
        if (gd == null || stats == null || gm == null) return false;

        s.Enemies = stats.EnemiesKilled;
        s.Elites = stats.ElitesKilled;
        s.Bosses = stats.BossesKilled;
        s.Tier = gd.Tier;
        s.Completed = gd.Progression != null ? gd.Progression.CompletedProgressObjectiveProgression : 0;

        var main = gm.MainObjective;
        s.MainCurrent = main != null ? main.Current : -1;
        s.MainTotal = main != null ? main.Total : -1;

        var list = gm.ProgressObjectives;
        // HasProgress stays false if the list is empty or its first entry is null.
        if (list != null && list.Count > 0 && list[0] != null)
        {
            s.HasProgress = true;
            s.ProgStarting = list[0].Starting;
            s.ProgTotal = list[0].Total;
        }
        return true;
    }

    public static void OnObjectiveSync(NetDataReader r)
    {
        // The whole payload is read before the role and session checks, in the order HostTick
        // wrote it.
        var s = new State
        {
            Enemies = r.GetInt(), Elites = r.GetInt(), Bosses = r.GetInt(), Tier = r.GetInt(),
            Completed = r.GetInt(), MainCurrent = r.GetInt(), MainTotal = r.GetInt(),
            HasProgress = r.GetBool(), ProgStarting = r.GetInt(), ProgTotal = r.GetInt()
        };
        if (!CoopRole.IsClientSide) return;
        // Packets dropped here change neither _recv nor _lastRecv.
        if (!CoopSession.HostInRun || CoopSession.StageTransition) return;
        _recv++;

        // Stored before Apply, so ClientTick can use it even when Apply returns early because the
        // match has not started.
        _lastRecv = s; _hasRecv = true;
        try { Apply(in s); }
        catch (Exception e) { if (_errors++ < 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][objectives] Applying host objectives: {e}"); }
    }

    /// <summary>Mirrors the host's counters, tier and completed progression; raises the main
    /// objective's current count, but never past one short of its total.</summary>
    private static void Apply(in State s)
    {
        if (!ClientPuppets.MatchStarted || !GameManagerUtil.HasGameManager) return;
        var gd = GameManagerUtil.GameData;
        var stats = GameManagerUtil.GameStats;
        var gm = gd?.SurvivorsGameManager;
        if (gd == null || stats == null || gm == null) return;

        // The kill counters are overwritten outright and can decrease. Tier and completed
        // progression below can only rise.
        stats.EnemiesKilled = s.Enemies;
        stats.ElitesKilled = s.Elites;
        stats.BossesKilled = s.Bosses;
        if (s.Tier > gd.Tier) gd.Tier = s.Tier;
        var prog = gd.Progression;
        if (prog != null && s.Completed > prog.CompletedProgressObjectiveProgression)
            prog.CompletedProgressObjectiveProgression = s.Completed;

        var main = gm.MainObjective;
        // Skipped when the host has no main objective (-1) or the local total is not positive.
        if (main != null && s.MainCurrent >= 0 && main.Total > 0)
        {
            // Example: the host reports 50 and the local total is 50, so the target is 49. If the
            // host reports 30 while the local current is 35, nothing changes.
            int target = Math.Min(s.MainCurrent, main.Total - 1);
            if (target > main.Current)
            {
                main.Current = target;
                _mainRaised++;
            }
        }
        // Counts only the packets that reached the game data.
        _applied++;
    }

    // ------------------------------------------------------------- client self-heal

    private static float _missingSince = -1f;

    private static void ClientTick(float dt)
    {
        // The countdown only runs once a host state has been received and the local match and game
        // manager exist.
        if (!_hasRecv || !ClientPuppets.MatchStarted || !GameManagerUtil.HasGameManager) { _missingSince = -1f; return; }

        var gd = GameManagerUtil.GameData;
        var gm = gd?.SurvivorsGameManager;
        var list = gm != null ? gm.ProgressObjectives : null;
        // The objective counts as missing when the host reports progress, the local list exists
        // but is empty, and no boss puppet is alive.
        bool missing = _lastRecv.HasProgress && list != null && list.Count == 0 && ClientPuppets.LiveBossCount == 0;
        if (!missing) { _missingSince = -1f; return; }

        // Unscaled time keeps the 3s delay independent of pause and time scale.
        float now = Time.unscaledTime;
        // The first missing tick only records the time. Example: missing at t=10 leads to creation
        // on the first tick at or after t=13.
        if (_missingSince < 0f) { _missingSince = now; return; }
        if (now - _missingSince < CatchUpDelay) return;
        // A further catch-up needs another full 3s of the condition holding.
        _missingSince = -1f;

        var bsd = gd.BossSpawnDetails;
        if (bsd != null)
        {
            bsd._hasPendingBosses = false;
            bsd._pendingBosses = 0;
        }
        // Falls back to the host's received count when there is no local Progression.
        int completed = gd.Progression != null ? gd.Progression.CompletedProgressObjectiveProgression : _lastRecv.Completed;
        gm.CreateNextProgressionObjective(completed);
        _catchUps++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][objectives] Client: host has a kill objective and we didn't - created the next one (completed={completed}).");
    }
}
