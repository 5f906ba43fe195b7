/*
 * Runs co-op traffic over LiteNetLib on a fixed port, in one of two roles. The Host factory
 * screens each connection request, gives every accepted peer a slot from the SlotTable and keeps
 * two maps in step: slot to peer, and peer id to slot. The Client factory connects to an address,
 * files the host under slot 0 and keeps retrying until something answers. Poll must be called
 * regularly, because listener events fire from PollEvents, delayed netsim packets are released
 * there, and a long blackout is turned into a real disconnect there. Callers learn of a rejection
 * or a lost link by reading Status, LastError, WantsStop and DropRecoverable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;

namespace SoulstoneCoop.Net
{
    public sealed class LiteNetTransport : ITransport
    {
        /// <summary>
        /// The host listens on this port, and every client connect and retry targets it.
        /// </summary>
        public const int Port = 7777;
        /// <summary>
        /// Written first by ConnectData and compared first in OnConnectionRequest, so a client
        /// sending any other key is refused before its version is looked at.
        /// </summary>
        const string ConnectionKey = "soulstonecoop-v2";
        /// <summary>
        /// Also the threshold at which a netsim blackout is escalated into a forced disconnect,
        /// both in Poll and in the client's connected handler.
        /// </summary>
        const int DisconnectTimeoutMs = 10000;
        private readonly TransportCallbacks _cb;
        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private readonly NetManager _manager;
        private readonly bool _isHost;
        private readonly SlotTable _slots = new SlotTable();
        /// <summary>
        /// This map and the next one are filled and emptied together; OnReceive and the host's
        /// disconnect handler find a slot through the peer id, and Send finds a peer through the
        /// slot.
        /// </summary>
        private readonly Dictionary<byte, NetPeer> _bySlot = new Dictionary<byte, NetPeer>();
        private readonly Dictionary<int, byte> _slotByPeerId = new Dictionary<int, byte>();
        /// <summary>
        /// Created lazily by OnReceive the first time the simulation is on, and kept afterwards.
        /// </summary>
        private SimSendQueue _simIn; // incoming sim queue (null while off)
        /// <summary>
        /// Poll compares this with NetSim.Revision so that a change made by Configure or
        /// StartBlackout is logged once.
        /// </summary>
        private int _simRevision = NetSim.Revision;
        /// <summary>
        /// Only used to cap the oversize-packet warning in Send to its first five occurrences.
        /// </summary>
        private int _oversizeWarnings;

        public string Kind => "IP";
        public bool HasPeer => _bySlot.Count > 0;
        public IReadOnlyList<byte> PeerSlots => _slots.Connected;
        /// <summary>Round trip to <paramref name="slot"/>, milliseconds, with the simulated latency added. -1 if unknown.</summary>
        public int PingMs(byte slot)
        {
            // Example: a Ping of 40 with 100 ms of simulated latency reads 40 * 2 + 100 = 180.
            if (!_bySlot.TryGetValue(slot, out var peer)) return -1;
            // NetPeer.Ping is one way, so it is doubled; the netsim layer only
            // delays one direction, so its latency is added once.
            return peer.Ping * 2 + NetSim.LatencyMs;
        }
        /// <summary>Seconds since the last packet from <paramref name="slot"/>, raised to at least the
        /// netsim blackout window so a test blackout reads as frozen rather than the link having quietly
        /// timed out.</summary>
        public float SilenceSeconds(byte slot)
        {
            if (!_bySlot.TryGetValue(slot, out var peer)) return 0;
            // Example: 2500 ms since the last packet, during a blackout that has run 4 s, reads
            // max(2.5, 4) = 4.
            return Math.Max(peer.TimeSinceLastPacket / 1000f, NetSim.BlackoutSeconds);
        }
        public NetStatus Status { get; private set; }
        public string LastError { get; private set; }
        public bool WantsStop { get; private set; }
        public bool DropRecoverable { get; private set; }

        private LiteNetTransport(TransportCallbacks cb, bool isHost)
        {
            _cb = cb;
            _isHost = isHost;
            _manager = new NetManager(_listener) { DisconnectTimeout = DisconnectTimeoutMs };
            // The receive handler is shared by both roles; the connect and disconnect handlers
            // differ per role and are attached by the Host and Client factories.
            _listener.NetworkReceiveEvent += OnReceive;
            LogSimulation();
        }

        static void LogSimulation()
        {
            if (NetSim.Enabled)
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][netsim] IP transport: simulating {NetSim.Describe()} on incoming packets.");
        }

        public static LiteNetTransport Host(TransportCallbacks cb, out string error)
        {
            var t = new LiteNetTransport(cb, true);
            // Start fails when the port can't be bound; the caller then gets null plus a localized
            // error, and no handlers are attached.
            if (!t._manager.Start(Port))
            {
                error = SoulstoneCoop.Ui.Loc.Msg("net.port_busy", ("port", Port));
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop] Could not listen on port {Port}.");
                return null;
            }
            error = null;
            t._listener.ConnectionRequestEvent += t.OnConnectionRequest;
            t._listener.PeerConnectedEvent += peer => {
                // Take reports no free slot as 255.
                byte slot = t._slots.Take();
                // A client with no free slot never gets a peer (the request was
                // rejected up front), so this is only a guard against the table
                // and the NetManager disagreeing.
                if (slot == 255)
                {
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop] {peer.Address} connected with the session already full - dropped.");
                    var writer = new NetDataWriter();
                    writer.Put(SoulstoneCoop.Ui.Loc.Msg("net.full", ("max", NetworkManager.MaxPlayers)));
                    peer.Disconnect(writer);
                    return;
                }
                // Both maps and the SlotTable are updated before the Connected callback, so a Send
                // to this slot from inside the callback already reaches the peer.
                t._bySlot[slot] = peer;
                t._slotByPeerId[peer.Id] = slot;
                t._slots.MarkConnected(slot);
                t.Status = NetStatus.Connected;
                t.LastError = null;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Client connected: {peer.Address} -> slot {slot} ({t._bySlot.Count} client(s)).");
                t._cb.Connected(slot);
            };
            t._listener.PeerDisconnectedEvent += (peer, info) => {
                // A peer that never got a slot, such as one dropped as over capacity, has no map
                // entry, so its disconnect is ignored and no slot is released twice.
                if (!t._slotByPeerId.TryGetValue(peer.Id, out var slot)) return;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Client on slot {slot} disconnected: {info.Reason}");
                t._slotByPeerId.Remove(peer.Id);
                t._bySlot.Remove(slot);
                t._slots.Release(slot);
                // With the last client gone the host goes back to plain Hosting rather than Idle.
                if (t._bySlot.Count == 0) t.Status = NetStatus.Hosting;
                t._cb.Disconnected(slot);
            };
            t.Status = NetStatus.Hosting;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Hosting on port {Port} (mod {Plugin.HandshakeVersion}, up to {NetworkManager.MaxPlayers} players)");
            return t;
        }

        /// <summary>
        /// Checks an incoming connection's key and mod version before LiteNet2
        /// counts it, so a stranger or a mismatched client is turned away with a
        /// reason instead of acting as a failed handshake. The same checks run
        /// again in the handshake, for the clients that do get counted.
        /// </summary>
        void OnConnectionRequest(ConnectionRequest request)
        {
            // Both strings start empty, so missing or unreadable connect data fails the key check
            // rather than throwing.
            string key = "", clientVersion = "";
            try
            {
                request.Data.TryGetString(out key);
                if (!request.Data.TryGetString(out clientVersion)) clientVersion = "";
            }
            catch { }

            string reason = null;
            // The checks run in a fixed order: a wrong key wins over a wrong version, which wins
            // over a full session, so only one reason is ever sent.
            if (key != ConnectionKey) reason = SoulstoneCoop.Ui.Loc.Msg("net.bad_key");
            else if (clientVersion != Plugin.HandshakeVersion) reason = NetworkManager.VersionRefusal(clientVersion);
            else if (!_slots.HasRoom) reason = NetworkManager.FullRefusal();

            if (reason == null) { request.Accept(); return; }

            Plugin.StaticLog.LogWarning(
                $"[SoulstoneCoop] Refused {request.RemoteEndPoint}: {SoulstoneCoop.Ui.Loc.Plain(reason)} (client version '{clientVersion}').");
            // Only a mismatch is worth surfacing on this side; a stranger hitting
            // the port, or a caller who already saw the host's own warning, isn't.
            if (key == ConnectionKey && clientVersion != Plugin.HandshakeVersion)
                LastError = NetworkManager.RefusedClientError(clientVersion);
            // The reason goes back with the rejection; the client reads it from the disconnect's
            // AdditionalData.
            var writer = new NetDataWriter();
            writer.Put(reason);
            request.Reject(writer);
        }

        public static LiteNetTransport Client(TransportCallbacks cb, string address)
        {
            var t = new LiteNetTransport(cb, false);
            // Started without a port, so the client listens on whatever local port the system
            // picks.
            t._manager.Start();
            t._listener.PeerConnectedEvent += peer =>
            {
                // If a blackout is already longer than the timeout, a fresh connection is dropped
                // at once, keeping the link down for the rest of the blackout.
                if (NetSim.BlackoutSeconds * 1000f > DisconnectTimeoutMs)
                {
                    t._manager.DisconnectPeerForce(peer);
                    return;
                }
                // The client always files the host under slot 0, so callers address the host as
                // slot 0.
                t._bySlot[0] = peer;
                t._slotByPeerId[peer.Id] = 0;
                t._slots.MarkConnected(0);
                t.Status = NetStatus.Connected;
                t.LastError = null;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Connected to host {peer.Address}");
                t._cb.Connected(0);
            };
            t._listener.PeerDisconnectedEvent += (peer, info) =>
            {
                // Read before ForgetHost clears the maps; it separates a drop after a successful
                // connect from an attempt that never got through.
                bool wasConnected = t._bySlot.ContainsKey(0);
                // A refusal comes either as a rejected connect, or as a close that
                // carries a reason after the host had already let us in.
                bool serverRefused = info.Reason == DisconnectReason.ConnectionRejected ||
                    (wasConnected && info.Reason == DisconnectReason.RemoteConnectionClose &&
                     info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0);
                if (serverRefused)
                {
                    string why = SoulstoneCoop.Ui.Loc.Msg("net.refused");
                    // Keeps the generic refusal text when the host sent no readable, non-empty
                    // reason.
                    try { if (info.AdditionalData != null && info.AdditionalData.TryGetString(out var s) && s.Length > 0) why = s; } catch { }
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop] Host refused the connection: {SoulstoneCoop.Ui.Loc.Plain(why)}");
                    // Pinned before ReleaseClientTransport runs ForgetHost, or the
                    // Status poll that fires on the way down would read Idle and
                    // swallow the reason.
                    t.LastError = why;
                    t.ForgetHost();
                    t.Status = NetStatus.Rejected;
                    // Put the game back into offline mode so the player can reload a
                    // save, instead of sitting in an online session that talks to a
                    // transport which never came up.
                    t.WantsStop = true;
                    // Disconnected is only raised when Connected was raised before, so callbacks
                    // always come in pairs.
                    if (wasConnected) t._cb.Disconnected(0);
                    return;
                }
                // Nothing ever answered: the host isn't there yet, not "connection
                // refused". LiteNet doesn't retry a connect on its own, but pairing
                // is manual so friends start in whatever order, so keep knocking
                // until the player stops us.
                if (info.Reason == DisconnectReason.ConnectionFailed && !wasConnected)
                {
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Host not reachable yet, retrying {address}:{Port}...");
                    // Each failed attempt starts another Connect with the same key and version, so
                    // this loops until Stop is called.
                    t._manager.Connect(address, Port, ConnectData());
                    return;
                }
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Disconnected from host: {info.Reason}");
                t.LastError = info.Reason == DisconnectReason.RemoteConnectionClose
                    ? SoulstoneCoop.Ui.Loc.Msg("net.host_left")
                    : SoulstoneCoop.Ui.Loc.Msg("net.lost", ("why", info.Reason));
                // The host timed us out / connection dropped (not our own kill
                // switch, not the host's clean stop): the session is still there,
                // so the caller should look for it again rather than just dying.
                t.DropRecoverable = wasConnected && info.Reason != DisconnectReason.RemoteConnectionClose;
                t.ForgetHost();
                t.Status = NetStatus.Idle;
                t.WantsStop = true;
                if (wasConnected) t._cb.Disconnected(0);
            };
            // Status is set to Connecting only after Connect has been issued.
            t._manager.Connect(address, Port, ConnectData());
            t.Status = NetStatus.Connecting;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Connecting to {address}:{Port} (mod {Plugin.HandshakeVersion})");
            return t;
        }

        /// <summary>
        /// Forgets who's where. A rejected or lost link has to be cleared out,
        /// or the transport summary would go on describing a link that's gone.
        /// </summary>
        void ForgetHost()
        {
            // Clears both maps and the SlotTable together so that none of them keeps an entry the
            // others lack.
            _bySlot.Clear();
            _slotByPeerId.Clear();
            _slots.Clear();
        }

        static NetDataWriter ConnectData()
        {
            var w = new NetDataWriter();
            w.Put(ConnectionKey);
            w.Put(Plugin.HandshakeVersion);
            return w;
        }

        public void Poll()
        {
            if (_simRevision != NetSim.Revision) { _simRevision = NetSim.Revision; LogSimulation(); }
            _manager.PollEvents();
            // The delayed queue is pumped after PollEvents, so packets queued during this poll can
            // be released in the same call once their delay allows.
            _simIn?.Pump((slot, data, length, flags, ch) => DeliverDelayed((byte)slot, data, length));
            // A test blackout: a host (or a client) that isn't hearing anything knocks the other side out
            // with it, and the LiteNet2 link is what eventually notices - so verifying every channel wants
            // the link timed out for real once the silence is longer than that timeout, not just suppressed
            // in the game layer.
            if (NetSim.BlackoutSeconds * 1000f > DisconnectTimeoutMs && _bySlot.Count > 0)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][netsim] Blackout longer than {DisconnectTimeoutMs / 1000}s: timing the link out.");
                // Iterates a copy, because the disconnect handlers remove entries from _bySlot.
                foreach (var peer in new List<NetPeer>(_bySlot.Values)) _manager.DisconnectPeerForce(peer);
            }
        }

        public void Send(byte slot, byte[] data, int length, DeliveryMethod method)
        {
            // A send to a slot with no peer is silently dropped.
            if (!_bySlot.TryGetValue(slot, out var peer)) return;
            // LiteNet2 only fragments on the reliable channels; an unreliable or
            // sequenced send bigger than one packet is refused. Fall back to a
            // reliable send rather than kill the sender.
            if (method is DeliveryMethod.Unreliable or DeliveryMethod.Sequenced)
            {
                int maxSingle = peer.GetMaxSinglePacketSize(method);
                if (length > maxSingle)
                {
                    // The counter keeps growing past five, so only the first five oversize packets
                    // are logged; data[0] is reported as the packet type.
                    if (_oversizeWarnings++ < 5)
                        Plugin.StaticLog.LogWarning($"[SoulstoneCoop] {length} B {method} packet (type {data[0]}) is over the {maxSingle} B limit: sent ReliableUnordered.");
                    method = DeliveryMethod.ReliableUnordered;
                }
            }
            peer.Send(data, 0, length, method);
        }

        public void Stop()
        {
            ForgetHost();
            _manager.Stop();
        }

        private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            try
            {
                // During a blackout every packet is dropped, before the peer is even looked up.
                if (NetSim.Blackout) return;
                if (!_slotByPeerId.TryGetValue(peer.Id, out byte slot)) return;
                // While packets are still queued, new ones are queued too even after the
                // simulation is switched off, so they don't overtake older, delayed ones.
                if (NetSim.Enabled || (_simIn != null && _simIn.Queued > 0))
                {
                    _simIn ??= new SimSendQueue();
                    // The bytes are copied out because the reader is recycled in the finally block
                    // before the queue delivers them.
                    var bytes = reader.GetRemainingBytes();
                    _simIn.Enqueue(slot, bytes, bytes.Length, 0, 0,
                        method != DeliveryMethod.Unreliable && method != DeliveryMethod.Sequenced);
                    return;
                }
                _cb.Data(reader, slot);
            }
            finally { reader.Recycle(); }
        }

        private void DeliverDelayed(byte slot, byte[] data, int length)
        {
            // Delayed packets for a slot that disconnected while they waited are discarded.
            if (!_bySlot.ContainsKey(slot)) return;
            _cb.Data(new NetDataReader(data, 0, length), slot);
        }
    }
}
