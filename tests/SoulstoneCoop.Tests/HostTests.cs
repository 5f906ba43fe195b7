// First tests: the host loads the plug-in, players join and spawn, and a match job runs.
using Example;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class HostTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchApplied()
        {
            // The log captured while the host loaded the plug-in must carry the loaded line and no
            // patch failure.
            var lines = Host.LoadLog;
            Assert.Contains(lines, l => l.Contains("Soulstone Coop 1.6.0 loaded."));
            Assert.DoesNotContain(lines, l => l.Contains("Failed to apply patches"));
        }

        [Fact]
        public void TwoPadsJoinOnTheCoopScreenAndTheMatchSpawnsP2()
        {
            Host.MainMenu();
            // Two pads join on the co-op screen as pads 0 and 1, and CoopPlayers counts both.
            Host.JoinPlayers(2);
            Assert.True(Host.Logged("[Co-op menu] pad 0 joined"));
            Assert.True(Host.Logged("[Co-op menu] pad 1 joined"));
            Assert.Equal(2, CoopPlayers.Count);

            StandInGame.StartMatch();
            // The test waits for both heroes; P1 comes first in the list and P2 is a separate
            // object named Player2.
            Assert.True(StandInGame.WaitForPlayers(2));
            var players = Host.Players();
            Assert.Equal("Player1", players[0].name);
            var p2 = Assert.Single(players, e => e.name == "Player2");
            Assert.NotSame(players[0], p2);
            Assert.True(Host.Logged("[Players] P2 created as"));
        }

        [Fact]
        public void XpEarnedByP2GoesToP1()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // The amounts before the pickup are kept because earlier play may already have left
            // experience to add.
            float p1Before = p1._experience._experienceToAdd, p2Before = p2._experience._experienceToAdd;

            StandInGame.PickUpXp(p2, 5f);

            // All 5 points P2 picked up go to P1, and none to P2.
            Assert.Equal(p1Before + 5f, p1._experience._experienceToAdd);
            Assert.Equal(p2Before, p2._experience._experienceToAdd);
        }
    }
}
