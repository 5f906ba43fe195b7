// Line B through a Steam lobby (Steam/SteamLobby, Net/SteamTransport) on the native Steam stand-in:
// this process and the other PC (LineBPeer) are two Steam users of this machine.
using System;
using System.IO;
using System.Linq;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using SoulstoneCoop.Steam;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test. The constructor loads the host, and Dispose
    /// tears everything down afterwards. Tests that start a second process keep it in _peer so that
    /// cleanup can reach it.
    /// </summary>
    public class LineBSteamTests : IDisposable
    {
        /// <summary>
        /// Stays null in tests that never start a peer, hence the null-conditional call in Dispose.
        /// </summary>
        private LineBPeer _peer;

        public LineBSteamTests() => Host.Load();

        public void Dispose()
        {
            // The peer is disposed first, then the session is left and the host returns to the
            // main menu. The next test therefore starts with no lobby and a single player.
            _peer?.Dispose();
            LineBSession.Leave();
            Host.MainMenu();
        }

        /// <summary>
        /// Reads lobby metadata straight through the Steam matchmaking interface rather than
        /// through SteamLobby, so the check sees exactly what a joining game would read.
        /// </summary>
        private static string LobbyData(ulong lobby, string key) =>
            SteamNative.FromUtf8(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyData(SteamNative.SteamAPI_SteamMatchmaking_v009(), lobby, key));

        /// <summary>
        /// Writes lobby metadata directly. Tests use it to make the lobby look like it belongs to
        /// another mod version or is not a co-op lobby at all.
        /// </summary>
        private static void SetLobbyData(ulong lobby, string key, string value) =>
            SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyData(SteamNative.SteamAPI_SteamMatchmaking_v009(), lobby, key, value);

        /// <summary>The co-op panel's Invite on this PC: a lobby hosted, its id.</summary>
        private static ulong HostLobby()
        {
            // Inviting starts from the menu. The lobby is not ready at once, so State is polled
            // until Hosting before the id is read.
            LineBSession.Menu();
            SteamLobby.HostAndInvite();
            Assert.True(LineBSession.Until(() => SteamLobby.State == SteamLobby.LobbyState.Hosting), "no lobby");
            return SteamLobby.LobbyId;
        }

        [Fact]
        public void InviteHostsALobbyWithTheModVersionAndOpensTheInviteDialog()
        {
            ulong lobby = HostLobby();

            // Together, the log lines, the three scoop_ keys and the role show that one Invite
            // makes this process a Steam host and tags the lobby so joiners can check the version
            // and protocol.
            Assert.True(Host.Logged("[steam] Creating lobby (FriendsOnly, 8 players)..."));
            Assert.True(Host.Logged($"[steam] Lobby {lobby} created (ver=1.6.0 host={SteamLobby.SelfId})."));
            Assert.Equal("1.6.0", LobbyData(lobby, "scoop_ver"));
            Assert.Equal(SteamLobby.SelfId.ToString(), LobbyData(lobby, "scoop_host"));
            Assert.Equal("2", LobbyData(lobby, "scoop_proto"));
            Assert.Equal(NetRole.Host, NetworkManager.Role);
            Assert.Equal("Steam", NetworkManager.Kind);
            // The overlay log in OnlineGame.SteamDir records that the invite dialog was opened for
            // this user and this lobby.
            Assert.Contains($"{SteamLobby.SelfId} ActivateGameOverlayInviteDialog {lobby}",
                File.ReadAllLines(Path.Combine(OnlineGame.SteamDir, "overlay.log")));

            // A second Invite reuses the lobby.
            SteamLobby.HostAndInvite();
            // The id is the same and the state is still Hosting, so no second lobby was made.
            Assert.Equal(lobby, SteamLobby.LobbyId);
            Assert.Equal(SteamLobby.LobbyState.Hosting, SteamLobby.State);
        }

        [Fact]
        public void AFriendLaunchedFromTheInviteJoinsTheSessionOverSteam()
        {
            ulong lobby = HostLobby();

            // Starting the peer with +connect_lobby and the lobby id gives it the same command
            // line a game launched from an invite receives.
            _peer = new LineBPeer("+connect_lobby", lobby.ToString());

            // The peer gets up to 20 s to launch, join and connect. On failure, the message
            // includes its last 30 output lines.
            Assert.True(LineBSession.Until(() => Players.Count == 2, 20f), "the friend never got in:\n" + string.Join("\n", _peer.Lines.TakeLast(30)));
            Assert.True(_peer.Saw($"[steam] Launched to join lobby {lobby}."));
            // Each WaitFor waits for the next line of the peer's output, in the order: launched,
            // back in the menu, in the lobby, connected.
            Assert.NotNull(_peer.WaitFor($"[steam] Back in the menu: joining lobby {lobby}."));
            Assert.NotNull(_peer.WaitFor($"[steam] In lobby {lobby}, host {SteamLobby.SelfId}"));
            Assert.NotNull(_peer.WaitFor($"[steam] Connected to host {SteamLobby.SelfId}"));
            // The host gives the friend slot 1, the first client slot.
            Assert.True(Host.Logged($"[steam] Client {_peer.SteamId} ({_peer.Name}) connected over Steam -> slot 1 (1 client(s))."));
            // Waits until the peer's reported state shows slot 1 before reading its transport kind
            // and lobby state.
            var state = _peer.StateWhen(s => LineBGame.Value(s, "slot") == "1");
            Assert.Equal("Steam", LineBGame.Value(state, "kind"));
            Assert.Equal("Joined", LineBGame.Value(state, "lobby"));
            // A ping of zero or more means one has been measured. The test allows 3 s for that.
            Assert.True(LineBSession.Until(() => NetworkManager.PingOf(1) >= 0, 3f), "no ping measured");
            // The Steam transport checks its message layout once per process.
            Assert.NotNull(_peer.WaitFor("[steam] Self-test: 4/4 messages came back intact", 3f));
        }

        [Fact]
        public void ALobbyCodeTypedIntoJoinJoinsTheFriendsLobby()
        {
            LineBSession.Menu();
            _peer = new LineBPeer();
            _peer.Do("b.steamhost");
            var state = _peer.StateWhen(s => LineBGame.Value(s, "lobby") == "Hosting");
            string code = LineBGame.Value(state, "lobbyid");
            // A code cut to 14 characters must not parse, while the full code with surrounding
            // spaces must. The parser accepts padding but needs the whole code.
            Assert.False(SteamLobby.TryParseCode(code.Substring(0, 14), out _));
            Assert.True(SteamLobby.TryParseCode(" " + code + " ", out ulong lobby));

            // Here the roles are reversed: this process joins the peer's lobby, and slot 1 is this
            // process.
            SteamLobby.Join(lobby);

            Assert.True(LineBSession.Until(() => NetworkManager.Status == NetStatus.Connected && Players.MySlot == 1, 20f), "never connected");
            Assert.Equal(SteamLobby.LobbyState.Joined, SteamLobby.State);
            Assert.Equal(_peer.SteamId, SteamLobby.HostId);
            Assert.True(Host.Logged($"[steam] In lobby {lobby}, host {_peer.SteamId} ({_peer.Name})."));
        }

        [Fact]
        public void ALobbyOfAnotherModVersionNoCoopLobbyOrNoLobbyIsRefused()
        {
            ulong lobby = HostLobby();
            // Setting scoop_ver to 1.5.0 after hosting makes the lobby look like an older mod's to
            // the peer joining it.
            SetLobbyData(lobby, "scoop_ver", "1.5.0");
            _peer = new LineBPeer();

            _peer.Do($"b.steamjoin {lobby}");
            Assert.NotNull(_peer.WaitFor("[steam] Join failed: Different mod versions: the host has 1.5.0, you have 1.6.0."));
            // A refused join leaves the peer with no lobby and no role.
            var state = _peer.State();
            Assert.Equal("None", LineBGame.Value(state, "lobby"));
            Assert.Equal("None", LineBGame.Value(state, "role"));

            // An empty scoop_ver means the lobby is not recognised as a co-op lobby.
            SetLobbyData(lobby, "scoop_ver", "");
            _peer.Do($"b.steamjoin {lobby}");
            Assert.NotNull(_peer.WaitFor("[steam] Join failed: That lobby isn't a co-op lobby."));

            // An id 1000 past the real one gets the no-longer-exists refusal.
            _peer.Do($"b.steamjoin {lobby + 1000}");
            Assert.NotNull(_peer.WaitFor("[steam] Join failed: That lobby no longer exists."));
            // After three refused joins, the host still counts only itself.
            Assert.Equal(1, Players.Count);
        }

        [Fact]
        public void TheSteamHostRefusesAHelloOfAnotherVersionAndFreesTheOldSlotFirst()
        {
            ulong lobby = HostLobby();
            _peer = new LineBPeer("+connect_lobby", lobby.ToString());
            Assert.True(LineBSession.Until(() => Players.Count == 2, 20f), "the friend never got in");

            // The friend's game comes back with another session and an older mod.
            var hello = new NetDataWriter();
            // The peer sends these bytes to the host, hex-encoded, through its send command. They
            // carry mod version 1.5.0, and that version is what triggers the refusal asserted
            // below.
            hello.Put((byte)40);
            hello.Put("soulstonecoop-v2");
            hello.Put("1.5.0");
            hello.Put("2");
            hello.Put(12345u);
            _peer.Do($"send {SteamLobby.SelfId} {Convert.ToHexString(hello.Data, 0, hello.Length)}");

            // The host releases the old slot before checking the version, so the count drops to 1
            // even though the new hello is refused.
            Assert.True(LineBSession.Until(() => Players.Count == 1), "the old slot was kept");
            Assert.True(Host.Logged($"[steam] {_peer.SteamId} ({_peer.Name}) is back with a new session: releasing slot 1 first."));
            Assert.True(LineBSession.Until(() => Host.Logged($"[steam] Refused {_peer.SteamId} ({_peer.Name}): Different mod versions: the host has 1.6.0, you have 1.5.0. (version '1.5.0').")));
            // LastError holds a localised message, and Loc.Plain gives its plain text as the
            // host's user would see it.
            Assert.Equal("A player with 1.5.0 was refused (you have 1.6.0).", Ui.Loc.Plain(NetworkManager.LastError));
        }

        [Fact]
        public void AFriendLeavingFreesTheSlot()
        {
            ulong lobby = HostLobby();
            _peer = new LineBPeer("+connect_lobby", lobby.ToString());
            Assert.True(LineBSession.Until(() => Players.Count == 2, 20f), "the friend never got in");

            _peer.Do("b.leave");

            // After b.leave, the slot must be freed within the default wait.
            Assert.True(LineBSession.Until(() => Players.Count == 1), "the slot was kept");
            // Its Bye, or the lobby's notice that it left, whichever the host reads first.
            Assert.True(Host.Logged($"[steam] Peer {_peer.SteamId} (slot 1) left: 'stop'.")
                || Host.Logged($"[steam] Peer {_peer.SteamId} (slot 1) gone: The player left the Steam lobby."));
            // The host keeps hosting after its only client leaves.
            Assert.Equal(NetStatus.Hosting, NetworkManager.Status);
            Assert.NotNull(_peer.WaitFor($"[steam] Leaving lobby {lobby} (Joined)."));
        }

        [Fact]
        public void WithRejoinOffTheLobbyClosesForTheRunAndOpensAgainAfter()
        {
            ulong lobby = HostLobby();
            // AllowRejoin is shared plug-in state, so it is set back to true in finally.
            Plugin.AllowRejoin.Value = false;
            try
            {
                Example.StandInGame.StartMatch();
                // With rejoin off, starting the match must close the lobby within 2 s.
                Assert.True(LineBSession.Until(() => Host.Logged($"[steam] Lobby {lobby} closed to new players for the run (rejoin off)."), 2f));
                _peer = new LineBPeer();

                _peer.Do($"b.steamjoin {lobby}");
                // A join attempted during the run is refused for lack of permission.
                Assert.NotNull(_peer.WaitFor("[steam] Join failed: No permission to join that lobby."));

                // Ending the match reopens the lobby, and the same join then succeeds.
                Example.StandInGame.EndMatch();
                Assert.True(LineBSession.Until(() => Host.Logged($"[steam] Lobby {lobby} open again."), 2f));
                _peer.Do($"b.steamjoin {lobby}");
                Assert.True(LineBSession.Until(() => Players.Count == 2, 20f), "the friend never got in");
            }
            finally { Plugin.AllowRejoin.Value = true; }
        }

        [Fact]
        public void AnInviteTakenDuringARunWaitsForTheMenu()
        {
            ulong lobby = HostLobby();
            _peer = new LineBPeer();
            // b.match puts the peer into a run before it tries to join.
            _peer.Do("b.match");

            _peer.Do($"b.steamjoin {lobby}");
            // The join is saved rather than refused. The peer stays out of every lobby until it
            // returns to the menu.
            Assert.NotNull(_peer.WaitFor("Invite saved: you join once you're back in the menu."));
            Assert.Equal("None", LineBGame.Value(_peer.State(), "lobby"));

            _peer.Do("b.menu");
            Assert.NotNull(_peer.WaitFor($"[steam] Back in the menu: joining lobby {lobby}."));
            Assert.True(LineBSession.Until(() => Players.Count == 2, 20f), "the friend never got in");
        }

        [Fact]
        public void OverSteamThePartnersGhostFollowsTheirWalk()
        {
            ulong lobby = HostLobby();
            _peer = new LineBPeer("+connect_lobby", lobby.ToString());
            Assert.True(LineBSession.Until(() => Players.Count == 2, 20f), "the friend never got in");
            // Both the peer and this process enter a match, after which the host builds a ghost
            // for slot 1.
            _peer.Do("b.match");
            Example.StandInGame.StartMatch();
            Assert.True(LineBSession.Until(() => Lobby.CoopSession.Get(1)?.Ghost != null), "no ghost");
            var ghost = Lobby.CoopSession.Get(1).Ghost;

            // After the peer walks, the ghost must come within 0.05 of (0, 0, 5) inside 5 s, which
            // shows the movement arriving over Steam.
            _peer.Do("walk 0 5");

            Assert.True(LineBSession.Until(() => UnityEngine.Vector3.Distance(ghost.transform.position, new UnityEngine.Vector3(0f, 0f, 5f)) < 0.05f, 5f),
                $"the ghost is at {ghost.transform.position}");
        }
    }
}
