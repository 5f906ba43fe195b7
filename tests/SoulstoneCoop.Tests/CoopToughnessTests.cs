// CoopToughness: the damage co-op enemies take is divided by the toughness, through the game's health change.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopToughnessTests
    {
        [Fact]
        public void AWaveEnemyTakesTheHitDividedByTheToughness()
        {
            var p1 = Host.Match(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));

            // With two players and the default toughness, a 21-point hit lands as a 20-point
            // health change, so the damage is divided by 1.05 (21 / 1.05 = 20).
            Assert.Equal(-20f, StandInGame.Hit(p1, enemy, 21f), 3);
        }

        [Fact]
        public void RegularEnemiesGetTheExtraPerPlayerAboveTwoElitesOnlyTheToughness()
        {
            var p1 = Host.Match(3);
            var regular = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            var elite = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
            // Listing the enemy in EliteEntities marks it as an elite; the finally block empties
            // the list because it is shared by every test.
            GameManagerUtil.EliteEntities.Add(elite);
            Host.Seconds(0.6f);
            // Both settings are shared static values, so their old values are kept here and put
            // back in the finally block whatever the asserts do.
            float extra = Plugin.RegularToughnessPerPlayerAbove2.Value, tough = Plugin.Toughness.Value;
            Plugin.RegularToughnessPerPlayerAbove2.Value = 0.25f;
            Plugin.Toughness.Value = 1f;
            try
            {
                // Three players are one above two, so the regular enemy's divisor is 1 + 0.25 =
                // 1.25 and 50 / 1.25 = 40; the elite gets only the toughness of 1 and takes all
                // 50.
                Assert.Equal(-40f, StandInGame.Hit(p1, regular, 50f), 3);
                Assert.Equal(-50f, StandInGame.Hit(p1, elite, 50f), 3);
            }
            finally
            {
                Plugin.RegularToughnessPerPlayerAbove2.Value = extra;
                Plugin.Toughness.Value = tough;
                GameManagerUtil.EliteEntities.Clear();
            }
        }

        [Fact]
        public void TheToughnessStopsAtOnePointFive()
        {
            var p1 = Host.Match(2);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            float was = Plugin.Toughness.Value;
            // A toughness of 3 is held at 1.5, so a 30-point hit lands as 30 / 1.5 = 20.
            Plugin.Toughness.Value = 3f;
            try { Assert.Equal(-20f, StandInGame.Hit(p1, enemy, 30f), 3); }
            finally { Plugin.Toughness.Value = was; }
        }

        [Fact]
        public void EnemiesNotFromTheWavesAndSoloPlayTakeTheFullHit()
        {
            var p1 = Host.Match(2);
            // This enemy is instantiated and set up directly instead of coming from the waves, so
            // no toughness applies and the whole 21 lands.
            var placed = Object.Instantiate(StandInGame.EnemyPrefab, new Vector3(0f, 0f, 10f), Quaternion.identity);
            placed.Setup();
            Assert.Equal(-21f, StandInGame.Hit(p1, placed, 21f), 3);

            // Match(1) starts a new solo match, so the hero is fetched again; alone, even a wave
            // enemy takes the full hit.
            p1 = Host.Match(1);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            Assert.Equal(-21f, StandInGame.Hit(p1, enemy, 21f), 3);
        }
    }
}
