using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Ui;

namespace SoulstoneCoop.Net;

/// <summary>
/// Transport-agnostic since WS4d: sockets, Steam relay, or the simulated in-process link - everything
/// above deals in (writer, method) and byte slot ids, nothing asks which wire is underneath.
/// Multiplayer since WS5b: slot-aware connect/disconnect events so MasterManager and EnemyController
/// can add and remove remote players; the relay path already forwarded any sender to every client,
/// it just knew exactly one address.
/// </summary>
public static class NetworkManager
{
    public const int Port = 7777;
    public const float UnstableAfterSeconds = 2f;

    private const int SlotCount = 8;
    /// <summary>
    /// Never a real slot, since slots are below SlotCount. It marks a client that has no slot yet,
    /// and as the skip slot in Send it excludes nobody.
    /// </summary>
    private const byte NoSlot = 255;
    /// <summary>
    /// Leading byte of the packets this class builds. A relayed packet carries the origin slot as
    /// its second byte.
    /// </summary>
    private const byte RelayedPacket = 100;
    private const byte WelcomePacket = 102;
    private const byte PlayerLeftPacket = 103;

    public static NetRole Role { get; private set; } = NetRole.None;
    public static ITransport Transport { get; private set; }

    public static bool HasPeer => Transport?.HasPeer ?? false;
    public static System.Collections.Generic.IReadOnlyList<byte> PeerSlots =>
        (System.Collections.Generic.IReadOnlyList<byte>)Transport?.PeerSlots
        ?? System.Array.Empty<byte>();

    /// <summary>
    /// The configured player cap, clamped 2-8.
    /// </summary>
    public static int MaxPlayers => System.Math.Clamp(Plugin.MaxPlayers?.Value ?? 8, 2, 8);
    /// <summary>
    /// The host takes one seat. The default 8 leaves 7 clients, a configured 12 is cut to 8, and a
    /// configured 1 is raised to 2.
    /// </summary>
    public static int MaxClients => MaxPlayers - 1;

    public static NetStatus Status => Transport?.Status ?? _idleStatus;
    public static string LastError => Transport == null ? _idleError : Transport.LastError;

    /// <summary>
    /// LastError a host puts on a refusal card. This names the versions involved so there is
    /// something to compare. "old" stands in for a client that sent no version at all.
    /// </summary>
    internal static string VersionRefusal(string clientVersion) =>
        Ui.Loc.Msg("net.version", ("host", Plugin.HandshakeVersion), ("you", VersionOrOld(clientVersion)));

    internal static string FullRefusal() =>
        MaxPlayers > 2
            ? Ui.Loc.Msg("net.full", ("max", MaxPlayers))
            : Ui.Loc.Msg("net.has_partner");

    /// <summary>LastError on the client when the host refuses it.</summary>
    internal static string RefusedClientError(string clientVersion) =>
        Ui.Loc.Msg("net.refused_client", ("v", VersionOrOld(clientVersion)), ("mine", Plugin.HandshakeVersion));

    /// <summary>
    /// An empty version is shown as the old-client text.
    /// </summary>
    private static string VersionOrOld(string version) => version.Length > 0 ? version : Ui.Loc.Msg("net.old");
    public static string TargetAddress { get; private set; }

    private static NetStatus _idleStatus = NetStatus.Idle;
    private static string _idleError;

    // Unstable link (WS3 027 - tunnel/phone build feedback): a reliable send that cannot complete
    // turns the transport's magenta spinner on, and it never went away - no line, no marker, and
    // LiteNetLib's silence timeout is 15-30 s so the transport never declared the peer dead
    private static readonly bool[] _wasUnstable = new bool[SlotCount];
    /// <summary>
    /// Longest silence seen during the current unstable episode, reported when it ends.
    /// </summary>
    private static readonly float[] _worstSilence = new float[SlotCount];
    private static readonly System.Collections.Generic.List<byte> SlotScratch = new();
    private static int _sendErrors;
    /// <summary>
    /// Relay totals are only ever added to here, never reset.
    /// </summary>
    internal static int RelayedPackets;
    internal static int RelayedBytes;
    private static float _trafficTimer;

