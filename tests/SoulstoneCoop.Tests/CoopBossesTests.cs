// CoopBosses: extra lords in each lord spawn, dealt near each player from a bag of the map's kinds,
// the lord kill and summon objectives grown with them, and final bosses told from lords.
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Checks the extra lords the co-op code adds to each lord spawn. A spawner is asked for bosses
    /// and its pending count and boss list are read. The tests check that each player gets a lord
    /// near them, drawn from the map's kinds, and that the lord kill and summon objectives grow
    /// with the added lords. Finally, a boss registered outside a lord spawn must count as a final
    /// boss until it dies. All numbers come from the player count, the MaxExtraLords cap and the
    /// enemy multiplier, traced in the asserts.
    /// </summary>
    public class CoopBossesTests
    {
        [Fact]
        public void ALordSpawnGetsAnExtraLordThatSpawnsNearP2()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var spawner = StandInGame.LordSpawner("BossNameGolem");

            // With two players the game's one lord becomes two pending.
            spawner.SpawnBosses(0);
            Assert.True(Host.Logged("[Lords] game wanted 1, co-op adds 1 -> 2"));
            Assert.Equal(2, spawner._pendingBosses);

            // Running the spawn spends all pending lords. Sorting by x compares the spawn points
            // with the two players' positions without depending on the order they are dealt in.
            StandInGame.RunLordSpawn(spawner);
            Assert.Equal(0, spawner._pendingBosses);
            Assert.Equal(new[] { p1.transform.position, p2.transform.position }.OrderBy(v => v.x),
                spawner.SpawnPoints.OrderBy(v => v.x));
            Assert.True(Host.Logged("[Lords] lord spawn point moved to Player2"));
        }

        [Fact]
        public void ExtraLordsAreCappedAndNoneComeInMasteryOrAlone()
        {
            Host.Match(4);
            var spawner = StandInGame.LordSpawner("BossNameGolem");
            spawner.SpawnBosses(0);
            Assert.Equal(3, spawner._pendingBosses);          // 1 + min(MaxExtraLords 2, 1 × 3)

            // A spawner with a MasteryGameManager gets no extras, and neither does a match with
            // one player.
            var mastery = StandInGame.LordSpawner("BossNameGolem");
            mastery.MasteryGameManager = new GameObject("MasteryGameManager").AddComponent<MasteryGameManager>();
            mastery.SpawnBosses(0);
            Assert.Equal(1, mastery._pendingBosses);

            Host.Match(1);
            var alone = StandInGame.LordSpawner("BossNameGolem");
            alone.SpawnBosses(0);
            Assert.Equal(1, alone._pendingBosses);
        }

        [Fact]
        public void EachSpawnsLordsAreDealtFromABagOfTheMapsKinds()
        {
            Host.Match(3);
            string[] kinds = { "BossNameGolem", "BossNameHydra", "BossNameWraith" };
            var spawner = StandInGame.LordSpawner(kinds);

            // Three lords per spawn from three kinds: each spawn deals every kind once, so both
            // sorted lists equal the kinds.
            spawner.SpawnBosses(0);
            Assert.Equal(kinds, Lords(spawner, 3).OrderBy(n => n));
            spawner.SpawnBosses(0);
            Assert.Equal(kinds, Lords(spawner, 3).OrderBy(n => n));
            Assert.True(Host.Logged("[Lords] lord list: 3 kind(s)"));

            // With two kinds and three lords, the list grows to three. It holds only those two
            // kinds, and both of them appear.
            var shortList = StandInGame.LordSpawner("BossNameGolem", "BossNameHydra");    // another map's processor
            shortList.SpawnBosses(0);
            Assert.Equal(3, shortList.BossList.Count);
            Assert.Equal(new[] { "BossNameGolem", "BossNameHydra" }, Lords(shortList, 3).Distinct().OrderBy(n => n));
        }

        [Fact]
        public void MedusaAndPlaguebringerNeverComeInTheSameSpawn()
        {
            Host.Match(3);
            var spawner = StandInGame.LordSpawner("BossNameMedusa", "BossNamePlaguebringer", "BossNameGolem");

            // When a spawn would hold both, one is swapped for the Golem and the swap is logged.
            spawner.SpawnBosses(0);
            var lords = Lords(spawner, 3);
            Assert.False(lords.Contains("BossNameMedusa") && lords.Contains("BossNamePlaguebringer"));
            Assert.True(Host.Logged("swapped for BossNameGolem."));
        }

        [Fact]
        public void LordKillObjectivesGrowWithTheSpawnFromTheGamesOwnTotal()
        {
            Host.Match(2);
            var spawner = StandInGame.LordSpawner("BossNameGolem");
            var kills = new EliminateSpecificEntitiesObjective("KillLords", 3);
            var none = new EliminateSpecificEntitiesObjective("KillNone", 0);
            spawner.SurvivorsGameManager.EliminationObjectives.Add(kills);
            spawner.SurvivorsGameManager.EliminationObjectives.Add(none);

            // With one lord per wave becoming two, the total of 3 becomes 3 × 2 / 1 = 6. A second
            // spawn still gives 6, because the total is worked out from the game's own 3 each
            // time, not from the grown value. A zero total stays zero.
            spawner.SpawnBosses(0);
            Assert.Equal(6, kills.Total);
            Assert.True(Host.Logged("[Lords] objective 'KillLords': 3 -> 6 lords (waves of 1 -> 2)."));
            spawner.SpawnBosses(0);
            Assert.Equal(6, kills.Total);
            Assert.Equal(0, none.Total);
        }

        [Fact]
        public void SummonObjectivesGrowWithTheEnemyMultiplierInHundreds()
        {
            Host.Match(2);
            var survivors = StandInGame.LordSpawner("BossNameGolem").SurvivorsGameManager;
            var summon = new EliminateEnemiesNonCumulativeObjective("Summon", 0, 250);
            var small = new EliminateEnemiesNonCumulativeObjective("SmallSummon", 0, 30);
            survivors.ProgressObjectives.Add(summon);
            survivors.ProgressObjectives.Add(small);

            // Within 1.1 seconds the totals are scaled. 250 × 2.5 = 625 becomes 600 and 30 × 2.5 =
            // 75 becomes 100, so the small one rises to a hundred rather than falling to zero. A
            // second pass leaves 600, so each objective is scaled once.
            Host.Seconds(1.1f);
            Assert.Equal(600, summon.Total);                   // 250 × 2.5, in hundreds
            Assert.Equal(100, small.Total);
            Assert.True(Host.Logged("[Lords] summon objective 'Summon': total 250 -> 600"));
            Host.Seconds(1.1f);
            Assert.Equal(600, summon.Total);
        }

        [Fact]
        public void ABossRegisteredOutsideALordSpawnIsAFinalBossUntilItDies()
        {
            Host.Match(2);
            var titan = new GameObject("Titan").AddComponent<Entity>();
            titan.gameObject.AddComponent<HealthComponent>().CurrentHealth = 100f;
            titan.Setup();

            // Registered outside any lord spawn, Titan is a final boss. The flag clears as soon as
            // it is marked killed, with no frames in between.
            GameManagerUtil.RegisterBossEntity(titan);
            Assert.True(Host.Logged("[Bosses] Titan: final boss"));
            Assert.True(CoopBosses.FinalBossFight);

            titan._health.HasBeenKilled = true;
            Assert.False(CoopBosses.FinalBossFight);
        }

        // ---- helpers ----

        private static List<string> Lords(BossSpawnProcessor spawner, int count)
        {
            var names = new List<string>();
            // Reads the names of the first count entries of the boss list.
            for (int i = 0; i < count; i++) names.Add(spawner.BossList[i].BossNameId);
            return names;
        }
    }
}
