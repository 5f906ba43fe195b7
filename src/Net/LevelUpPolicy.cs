using BepInEx.Configuration;
using LiteNetLib.Utils;
using UnityEngine;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Ui;

namespace SoulstoneCoop.Net;

/// <summary>
/// What a level-up (and every other upgrade choice) does to a co-op player's game.
///
/// Two config entries:
/// - <see cref="PauseOnLevelUp"/> (on): in co-op the popup pauses as usual until it
///   has been open longer than the timeout. Off: never pause.
/// - <see cref="FullPanel"/> (debug, off): when not pausing in co-op, use the game's
///   own full-screen panel rather than the small <see cref="LevelUpOverlay"/>.
///
/// Outside co-op the popup pauses as in the unmodded game.
/// </summary>
public static class LevelUpPolicy
{
    internal static ConfigEntry<bool> FullPanel;
    internal static ConfigEntry<bool> PauseOnLevelUp;

    // Seconds after which a co-op popup that still pauses stops pausing.
    const float PauseTimeout = 30f;

    static bool _open;
    static bool _skip;        // the popup's verdict, sampled on the opening frame
    static bool _overlay;     // ... and whether a small pick panel should replace it
    static bool _coop;        // ... and the co-op verdict behind it
    static float _openedAt;   // realtime, for the timeout and the logging
    static int _queueAtOpen;  // offers waiting when it opened (overlay diagnostics)
    // One coop run's worth, summed as each popup closes (see OnClosed).
    static int _popups;
    static int _popupsNoPause;
    static float _secondsPaused;  // popups that DID pause (the time that cost)
    static float _secondsNoPause; // popups that did not (the ones for the record)
    static bool _prevF6;

    internal static void Bind(ConfigFile cfg)
    {
        FullPanel = cfg.Bind(
            "Debug",
            "LevelUpFullPanel",
            false,
            "Test only: in co-op, level-ups use the game's full-screen panel (no pause either, but you stand still while choosing) instead of the small panel at the bottom.");

        PauseOnLevelUp = cfg.Bind(
            "Coop",
            "PauseOnLevelUp",
            true,
            "Level-ups and other upgrade choices pause everyone until all have picked (each on the game's own panel). After 30 s a slow pick turns into the small panel and the others play on. false = never pause, small panel at the bottom.");

        LevelUpOverlay.Bind(cfg);
    }

    internal static void ResetForRun()
    {
        _open = false;
        // Per-run totals start again at zero. Clearing _open means a popup still open at the reset
        // is never counted in OnClosed.
        _popups = _popupsNoPause = 0;
        _secondsPaused = _secondsNoPause = 0f;
        LevelUpOverlay.ResetForRun();
    }

    /// <summary>Should the level-up popup skip its mechanical pause?</summary>
    internal static bool Decide(out bool overlay, out bool coop)
    {
        // All three conditions are needed. With a peer connected but no remote player in the run,
        // the popup is treated as solo and pauses normally.
        coop = NetworkManager.HasPeer && CoopSession.LocalInRun && CoopSession.AnyRemoteInRun;
        // The timeout counts only once the popup has been seen open. It uses realtime so that it
        // keeps running while the game is paused.
        bool timedOut = _open && Time.realtimeSinceStartup - _openedAt > PauseTimeout;
        // Example: a popup opens at 100 s with pausing on. At 131 s it has timed out, so it falls
        // through and stops pausing, showing the overlay unless FullPanel is set.
        if (coop && PauseOnLevelUp.Value && !timedOut)
        {
            overlay = false;
            return false;
        }
        // Outside co-op this returns false with no overlay, so the popup pauses as in the unmodded
        // game.
        overlay = coop && !FullPanel.Value;
        return coop;
    }

