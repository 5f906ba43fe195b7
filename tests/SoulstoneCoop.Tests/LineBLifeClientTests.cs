// Line B's life rules on a client (src/Life): a raw LiteNetLib host (LineBWire) sends what a host's
// plug-in would, and the plug-in in this process plays the guest.
using System.Linq;
using Example;
using LiteNetLib;
using SoulstoneCoop.Life;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBLifeClientTests : LineBWireTests
    {
        /// <summary>
        /// Sends a RunEnd packet as the host would: the packet type, then the end kind as one byte,
        /// reliable and ordered.
        /// </summary>
        private void RunEnd(CoopLife.EndKind kind) =>
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.RunEnd); w.Put((byte)kind); });

        // ---- the guest goes down, tells the host, and gets up when the host says so ---------

        [Fact]
        public void TheGuestGoesDownTellsTheHostAndGetsUpWhenTheHostSaysSo()
        {
            var p1 = ClientOfWire();
            // A 500-point hit with no source; on this client the player goes down instead of
            // dying, which the next asserts check.
            StandInGame.Hit(null, p1, 500f);

            Assert.True(Wire.Until(() => CoopLife.LocalDowned), "the guest never went down");
            Assert.False(p1._health.HasBeenKilled);
            // The first byte of ClientState is the life byte, and 1 is the down value, the same
            // value LineBLifeTests writes into a guest's ClientState to make it down.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.ClientState).Any(r => r.GetByte() == 1)), "the host never heard the guest is down");

            // Revive carries the slot byte; 1 is this guest's own slot, and the log expected below
            // shows the guest back up at hp=50.
            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.Revive); w.Put((byte)1); });
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Local player REVIVED (host says so): hp=50.")), "the guest never got up");
        }

        // ---- the run's end, agreed -----------------------------------------------------------

        [Fact]
        public void TheHostsVictoryCompletesTheGuestsObjective()
        {
            ClientOfWire();
            OnlineGame.MatchData();
            RunEnd(CoopLife.EndKind.Victory);

            var objective = GameManagerUtil.GameData.SurvivorsGameManager.MainObjective;
            Assert.True(Wire.Until(() => objective.Current == objective.Total), "the objective was never completed");
            Assert.True(Host.Logged("[SoulstoneCoop][life] Victory: MainObjective 10/10."));
        }

        [Fact]
        public void AGuestWhoSurrendersLeavesAloneAndIgnoresTheHostsLaterEnd()
        {
            ClientOfWire();
            OnlineGame.MatchData();
            // Surrender on the guest asks the host with a RunEndRequest holding the Surrender
            // kind, and CoopLife.LeftAlone is already set by the time the request is seen.
            GameManagerUtil.Surrender();

            Assert.True(Wire.Until(() => Wire.Of(PacketType.RunEndRequest).Any(r => r.GetByte() == (byte)CoopLife.EndKind.Surrender)),
                "the host never heard of the surrender");
            Assert.True(CoopLife.LeftAlone);
            RunEnd(CoopLife.EndKind.Victory);
            Assert.True(Wire.Until(() => Host.Logged("RunEnd Victory ignored: we already left this run")), "the later end was not ignored");
            // The ignored Victory leaves the objective at 0, unlike the victory test above where
            // Current reaches Total.
            Assert.Equal(0, GameManagerUtil.GameData.SurvivorsGameManager.MainObjective.Current);
        }

        // ---- the host is lost ----------------------------------------------------------------

        [Fact]
        public void WhenTheHostIsLostTheGuestsRunEndsByItselfAfterAWhile()
        {
            ClientOfWire();
            // Disposing the wire drops the host's side of the connection, and the plug-in logs
            // this as the host lost mid-run.
            Wire.Dispose();

            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Host lost mid-run (victory reached=False, auto end=True).")), "the loss was never seen");
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][life] Host lost: ending the client's run (Surrender).")), "the run never ended");
            Assert.True(CoopLife.RunEnding);
        }

        [Fact]
        public void WithEndRunWhenHostLeavesOffTheGuestPlaysOn()
        {
            ClientOfWire();
            // EndRunWhenHostLeaves is shared plug-in configuration, so its value is saved here and
            // put back in finally; otherwise later tests would run with it off.
            bool was = Plugin.EndRunWhenHostLeaves.Value;
            try
            {
                Plugin.EndRunWhenHostLeaves.Value = false;
                Wire.Dispose();
                Assert.True(Wire.Until(() => Host.Logged("auto end=False")), "the loss was never seen");
                // Gives the plug-in a further second, so the missing end log shows that the run is
                // not ended with the setting off.
                Wire.Run(1f);
                Assert.False(Host.Logged("Host lost: ending the client's run"));
                Assert.False(CoopLife.RunEnding);
            }
            finally { Plugin.EndRunWhenHostLeaves.Value = was; }
        }

        // ---- heal orbs -----------------------------------------------------------------------

        [Fact]
        public void TheHostsHealOrbsArePlayedOnTheLocalPlayer()
        {
            ClientOfWire();
            // A HealOrb packet: type, position x=1, y=0, z=2, then the amount 25; the expected log
            // counts one orb received and played and none sent by this client.
            Wire.Send(DeliveryMethod.ReliableUnordered, w => { w.Put((byte)PacketType.HealOrb); w.Put(1f); w.Put(0f); w.Put(2f); w.Put(25f); });
            Assert.True(Wire.Until(() => Host.Logged("[SoulstoneCoop][healorbs] sent=0 recv=1 played=1")), "the orbs were never played");
        }
    }
}