    /// <summary>
    /// Reused by every Relay and only ever grown. Each call overwrites it from the start.
    /// </summary>
    private static byte[] _relayBuffer = new byte[2048];

    // Per destination slot. "unreliable ~60-160 KB/s/player" was the audit's estimate - this is the
    // measurement (WS3e.4/WS4b)
    private static readonly long[] _upBytes = new long[SlotCount];
    private static readonly long[] _downBytes = new long[SlotCount];
    private static readonly int[] _upPackets = new int[SlotCount];
    private static readonly int[] _downPackets = new int[SlotCount];

    // ---- measured, not estimated (WS14 rule 2: pain points get a number) ----

    /// <summary>Round trip in ms, worst connected peer; -1 until one has been measured. Works over
    /// a tunnel (014: that was the point), so the pill can show it on every build.</summary>
    public static int PingMs
    {
        get
        {
            var t = Transport;
            if (t == null) return -1;
            // Starting at -1 means unmeasured peers (-1) never win, and no peers gives -1.
            int worst = -1;
            foreach (var slot in t.PeerSlots) worst = System.Math.Max(worst, t.PingMs(slot));
            return worst;
        }
    }

    /// <summary>Round trip in ms to one peer; -1 until measured or once the link is gone.</summary>
    public static int PingOf(byte slot) => Transport?.PingMs(slot) ?? -1;

    /// <summary>Seconds, worst connected peer, since anything arrived from them - any traffic, not
    /// only valid packets. 0 with nobody connected.</summary>
    public static float SilenceSeconds
    {
        get
        {
            var t = Transport;
            if (t == null) return 0f;
            float worst = 0f;
            foreach (var slot in t.PeerSlots) worst = System.Math.Max(worst, t.SilenceSeconds(slot));
            return worst;
        }
    }

    /// <summary>Seconds of silence from one peer.</summary>
    public static float SilenceOf(byte slot) => Transport?.SilenceSeconds(slot) ?? 0f;

    /// <summary>
    /// Link gone quiet while a peer is connected - nothing else for a player to interpret when
    /// "everything" freezes at once.
    /// </summary>
    public static bool Unstable => HasPeer && SilenceSeconds >= UnstableAfterSeconds;

    /// <summary>
    /// Reads 0 s, and so false, when there is no transport.
    /// </summary>
    public static bool IsUnstable(byte slot) => SilenceOf(slot) >= UnstableAfterSeconds;

    public static string Kind => Transport?.Kind;

    public static event System.Action<byte> PeerConnected;
    public static event System.Action<byte> PeerDisconnected;

    private static TransportCallbacks Callbacks() => new TransportCallbacks
    {
        Connected = OnTransportConnected,
        Disconnected = OnTransportDisconnected,
        Data = (reader, slot) => PacketRouter.Handle(reader, slot)
    };

    public static void StartHost()
    {
        // Any previous session is torn down first, raising its disconnects. The error is cleared
        // afterwards because Stop copies the old transport's error into it.
        Stop();
        _idleError = null;
        var t = LiteNetTransport.Host(Callbacks(), out string err);
        // A failed host leaves Transport null and Role None, with the reason in LastError.
        if (t == null) { _idleError = err; return; }
        Begin(t, NetRole.Host);
    }

    public static void StartClient(string address)
    {
        Stop();
        _idleError = null;
        TargetAddress = address;
        Begin(LiteNetTransport.Client(Callbacks(), address), NetRole.Client);
    }

    public static void StartSteamHost(ulong lobbyId)
    {
        Stop();
        _idleError = null;
        Begin(new SteamTransport(Callbacks(), lobbyId, 0), NetRole.Host);
    }

    public static void StartSteamClient(ulong lobbyId, ulong hostId)
    {
        Stop();
        _idleError = null;
        Begin(new SteamTransport(Callbacks(), lobbyId, hostId), NetRole.Client);
    }

