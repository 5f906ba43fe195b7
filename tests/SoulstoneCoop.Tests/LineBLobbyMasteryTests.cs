// Line B's Mastery runs played together (src/Lobby/MasterySync.cs through MasteryFinalePatch.cs):
// the host's cycle advances and its finale replayed on the clients, the host's state sent every
// second and applied there, and the boss portal fired on both sides. The plug-in plays one PC in a
// Mastery match; a raw LiteNetLib party (LineBWire) is the other.
using System.Linq;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBLobbyMasteryTests : LineBLobbyWireTests
    {
        /// <summary>
        /// The game stats in place when the test class is built, put back in Dispose because
        /// several tests replace GameStats.
        /// </summary>
        private readonly GameStats _stats = GameManagerUtil.GameStats;

        public override void Dispose()
        {
            base.Dispose();
            GameManagerUtil.GameStats = _stats;
        }

        /// <summary>The Mastery match's manager as the game sets it up, with its main objective.</summary>
        private static MasteryGameManager Mastery()
        {
            var gm = new GameObject("MasteryGameManager").AddComponent<MasteryGameManager>();
            // A main objective of 0 out of 5 cycles; the state test below reads 2/5 from it.
            gm.MainObjective = new SimpleObjectiveWithProgression("Cycles", 0, 5);
            return gm;
        }

        /// <summary>The match's boss portal, waiting for a player.</summary>
        private static MasteryBossSpawner BossPortal()
        {
            var portal = new GameObject("MasteryBossSpawner").AddComponent<MasteryBossSpawner>();
            // Two seconds to enter; the tests fire the portal through its flag instead of waiting.
            portal.TimeToEnter = 2f;
            return portal;
        }

        /// <summary>
        /// An overload of Mastery by event kind: keeps MasteryEvent packets of that kind and skips
        /// the kind byte, with ToList making the skip happen only once per call.
        /// </summary>
        private System.Collections.Generic.List<NetDataReader> Mastery(byte kind) =>
            Wire.Of(PacketType.MasteryEvent).Where(r => r.PeekByte() == kind).Select(r => { r.GetByte(); return r; }).ToList();

        [Fact]
        public void TheHostsCycleAdvanceIsSentToThePartner()
        {
            HostWithGuest();
            // Advancing the cycle on the host sends kind 2 with the new cycle, 1.
            Mastery().AdvanceCycle();
            Assert.True(Wire.Until(() => Mastery(2).Count > 0), "no cycle");
            Assert.Equal(1, Mastery(2).Single().GetByte());
            Assert.True(Host.Logged("[mastery] Host: cycle 1 - clients follow."));
        }

        [Fact]
        public void TheClientAdvancesItsCycleWithTheHostWithoutEchoingIt()
        {
            ClientOfWire();
            var gm = Mastery();
            // Kind 2 with cycle 1, as the host sends it.
            Wire.Packet(PacketType.MasteryEvent, w => { w.Put((byte)2); w.Put((byte)1); });
            Assert.True(Wire.Until(() => gm.CurrentMasteryCycle == 1), "no advance");
            Assert.True(Host.Logged("[mastery] Client: AdvanceCycle 0 -> 1 (host 1)."));
            Wire.Run(0.2f);
            // After 0.2 s the client has sent no kind 2 of its own, so following the host does not
            // echo the advance back.
            Assert.Empty(Mastery(2));
        }

        [Fact]
        public void TheFinaleRunsOnTheHostWhoTellsThePartner()
        {
            HostWithGuest();
            var gm = Mastery();
            gm.ActivateSpecialBossRoutine();
            // On the host the finale routine runs once and kind 3 goes to the partner.
            Assert.Equal(1, gm.SpecialBossRoutines);
            Assert.True(Wire.Until(() => Mastery(3).Count > 0), "no finale");
            Assert.True(Host.Logged("[mastery] Host: finale - clients follow."));
        }

        [Fact]
        public void TheClientLeavesTheFinaleToTheHostAndFollowsIt()
        {
            ClientOfWire();
            var gm = Mastery();
            gm.ActivateSpecialBossRoutine();
            // On a client the routine is held back (0 runs), and the client follows only when the
            // host's kind 3 arrives.
            Assert.Equal(0, gm.SpecialBossRoutines);
            Wire.Packet(PacketType.MasteryEvent, w => w.Put((byte)3));
            Assert.True(Wire.Until(() => Host.Logged("[mastery] Client: finale - following the host into the arena")));
        }

        [Fact]
        public void TheHostSendsItsMasteryStateEverySecond()
        {
            HostWithGuest();
            var gm = Mastery();
            // Lords killed 4, objective 2 and match time 95 are set so the state packet can be
            // checked field by field.
            gm._lordsKilled = 4;
            gm.MainObjective.Current = 2;
            GameManagerUtil.GameStats = new GameStats { MatchTime = 95f };
            Assert.True(Wire.Until(() => Mastery(1).Count > 0), "no state");
            int first = Mastery(1).Count;
            var r = Mastery(1).Last();
            // Skips cycle and cycles, the two bytes that follow the kind.
            r.GetByte(); r.GetByte();
            Assert.Equal(4, r.GetByte());
            Assert.Equal(95f, r.GetFloat());
            Assert.Equal((2, 5), (r.GetUShort(), r.GetUShort()));
            // About one a second.
            Host.Seconds(2.1f);
            Wire.Run(0.1f);
            Assert.InRange(Mastery(1).Count - first, 2, 4);
        }

        [Fact]
        public void TheClientTakesTheHostsMasteryState()
        {
            ClientOfWire();
            var gm = Mastery();
            GameManagerUtil.GameStats = new GameStats { MatchTime = 10f };
            Wire.Packet(PacketType.MasteryEvent, w =>
            {
                // 1 is the state kind; the fields follow in the order the host writes them.
                w.Put((byte)1);
                w.Put((byte)2); w.Put((byte)5);          // cycle, cycles
                w.Put((byte)6);                          // lords killed
                w.Put(140f);                             // match time
                w.Put((ushort)3); w.Put((ushort)5);      // main objective
                w.Put((byte)0);                          // eliminations
                w.Put((byte)0);                          // pillars
                w.Put((byte)0);                          // bosses
                w.Put((byte)0);                          // objectives panel
                w.Put((ushort)0);                        // main boss
                w.Put(true);                             // combat
            });
            Assert.True(Wire.Until(() => gm._lordsKilled == 6), "state not applied");
            // The client takes the host's match time, 140, in place of its own 10.
            Assert.Equal(140f, GameManagerUtil.GameStats.MatchTime);
            Assert.Equal(3, gm.MainObjective.Current);
        }

        [Fact]
        public void TheHostsBossPortalFiresTheClientsToo()
        {
            HostWithGuest();
            Mastery();
            var portal = BossPortal();
            Wire.Run(0.1f);
            // Setting _triggered marks the host's portal as fired, and the host then sends kind 0.
            portal._triggered = true;
            Assert.True(Wire.Until(() => Mastery(0).Count > 0), "no trigger sent");
            Assert.True(Host.Logged("[mastery] Host: portal fired - clients fire theirs."));
        }

        [Fact]
        public void TheClientFiresItsBossPortalWhenTheHostsFires()
        {
            ClientOfWire();
            Mastery();
            var portal = BossPortal();
            bool spawned = false;
            // Records whether the portal's spawn callback runs when the host's kind 0 fires the
            // client's portal.
            portal.OnPlayerTriggerSpawn = (System.Action)(() => spawned = true);
            Wire.Run(0.1f);
            // Kind 0 carries no payload.
            Wire.Packet(PacketType.MasteryEvent, w => w.Put((byte)0));
            Assert.True(Wire.Until(() => portal._triggered), "portal not fired");
            Assert.True(spawned);
            Assert.True(Host.Logged("[mastery] Client: the host's portal fired - ours too."));
        }
    }
}
