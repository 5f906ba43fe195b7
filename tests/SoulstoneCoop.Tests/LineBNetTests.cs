// Line B's sessions over IP (Net/NetworkManager, LiteNetTransport, PacketRouter, Players, Reconnect):
// this process and a second one (LineBPeer) on 127.0.0.1:7777, or a raw LiteNetLib peer of this
// process speaking the handshake and the packets where one process is enough.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test. The constructor loads the game host, and Dispose
    /// undoes what any test may leave behind: a second process, raw peers, a running blackout, an
    /// open session and a changed player cap.
    /// </summary>
    public class LineBNetTests : IDisposable
    {
        private LineBPeer _peer;
        private readonly List<RawPeer> _raw = new();

        public LineBNetTests() => Host.Load();

        public void Dispose()
        {
            _peer?.Dispose();
            foreach (var raw in _raw) raw.Dispose();
            // A blackout still running would cut the next test's links, so it is ended with 0.
            if (NetSim.Blackout) NetSim.StartBlackout(0);
            LineBSession.Leave();
            // The full-session test lowers the cap, and the hosting test's log line expects up to
            // 8.
            Plugin.MaxPlayers.Value = 8;
            Host.MainMenu();
        }

        /// <summary>A LiteNetLib peer of this process, another PC's game as far as the wire goes.</summary>
        private sealed class RawPeer : IDisposable
        {
            private readonly EventBasedNetListener _listener = new();
            private readonly NetManager _manager;
            public NetPeer Peer;
            /// <summary>
            /// Gone is set when LiteNetLib reports the disconnect. Refusal holds the host's reason
            /// text, resolved through Ui.Loc.Plain, when the disconnect data carries one.
            /// </summary>
            public DisconnectReason? Gone;
            public string Refusal;
            public readonly List<byte[]> Received = new();

            private RawPeer() => _manager = new NetManager(_listener);

            /// <summary>A client dialling 127.0.0.1:7777 with this connection key and mod version.</summary>
            public static RawPeer Client(string key, string version)
            {
                var raw = new RawPeer();
                raw.Listen();
                raw._manager.Start();
                var w = new NetDataWriter();
                w.Put(key);
                w.Put(version);
                // The connect data is the key followed by the mod version, which is what the host
                // checks before accepting.
                raw._manager.Connect(LineBSession.Loopback, NetworkManager.Port, w);
                return raw;
            }

            /// <summary>A host on port 7777 that lets anyone in.</summary>
            public static RawPeer Server()
            {
                var raw = new RawPeer();
                raw.Listen();
                // Every connection request is accepted, so the plug-in in this process can dial in
                // and be handed hand-written packets.
                raw._listener.ConnectionRequestEvent += r => r.Accept();
                // Start fails if the port is taken, and the assert stops the test there rather
                // than letting it wait for a connection.
                Assert.True(raw._manager.Start(NetworkManager.Port));
                return raw;
            }

            private void Listen()
            {
                _listener.PeerConnectedEvent += p => Peer = p;
                _listener.PeerDisconnectedEvent += (_, info) =>
                {
                    Gone = info.Reason;
                    if (info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0 && info.AdditionalData.TryGetString(out var s))
                        Refusal = Ui.Loc.Plain(s);
                };
                // GetRemainingBytes copies the payload before Recycle returns the pooled reader.
                // The lock matches the one in Got, which the test thread reads under.
                _listener.NetworkReceiveEvent += (_, r, _, _) => { lock (Received) Received.Add(r.GetRemainingBytes()); r.Recycle(); };
            }

            /// <summary>
            /// LiteNetLib raises these events only during PollEvents, so a raw peer that is not
            /// polled never sees a connection, a packet or a refusal.
            /// </summary>
            public void Poll() => _manager.PollEvents();

            public void Send(params byte[] data) => Peer.Send(data, DeliveryMethod.ReliableOrdered);

            public bool Got(Func<byte[], bool> match) { lock (Received) return Received.Any(match); }

            public void Dispose() => _manager.Stop();
        }

        /// <summary>
        /// Registering a peer here makes Until poll it and Dispose stop it.
        /// </summary>
        private RawPeer Raw(RawPeer raw) { _raw.Add(raw); return raw; }

        /// <summary>Frames (and the raw peers' polls) until the condition holds.</summary>
        private bool Until(Func<bool> done, float seconds = 10f) =>
            LineBSession.Until(() => { foreach (var r in _raw) r.Poll(); return done(); }, seconds);

        /// <summary>This PC hosts over IP from the line-B menu (Insert) and waits for a client.</summary>
        private void HostWithPeer()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            _peer = new LineBPeer("--connect", LineBSession.Loopback);
            // On failure the message carries the last 30 lines of the second process's output.
            Assert.True(LineBSession.Until(() => Players.Count == 2), "nobody joined:\n" + string.Join("\n", _peer.Lines.TakeLast(30)));
        }

        [Fact]
        public void AHostAndAPeerLaunchedWithConnectFormASession()
        {
            HostWithPeer();

            Assert.True(Host.Logged("Hosting on port 7777 (mod 1.6.0, up to 8 players)"));
            Assert.True(Host.Logged("Client connected: 127.0.0.1 -> slot 1 (1 client(s))."));
            Assert.True(Host.Logged("Welcome sent to slot 1 (others: )."));
            Assert.True(_peer.Saw("Auto-connect to 127.0.0.1."));
            Assert.NotNull(_peer.WaitFor("Welcome: I'm slot 1 of up to 8 (others: )."));
            var state = _peer.State();
            Assert.Equal("Client", LineBGame.Value(state, "role"));
            Assert.Equal("Connected", LineBGame.Value(state, "status"));
            Assert.Equal("1", LineBGame.Value(state, "slot"));
            Assert.Equal("2", LineBGame.Value(state, "players"));
            // Players.Others holds only the remote slots, so the host sees slot 1 alone.
            Assert.Equal(new byte[] { 1 }, Players.Others);
        }

        [Fact]
        public void AClientLaunchedBeforeTheHostKeepsKnockingAndTheAddressWinsOverHost()
        {
            LineBSession.Menu();
            // The peer gets both flags. The address wins, so the peer keeps dialling instead of
            // hosting, and Insert here then gives it a host to reach.
            _peer = new LineBPeer("--host", "--connect", LineBSession.Loopback);
            Assert.True(_peer.Saw("Auto-connect to 127.0.0.1."));
            Assert.False(_peer.Saw("Auto-host"));
            Assert.NotNull(_peer.WaitFor("Host not reachable yet, retrying 127.0.0.1:7777..."));

            LineBGame.Press(Key.Insert);

            Assert.True(LineBSession.Until(() => Players.Count == 2), "the client never got in");
            // StateWhen waits until the peer's state matches and returns that state.
            Assert.Equal("1", LineBGame.Value(_peer.StateWhen(s => LineBGame.Value(s, "slot") == "1"), "slot"));
        }

        [Fact]
        public void APeerLaunchedWithHostIsJoinedWithDelete()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--host");
            Assert.True(_peer.Saw("Auto-host: starting host."));
            Assert.True(_peer.Saw("Hosting on port 7777"));

            LineBGame.Press(Key.Delete);

            Assert.True(Host.Logged("Delete: connecting to 127.0.0.1."));
            // The peer hosts, so this process joins as the client with slot 1 in a session of up
            // to 8.
            Assert.True(LineBSession.Until(() => NetworkManager.Status == NetStatus.Connected && Players.MySlot == 1));
            Assert.True(Host.Logged("Connected to host 127.0.0.1"));
            Assert.Equal(NetRole.Client, NetworkManager.Role);
            Assert.Equal(8, Players.SessionMax);
        }

        [Fact]
        public void AutoHostInTheConfigHostsAtTheMenu()
        {
            LineBSession.Menu();
            // TickCount64 makes the folder unique for each run. The peer reads its config from
            // this root, and AutoHost makes it host with no command-line flag.
            string root = Path.Combine(OnlineGame.SteamDir, "autohost" + Environment.TickCount64, "BepInEx");
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "SoulstoneCoop.cfg"), "[Network]\nAutoHost = true\n");

            _peer = new LineBPeer(new Dictionary<string, string> { ["SOULSTONECOOP_PEER_ROOT"] = root });

            Assert.True(_peer.Saw("Auto-host: starting host."));
            Assert.Equal("Host", LineBGame.Value(_peer.State(), "role"));
        }

        [Fact]
        public void ASecondHostOnTheSamePortFailsWithTheReason()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--host");
            Assert.True(_peer.Saw("Hosting on port 7777"));

            LineBGame.Press(Key.Insert);

            // When the port is taken, hosting is abandoned entirely: no role and no transport are
            // left, and a readable reason is kept in LastError.
            Assert.Equal(NetRole.None, NetworkManager.Role);
            Assert.Null(NetworkManager.Transport);
            Assert.Equal("Port 7777 is in use - is another game already hosting?", Ui.Loc.Plain(NetworkManager.LastError));
            Assert.True(Host.Logged("Could not listen on port 7777."));
        }

        [Fact]
        public void TheHostRefusesAStrangerAndAnotherModVersionWithTheReason()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);

            // A wrong connection key is rejected with a reason sent back to the knocking peer.
            var stranger = Raw(RawPeer.Client("someone-else", Plugin.HandshakeVersion));
            Assert.True(Until(() => stranger.Gone != null));
            Assert.Equal(DisconnectReason.ConnectionRejected, stranger.Gone);
            Assert.Equal("Not a co-op session (wrong connection key).", stranger.Refusal);
            // A stranger knocking is not the host's error to show.
            Assert.Null(NetworkManager.LastError);

            // With the right key but version 1.5.0, the refusal names both versions. Unlike the
            // stranger, this refusal is also shown on the host as LastError.
            var older = Raw(RawPeer.Client("soulstonecoop-v2", "1.5.0"));
            Assert.True(Until(() => older.Gone != null));
            Assert.Equal("Different mod versions: the host has 1.6.0, you have 1.5.0.", older.Refusal);
            Assert.Equal("A player with 1.5.0 was refused (you have 1.6.0).", Ui.Loc.Plain(NetworkManager.LastError));
            Assert.True(Host.Logged("Refused 127.0.0.1:"));

            var none = Raw(RawPeer.Client("soulstonecoop-v2", ""));
            Assert.True(Until(() => none.Gone != null));
            Assert.Equal("Different mod versions: the host has 1.6.0, you have an older version.", none.Refusal);
            Assert.Equal(1, Players.Count);
        }

        [Fact]
        public void AFullSessionRefusesTheNextPlayerAndTheRefusedClientStops()
        {
            // A cap of 2 means the host plus one client, so the second process is the one turned
            // away.
            Plugin.MaxPlayers.Value = 2;
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            var first = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => Players.Count == 2));

            _peer = new LineBPeer("--connect", LineBSession.Loopback);

            // The refused client stops rather than retrying: its role goes back to None and its
            // status stays Rejected.
            var state = _peer.StateWhen(s => LineBGame.Value(s, "status") == "Rejected");
            Assert.Equal("Rejected", LineBGame.Value(state, "status"));
            Assert.Equal("None", LineBGame.Value(state, "role"));
            Assert.Equal("The host already has a partner.", LineBGame.Value(state, "error"));
            Assert.True(_peer.Saw("Host refused the connection: The host already has a partner."));
            Assert.Equal(2, Players.Count);

            // With room for three, the fourth hears the player count.
            Plugin.MaxPlayers.Value = 3;
            // The third player fits under the cap of 3, and the fourth is refused with the count.
            Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => Players.Count == 3));
            var fourth = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => fourth.Gone != null));
            Assert.Equal("The session is full (3 players).", fourth.Refusal);
            Assert.True(first.Got(p => p[0] == (byte)PacketType.Welcome && p[2] == 2));
        }

        [Fact]
        public void AClientLeavingFreesItsSlotAndTheOthersAreTold()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            var first = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => Players.Count == 2));
            _peer = new LineBPeer("--connect", LineBSession.Loopback);
            Assert.True(Until(() => Players.Count == 3));
            // Slots are handed out in order, so the raw client has 1 and the second process gets
            // 2.
            Assert.Equal("2", LineBGame.Value(_peer.StateWhen(s => LineBGame.Value(s, "slot") == "2"), "slot"));
            // The second client was told who was already there.
            Assert.Equal("1", LineBGame.Value(_peer.State(), "others").Split(',').Last());

            first.Dispose();
            // The peer is removed from the list so that Until stops polling a stopped manager and
            // Dispose does not stop it twice.
            _raw.Remove(first);
            // The raw client is simply stopped, so the host may only notice on timeout, hence the
            // longer 15 s wait.
            Assert.True(Until(() => Players.Count == 2, 15f), "the host never saw the client go");
            Assert.True(Host.Logged("Client on slot 1 disconnected"));
            Assert.True(Host.Logged("Slot 1 left (2 in the session)."));
            Assert.NotNull(_peer.WaitFor("Slot 1 left (2 in the session)."));
            Assert.Equal("0", LineBGame.Value(_peer.State(), "others"));

            // The slot is free again for the next one.
            var next = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => next.Got(p => p[0] == (byte)PacketType.Welcome)));
            // Byte 1 of the Welcome is the slot. The newcomer gets slot 1 back because its
            // previous holder left.
            Assert.True(next.Got(p => p[0] == (byte)PacketType.Welcome && p[1] == 1));
        }

        [Fact]
        public void TheHostLeavingEndsTheClientsSessionWithoutAReconnect()
        {
            HostWithPeer();

            LineBSession.Leave();

            var state = _peer.StateWhen(s => LineBGame.Value(s, "role") == "None");
            Assert.Equal("None", LineBGame.Value(state, "role"));
            Assert.Equal("The host closed the session.", LineBGame.Value(state, "error"));
            Assert.Equal("1", LineBGame.Value(state, "players"));
            // A host that closes the session is not a lost link, so the client does not start a
            // reconnect.
            Assert.Equal("False", LineBGame.Value(state, "reconnect"));
            Assert.True(_peer.Saw("Disconnected from host: RemoteConnectionClose"));
        }

        [Fact]
        public void TheHostRelaysChosenPacketsToTheOtherClientsOnly()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            var a = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => Players.Count == 2));
            var b = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => Players.Count == 3));

            // A's pause reaches B with A's slot in front; the host applies it as well.
            a.Send((byte)PacketType.PauseState, (byte)PauseReason.Pause);
            // A relayed packet is Relayed, then the sender's slot, then the original bytes. The
            // host both applies A's pause and forwards it.
            Assert.True(Until(() => b.Got(p => p.SequenceEqual(new byte[] { (byte)PacketType.Relayed, 1, (byte)PacketType.PauseState, (byte)PauseReason.Pause }))),
                "B never got A's pause");
            Assert.True(Host.Logged("[pause] Slot 1 state None -> Pause."));
            // The sender never gets its own packet back.
            Assert.False(a.Got(p => p[0] == (byte)PacketType.Relayed));

            // What is for the host alone is not passed on, and a relay sent to the host is dropped.
            a.Send((byte)PacketType.PlayerInput);
            // Relayed is only for the host to send. One arriving at the host is dropped: slot 2's
            // pause stays None, and the packet is not logged as unknown.
            a.Send((byte)PacketType.Relayed, 2, (byte)PacketType.PauseState, (byte)PauseReason.None);
            a.Send((byte)PacketType.DashState, 1);
            // The sends are reliable and ordered, so once the dash arrives at B, the earlier
            // packets have been handled and the negative checks below are meaningful.
            Assert.True(Until(() => b.Got(p => p.SequenceEqual(new byte[] { (byte)PacketType.Relayed, 1, (byte)PacketType.DashState, 1 }))));
            Assert.False(b.Got(p => p.Length > 2 && p[2] == (byte)PacketType.PlayerInput));
            Assert.False(Host.Logged("Unknown packet type Relayed"));
            Assert.Equal(PauseReason.None, PauseSync.ReasonOf(2));
        }

        [Fact]
        public void AClientAppliesRelayedPacketsOnlyFromPlayersItKnows()
        {
            LineBSession.Menu();
            var server = Raw(RawPeer.Server());
            LineBGame.Press(Key.Delete);
            Assert.True(Until(() => server.Peer != null));
            // The host's welcome: slot 1 of up to 4, slot 2 already there.
            server.Send((byte)PacketType.Welcome, 1, 4, 1, 2);
            Assert.True(Until(() => Players.MySlot == 1 && Players.Count == 3));
            Assert.Equal(4, Players.SessionMax);

            // Only relays from a known remote slot are applied. Slot 3 is unknown and slot 1 is
            // this client itself, so only slot 2's LevelUp takes effect. Waiting on it also covers
            // the two earlier packets.
            server.Send((byte)PacketType.Relayed, 3, (byte)PacketType.PauseState, (byte)PauseReason.Pause);   // slot 3: unknown
            server.Send((byte)PacketType.Relayed, 1, (byte)PacketType.PauseState, (byte)PauseReason.Pause);   // our own
            server.Send((byte)PacketType.Relayed, 2, (byte)PacketType.PauseState, (byte)PauseReason.LevelUp);
            Assert.True(Until(() => PauseSync.ReasonOf(2) == PauseReason.LevelUp));
            Assert.Equal(PauseReason.None, PauseSync.ReasonOf(3));
            Assert.Equal(PauseReason.None, PauseSync.ReasonOf(1));
            Assert.False(Players.IsPresent(3));

            // The host telling of a player who left; an unknown packet is logged and dropped.
            server.Send((byte)PacketType.PlayerLeft, 2);
            // The unknown type 250 must be logged and dropped without ending the link. The leave
            // of slot 2 brings the count back to 2.
            server.Send(250, 1, 2);
            Assert.True(Until(() => Players.Count == 2 && Host.Logged("Unknown packet type 250")));
        }

        [Fact]
        public void AClientThatLosesTheHostMidRunReconnects()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--host");
            LineBGame.Press(Key.Delete);
            Assert.True(LineBSession.Until(() => Players.MySlot == 1));
            // The peer starts its match on command and this process starts its own, so both are in
            // a run when the link is lost.
            _peer.Do("b.match");
            StandInGame.StartMatch();
            Assert.True(LineBSession.Until(() => Lobby.CoopSession.AnyRemoteInRun));

            // Nothing arrives from the host for longer than the link's 10 s timeout (the test
            // bridge's netdrop).
            NetSim.StartBlackout(11);

            Assert.True(LineBSession.Until(() => Reconnect.Active, 15f), "no reconnect began");
            Assert.True(Host.Logged("Blackout longer than 10s: timing the link out."));
            Assert.True(Host.Logged("[reconnect] Lost the host mid-run"));
            Assert.True(Host.Logged("reconnecting for up to 120s (IP 127.0.0.1)."));
            Assert.True(LineBSession.Until(() => !Reconnect.Active, 25f), "never back");
            Assert.True(Host.Logged("[reconnect] Back with the host after"));
            Assert.Equal(NetStatus.Connected, NetworkManager.Status);
            Assert.True(Reconnect.Successes > 0);
            // Meanwhile the traffic was measured every 5 s.
            Assert.True(Host.Logged("[net] Client total up "));
        }

        [Fact]
        public void AClientWhoseRunEndsWhileReconnectingGivesUpQuietly()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--host");
            LineBGame.Press(Key.Delete);
            Assert.True(LineBSession.Until(() => Players.MySlot == 1));
            _peer.Do("b.match");
            StandInGame.StartMatch();
            Assert.True(LineBSession.Until(() => Lobby.CoopSession.AnyRemoteInRun));
            NetSim.StartBlackout(11);
            Assert.True(LineBSession.Until(() => Reconnect.Active, 15f), "no reconnect began");
            // Failures is static, so a baseline is taken.
            int failures = Reconnect.Failures;

            // Ending the local run during a reconnect makes the client give up at once. This
            // counts as one failure, shows no "couldn't reconnect" error and drops the role.
            StandInGame.EndMatch();

            Assert.True(LineBSession.Until(() => !Reconnect.Active, 2f));
            Assert.True(Host.Logged("[reconnect] Giving up: the local run ended."));
            Assert.False(Host.Logged("Couldn't reconnect to the host."));
            Assert.Equal(failures + 1, Reconnect.Failures);
            Assert.Equal(NetRole.None, NetworkManager.Role);
        }

        [Fact]
        public void ALinkThatGoesQuietIsLoggedAsUnstableAndBack()
        {
            LineBSession.Menu();
            _peer = new LineBPeer("--host");
            LineBGame.Press(Key.Delete);
            Assert.True(LineBSession.Until(() => Players.MySlot == 1));

            // A 3 s blackout stays under the timeout. The link is reported unstable after 2 s of
            // silence and back afterwards, without ever leaving Connected.
            NetSim.StartBlackout(3);

            Assert.True(LineBSession.Until(() => Host.Logged("[net] Link unstable: nothing from slot 0 for 2."), 3f));
            // The seconds in these log lines vary, so only their fixed parts are matched.
            Assert.True(Host.Logged("s (IP)."));
            Assert.True(LineBSession.Until(() => Host.Logged("[net] Link to slot 0 back after "), 3f));
            Assert.True(Host.Logged("s of silence (connected=True)."));
            Assert.Equal(NetStatus.Connected, NetworkManager.Status);
        }

        [Fact]
        public void TheSimulatedLinkLosesOnlyUnreliablePacketsAndKeepsTheReliablesInOrder()
        {
            var queue = new SimSendQueue();
            var sent = new List<byte>();
            try
            {
                // The test's own notes say that under this setting the unreliable packet is lost
                // at once and each reliable one goes through three lost round trips of 0.2 s
                // before it is sent.
                NetSim.Configure(100, 0, 100);
                queue.Enqueue(1, new byte[] { 1 }, 1, 1, 0, reliable: false);
                queue.Enqueue(1, new byte[] { 2 }, 1, 8, 0, reliable: true);
                queue.Enqueue(1, new byte[] { 3 }, 1, 8, 0, reliable: true);
                queue.Enqueue(1, new byte[] { 4 }, 1, 8, 1, reliable: true);

                Assert.Equal(1, queue.Dropped);
                queue.Pump((_, data, _, _, _) => sent.Add(data[0]));
                // Right after enqueueing nothing is due yet, so the first pump sends nothing.
                Assert.Empty(sent);
                // Each reliable is held for three lost round trips (0.2 s each) on top of the latency.
                System.Threading.Thread.Sleep(800);
                queue.Pump((_, data, _, _, _) => sent.Add(data[0]));
                // The reliables come out in the order they were queued. Three of them, each lost
                // three times, give the 9 retransmits.
                Assert.Equal(new byte[] { 2, 3, 4 }, sent);
                Assert.Equal(9, queue.Retransmits);

                // Stopping hands the reliables still held to the link and drops the rest.
                sent.Clear();
                queue.Enqueue(1, new byte[] { 5 }, 1, 8, 0, reliable: true);
                NetSim.Configure(100, 0, 0);
                queue.Enqueue(1, new byte[] { 6 }, 1, 1, 0, reliable: false);
                // FlushReliable hands over only the held reliable packet 5. The unreliable 6 is
                // discarded, and the queue ends empty.
                queue.FlushReliable((_, data, _, _, _) => sent.Add(data[0]));
                Assert.Equal(new byte[] { 5 }, sent);
                Assert.Equal(0, queue.Queued);
            }
            finally { NetSim.Configure(0, 0, 0); }
        }

        [Fact]
        public void APlayerJoiningLaterLearnsWhoIsPaused()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            var a = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => a.Peer != null && Players.Count == 2));
            a.Send((byte)PacketType.PauseState, (byte)PauseReason.Pause);
            Assert.True(Until(() => PauseSync.ReasonOf(1) == PauseReason.Pause));

            var b = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));

            // A client joining after a pause is sent slot 1's pause as a relay, as if A had just
            // sent it.
            Assert.True(Until(() => b.Got(p => p.SequenceEqual(new byte[] { (byte)PacketType.Relayed, 1, (byte)PacketType.PauseState, (byte)PauseReason.Pause }))),
                "the newcomer never heard of slot 1's pause");
        }

        [Fact]
        public void ASequencedPacketTooBigForOneDatagramGoesReliably()
        {
            LineBSession.Menu();
            LineBGame.Press(Key.Insert);
            var a = Raw(RawPeer.Client("soulstonecoop-v2", Plugin.HandshakeVersion));
            Assert.True(Until(() => Players.Count == 2));
            var w = new NetDataWriter();
            w.Put((byte)PacketType.WorldSnapshot);
            // The payload is a 3000-byte array after the type byte. LiteNetLib can fragment only
            // reliable deliveries, so the plug-in switches this oversized Sequenced packet to
            // ReliableUnordered and logs the switch.
            w.Put(new byte[3000]);

            NetworkManager.Send(w, DeliveryMethod.Sequenced);

            // Exactly 3001 bytes arriving shows that the packet came through whole and was not
            // trimmed or dropped.
            Assert.True(Until(() => a.Got(p => p.Length == 3001 && p[0] == (byte)PacketType.WorldSnapshot)), "the big packet never came");
            Assert.True(Host.Logged("3001 B Sequenced packet (type 4) is over the "));
            Assert.True(Host.Logged("B limit: sent ReliableUnordered."));
        }
    }
}
