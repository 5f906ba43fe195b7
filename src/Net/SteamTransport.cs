using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Steam;

namespace SoulstoneCoop.Net;

/// <summary>
/// La red del juego sobre Steam (SteamNetworkingMessages): los mismos protocolos que en LAN, con cada peer identificado por su
/// SteamID. El host reparte slots hasta <see cref="NetworkManager.MaxPlayers"/> y el Hello/Accept de este transporte sustituye al
/// handshake de ENet. Dos canales:
///   - ch 0: paquetes propios del transporte y todo lo que no es Sequenced (fiable o no según su DeliveryMethod);
///   - ch 1: Sequenced, con un contador de dos bytes delante que descarta lo más viejo que lo ya visto.
/// </summary>
public sealed partial class SteamTransport : ITransport
{
    /// <summary>
    /// This scratch buffer caps sequenced payloads at 2046 bytes and is reused by every Send, with
    /// no locking.
    /// </summary>
    private readonly byte[] _scratch = new byte[2048];
    private readonly nint[] _batchStore = new nint[64];
    private const string ConnectionKey = "soulstonecoop-v2";
    private const int ChannelMain = 0, ChannelSequenced = 1;
    private const float HelloInterval = 1f, ConnectTimeout = 30f, PingInterval = 1f, SilenceTimeout = 30f, LoadingSilenceTimeout = 45f;
    // Margen para el Hello de alguien que el lobby todavía no lista como miembro.
    private const float NotMemberGrace = 10f;

    public string Kind => "Steam";
    public NetStatus Status { get; private set; }
    public string? LastError { get; private set; }
    public bool WantsStop { get; private set; }
    public bool DropRecoverable { get; private set; }
    public bool HasPeer => _byId.Count > 0;
    public IReadOnlyList<byte> PeerSlots => _slots.Connected;
    public int PingMs(byte slot) => _bySlot.TryGetValue(slot, out var p) ? p.PingMs : -1;
    public float SilenceSeconds(byte slot) => _bySlot.TryGetValue(slot, out var p) ? UnityEngine.Time.unscaledTime - p.LastHeard : 0f;

    private SimSendQueue? _sim;              // Simulación de red (solo con NETSIM): retraso/mermas/corte sobre lo que sale
    private readonly SimSendQueue.SendNow _sendNow;
    private readonly TransportCallbacks _cb;
    private readonly bool _isHost;
    private readonly ulong _lobby, _hostId;
    private readonly nint _msgs;
    private readonly Dictionary<ulong, float> _notMemberSince = new();
    private static SteamTransport? _current;

    private float _helloTimer, _connectElapsed;
    /// <summary>
    /// The session is never 0, so it can never match the 0 read from a Hello that lacks one.
    /// </summary>
    private readonly uint _session = (uint)new Random().Next(1, int.MaxValue);
    private readonly Dictionary<ulong, Peer> _byId = new();
    private readonly Dictionary<byte, Peer> _bySlot = new();
    private readonly SlotTable _slots = new();

