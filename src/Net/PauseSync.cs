using System;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Ui;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop.Net;

/// <summary>
/// Co-op pause by reason.
///
/// After the game computes its clock (TimeUtil.SetTime), each machine works out why it is paused -
/// Esc menu, level-up choice, level-up pause or cutscene - and sends that reason whenever it changes.
/// While any other in-run player is paused, this machine's clock stops too. The host can lift the
/// others' pause (F4, or by closing its own pause menu); that override is shared with the clients.
/// </summary>
public static class PauseSync
{
    const int Slots = 8;

    /// <summary>
    /// One bit per slot, sent as a single byte, so only slots 0-7 fit. That is why Slots is 8.
    /// </summary>
    static int _overrideMask;       // bits of the players whose pause the host lifted
    static bool _sentOnce;
    static PauseReason _lastSent;
    static bool _hooked;
    static bool _prevF4;
    static GameplayUIManager _ui;
    static float _infoPanelUntil;
    static int _infoPanelErrors;

    static readonly PauseReason[] Reasons = new PauseReason[Slots];

    public static PauseReason LocalReason { get; private set; }

    /// <summary>
    /// An out-of-range slot reads as not paused instead of indexing past the array.
    /// </summary>
    public static PauseReason ReasonOf(byte slot) => slot >= Slots ? PauseReason.None : Reasons[slot];

    /// <summary>True if the given partner's pause stops this machine's clock (a host override wins).</summary>
    public static bool Freezes(byte slot)
    {
        // A host lift takes precedence over the partner's reason: a lifted slot never freezes this
        // machine.
        if (slot >= Slots || (_overrideMask & (1 << slot)) != 0) return false;
        var reason = Reasons[slot];
        // Only players in the run freeze me, and only while I am in the run too.
        return (reason is PauseReason.Pause or PauseReason.LevelUp or PauseReason.Cutscene)
            && NetworkManager.HasPeer && CoopSession.LocalInRun && CoopSession.InRun(slot);
    }

    public static bool RemotePaused
    {
        get
        {
            foreach (byte slot in Players.Others)
                if (Freezes(slot)) return true;
            return false;
        }
    }

    /// <summary>True while a partner in the run is choosing a level-up card.</summary>
    public static bool IsChoosing(byte slot)
    {
        return slot < Slots && NetworkManager.HasPeer && CoopSession.LocalInRun && CoopSession.InRun(slot)
            && Reasons[slot] == PauseReason.Choosing;
    }

    /// <summary>True while a partner's own pause is on but the host has lifted it for everyone else.</summary>
    public static bool IsPausedAlone(byte slot) =>
        slot < Slots && Reasons[slot] == PauseReason.Pause
        && (_overrideMask & (1 << slot)) != 0 && CoopSession.InRun(slot);

    /// <summary>
    /// Clearing _sentOnce makes the next OnLocalTimeComputed resend the local reason even if it did
    /// not change.
    /// </summary>
    internal static void ResetForRun()
    {
        Array.Clear(Reasons);
        _overrideMask = 0;
        _sentOnce = false;
        LevelUpPolicy.ResetForRun();
    }

