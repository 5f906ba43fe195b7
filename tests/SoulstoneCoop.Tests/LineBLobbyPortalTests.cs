// Line B's portals followed together (src/Lobby/PortalSync.cs through PortalPatches.cs): the host's
// portal takes the partner to the same next map, a client walking into a portal asks the host, a
// client that can't follow goes home, the host's F5 keys, and the per-scene cleanup. The plug-in
// plays one PC in a Survivors match; a raw LiteNetLib party (LineBWire) is the other.
using System.Linq;
using Example;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Drives the plug-in's portal handling through the game's own entry points (the manager's
    /// Endless-portal callback and the F5 key) and through packets the wire peer injects. It then
    /// checks what the peer captured, CoopSession.StageTransition, whether EnterPortalObjective got
    /// completed, and exact log lines. Each test sets its role first (HostWithGuest or
    /// ClientOfWire) and then builds the match with Portals(), which overwrites the map collection
    /// and the game mode. Dispose puts back the values those two globals had when the test object
    /// was built.
    /// </summary>
    public class LineBLobbyPortalTests : LineBLobbyWireTests
    {
        /// <summary>
        /// Portals() registers this as the second map, so it is the map the host must send and the
        /// client must load.
        /// </summary>
        private const string NextMap = "Crypt";
        /// <summary>
        /// xUnit builds a new test object per test, so these hold the globals as they were before
        /// this test touched them.
        /// </summary>
        private readonly MapCollectionSO _maps = Global.MapCollection;
        private readonly GameModes _mode = Global.SelectedGameMode;

        public override void Dispose()
        {
            base.Dispose();
            // Restored after the base teardown, since Portals() and several tests overwrite both
            // globals.
            Global.MapCollection = _maps;
            Global.SelectedGameMode = _mode;
        }

        /// <summary>
        /// The match's portals as the game sets them up: its manager, the "enter a portal" objective
        /// (open), and the game's maps (this one and the next).
        /// </summary>
        private static SurvivorsGameManager Portals()
        {
            // The F5 handler refuses outside Survivors mode, so the match is set up in it.
            Global.SelectedGameMode = GameModes.Survivors;
            // Only registered scenes can be loaded, so a map name that was never registered, such
            // as "NoSuchMap", makes the client's follow fail.
            SceneManager.Register(NextMap);
            // The collection lists the current map, then NextMap; the host derives the next map
            // from it, so emptying it leaves that map unknown.
            Global.MapCollection = ScriptableObject.CreateInstance<MapCollectionSO>();
            Global.MapCollection.Maps.Add(new MapDefinition { MapId = StandInGame.MapId });
            Global.MapCollection.Maps.Add(new MapDefinition { MapId = NextMap });
            var gm = new GameObject("SurvivorsGameManager").AddComponent<SurvivorsGameManager>();
            // The plug-in reads the manager and objective from this shared game data. The
            // objective starts out not completed, and its Completed flag is how the tests see that
            // the game's own portal code ran.
            GameManagerUtil.GameData.SurvivorsGameManager = gm;
            GameManagerUtil.GameData.EnterPortalObjective = new SimpleObjective("EnterPortal");
            return gm;
        }

        /// <summary>
        /// Layout of a portal packet: the kind as one byte, then the map name; a Restart also
        /// carries the run after these two fields.
        /// </summary>
        private void SendPortal(PortalKind kind, string map) =>
            Wire.Packet(PacketType.PortalTransition, w => { w.Put((byte)kind); w.Put(map); });

        [Fact]
        public void TheHostsPortalTellsThePartnerTheNextMap()
        {
            HostWithGuest();
            // The host's own entry is expected to send Endless plus NextMap and set
            // StageTransition.
            Portals().OnPlayerEnterEndlessPortal();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.PortalTransition).Count > 0), "the partner was not told");
            var r = Wire.Of(PacketType.PortalTransition).Single();
            Assert.Equal((byte)PortalKind.Endless, r.GetByte());
            Assert.Equal(NextMap, r.GetString());
            Assert.True(CoopSession.StageTransition);
            Assert.True(Host.Logged($"[portal] Host took the Endless portal: next map {NextMap}, partner told."));
        }

        [Fact]
        public void AHostPortalWithNoDrawnMapLeavesThePartnerUntold()
        {
            HostWithGuest();
            var gm = Portals();
            // Cleared after Portals() has filled it, so the host cannot work out a next map when
            // the portal is entered.
            Global.MapCollection.Maps.Clear();
            gm.OnPlayerEnterEndlessPortal();
            // Nothing signals that a packet is absent, so the peer runs for 0.2 seconds before the
            // empty check.
            Wire.Run(0.2f);
            Assert.Empty(Wire.Of(PacketType.PortalTransition));
            Assert.True(Host.Logged("[portal] Host took the Endless portal but the next map is unknown - partner not told."));
        }

        [Fact]
        public void TheClientFollowsTheHostsPortalToTheSameMap()
        {
            ClientOfWire();
            var gm = Portals();
            // The wire peer plays the host here, so its packet reaches the plug-in as the host's
            // portal.
            SendPortal(PortalKind.Endless, NextMap);
            Assert.True(Wire.Until(() => SceneManager.GetActiveScene().name == NextMap), "the client never followed");
            Assert.True(Host.Logged($"[portal] Client followed the host's Endless portal: LoadNextScene({NextMap})."));
        }

        [Fact]
        public void AClientThatCantFollowTakesTheHomePortal()
        {
            ClientOfWire();
            Portals();
            // The load fails, so the client answers with a RunStartRefused packet, leaves
            // StageTransition false and completes the home portal objective instead.
            SendPortal(PortalKind.Endless, "NoSuchMap");
            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunStartRefused).Count > 0), "the host was not told");
            Assert.True(Host.Logged("[portal] Client can't follow to NoSuchMap"));
            Assert.False(CoopSession.StageTransition);
            // The game's Home portal was taken.
            Assert.True(GameManagerUtil.GameData.EnterPortalObjective.Completed);
        }

        [Fact]
        public void AClientWalkingIntoAPortalAsksTheHostInstead()
        {
            ClientOfWire();
            var gm = Portals();
            // On a client the entry is intercepted: only a PortalRequest with the kind goes out,
            // and the objective stays open.
            gm.OnPlayerEnterEndlessPortal();
            Assert.True(Wire.Until(() => Wire.Of(PacketType.PortalRequest).Count > 0), "the host was not asked");
            Assert.Equal((byte)PortalKind.Endless, Wire.Of(PacketType.PortalRequest).Single().GetByte());
            // The game's own portal code did not run here.
            Assert.False(GameManagerUtil.GameData.EnterPortalObjective.Completed);
            Assert.True(Host.Logged("[portal] Client walked into the Endless portal: asking the host."));
        }

        [Fact]
        public void TheHostEntersThePortalAPartnerWalkedInto()
        {
            HostWithGuest();
            Portals();
            // A guest's request for the BossRush kind makes the host complete the objective
            // itself.
            Wire.Packet(PacketType.PortalRequest, w => w.Put((byte)PortalKind.BossRush));
            Assert.True(Wire.Until(() => GameManagerUtil.GameData.EnterPortalObjective.Completed), "the host never entered");
            Assert.True(Host.Logged("[portal] Host enters the BossRush portal (a client walked in)."));
        }

        [Fact]
        public void AFollowThatNeverFindsThePortalGivesUpAfter30Seconds()
        {
            ClientOfWire();
            Portals();
            // The next level's portal objective is not set up on this side.
            GameManagerUtil.GameData.EnterPortalObjective = null;
            SendPortal(PortalKind.Endless, NextMap);
            // StageTransition is set once the follow starts; 31 seconds is one past the 30-second
            // limit, after which the follow is dropped and a notice is shown.
            Assert.True(Wire.Until(() => CoopSession.StageTransition));
            Host.Seconds(31f);
            Assert.False(CoopSession.StageTransition);
            Assert.True(Host.Logged("[portal] Gave up the pending Endless portal (following the host): the portal never opened on this side."));
            Assert.True(Noticed("nt.portal_follow_failed"));
        }

        [Fact]
        public void F5TakesTheEndlessPortalAndShiftF5TheChallengeOnTheHost()
        {
            HostWithGuest();
            Portals();
            LineBGame.Press(Key.F5);
            Assert.True(Host.Logged("[portal] Host enters the Endless portal (F5)."));
            // A fresh, open objective, because the first press entered the previous one; the Shift
            // press needs an objective it can complete.
            GameManagerUtil.GameData.EnterPortalObjective = new SimpleObjective("EnterPortal");
            LineBGame.Press(Key.F5, shift: true);
            Assert.True(Host.Logged("[portal] Host enters the BossRush portal (F5)."));
        }

        [Fact]
        public void F5DoesNothingOutsideASurvivorsMatch()
        {
            HostWithGuest();
            Portals();
            // Switched after Portals() set Survivors, so the F5 guard sees a Mastery match and
            // leaves the objective open.
            Global.SelectedGameMode = GameModes.Mastery;
            LineBGame.Press(Key.F5);
            Assert.False(GameManagerUtil.GameData.EnterPortalObjective.Completed);
            Assert.True(Host.Logged("[portal] F5: only in a Survivors-mode match."));
        }

        [Fact]
        public void TheClientDropsTheHostsOldSceneWhenTheHostMovesOn()
        {
            ClientOfWire();
            // The peer, as host, reports Loading; the client takes this as the host leaving its
            // scene and drops the host's stale puppets and loot.
            Wire.Place(LobbyPlace.Loading);
            Assert.True(Wire.Until(() => Host.Logged("[portal] Client: host left its scene - stale puppets/loot dropped (our next match up: True).")));
        }
    }
}
