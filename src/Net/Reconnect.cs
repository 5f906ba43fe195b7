using System;
using BepInEx.Logging;
using SoulstoneCoop.Life;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Steam;
using SoulstoneCoop.Ui;
using UnityEngine;

namespace SoulstoneCoop.Net;

/// <summary>
/// Lost-host recovery. When a live client link is dropped from the host's side, this retries the
/// same endpoint (the IP address, or the Steam lobby and host) until the link is back or the time
/// limit runs out. A drop that isn't recoverable (never linked, no endpoint to redial) is left to
/// the usual end-of-run recovery.
/// </summary>
public static class Reconnect
{
    private const float RetryInterval = 5f;
    private const float GiveUpAfter = 120f;
    private const float NoticeInterval = 1f;
    private const float FlapWindow = 30f;     // A fresh link this soon after the last one resumes its clock rather than restarting it.

    private static float _elapsed;
    private static float _retryTimer;
    private static float _noticeTimer;
    /// <summary>
    /// Far in the past, so the first drop never falls inside FlapWindow.
    /// </summary>
    private static float _lastSuccessAt = -1000f;
    private static string? _address;
    private static ulong _lobby;
    private static ulong _host;
    private static int _attempts;
    private static float _elapsedAtSuccess;

    internal static int Successes;
    internal static int Failures;

    public static bool Active { get; private set; }

    /// <summary>The local peer has just lost its link. Takes over when it was a recoverable client link.</summary>
    internal static bool TryBegin()
    {
        // True tells the caller this drop is already handled here.
        if (Active) return true;                 // Already the one driving it.
        var t = NetworkManager.Transport;
        if (NetworkManager.Role != NetRole.Client || t is null || !t.DropRecoverable) return false;

        if (t.Kind == "Steam")
        {
            _lobby = SteamLobby.LobbyId;
            _host = SteamLobby.HostId;
            _address = null;
            // A zero id leaves nothing to redial.
            if (_lobby == 0 || _host == 0) return false;
        }
        else
        {
            _address = NetworkManager.TargetAddress;
            if (string.IsNullOrEmpty(_address)) return false;
        }

        // A link going down within FlapWindow of the last one resumes its clock: alternating drops
        // (internet connection flapping) all count against one budget instead of each restarting at 0s.
        Active = true;
        // Example: a drop 20s after a reconnect that took 70s resumes at 70s, leaving 50s of the
        // 120s budget.
        _elapsed = Time.unscaledTime - _lastSuccessAt < FlapWindow ? _elapsedAtSuccess : 0f;
        // The first attempt goes out after one second; later ones wait RetryInterval.
        _retryTimer = 1f;
        // Zero shows the countdown on the very first tick.
        _noticeTimer = 0f;
        _attempts = 0;

        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][reconnect] Lost the host mid-run ({Plain(t.LastError)}): reconnecting for up to {GiveUpAfter:0}s " +
            $"({(_address != null ? "IP " + _address : $"Steam host {_host} in lobby {_lobby}")}).");
        return true;
    }

    public static void Tick(float dt)
    {
        if (!Active) return;
        try { TickActive(dt); }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][reconnect] {e}");
            // Any exception ends recovery through the normal lost-host path.
            GiveUp("error");
        }
    }

    private static void TickActive(float dt)
    {
        // Checked before the run-end test, so a link that came back counts as a success.
        if (NetworkManager.Role == NetRole.Client && NetworkManager.HasPeer)
        {
            Active = false;
            Successes++;
            _lastSuccessAt = Time.unscaledTime;
            _elapsedAtSuccess = _elapsed;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][reconnect] Back with the host after {_elapsed:0.0}s ({_attempts} attempt(s)).");
            CoopSession.Notice(Ui.Loc.Msg("nt.reconnected"), 5f);
            return;
        }

        // Anything that ended the run ends this too.
        if (!CoopLife.InMatchNow || CoopLife.RunEnding || !CoopSession.LocalInRun) { GiveUp("the local run ended", false); return; }

        _elapsed += dt;
        if (_elapsed >= GiveUpAfter) { GiveUp($"no host after {GiveUpAfter:0}s"); return; }

        _noticeTimer -= dt;
        if (_noticeTimer <= 0f)
        {
            _noticeTimer = NoticeInterval;
            // Rounded up: at 0.3s elapsed the countdown still reads 120.
            CoopSession.Notice(Ui.Loc.Msg("nt.reconnecting",
                ("s", Mathf.CeilToInt((float)(GiveUpAfter - _elapsed)))), 1.5f);
        }

        _retryTimer -= dt;
        // Dial only while offline: a dial still pending leaves the timer expired, so the next
        // attempt fires as soon as that one fails rather than a full interval later.
        if (_retryTimer > 0f || NetworkManager.Role != NetRole.None) return;
        _retryTimer = RetryInterval;

        _attempts++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][reconnect] Attempt {_attempts} ({_elapsed:0}s).");
        if (_address != null) NetworkManager.StartClient(_address);
        else NetworkManager.StartSteamClient(_lobby, _host);
    }

    private static void GiveUp(string why, bool endRun = true)
    {
        Active = false;
        Failures++;
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][reconnect] Giving up: {why}.");

        // A retry's dial may still be pending; stop it so it cannot connect after giving up.
        NetworkManager.Stop();
        SteamLobby.Leave();

        // The normal lost-host path, unless the run had already ended on its own.
        if (!endRun) return;
        CoopSession.Notice(Ui.Loc.Msg("nt.reconnect_failed"), 6f);
        CoopLife.HostLostNow();
    }

    /// <summary>
    /// Stops retrying without counting a failure, closing the network or ending the run.
    /// </summary>
    internal static void Cancel(string why)
    {
        if (!Active) return;
        Active = false;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][reconnect] Cancelled: {why}.");
    }

    private static string Plain(string? s) => s is null ? "-" : Ui.Loc.Plain(s);

    internal static string TestInfo() =>
        $"active={Active} elapsed={_elapsed:0.0} attempts={_attempts} ok={Successes} failed={Failures} " +
        $"role={NetworkManager.Role} status={NetworkManager.Status}";
}
