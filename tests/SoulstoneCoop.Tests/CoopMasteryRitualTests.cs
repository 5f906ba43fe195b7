// CoopMasteryRitual: when the game resets its hero in the mastery ritual, every other hero is reset the
// same way and the local standing ones healed; the picks queued before the ritual are kept once.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopMasteryRitualTests
    {
        [Fact]
        public void TheRitualResetsEveryHeroAndHealsTheOthers()
        {
            var p1 = Host.Match(3);
            var p2 = Host.Player(2);
            var p3 = Host.Player(3);
            StandInGame.Hit(StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f)), p3, 30f);
            var mastery = new GameObject("MasteryGameManager").AddComponent<MasteryGameManager>();
            mastery.PlayerEntity = p1;

            mastery.ResetPlayer();

            Assert.Equal(new[] { p1, p2, p3 }, mastery.ResetEntities);
            Assert.Same(p1, mastery.PlayerEntity);
            Assert.Equal(100f, p3._health.CurrentHealth);
            Assert.True(Host.Logged("[Ritual] also reset: P2, P3;"));
        }

        [Fact]
        public void PicksQueuedBeforeTheRitualAreKeptOnce()
        {
            var p1 = Host.Match(2);
            var queue = GameManagerUtil.GameplayUIManager.LevelUpPanel.PowerUpRequests;
            var levelUp = new PowerUpRequest(2, PowerUpSpecialSource.Levelup, true, true);
            var cathedral = new PowerUpRequest(2, PowerUpSpecialSource.Cathedral, true, true);
            queue.Add(levelUp);
            queue.Add(cathedral);
            var mastery = new GameObject("MasteryGameManager").AddComponent<MasteryGameManager>();
            mastery.PlayerEntity = p1;

            mastery.ResetPlayer();

            Assert.Equal(new[] { levelUp, cathedral }, queue);
        }
    }
}