    public static void EnsureHooked()
    {
        // Guarded so the event handlers are subscribed only once; a second subscription would run
        // each handler twice.
        if (_hooked) return;
        _hooked = true;
        Net.NetworkManager.PeerConnected += slot =>
        {
            // Forces the next frame to send the local reason, because the new peer has none yet.
            _sentOnce = false;                               // the new peer needs our state
            if (NetworkManager.Role != NetRole.Host) return;
            // A client joining mid-run must learn which players are paused and why.
            foreach (byte other in Players.Others)
            {
                // The joining slot is skipped, and so is anyone not paused; None is what the
                // client already assumes.
                if (other == slot || Reasons[other] == PauseReason.None) continue;
                var w = new NetDataWriter();
                w.Put((byte)PacketType.PauseState);
                w.Put((byte)Reasons[other]);
                // Sent as a relay so the new client files the reason under the paused player's
                // slot, not the host's.
                NetworkManager.SendRelayedTo(slot, other, w, DeliveryMethod.ReliableOrdered);
            }
            if (_overrideMask != 0) SendOverride();
        };
        Players.Left += slot =>
        {
            // Slots at 8 or above have no entry in Reasons.
            if (slot >= Slots) return;
            if (Reasons[slot] != PauseReason.None)
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][pause] Slot {slot} left - clearing its pause.");
            Reasons[slot] = PauseReason.None;
            // Clears any lift left on the slot, so a player who later takes it starts without one.
            SetOverride(slot, false);
        };
    }

    /// <summary>The game's own Esc pause is open.</summary>
    static bool EscPauseOpen()
    {
        PausePanelManager panel = _ui != null ? _ui.PausePanel : null;
        return panel != null && panel.IsPaused;
    }

    /// <summary>
    /// A tutorial hint or the visibility information panel is up (and the Esc pause is not).
    /// </summary>
    static bool InfoPanelOpen()
    {
        try
        {
            // The UI is cached. Unity's null check also treats a destroyed object as null, so it
            // is looked up again after a scene change.
            if (_ui == null) _ui = UnityEngine.Object.FindObjectOfType<GameplayUIManager>();
            if (_ui == null) return false;

            PausePanelManager pause = _ui.PausePanel;
            // While the Esc pause is open this returns false, so the Esc pause counts as Pause.
            if (pause != null && pause.IsPaused) return false;

            TutorialHintPanelReferences hint = _ui.TutorialHintPanel;
            if (hint != null && hint.IsOpen) return true;

            VisibilityInformationPanel info = _ui.VisibilityInformationHintPanel;
            return info != null && info.AnimationGroup != null && info.AnimationGroup.TargetVisibility > 0f;
        }
        catch (Exception e)
        {
            // Only the first three failures are logged so a failure every frame does not flood the
            // log.
            if (++_infoPanelErrors <= 3)
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][pause] Info panel check: {e.Message}");
            return false;
        }
    }

    /// <summary>Test command: opens (or with "off" closes) the tutorial hint panel.</summary>
    internal static string TestHint(string[] args)
    {
        if (_ui == null) _ui = UnityEngine.Object.FindObjectOfType<GameplayUIManager>();
        TutorialHintPanelReferences hint = _ui != null ? _ui.TutorialHintPanel : null;
        if (hint == null)
        {
            if (_ui == null) return "no gameplay UI";
            // The panel is built by a coroutine, so it only exists on a later call.
            _ui.StartCoroutine(_ui.TutorialHintSetupRoutine());
            return "loading the tutorial hint panel, ask again";
        }
        // Any argument except "off" opens the panel.
        hint.IsOpen = args.Length == 0 || args[0] != "off";
        return $"hint open={hint.IsOpen} pauseTime={TimeUtil.PauseTime} local={LocalReason}";
    }

    /// <summary>
    /// Runs after the game's TimeUtil.SetTime: settles the local pause reason, tells the partners
    /// about a change, and stops the clock while a partner is paused.
    /// </summary>
    internal static void OnLocalTimeComputed()
    {
        // A LevelUpTime factor near zero means the game's level-up pause is holding the clock;
        // 0.001 allows for float error.
        bool levelUp = TimeUtil.LevelUpTime < 0.001f;
        bool skipped = LevelUpPolicy.SkipPause(levelUp, out bool chosen);
        if (skipped)
        {
            // The level-up pause is skipped: run the clock without its level-up factor.
            UnityEngine.Time.timeScale = TimeUtil.PauseTime * TimeUtil.DeathGuardTime * TimeUtil.SlowMotionTime *
                                         TimeUtil.ControllerDisconnectedTime * TimeUtil.CreditsTime * TimeUtil.PlayerDataTime;
        }

        // An info panel pauses the game, but in a co-op run the clock keeps going; the grace window
        // keeps that for half a second after the panel closes.
        bool infoPanel = false;
        // Only applies when the pause factor stopped the clock and this machine is in a co-op run.
        if (TimeUtil.PauseTime < 0.001f && NetworkManager.HasPeer && CoopSession.LocalInRun)
        {
            if (InfoPanelOpen())
            {
                infoPanel = true;
                // Unscaled time keeps counting while the clock is stopped. A panel seen at 10.0 s
                // keeps the grace until 10.5 s.
                _infoPanelUntil = UnityEngine.Time.unscaledTime + 0.5f;
            }
            else
            {
                // Opening the Esc pause ends the grace early, so it counts as a real pause.
                infoPanel = UnityEngine.Time.unscaledTime < _infoPanelUntil && !EscPauseOpen();
            }
        }
        if (infoPanel)
        {
            // PauseTime is left out; LevelUpTime is kept unless its pause is skipped.
            UnityEngine.Time.timeScale = (skipped ? 1f : TimeUtil.LevelUpTime) * TimeUtil.DeathGuardTime * TimeUtil.SlowMotionTime *
                                         TimeUtil.ControllerDisconnectedTime * TimeUtil.CreditsTime * TimeUtil.PlayerDataTime;
        }

        PauseReason was = LocalReason;
        // Priority is Pause, then Choosing, then LevelUp, then Cutscene. A held info panel never
        // counts as Pause, and only the host reports Cutscene.
        LocalReason =
            TimeUtil.PauseTime < 0.001f && !infoPanel ? PauseReason.Pause
            : levelUp && skipped && !chosen ? PauseReason.Choosing
            : levelUp && !skipped && NetworkManager.HasPeer && CoopSession.LocalInRun ? PauseReason.LevelUp
            : NetworkManager.Role == NetRole.Host && NetworkManager.HasPeer && CoopSession.LocalInRun
                && CrusadeSync.CutscenePlaying() ? PauseReason.Cutscene
            : PauseReason.None;
        LevelUpPolicy.DebugHotkey();
        if (NetworkManager.HasPeer)
        {
            // Sends on the first frame after a reset or a new peer, and after that only on a
            // change.
            bool changed = !_sentOnce || LocalReason != _lastSent;
            if (changed)
            {
                var w = new NetDataWriter();
                w.Put((byte)PacketType.PauseState);
                w.Put((byte)LocalReason);
                NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][pause] Sent local state {LocalReason} (timeScale={UnityEngine.Time.timeScale}).");
                _lastSent = LocalReason;
                _sentOnce = true;
            }
        }

        // The host closing its own pause menu lifts the others' pause too.
        if (NetworkManager.Role == NetRole.Host)
        {
            // Closing the pause menu lifts only Pause; a partner's level-up pause stays, unlike
            // with F4.
            if (was == PauseReason.Pause && LocalReason != PauseReason.Pause)
                LiftOthers("host closed its pause menu", false);
            HostUnpauseHotkey();
        }

        // Applied last so a partner's pause overrides every timeScale set above.
        if (RemotePaused || RunSync.HoldForPartner)
            UnityEngine.Time.timeScale = 0f;
    }

    /// <summary>Host only: F4 lifts the pause of every other player.</summary>
    static void HostUnpauseHotkey()
    {
        Keyboard keyboard = Keyboard.current;
        bool pressed = keyboard != null && keyboard.f4Key.isPressed;
        // Acts on the press edge only, so holding F4 lifts once, and not while typing in the co-op
        // UI.
        if (pressed && !_prevF4 && !CoopUi.IsTyping)
            LiftOthers("F4", true);
        _prevF4 = pressed;
    }

    static void LiftOthers(string why, bool includeLevelUp = true)
    {
        // Starts from the current mask, so lifts only add bits; bits are cleared only through
        // SetOverride.
        int mask = _overrideMask;
        foreach (byte slot in Players.Others)
        {
            if (Reasons[slot] == PauseReason.Pause || includeLevelUp && Reasons[slot] == PauseReason.LevelUp)
                mask |= 1 << slot;
        }
        // When nothing changes there is no notice and no packet.
        if (mask == _overrideMask) return;
        _overrideMask = mask;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][pause] Host lifted the others' pause ({why}): mask={mask:X2}.");
        CoopSession.Notice(Ui.Loc.Msg("nt.you_unpaused"), 3f);
        SendOverride();
    }

    static void SetOverride(byte slot, bool on)
    {
        int bit = 1 << slot;
        int mask = on ? _overrideMask | bit : _overrideMask & ~bit;
        if (mask == _overrideMask) return;
        _overrideMask = mask;
        // Only the host sends; a client clearing a departed player's bit just updates its own
        // copy.
        if (NetworkManager.Role == NetRole.Host) SendOverride();
    }

    static void SendOverride()
    {
        if (NetworkManager.Role != NetRole.Host || !NetworkManager.HasPeer) return;
        var w = new NetDataWriter();
        w.Put((byte)PacketType.PauseOverride);
        w.Put((byte)_overrideMask);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    public static void OnPauseOverride(NetDataReader reader)
    {
        // The byte is read before the role check; the host keeps its own mask and ignores this.
        int mask = reader.GetByte();
        if (NetworkManager.Role != NetRole.Client) return;
        if (mask != _overrideMask)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][pause] Host lifted pauses: mask={mask:X2}.");
        // The notice appears only when this machine's own bit is newly set.
        if ((mask & ~_overrideMask & (1 << Players.MySlot)) != 0)
            CoopSession.Notice(Ui.Loc.Msg("nt.host_unpaused"), 5f);
        _overrideMask = mask;
    }

    public static void OnPauseStateReceived(NetDataReader reader)
    {
        var reason = (PauseReason)reader.GetByte();
        byte from = PacketRouter.From;
        // The sender comes from PacketRouter.From, set around dispatch; a slot out of range or not
        // present is ignored.
        if (from >= Slots || !Players.IsPresent(from)) return;
        if (reason != Reasons[from])
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][pause] Slot {from} state {Reasons[from]} -> {reason}.");
        Reasons[from] = reason;
        // A new pause of that player is not covered by an earlier lift.
        if (NetworkManager.Role == NetRole.Host && reason != PauseReason.Pause && reason != PauseReason.LevelUp)
            SetOverride(from, false);
    }
}
