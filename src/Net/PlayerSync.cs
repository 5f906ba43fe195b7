/*
 * Keeps remote players' ghosts in step with their owners and sends the local player's own
 * position, facing and dash state. Tick runs each frame: it first moves and animates every ghost
 * from its buffered samples, then, when a peer is connected, sends dash changes at once and a
 * position snapshot every 0.05 s. A client sends only its own state; the host keeps each client's
 * latest state in a per-slot Motion and relays each fresh one together with its own. Received
 * positions are time-stamped into a buffer that ghosts replay 0.1 s behind, and dash events are
 * delayed by the same amount to stay aligned.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using UnityEngine;

namespace SoulstoneCoop.Net;

/// <summary>
/// One snapshot of a player: position, yaw about the vertical axis only, and the sender's clock
/// reading in milliseconds.
/// </summary>
public struct PlayerTransformState
{
    public Vector3 Position;
    
    public float RotationY;
    
    public uint SentMs;

    /// <summary>
    /// Writes four floats then a uint in a fixed order; Deserialize reads them back in exactly this
    /// order, so the two must change together.
    /// </summary>
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(Position.x);
        writer.Put(Position.y);
        writer.Put(Position.z);
        writer.Put(RotationY);
        writer.Put(SentMs);
    }

    public static PlayerTransformState Deserialize(NetDataReader reader) => new()
    {
        Position = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat()),
        RotationY = reader.GetFloat(),
        SentMs = reader.GetUInt()
    };
}

public static partial class PlayerSync
{
    /// <summary>
    /// 0.05 s between snapshots gives at most about 20 position packets per second.
    /// </summary>
    const float SendIntervalSeconds = 0.05f; 
    /// <summary>
    /// Ghosts are drawn this far in the past so that two samples usually surround the render time
    /// and can be interpolated.
    /// </summary>
    const float InterpDelay = 0.10f;
    /// <summary>
    /// Caps how far past the newest sample a ghost is extrapolated when packets stop.
    /// </summary>
    const float MaxExtrapolation = 0.15f; 
    /// <summary>
    /// A jump of more than 8 units between consecutive samples counts as a teleport and clears the
    /// buffer, instead of sliding the ghost across the gap.
    /// </summary>
    const float TeleportDistance = 8f; 
    
    /// <summary>
    /// Accumulates frame time until the next snapshot; it is reset to zero when a snapshot goes
    /// out, so any surplus past 0.05 s is dropped.
    /// </summary>
    static float _timeSinceLastSend;
    public static int SentCount;
    public static int ReceivedCount;

    /// <summary>
    /// Per-slot replay state: the received sample buffer, the animators and trail bound to the
    /// current ghost, and the dash timeline.
    /// </summary>
    sealed class Motion
    {
        public readonly List<Sample> Buffer = [];
        public readonly RemoteClock Clock = new();
        /// <summary>
        /// On the host, the last state received from this slot's client; LatestFresh marks it as
        /// not yet relayed to the others.
        /// </summary>
        public PlayerTransformState Latest;
        public bool LatestFresh;
        /// <summary>
        /// Pointer of the ghost whose animators were collected; a different pointer tells Animate
        /// that the ghost was rebuilt.
        /// </summary>
        public IntPtr AnimGhostPtr = IntPtr.Zero;
        public Animator[] Animators;
        public Vector3 LastGhostPos;
        public bool HasLastGhostPos;
        public bool AnimErrorLogged;
        public bool Dashing;
        public float DashingSince;
        public readonly List<DashEvent> DashEvents = [];
        public float SpeedEstimate;
        public float SmoothSpeed;
        public GhostDashTrail Trail;
    }
    /// <summary>
    /// Keyed by slot; MotionOf creates entries on first use and the Left handler removes them.
    /// </summary>
    static readonly Dictionary<byte, Motion> Motions = [];
    static Motion MotionOf(byte slot)
    {
        if (!Motions.TryGetValue(slot, out var m)) Motions[slot] = m = new Motion();
        return m;
    }
    
    static bool _hooked;
    /// <summary>
    /// Subscribes to Players.Left once, so a departing slot's trail is disposed and its Motion
    /// dropped, and a later player in the same slot starts clean.
    /// </summary>
    static void EnsureHooked()
    {
        if (_hooked) return;
        _hooked = true;
        Players.Left += slot =>
        {
            if (Motions.TryGetValue(slot, out var m)) m.Trail?.Dispose();
            Motions.Remove(slot);
        };
    }

    public static void Tick(float deltaTime)
    {
        EnsureHooked();
        
        // Ghosts are updated before the peer check, so they keep replaying from their buffers
        // without a peer. Remotes without a Motion have never received anything and are skipped.
        foreach (var r in CoopSession.Remotes)
        {
            if (r.Ghost == null || !Motions.TryGetValue(r.Slot, out var m)) continue;
            try { ApplyGhost(r, m, deltaTime); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][sync] ApplyGhost({r.Slot}): {e.Message}"); }
        }

        if (!NetworkManager.HasPeer) return;

        // Dash changes are checked every frame, not at the snapshot rate, so a short dash is not
        // missed between snapshots.
        var localEntity = GameState.LocalPlayerEntity;
        if (localEntity != null)
            try { SendDashIfChanged(localEntity); }
            catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][sync] Dash state: {e.Message}"); }

        _timeSinceLastSend += deltaTime;
        if (_timeSinceLastSend < SendIntervalSeconds) return;
        _timeSinceLastSend = 0f;
        
        var entity = GameState.LocalPlayerEntity;
        // Without a local entity the host can still relay clients' states, while a client has
        // nothing to send.
        bool haveLocal = entity != null; 
        PlayerTransformState local = new();
        if (haveLocal)
        {
            var t = entity!.gameObject.transform;
            local = new PlayerTransformState
            {
                Position = t.position,
                RotationY = t.eulerAngles.y,
                SentMs = RemoteClock.NowMs()
            };
        }

        var writer = new NetDataWriter();
        if (NetworkManager.Role == NetRole.Host)
        {
            // Entries are counted first because the count byte precedes them; with no local entity
            // and nothing fresh, no packet goes out. Example: the host's own state plus two fresh
            // clients gives 3 entries.
            int count = (haveLocal ? 1 : 0);
            foreach (var kv in Motions) if (kv.Value.LatestFresh) count++;
            if (count == 0) return;

            writer.Put(PacketType.PlayersState);
            writer.Put((byte)count);
            if (haveLocal)
            {
                writer.Put(Players.HostSlot);
                local.Serialize(writer);
            }
            foreach (var kv in Motions)
            {
                if (!kv.Value.LatestFresh) continue;
                // Cleared as it is written, so each received client state is relayed at most once.
                kv.Value.LatestFresh = false;
                writer.Put(kv.Key);
                kv.Value.Latest.Serialize(writer);
            }
        }
        else
        {
            if (!haveLocal) return;
            writer.Put(PacketType.PlayerState);
            local.Serialize(writer);
        }
        // Sequenced delivery drops a snapshot that arrives after a newer one; a lost snapshot is
        // simply replaced by the next.
        NetworkManager.Send(writer, DeliveryMethod.Sequenced);
        SentCount++;
    }

    /// <summary>
    /// Used for a rebuilt ghost: empties its buffer and pending dashes, resets the clock, and nulls
    /// Animators so the next Animate collects them again and builds a new trail.
    /// </summary>
    public static void ResetForNewGhost(RemotePlayer r)
    {
        var m = MotionOf(r.Slot);
        m.Buffer.Clear();
        m.Clock.Reset();
        m.HasLastGhostPos = false;
        m.Animators = null; m.AnimGhostPtr = IntPtr.Zero;
        m.DashEvents.Clear();
        m.Dashing = false;
        m.Trail?.Dispose();
        m.Trail = null;
        r.PositionsReceived = 0;
    }
    
    static readonly int ForwardMovement = Animator.StringToHash("ForwardMovement");
    static readonly int SidewaysMovement = Animator.StringToHash("SidewaysMovement");
    static readonly int OnGround = Animator.StringToHash("OnGround");
    static readonly int Dash = Animator.StringToHash("Dash");

    /// <summary>
    /// Last dash state sent; it starts false, so nothing is sent until the first dash begins.
    /// </summary>
    static bool _lastSentDash;
    
    /// <summary>
    /// Unscaled time at which the local dash last ended; the initial -100 places it far in the
    /// past.
    /// </summary>
    internal static float LastLocalDashEnd = -100f;
    
    const float MaxDashSeconds = 1.5f;
    
    static void SendDashIfChanged(Entity local)
    {
        var character = local._character;
        bool dashing = character != null && character.IsDashing();
        // Only changes are sent, reliably and in order: one packet when a dash starts and one when
        // it ends.
        if (dashing == _lastSentDash) return;
        _lastSentDash = dashing;
        if (!dashing) LastLocalDashEnd = Time.unscaledTime;

        var writer = new NetDataWriter();
        writer.Put(PacketType.DashState);
        writer.Put(dashing);
        NetworkManager.Send(writer, DeliveryMethod.ReliableOrdered);
        if (dashing) DashesSent++;
    }

    public static int DashesSent;
    
    public static int DashesReceived;

    struct DashEvent { public float At; public bool On; }

    /// <summary>
    /// Each event is scheduled InterpDelay after arrival so the ghost's dash starts at the matching
    /// point of its delayed movement. Only the 16 newest events are kept.
    /// </summary>
    public static void OnDashStateReceived(NetDataReader reader)
    {
        bool dashing = reader.GetBool();
        byte from = PacketRouter.From;
        if (!Players.IsPresent(from)) return;
        if (dashing) DashesReceived++;
        var events = MotionOf(from).DashEvents;
        events.Add(new DashEvent { At = Time.unscaledTime + InterpDelay, On = dashing });
        if (events.Count > 16) events.RemoveAt(0);
    }
    
    /// <summary>
    /// Applies every event whose time has come, oldest first, and returns whether the ghost dashes
    /// now. DashingSince is set only on an off-to-on change, and a dash older than 1.5 s ends even
    /// without an off event.
    /// </summary>
    static bool UpdateGhostDash(Motion m)
    {
        float now = Time.unscaledTime;
        while (m.DashEvents.Count > 0 && m.DashEvents[0].At <= now)
        {
            bool isOn = m.DashEvents[0].On;
            m.DashEvents.RemoveAt(0);
            if (isOn && !m.Dashing) m.DashingSince = now;
            m.Dashing = isOn;
        }
        if (m.Dashing && now - m.DashingSince > MaxDashSeconds) m.Dashing = false;
        return m.Dashing;
    }

    public static void OnPlayerStateReceived(NetDataReader reader)
    {
        // The payload is read before the role check, so it is consumed whatever the role.
        var state = PlayerTransformState.Deserialize(reader);
        // Only the host takes single-player states: it stores the state for relaying in the next
        // Tick and also replays it on its own ghost of the sender.
        if (NetworkManager.Role != NetRole.Host) return;
        byte from = PacketRouter.From;
        var m = MotionOf(from);
        m.Latest = state;
        m.LatestFresh = true;
        AddSample(from, state);
    }

    public static void OnPlayersStateReceived(NetDataReader reader)
    {
        // Every entry is read even when skipped, which keeps the reader aligned on the next entry.
        // A client skips its own slot and any slot not marked present.
        int count = reader.GetByte();
        for (int i = 0; i < count; i++)
        {
            byte slot = reader.GetByte();
            var state = PlayerTransformState.Deserialize(reader);
            if (NetworkManager.Role != NetRole.Client || slot == Players.MySlot || !Players.IsPresent(slot)) continue;
            AddSample(slot, state);
        }
    }
    
    /// <summary>
    /// Turns a received state into a time-stamped sample for the slot's ghost; a slot without a
    /// RemotePlayer is ignored.
    /// </summary>
    static void AddSample(byte slot, PlayerTransformState state)
    {
        var r = CoopSession.Get(slot);
        if (r == null) return;
        var m = MotionOf(slot);

        ReceivedCount++;
        r.PositionsReceived++;
        r.LastPosition = state.Position;

        float now = Time.unscaledTime;
        bool useSenderClock = Plugin.SenderClock.Value;
        // With the sender-clock option the sample time is the sender's send time mapped to local
        // time, so network jitter does not distort the spacing; otherwise it is the arrival time.
        float t = useSenderClock 
            ? (float)m.Clock.ToLocal(state.SentMs, now) 
            : now;
        var buffer = m.Buffer;
        if (buffer.Count > 0)
        {
            var back = buffer[^1];
            var delta = back.Pos - state.Position;
            // Squared distances avoid a square root: the 8-unit limit becomes 64.
            if (delta.sqrMagnitude > TeleportDistance * TeleportDistance) buffer.Clear();
        }
        // Mapped sender times can repeat or go backwards; moving each 1 ms past the previous keeps
        // times strictly increasing, which the interpolation search relies on.
        if (useSenderClock && buffer.Count > 0 && t <= buffer[^1].T) t = buffer[^1].T + 0.001f;
        // After adding, samples older than one second are dropped, but at least two stay so
        // extrapolation still has a velocity.
        buffer.Add(new Sample { T = t, Pos = state.Position, Yaw = state.RotationY });
        while (buffer.Count > 2 && buffer[0].T < now - 1.0f) buffer.RemoveAt(0);
        
        // One sample means the buffer was empty or just cleared by a teleport, so the ghost is
        // snapped there at once and its speed history reset.
        if (buffer.Count == 1) Place(r, m, state.Position, state.RotationY, snap: true);
    }

    struct Sample { public float T; public Vector3 Pos; public float Yaw; }

    static void ApplyGhost(RemotePlayer r, Motion m, float dt)
    {
        var buffer = m.Buffer;
        if (buffer.Count == 0) return;

        // Sample times and render time share the unscaled clock, so the ghost runs exactly
        // InterpDelay behind.
        float renderTime = Time.unscaledTime - InterpDelay;

        Vector3 pos;
        float yaw;
        Sample oldest = buffer[0];
        Sample newest = buffer[^1];

        if (buffer.Count == 1 || renderTime <= oldest.T)
        {
            // Only one sample, or the render time lies before the oldest sample: hold at the edge.
            pos = oldest.Pos;
            yaw = oldest.Yaw;
            if (buffer.Count == 1) (pos, yaw) = (newest.Pos, newest.Yaw);
        }
        else if (renderTime >= newest.T)
        {
            // Ran out of samples because of lag: keep the ghost moving on its last course.
            // Velocity from the last two samples; the extrapolation time is capped.
            var prev = buffer[^2];
            // The 0.001 floor keeps the division finite. Example: prev x=0 at T=1.00 and newest
            // x=0.5 at T=1.05 give 10 units/s; at render time 1.30 the lead is capped at 0.15,
            // placing x at 2.0.
            float span = Mathf.Max(0.001f, newest.T - prev.T);
            float ahead = Mathf.Min(renderTime - newest.T, MaxExtrapolation);
            pos = newest.Pos + (newest.Pos - prev.Pos) / span * ahead;
            yaw = newest.Yaw;
        }
        else
        {

            // Searches back from the second newest sample for the last one at or before render
            // time. Example: T=1.00, 1.05, 1.10 and render time 1.07 pick a=1.05, b=1.10, k=0.4.
            int i = buffer.Count - 2;
            while (i > 0 && buffer[i].T > renderTime) i--;
            var a = buffer[i];
            var b = buffer[i + 1];
            float k = Mathf.Clamp01((renderTime - a.T) / Mathf.Max(0.001f, b.T - a.T));
            pos = Vector3.Lerp(a.Pos, b.Pos, k);
            // LerpAngle takes the short way round, so 350 to 10 degrees passes through 0 rather
            // than 180.
            yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, k);
        }

        Place(r, m, pos, yaw, snap: false);
        Animate(r, m, dt);
    }
    
    static void Place(RemotePlayer r, Motion m, Vector3 pos, float yaw, bool snap)
    {
        var ghost = r.Ghost;
        if (ghost == null) return;

        var t = ghost.transform;
        t.position = pos;
        t.eulerAngles = new Vector3(0f, yaw, 0f);
        // A snap breaks the frame-to-frame speed estimate, so the next Animate takes zero
        // movement.
        if (snap) m.HasLastGhostPos = false;
    }

    /// <summary>
    /// Below this smoothed speed (units/s) the ghost stands: the interpolation's small jitter does
    /// not make it walk on the spot.
    /// </summary>
    const float MoveThreshold = 0.2f;

    /// <summary>
    /// Animates the ghost from its displayed motion: the walk blend from the frame-to-frame
    /// movement relative to its facing, OnGround, Dash from the partner's delayed dash events, and
    /// the dash afterimages. Animators and trail are taken again when the ghost was rebuilt.
    /// </summary>
    static void Animate(RemotePlayer r, Motion m, float dt)
    {
        var ghost = r.Ghost;
        if (ghost == null || dt <= 0f) return;

        if (m.Animators == null || m.AnimGhostPtr != ghost.Pointer)
        {
            m.AnimGhostPtr = ghost.Pointer;
            m.Animators = ghost.GetComponentsInChildren<Animator>(true);
            m.HasLastGhostPos = false;
            // A rebuilt ghost may be another character, whose accent colour the trail carries.
            m.Trail?.Dispose();
            m.Trail = new GhostDashTrail(r.Slot, r.Info.CharacterId);
        }

        var t = ghost.transform;
        Vector3 pos = t.position;
        // Zero on the first frame after a snap or a rebuild, so a jump reads as no movement.
        Vector3 v = m.HasLastGhostPos ? (pos - m.LastGhostPos) / dt : Vector3.zero;
        m.LastGhostPos = pos;
        m.HasLastGhostPos = true;
        v.y = 0f;
        // Only horizontal speed counts, since y was zeroed; the smoothing weight 1-exp(-10·dt) is
        // about 0.15 per frame at 60 fps.
        m.SpeedEstimate = v.magnitude;
        // About a tenth of a second to follow a change, whatever the frame rate.
        m.SmoothSpeed = Mathf.Lerp(m.SmoothSpeed, m.SpeedEstimate, 1f - Mathf.Exp(-dt * 10f));

        // Full input while moving, in the ghost's own frame: forward along its facing, sideways
        // across it; the animator's own damping smooths the turns.
        Vector3 local = m.SmoothSpeed > MoveThreshold && m.SpeedEstimate > 0.001f
            ? t.InverseTransformDirection(v / m.SpeedEstimate)
            : Vector3.zero;
        // Dash events are consumed here, so they advance only while the ghost has samples and is
        // drawn.
        bool dashing = UpdateGhostDash(m);

        foreach (var a in m.Animators)
        {
            try
            {
                if (a == null || !a.isActiveAndEnabled) continue;
                // Inputs are clamped to -1..1, and the 0.1 damping time with dt lets the animator
                // ease toward them.
                a.SetFloat(ForwardMovement, Mathf.Clamp(local.z, -1f, 1f), 0.1f, dt);
                a.SetFloat(SidewaysMovement, Mathf.Clamp(local.x, -1f, 1f), 0.1f, dt);
                // OnGround is always set true.
                a.SetBool(OnGround, true);
                a.SetBool(Dash, dashing);
            }
            catch (Exception e)
            {
                // Logged once per ghost; the other animators still run.
                if (!m.AnimErrorLogged)
                {
                    m.AnimErrorLogged = true;
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][sync] Ghost {r.Slot} animator: {e.Message}");
                }
            }
        }

        // The trail follows the model animator's transform when there is one, otherwise the ghost
        // root.
        var model = r.ModelAnimator != null ? r.ModelAnimator.transform : t;
        m.Trail.Update(t, model, dashing, m.SmoothSpeed);
    }
    
    /// <summary>
    /// Debug text of each slot's raw speed, such as "slot1:3.25 slot2:0.00".
    /// </summary>
    internal static string TestSpeeds()
        => string.Join(" ", System.Linq.Enumerable.Select(Motions, kv => $"slot{kv.Key}:{kv.Value.SpeedEstimate:0.00}"));
}