    public SteamTransport(TransportCallbacks cb, ulong lobby, ulong hostId)
    {
        _cb = cb; _lobby = lobby; _isHost = hostId == 0; _hostId = hostId;
        // If this returns zero, Poll does nothing and SendRaw sends nothing.
        _msgs = SteamNative.SteamAPI_SteamNetworkingMessages_SteamAPI_v002();
        _sendNow = SendRaw;
        if (NetSim.Enabled)
        {
            _sim = new SimSendQueue();
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][netsim] Steam transport: simulating {NetSim.Describe(false)} on outgoing messages.");
        }
        _current = this;
        Status = _isHost ? NetStatus.Hosting : NetStatus.Connecting;
        Plugin.StaticLog.LogInfo(_isHost
            ? $"[SoulstoneCoop][steam] Steam host up on lobby {lobby} (mod {Plugin.HandshakeVersion}, up to {NetworkManager.MaxPlayers} players)."
            : $"[SoulstoneCoop][steam] Connecting to host {hostId} over Steam (mod {Plugin.HandshakeVersion}).");
        if (!_isHost) SendHello();                  // no esperamos al primer Poll: el handshake sale de inmediato
    }

    public void Poll()
    {
        if (_msgs == IntPtr.Zero) return;
        // Held messages are pumped and both channels drained before the timers run, so anything
        // received this frame refreshes LastHeard before the silence check.
        _sim?.Pump(_sendNow);
        SelfTestTick();
        Receive(ChannelMain);
        Receive(ChannelSequenced);

        float dt = UnityEngine.Time.unscaledDeltaTime;
        // A client resends Hello every second until a peer exists, and gives up after 30 s.
        if (!_isHost && _byId.Count == 0 && !WantsStop)
        {
            _connectElapsed += dt;
            _helloTimer += dt;
            if (_connectElapsed >= ConnectTimeout) { Fail(NetStatus.Idle, Ui.Loc.Msg("net.no_reply_steam")); return; }
            if (_helloTimer >= HelloInterval) { _helloTimer = 0f; SendHello(); }
        }

        // Los que están en partida con el host: si vuelven con un Hello antes de que el lobby los liste, pasan sin esperar.
        // Fuera de partida la lista se vacía.
        if (_isHost && !CoopSession.LocalInRun && RunPlayers.Count > 0) RunPlayers.Clear();

        if (_byId.Count > 0)
        {
            bool localLoading = CoopSession.LocalLoading;
            _gone.Clear();
            foreach (var p in _byId.Values)
            {
                // Every connected id is remembered while in a run, so a player who drops can be
                // admitted again before the lobby lists them.
                if (_isHost && CoopSession.LocalInRun) RunPlayers.Add(p.Id);
                p.PingTimer += dt;
                if (p.PingTimer >= PingInterval)
                {
                    p.PingTimer = 0f;
                    var ping = new NetDataWriter(); ping.Put((byte)T.Ping); ping.Put(NowMs());
                    Out(p.Id, ping.Data, ping.Length, 1, ChannelMain);
                }
                bool quiet = localLoading || CoopSession.ChangingScene(p.Slot);
                // The limit is 45 s while we or this peer are changing scene, otherwise 30 s.
                if (UnityEngine.Time.unscaledTime - p.LastHeard > (quiet ? LoadingSilenceTimeout : SilenceTimeout)) _gone.Add(p);
                else
                {
                    // El estado de la sesión, cada segundo: cerrada por el otro extremo es una baja; con problema local se reabre.
                    p.SessionTimer += dt;
                    if (p.SessionTimer >= 1f)
                    {
                        p.SessionTimer = 0f;
                        int state = SessionState(p.Id);
                        if (state == 4)
                        {
                            _gone.Add(p); LastGoneReason = Ui.Loc.Msg("net.peer_closed");
                        }
                        else if (state == 5)
                            ResetSession(p);
                    }
                }
            }
            // On a client, PeerGone sets WantsStop, and the remaining entries are not processed.
            foreach (var p in _gone) { PeerGone(p, LastGoneReason ?? Ui.Loc.Msg("net.lost_timeout"), recoverable: true); LastGoneReason = null; if (WantsStop) return; }
        }
    }
    private readonly List<Peer> _gone = new();
    private string? LastGoneReason;

    // --- Entrada ---

    /// <summary>
    /// Everything waiting on one channel, in arrival order, batch after batch until a batch comes
    /// back short. The whole batch goes back to Steam after it was handled, also when a handler
    /// threw; the handlers work on copies, so nothing keeps pointing into a released message.
    /// </summary>
    private unsafe void Receive(int channel)
    {
        int n;
        do
        {
            fixed (nint* batch = _batchStore)
                n = SteamNative.SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(_msgs, channel, batch, _batchStore.Length);
            if (n <= 0) return;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    // SteamNetworkingMessage_t: data pointer, size, and the sender's identity.
                    byte* msg = (byte*)_batchStore[i];
                    byte* data = *(byte**)(msg + SteamNative.MsgData);
                    int size = *(int*)(msg + SteamNative.MsgSize);
                    ulong from = SteamNative.IdentitySteamId(msg + SteamNative.MsgPeer);
                    // An empty message has no type byte to route by.
                    if (size > 0 && data != null) OnMessage(from, channel, data, size);
                }
            }
            finally
            {
                for (int i = 0; i < n; i++) SteamNative.SteamAPI_SteamNetworkingMessage_t_Release(_batchStore[i]);
            }
        }
        while (n == _batchStore.Length);   // a full batch: there may be more
    }

    /// <summary>The native bytes as a managed array, which outlives the message it came from.</summary>
    private static unsafe byte[] Copy(byte* data, int size)
    {
        var bytes = new byte[size];
        Marshal.Copy((IntPtr)data, bytes, 0, size);
        return bytes;
    }

    private unsafe void OnMessage(ulong from, int channel, byte* data, int size)
    {
        if (channel == ChannelSequenced)
        {
            // Secuenciado propio: dos bytes de contador al principio. Un paquete más viejo que el visto se tira.
            if (!_byId.TryGetValue(from, out var seqPeer) || size < 3) return;
            ushort seq = *(ushort*)data;
            // The counter difference is taken as a signed 16-bit value, so wraparound still orders
            // correctly: SeqIn 65535 and seq 0 give +1 and the packet is kept, while SeqIn 10 and
            // seq 65000 give -546 and it is dropped. A repeated counter gives 0 and is dropped
            // too.
            if (seqPeer.SeqInValid && (short)(seq - seqPeer.SeqIn) <= 0) return;
            seqPeer.SeqIn = seq; seqPeer.SeqInValid = true;
            Deliver(seqPeer, data + 2, size - 2);
            return;
        }

        byte type = *data;
        // Transport packets are recognised by their first byte alone and are handled even from
        // unknown senders, because a Hello arrives before its peer exists. Game data on channel 0
        // must not start with a byte from Hello to Pong.
        if (type >= (byte)T.Hello && type <= (byte)T.Pong)
        {
            var r = new NetDataReader(Copy(data, size)); r.GetByte();
            OnTransportPacket(from, (T)type, r);
            return;
        }
        // Game data from a sender with no slot is dropped.
        if (!_byId.TryGetValue(from, out var p)) return;
        Deliver(p, data, size);
    }

    private unsafe void Deliver(Peer p, byte* data, int size)
    {
        p.LastHeard = UnityEngine.Time.unscaledTime;
        _cb.Data(new NetDataReader(Copy(data, size)), p.Slot);
    }

    private void OnTransportPacket(ulong from, T type, NetDataReader r)
    {
        _byId.TryGetValue(from, out var peer);
        switch (type)
        {
            case T.Hello when _isHost:
                OnHello(from, r);
                break;
            case T.Accept when !_isHost && from == _hostId && peer == null:
                // On a client, the host is always slot 0.
                peer = AddPeer(from, 0);
                Status = NetStatus.Connected; LastError = null;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Connected to host {from} ({Steam.SteamLobby.FriendName(from)}) over Steam.");
                _cb.Connected(0);
                break;
            case T.Reject when !_isHost && from == _hostId:
                string reason = SafeString(r) ?? Ui.Loc.Msg("net.refused");
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Host refused: {Ui.Loc.Plain(reason)}");
                // A Reject that arrives after an Accept also removes the host peer.
                if (peer != null) { RemovePeer(peer); _cb.Disconnected(0); }
                Fail(NetStatus.Rejected, reason);
                break;
            case T.Bye when peer != null:
                string why = SafeString(r) ?? "";
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Peer {from} (slot {peer.Slot}) left: '{why}'.");
                // A Bye is a deliberate exit, so it is the one loss marked not recoverable.
                PeerGone(peer, Ui.Loc.Msg(_isHost ? "net.partner_left" : "net.host_left"), recoverable: false);
                break;
            case T.Ping when peer != null:
                peer.LastHeard = UnityEngine.Time.unscaledTime;
                var pong = new NetDataWriter(); pong.Put((byte)T.Pong); pong.Put(r.TryGetUInt(out uint t) ? t : 0u);
                Out(from, pong.Data, pong.Length, 1, ChannelMain);
                break;
            case T.Pong when peer != null:
                peer.LastHeard = UnityEngine.Time.unscaledTime;
                // Pong echoes our own timestamp, so the round trip uses only our clock. For
                // example, sent at 1000 and back at 1085 gives 85 ms. The uint difference is
                // clamped to 9999, which also covers an echoed 0.
                if (r.TryGetUInt(out uint sentMs)) peer.PingMs = (int)Math.Min(NowMs() - sentMs, 9999);
                break;
        }
    }

    private Peer AddPeer(ulong id, byte slot)
    {
        var p = new Peer { Id = id, Slot = slot, LastHeard = UnityEngine.Time.unscaledTime };
        _byId[id] = p;
        _bySlot[slot] = p;
        _slots.MarkConnected(slot);
        return p;
    }

    private void RemovePeer(Peer p)
    {
        _byId.Remove(p.Id);
        _bySlot.Remove(p.Slot);
        _slots.Release(p.Slot);
    }

    private void OnHello(ulong from, NetDataReader r)
    {
        string key = "", version = "", proto = "";
        // Missing fields stay empty and lead to a refusal. A Hello with fewer than 4 trailing
        // bytes gets session 0.
        try { r.TryGetString(out key); if (!r.TryGetString(out version)) version = ""; if (!r.TryGetString(out proto)) proto = ""; } catch { }
        uint session = 0;
        try { if (r.AvailableBytes >= 4) session = r.GetUInt(); } catch { }

        // El mismo cruce que en ENet: el que se cae y vuelve llega con otra sesión y se le suelta el slot viejo antes de nada;
        // el que repite Hello con la misma sesión recibe el Accept de siempre.
        if (_byId.TryGetValue(from, out var existing))
        {
            // Same session means our Accept was lost and the client is still retrying, so it gets
            // its existing slot again instead of a second one.
            if (existing.Session == session) { SendAccept(from, existing.Slot); return; }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] {from} ({Steam.SteamLobby.FriendName(from)}) is back with a new session: releasing slot {existing.Slot} first.");
            // The old slot is released before the new Hello is judged, so a returning player never
            // holds two slots. Disconnected fires before any Connected.
            RemovePeer(existing);
            _cb.Disconnected(existing.Slot);
        }

        string? why = null;
        if (key != ConnectionKey) why = Ui.Loc.Msg("net.bad_key");
        else if (version != Plugin.HandshakeVersion) why = NetworkManager.VersionRefusal(version);
        else if (proto != "2") why = Ui.Loc.Msg("net.proto");
        else if (!Steam.SteamLobby.IsMember(from))
        {
            // Hello de alguien que el lobby aún no lista: la lista de miembros puede llegar después de sus primeros mensajes.
            // Los que ya estaban en partida pasan; al resto se le da NotMemberGrace esperando su siguiente Hello y luego se le rechaza.
            if (CoopSession.LocalInRun && RunPlayers.Contains(from)) { /* ya estaba en partida: se le admite */ }
            else
            {
                // The first unlisted Hello starts the grace clock. Later Hellos inside those 10 s
                // get no reply, and the client's once-per-second retries bring it back for another
                // check.
                if (!_notMemberSince.TryGetValue(from, out float since)) _notMemberSince[from] = since = UnityEngine.Time.unscaledTime;
                if (UnityEngine.Time.unscaledTime - since < NotMemberGrace)
                {
                    // This holds only on the frame the entry was created, so the wait is logged
                    // once.
                    if (since == UnityEngine.Time.unscaledTime)
                        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Hello from {from} ({Steam.SteamLobby.FriendName(from)}) before the lobby lists it: waiting for its next Hello.");
                    return;
                }
                why = Ui.Loc.Msg("net.not_member");
            }
        }

        // Clearing the entry means a later Hello from the same id starts a fresh grace period.
        _notMemberSince.Remove(from);   // verdict reached (admit or refuse): the next Hello is judged again on its own
        byte slot = 255;
        // 255 from Take means every slot is taken.
        if (why == null) { slot = _slots.Take(); if (slot == 255) why = NetworkManager.FullRefusal(); }
        if (why != null)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Refused {from} ({Steam.SteamLobby.FriendName(from)}): {Ui.Loc.Plain(why)} (version '{version}').");
            // The host records an error only for a version mismatch behind a correct key.
            if (key == ConnectionKey && version != Plugin.HandshakeVersion) LastError = NetworkManager.RefusedClientError(version);
            var rw = new NetDataWriter(); rw.Put((byte)T.Reject); rw.Put(why);
            Raw(from, rw, 8, ChannelMain);
            return;
        }

        var np = AddPeer(from, slot); np.Session = session;
        Status = NetStatus.Connected; LastError = null;
        SendAccept(from, slot);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Client {from} ({Steam.SteamLobby.FriendName(from)}) connected over Steam -> slot {slot} ({_byId.Count} client(s)).");
        _cb.Connected(slot);
    }

    private void SendHello()
    {
        var w = new NetDataWriter(); w.Put((byte)T.Hello); w.Put(ConnectionKey); w.Put(Plugin.HandshakeVersion); w.Put("2"); w.Put(_session);
        Raw(_hostId, w, 8, ChannelMain);
    }

    private void SendAccept(ulong to, byte slot)
    {
        var w = new NetDataWriter(); w.Put((byte)T.Accept); w.Put(slot);
        Raw(to, w, 8, ChannelMain);
    }

    private static string? SafeString(NetDataReader r)
    {
        try { return r.TryGetString(out string s) && s.Length > 0 ? s : null; } catch { return null; }
    }

    /// <summary>Miembro de Steam que ha salido del lobby: si era uno de los nuestros, fuera conexión por su cuenta.</summary>
    internal void OnMemberLeft(ulong id)
    {
        if (_byId.TryGetValue(id, out var p))
        {
            PeerGone(p, Ui.Loc.Msg(_isHost ? "net.partner_left_lobby" : "net.host_quit"), recoverable: true);
            return;
        }
        if (!_isHost && id == _hostId)
            Fail(NetStatus.Idle, Ui.Loc.Msg("net.host_left_lobby"));
    }

    private void PeerGone(Peer p, string reason, bool recoverable = false)
    {
        // This guards against removing the same peer twice, for example a Bye and a timeout in the
        // same frame.
        if (!_byId.ContainsKey(p.Id)) return;
        DropRecoverable = recoverable;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Peer {p.Id} (slot {p.Slot}) gone: {Ui.Loc.Plain(reason)}.");
        RemovePeer(p);
        if (_isHost)
        {
            // Closing the session lets Steam open a fresh one when this player returns.
            CloseSession(p.Id);
            // When the last client leaves, the host goes back to Hosting and held simulated sends
            // are dropped.
            if (_byId.Count == 0) { _sim?.Clear(); Status = NetStatus.Hosting; }
            _cb.Disconnected(p.Slot);
            return;
        }
        _sim?.Clear();
        LastError = reason; Status = NetStatus.Idle; WantsStop = true;
        _cb.Disconnected(p.Slot);
    }

    private void Fail(NetStatus status, string error) { LastError = error; Status = status; WantsStop = true; }

    // --- Salida ---

    public void Send(byte slot, byte[] data, int length, LiteNetLib.DeliveryMethod method)
    {
        if (length <= 0 || !_bySlot.TryGetValue(slot, out var p)) return;

        switch (method)
        {
            // Payloads over 2046 bytes have no room for the counter. They go unreliable on channel
            // 0 and skip the ordering check.
            case LiteNetLib.DeliveryMethod.Sequenced when length + 2 > _scratch.Length:
                // Demasiado grande para el búfer: sale como mensaje suelto, sin contador.
                Out(p.Id, data, length, 1, ChannelMain); break;

            case LiteNetLib.DeliveryMethod.Sequenced:
                // The first sequenced packet carries 1. After 65535 the counter wraps to 0, which
                // the receiver's signed comparison accepts as newer.
                p.SeqOut++;
                // The counter is written low byte first, and the receiver reads these two bytes
                // back as a native ushort.
                _scratch[0] = (byte)p.SeqOut; _scratch[1] = (byte)(p.SeqOut >> 8);
                Buffer.BlockCopy(data, 0, _scratch, 2, length);
                Out(p.Id, _scratch, length + 2, 1, ChannelSequenced); break;

            case LiteNetLib.DeliveryMethod.Unreliable:
                Out(p.Id, data, length, 1, ChannelMain); break;

            default:
                Out(p.Id, data, length, 8, ChannelMain); break;
        }
    }

    private void Out(ulong to, byte[] data, int length, int sendFlags, int channel)
    {
        // The simulator is created lazily if NETSIM turns on later. While anything is still
        // queued, sends keep going through it so they stay in order after it is switched off.
        if (_sim == null && NetSim.Enabled) _sim = new SimSendQueue();
        if (_sim != null && (NetSim.Enabled || _sim.Queued > 0))
        {
            _sim.Enqueue(to, data, length, sendFlags, channel, sendFlags == 8);
            return;
        }
        SendRaw(to, data, length, sendFlags, channel);
    }

    private void Raw(ulong to, NetDataWriter w, int sendFlags, int channel) => SendRaw(to, w.Data, w.Length, sendFlags, channel);

    private unsafe void SendRaw(ulong to, byte[] data, int length, int sendFlags, int channel)
    {
        // An id of 0 is never a destination; on the host _hostId is 0.
        if (to == 0 || _msgs == IntPtr.Zero) return;
        // The buffer is sized for a SteamNetworkingIdentity.
        byte* ident = stackalloc byte[136];
        SteamNative.MakeIdentity(ident, to);
        int rc;
        fixed (byte* d = data)
            rc = SteamNative.SteamAPI_ISteamNetworkingMessages_SendMessageToUser(_msgs, ident, d, (uint)length, sendFlags | 32, channel);
        // Only the first 10 failures are logged, and the counter advances only on failures.
        if (rc != 1 && _sendErrors++ < 10)      // 1 = OK
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] SendMessageToUser({length} B, ch {channel}) = EResult {rc}.");
    }

    private int _sendErrors;
    private int _sessionResets;

    /// <summary>
    /// El estado de la sesión con alguien: 1 conectando, 2 buscando ruta, 3 conectada, 4 <b>cerrada por el otro extremo</b>,
    /// 5 problema detectado localmente. Se consulta una vez por segundo y peer.
    /// </summary>
    private unsafe int SessionState(ulong who)
    {
        byte* ident = stackalloc byte[136];
        SteamNative.MakeIdentity(ident, who);
        return SteamNative.SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo(_msgs, ident, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Cierra la sesión con alguien: es lo que deja a Steam libre para abrir otra en el siguiente mensaje.</summary>
    private unsafe void CloseSession(ulong who)
    {
        if (who == 0) return;
        byte* ident = stackalloc byte[136];
        SteamNative.MakeIdentity(ident, who);
        SteamNative.SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(_msgs, ident);
    }

    /// <summary>
    /// La sesión con este peer falló: el siguiente mensaje nuestro abre otra, así que aquí solo se deja constancia en el registro,
    /// con un tope de avisos.
    /// </summary>
    private void ResetSession(Peer p)
    {
        // The counter rises on every call, but only the first 20 calls log.
        if (_sessionResets++ < 20)
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Session with slot {p.Slot} failed: a new one opens with our next message " + $"(silent for {UnityEngine.Time.unscaledTime - p.LastHeard:F1}s).");
    }

    public void Stop()
    {
        if (_byId.Count > 0)
        {
            // The Bye is sent raw, bypassing the simulator, so held reliable messages are flushed
            // first to go out before it.
            _sim?.FlushReliable(_sendNow);      // lo retenido por la simulación sale antes que el Bye
            var bye = new NetDataWriter(); bye.Put((byte)T.Bye); bye.Put("stop");
            foreach (var p in _byId.Values) Raw(p.Id, bye, 8, ChannelMain);
        }
        _byId.Clear(); _bySlot.Clear(); _slots.Clear();
        if (ReferenceEquals(_current, this)) _current = null;
        // During Reconnect the lobby is kept.
        if (!Reconnect.Active) Steam.SteamLobby.Leave();
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][steam] Steam transport stopped.");
    }

    // --- Callbacks de sesión de Steam, con el SteamNetworkingIdentity crudo ---

    private static uint NowMs() => (uint)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0);

    internal static unsafe void OnSessionRequest(nint identity, int size)
    {
        ulong from = SteamNative.IdentitySteamId((byte*)identity);
        bool member = Steam.SteamLobby.IsMember(from);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Session request from {from} ({Steam.SteamLobby.FriendName(from)}), lobby member={member}.");
        // Solo se aceptan sesiones de miembros del lobby y con un transporte vivo.
        if (member && _current != null)
            SteamNative.SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(_current._msgs, (byte*)identity);
    }

    internal static unsafe void OnSessionFailed(nint identity, int size)
    {
        ulong who = SteamNative.IdentitySteamId((byte*)identity);
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Session with {who} failed.");
        var t = _current; if (t == null) return;
        if (t._byId.TryGetValue(who, out var p)) t.ResetSession(p);
        else if (!t._isHost && who == t._hostId) t.Fail(NetStatus.Idle, Ui.Loc.Msg("net.steam_unreachable"));
    }

    // --- Self-test ---

    private static int _selfTestState;
    private static uint _stA, _stB;
    private static int _stFrames, _stGot;
    private static nint _sockets;

    /// <summary>
    /// Manda por la conexión A del self-test un mensaje de <paramref name="size"/> bytes: el primero lleva el tamaño módulo 251,
    /// el relleno es i * <paramref name="tag"/> y el último es 171.
    /// </summary>
    private static unsafe void SelfTestSend(int size, int flags, int tag)
    {
        var data = new byte[size];
        // With size 300 the first byte is 49. Size must be at least 1, and with size 1 only the
        // final 171 remains.
        data[0] = (byte)(size % 251);
        long messageNumber;
        for (int i = 1; i < size - 1; i++) data[i] = (byte)(i * tag);
        data[size - 1] = 171;
        fixed (byte* p = data)
            SteamNative.SteamAPI_ISteamNetworkingSockets_SendMessageToConnection(_sockets, _stA, p, (uint)size, flags, &messageNumber);
    }

    /// <summary>What the self-test sends: size, send flags (1 unreliable, 8 reliable) and the fill tag.</summary>
    private static readonly (int Size, int Flags, int Tag)[] SelfTestMessages = { (12, 1, 3), (300, 8, 7), (1100, 1, 5), (20000, 8, 11) };
    private const int SelfTestMaxFrames = 120;

    /// <summary>
    /// Runs once per process, from the first Steam transport's Poll: two connected local sockets
    /// pass a few messages of different sizes and delivery, and the receiving end reads them back
    /// through the same message layout Receive uses (data at MsgData, size at MsgSize). The verdict
    /// only goes to the log. State 0 = not started, 1 = waiting for the messages, 2 = done.
    /// </summary>
    private static unsafe void SelfTestTick()
    {
        if (_selfTestState == 2) return;
        // A diagnostic must never cost the transport its Poll: any failure ends it for good.
        try
        {
            if (_selfTestState == 0)
            {
                _selfTestState = 2;
                _sockets = SteamNative.SteamAPI_SteamNetworkingSockets_SteamAPI_v012();
                uint a, b;
                if (_sockets == IntPtr.Zero || SteamNative.SteamAPI_ISteamNetworkingSockets_CreateSocketPair(_sockets, &a, &b, 0, null, null) == 0)
                {
                    Plugin.StaticLog.LogWarning("[SoulstoneCoop][steam] Self-test: no local socket pair, skipped.");
                    return;
                }
                _stA = a; _stB = b;
                foreach (var (size, flags, tag) in SelfTestMessages) SelfTestSend(size, flags, tag);
                _stFrames = 0; _stGot = 0;
                _selfTestState = 1;
                return;
            }

            _stFrames++;
            nint* got = stackalloc nint[16];
            int n = SteamNative.SteamAPI_ISteamNetworkingSockets_ReceiveMessagesOnConnection(_sockets, _stB, got, 16);
            for (int i = 0; i < n; i++)
            {
                byte* msg = (byte*)got[i];
                if (SelfTestIntact(*(byte**)(msg + SteamNative.MsgData), *(int*)(msg + SteamNative.MsgSize))) _stGot++;
                SteamNative.SteamAPI_SteamNetworkingMessage_t_Release(got[i]);
            }
            if (_stGot < SelfTestMessages.Length && _stFrames < SelfTestMaxFrames) return;

            if (_stGot == SelfTestMessages.Length)
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][steam] Self-test: {_stGot}/{SelfTestMessages.Length} messages came back intact in {_stFrames} frame(s).");
            else
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Self-test FAILED: {_stGot}/{SelfTestMessages.Length} messages came back intact after {_stFrames} frames (message layout or Steam networking broken).");
            SteamNative.SteamAPI_ISteamNetworkingSockets_CloseConnection(_sockets, _stA, 0, null, 0);
            SteamNative.SteamAPI_ISteamNetworkingSockets_CloseConnection(_sockets, _stB, 0, null, 0);
            _selfTestState = 2;
        }
        catch (Exception e)
        {
            _selfTestState = 2;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][steam] Self-test: {e.Message}");
        }
    }

    /// <summary>
    /// The pattern SelfTestSend writes: the size modulo 251 first, i * tag in between (so the tag
    /// is the second byte), 171 last.
    /// </summary>
    private static unsafe bool SelfTestIntact(byte* data, int size)
    {
        if (data == null || size < 3 || data[0] != (byte)(size % 251) || data[size - 1] != 171) return false;
        byte tag = data[1];
        for (int i = 1; i < size - 1; i++)
            if (data[i] != (byte)(i * tag)) return false;
        return true;
    }

    private static readonly HashSet<ulong> RunPlayers = new();

    private sealed class Peer
    {
        public ulong Id;
        public byte Slot;
        public float LastHeard;
        public float PingTimer;
        public float SessionTimer;
        public ushort SeqOut;
        public ushort SeqIn;
        /// <summary>
        /// Until the first sequenced packet arrives, any counter is accepted.
        /// </summary>
        public bool SeqInValid;
        public uint Session;
        /// <summary>
        /// PingMs stays -1 until the first Pong.
        /// </summary>
        public int PingMs = -1;
    }

    private enum T : byte
    {
        /// <summary>
        /// Hello must stay the lowest value and Pong the highest, because OnMessage tests this
        /// range to tell transport packets from game data.
        /// </summary>
        Hello = 40,
        Accept = 41,
        Reject = 42,
        Bye = 43,
        Ping = 44,
        Pong = 45,
    }
}