    /// <summary>
    /// Called with whether an upgrade popup is open: returns whether that popup
    /// should skip its pause, and whether the small panel should replace it. Tracks
    /// when a popup opens and closes for the run's totals and logs a change of
    /// verdict while it is open. False once nothing is open any more.
    /// </summary>
    internal static bool SkipPause(bool popupOpen, out bool overlay)
    {
        overlay = false;
        float now = Time.realtimeSinceStartup; // unscaled: works while everything pauses
        if (!popupOpen)
        {
            // A close is counted once: on the first call without a popup after one was open.
            if (_open)
                OnClosed(now);
            return false;
        }

        bool skip = Decide(out overlay, out bool coop);
        if (!_open) // the popup's opening frame
        {
            _open = true;
            _openedAt = now;
            _queueAtOpen = QueueCount();
            _skip = skip;        // sticky, so repeated utility calls don't re-log
            _overlay = overlay;
            _coop = coop;
            // Only logged while in a co-op session.
            if (NetworkManager.Role != NetRole.None)
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][levelup] Popup opened: coop={coop} -> {Describe(skip, overlay)} " +
                    $"(queued={_queueAtOpen}, level={LocalLevel()}).");
        }
        else if (skip != _skip || overlay != _overlay || coop != _coop)
        {
            _skip = skip;
            _overlay = overlay;
            _coop = coop;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][levelup] Policy changed with the popup open: coop={coop} -> {Describe(skip, overlay)}.");
        }
        return skip;
    }

    static string Describe(bool skip, bool overlay)
    {
        if (skip)
            return overlay ? "NO PAUSE (overlay)" : "NO PAUSE (full panel, debug)";
        return _coop ? "PAUSE FOR EVERYONE" : "pause (solo)";
    }

    static void OnClosed(float now)
    {
        _open = false;
        float dur = now - _openedAt;
        _popups++;
        // The whole duration goes to the last verdict. A popup that paused for 30 s and then timed
        // out counts entirely as no-pause.
        if (_skip) { _popupsNoPause++; _secondsNoPause += dur; }
        else _secondsPaused += dur;
        if (NetworkManager.Role == NetRole.None)
            return; // only logged while in a co-op session
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][levelup] Popup closed after {dur:F1} s ({(_skip ? (_overlay ? "overlay" : "full panel") : (_coop ? "everyone paused" : "paused, solo"))}, " +
            $"queued at open={_queueAtOpen}, level={LocalLevel()}). Run so far: " +
            $"{_popups} popups, {_popups - _popupsNoPause} paused ({_secondsPaused:F0} s), " +
            $"{_popupsNoPause} without pause ({_secondsNoPause:F0} s).");
    }

    /// <summary>Offers waiting on the game's level-up panel, for the log.
    /// -1 when it can't be read.</summary>
    static int QueueCount()
    {
        try
        {
            GameplayUIManager gp = GameManagerUtil.GameplayUIManager;
            var q = gp != null && gp.LevelUpPanel != null ? gp.LevelUpPanel.PowerUpRequests : null;
            // Returns -1 when the UI manager, the panel or its queue is missing.
            return q != null ? q.Count : -1;
        }
        catch { return -1; }
    }

    static int LocalLevel()
    {
        try
        {
            ExperienceComponent exp = GameState.LocalPlayerEntity != null
                ? GameState.LocalPlayerEntity._experience : null;
            return exp != null ? exp.Level : -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Debug hotkey: F6 levels the local player up (Shift+F6: five at once) while in a
    /// co-op session, through the game's own LevelUpMultipleTimes.
    /// </summary>
    internal static void DebugHotkey()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null)
            return;
        bool pressed = kb.f6Key.isPressed;
        // Edge detection: holding F6 fires only once, on the frame it goes down.
        bool newStroke = pressed && !_prevF6;
        _prevF6 = pressed;
        // _prevF6 is updated before this check, so a press outside a co-op session does not fire
        // later when a session starts.
        if (!newStroke || NetworkManager.Role == NetRole.None)
            return;

        try
        {
            Entity entity = GameState.LocalPlayerEntity;
            ExperienceComponent exp = entity != null ? entity._experience : null;
            if (exp == null || !GameManagerUtil.HasGameManager)
                return;
            // Shift grants 5 levels in one call, otherwise 1.
            int n = kb.shiftKey.isPressed ? 5 : 1;
            int before = exp.Level;
            exp.LevelUpMultipleTimes(n);
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][levelup] F6 (debug): +{n} level(s), {before} -> {exp.Level}.");
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][levelup] F6: {e.Message}");
        }
    }
}
