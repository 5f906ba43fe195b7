// CoopArenaHeal: the players after P1 are healed when the crusade map's boss room door opens.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopArenaHealTests
    {
        // The crusade map's manager, as the game sets it up in the match, with the boss room door.
        private static CrusadeGameManager CrusadeMap()
        {
            var manager = new GameObject("CrusadeGameManager").AddComponent<CrusadeGameManager>();
            manager.OpenBossRoomObjective = new SimpleObjective("OpenBossRoom");
            GameManagerUtil.GameData.CrusadeManager = manager;
            return manager;
        }

        [Fact]
        public void TheDoorOpeningHealsTheOtherPlayers()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            StandInGame.Hit(null, p2, 60f);
            var map = CrusadeMap();

            map.OpenBossRoomObjective.Completed = true;
            map.UpdateAll();

            Assert.Equal(100f, p2._health.CurrentHealth);
            Assert.True(Host.Logged("[ArenaHeal] P2 healed 40 -> 100"));
            Assert.True(Host.Logged("mod healed 1 other player(s)"));
        }

        [Fact]
        public void OnlyTheUpdateThatOpensTheDoorHealsAndNeverADownedPlayer()
        {
            var p1 = Host.Match(3);
            Entity p2 = Host.Player(2), p3 = Host.Player(3);
            var map = CrusadeMap();
            StandInGame.Hit(null, p1, 50f);
            StandInGame.Hit(null, p2, 100f);
            StandInGame.Hit(null, p3, 30f);

            map.UpdateAll();                        // the door still shut
            Assert.Equal(70f, p3._health.CurrentHealth);

            map.OpenBossRoomObjective.Completed = true;
            map.UpdateAll();
            Assert.Equal(50f, p1._health.CurrentHealth);      // the game heals P1 itself
            Assert.True(p2._health.HasBeenKilled);
            Assert.Equal(100f, p3._health.CurrentHealth);
            Assert.True(Host.Logged("mod healed 1 other player(s)"));

            StandInGame.Hit(null, p3, 30f);
            map.UpdateAll();                        // the boss room objective was already there
            Assert.Equal(70f, p3._health.CurrentHealth);
        }
    }
}