    private static void Begin(ITransport t, NetRole role)
    {
        Transport = t;
        Role = role;
        // The host is always slot 0. A client has no slot until the host's welcome names one.
        Players.SetMySlot(role == NetRole.Client ? NoSlot : (byte)0);
    }

    public static void Stop()
    {
        var t = Transport;
        // With no transport there is nothing to stop, but role and players are still reset.
        if (t == null) { Role = NetRole.None; Players.ClearAll(); return; }
        // Captured now - Stop kills the transport and OnTransportDisconnected won't fire for them
        var connected = new System.Collections.Generic.List<byte>(t.PeerSlots);
        var role = Role;
        // Status and LastError fall back to these once Transport is null, so the last error stays
        // visible.
        _idleStatus = NetStatus.Idle;
        _idleError = t.LastError;
        // A throwing Stop must not skip the cleanup below.
        try { t.Stop(); }
        catch (System.Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop] Transport stop failed: {e.Message}"); }
        // Cleared before raising disconnects, so handlers already see no transport and HasPeer
        // false.
        Transport = null;

        if (connected.Count > 0)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Stopped with {connected.Count} peer(s) connected - running disconnect cleanup.");
            foreach (byte slot in connected) RaiseDisconnected(slot, role);
        }
        Players.ClearAll();
        Role = NetRole.None;
    }

    private static void OnTransportConnected(byte slot)
    {
        // The welcome is sent before MarkJoined and the PeerConnected handlers, so it is queued
        // ahead of anything they send. A client's only link is the host, slot 0.
        if (Role == NetRole.Host) { SendWelcome(slot); Players.MarkJoined(slot); }
        else Players.MarkJoined(0);
        try { PeerConnected?.Invoke(slot); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PeerConnected({slot}) handler: {e}"); }
    }

    private static void OnTransportDisconnected(byte slot)
    {
        // Host owns the lobby - everyone else gets told the slot is free (WS3d.4: under a 10 s
        // MZ.Close a silent transport drop stranded the UI on a dead build)
        if (Role == NetRole.Host)
        {
            // Layout: id, slot. Broadcast to every peer the transport still lists.
            var w = new NetDataWriter();
            w.Put(PlayerLeftPacket);
            w.Put(slot);
            Send(w, DeliveryMethod.ReliableOrdered);
        }
        RaiseDisconnected(slot, Role);
    }

    private static void RaiseDisconnected(byte slot, NetRole role)
    {
        try { PeerDisconnected?.Invoke(slot); }
        catch (System.Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] PeerDisconnected({slot}) handler: {e}"); }
        // A client that loses the host has lost the whole session.
        if (role == NetRole.Client) Players.ClearAll();
        else Players.MarkLeft(slot);
    }

    private static void SendWelcome(byte slot)
    {
        // Layout: id, new slot, player cap, count, then the other slots. Slot 3 joining beside 1
        // and 2 with cap 4 sends WelcomePacket, 3, 4, 2, 1, 2.
        var w = new NetDataWriter();
        w.Put(WelcomePacket);
        w.Put(slot);
        w.Put((byte)MaxPlayers);
        var others = new System.Collections.Generic.List<byte>();
        foreach (byte s in PeerSlots) if (s != slot) others.Add(s);
        w.Put((byte)others.Count);
        foreach (byte s in others) w.Put(s);
        SendTo(slot, w, DeliveryMethod.ReliableOrdered);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][players] Welcome sent to slot {slot} (others: {string.Join(",", others)}).");
    }

    internal static void OnWelcome(NetDataReader r)
    {
        // Fields are read before the role check so the whole packet is consumed either way.
        byte mine = r.GetByte();
        byte cap = r.GetByte();
        int count = r.GetByte();
        var others = new System.Collections.Generic.List<byte>();
        for (int i = 0; i < count; i++) others.Add(r.GetByte());
        if (Role != NetRole.Client) return;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][players] Welcome: I'm slot {mine} of up to {cap} (others: {string.Join(",", others)}).");
        Players.SetMySlot(mine);
        Players.SetSessionMax(cap);
        foreach (byte s in others) Players.MarkJoined(s);
    }

    internal static void OnPlayerLeft(NetDataReader r)
    {
        byte slot = r.GetByte();
        // Slot 0 is the host. Losing it arrives as a transport disconnect instead.
        if (Role != NetRole.Client || slot == 0) return;
        Players.MarkLeft(slot);
    }

    public static void PollEvents()
    {
        var t = Transport;
        if (t == null) return;
        t.Poll();
        // A handshake refusal asks the manager to stop (so the pill stops saying Connecting) -
        // but only if the transport is still the one that asked, never a newer attempt
        if (t.WantsStop && ReferenceEquals(Transport, t))
        {
            // Captured before Stop, which resets the idle status to Idle. Only a rejection is put
            // back, so the refusal stays shown.
            var s = t.Status;
            Stop();
            if (s == NetStatus.Rejected) _idleStatus = NetStatus.Rejected;
        }
        // Also runs after a Stop above. With no transport every slot reads as disconnected, which
        // closes any open unstable episode.
        LogStability();
        LogTraffic();
    }

    /// <summary>Unstable starts logged once per episode, with the silence it ended at and over what
    /// transport - so "everything froze" says what era it was in, not just that it froze (WS9f.4).</summary>
    private static void LogStability()
    {
        var t = Transport;
        for (byte slot = 0; slot < SlotCount; slot++)
        {
            bool connected = false;
            if (t != null)
                foreach (byte s in t.PeerSlots) if (s == slot) { connected = true; break; }
            float silence = connected ? t.SilenceSeconds(slot) : 0f;
            bool unstable = connected && silence >= UnstableAfterSeconds;
            if (unstable && silence > _worstSilence[slot]) _worstSilence[slot] = silence;
            if (unstable != _wasUnstable[slot])
            {
                _wasUnstable[slot] = unstable;
                if (unstable) Plugin.StaticLog.LogWarning($"[SoulstoneCoop][net] Link unstable: nothing from slot {slot} for {silence:F1}s ({Kind}).");
                else { Plugin.StaticLog.LogInfo($"[SoulstoneCoop][net] Link to slot {slot} back after {_worstSilence[slot]:F1}s of silence (connected={connected})."); _worstSilence[slot] = 0; }
            }
        }
    }

    public static void Send(NetDataWriter writer, DeliveryMethod method) => SendExcept(NoSlot, writer, method);
    public static void SendTo(byte slot, NetDataWriter writer, DeliveryMethod method)
    {
        var t = Transport;
        if (t == null) return;
        SendOne(t, slot, writer.Data, writer.Length, method);
    }
    public static void SendExcept(byte skip, NetDataWriter writer, DeliveryMethod method)
        => SendBytesExcept(skip, writer.Data, writer.Length, method);

    private static void SendBytesExcept(byte skip, byte[] data, int length, DeliveryMethod method)
    {
        var t = Transport;
        if (t == null) return;
        // Reused list - this runs per packet per frame on the relay path
        SlotScratch.Clear();
        SlotScratch.AddRange(t.PeerSlots);
        foreach (byte slot in SlotScratch)
            if (slot != skip) SendOne(t, slot, data, length, method);
    }

    private static void SendOne(ITransport t, byte slot, byte[] data, int length, DeliveryMethod method)
    {
        // Counted before sending, so failed sends still show as up traffic. Slots outside the
        // arrays are sent to but not counted.
        if (slot < SlotCount) { _upBytes[slot] += length; _upPackets[slot]++; }
        // The error counter is never reset, so only the first ten failures of the process are
        // logged.
        try { t.Send(slot, data, length, method); }
        // One log abandons the rest of the batch - budget it
        catch (System.Exception e) { if (_sendErrors++ < 10) Plugin.StaticLog.LogError($"[SoulstoneCoop] Send of packet {(length > 0 ? data[0] : -1)} ({length} B, {method}) to slot {slot} failed: {e.Message}"); }
    }

    /// <summary>
    /// Host side: forward a client's packet, unchanged, to every OTHER client.
    /// The host is the only machine with links to both ends, so without this nobody sees anyone.
    /// </summary>
    internal static void Relay(byte origin, byte[] data, int offset, int length, DeliveryMethod method)
    {
        if (Role != NetRole.Host || length <= 0) return;
        // Prefix the origin so receivers know who it belongs to
        int total = length + 2;
        // Grows to the larger of the need and double the current size, so 2048 holding 3000 bytes
        // becomes 4096.
        if (_relayBuffer.Length < total) _relayBuffer = new byte[System.Math.Max(total, _relayBuffer.Length * 2)];
        _relayBuffer[0] = RelayedPacket;
        _relayBuffer[1] = origin;
        System.Buffer.BlockCopy(data, offset, _relayBuffer, 2, length);
        // The origin is skipped so a client never gets its own packet back.
        SendBytesExcept(origin, _relayBuffer, total, method);
        RelayedPackets++;
        RelayedBytes += total;
    }

    /// <summary>
    /// Directed relay: a client's question about another client's enemy goes to that one client
    /// only, with the origin intact so its answer finds its way back through this host. Never
    /// flooded - there is no reason for or benefit in a third client sending it (joint audit 019,
    /// NET-2).
    /// </summary>
    internal static void SendRelayedTo(byte to, byte origin, NetDataWriter inner, DeliveryMethod method)
    {
        var t = Transport;
        if (Role != NetRole.Host || t == null || inner.Length <= 0) return;
        // Same framing as Relay, but built in a fresh writer rather than the shared relay buffer.
        var w = new NetDataWriter();
        w.Put(RelayedPacket);
        w.Put(origin);
        w.Put(inner.Data, 0, inner.Length);
        SendOne(t, to, w.Data, w.Length, method);
    }

    /// <summary>Every packet counted at its slot - relayed and relay-bound one-on-one as well as
    /// the little that still arrives self-addressed.</summary>
    internal static void CountReceived(byte slot, int length)
    {
        // Out-of-range slots are ignored so the per-slot arrays stay in bounds.
        if (slot >= SlotCount) return;
        _downBytes[slot] += length;
        _downPackets[slot]++;
    }

    private static void LogTraffic()
    {
        // Unscaled time, so pausing or slowing the game does not stretch the window.
        _trafficTimer += UnityEngine.Time.unscaledDeltaTime;
        if (_trafficTimer < 5f) return;
        // Rates are divided by the real window, which is at least 5 s. 51200 bytes over 5 s logs
        // 10.0 KB/s.
        float s = _trafficTimer;
        _trafficTimer = 0;
        if (HasPeer)
        {
            var per = new System.Collections.Generic.List<string>();
            long bytes = 0;
            long downBytes = 0;
            foreach (byte slot in PeerSlots)
            {
                per.Add($"{slot}: up {_upBytes[slot] / s / 1024f:F1} KB/s ({_upPackets[slot] / s:F0} pkt/s) down {_downBytes[slot] / s / 1024f:F1} KB/s ({_downPackets[slot] / s:F0} pkt/s)");
                bytes += _upBytes[slot];
                downBytes += _downBytes[slot];
            }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][net] {Role} total up {bytes / s / 1024f:F1} KB/s down {downBytes / s / 1024f:F1} KB/s | {string.Join(" | ", per)}");
        }
        // Cleared even with no peer, so counts from an unlogged window never spill into the next.
        System.Array.Clear(_upBytes, 0, _upBytes.Length);
        System.Array.Clear(_downBytes, 0, _downBytes.Length);
        System.Array.Clear(_upPackets, 0, _upPackets.Length);
        System.Array.Clear(_downPackets, 0, _downPackets.Length);
    }
}
