// CoopUniqueDrops: a hero's unique-skill drops from kills, thinned to one roll in as many as there are
// heroes and capped per hero, through the hero component's GenerateLoot.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopUniqueDropsTests
    {
        [Fact]
        public void WithTwoHeroesAboutOneRollInTwoGoesThrough()
        {
            Host.Match(2);
            var orbs = Orbs(Host.Player(2));
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));

            // The roll is random, so the test only asks that neither every roll nor none went
            // through; with about half passing, either extreme over 200 tries has a chance near 2
            // × 0.5^200.
            for (int i = 0; i < 200; i++) orbs.GenerateLoot(enemy, GameStatsHealthType.None);

            Assert.InRange(orbs.LootGenerated, 1, 199);
        }

        [Fact]
        public void LifeTotalDropsAndTheOptionOffAreNeverThinned()
        {
            Host.Match(2);
            var orbs = Orbs(Host.Player(2));
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));

            // Drops of the life-total health type skip the thinning, so all 20 are generated.
            for (int i = 0; i < 20; i++) orbs.GenerateLoot(enemy, GameStatsHealthType.PlayerLifeTotalHealthFromAllSources);
            Assert.Equal(20, orbs.LootGenerated);

            bool was = Plugin.UniqueDropsSplitByPlayers.Value;
            // With splitting off the next 20 normal rolls all pass as well; LootGenerated is not
            // reset between the loops, so it reaches 40.
            Plugin.UniqueDropsSplitByPlayers.Value = false;
            try { for (int i = 0; i < 20; i++) orbs.GenerateLoot(enemy, GameStatsHealthType.None); }
            finally { Plugin.UniqueDropsSplitByPlayers.Value = was; }
            Assert.Equal(40, orbs.LootGenerated);
        }

        [Fact]
        public void AtTheCapTheFarthestItemMakesWayForTheNewOne()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var orbs = Orbs(p2);
            var near = Orb(orbs, p2.transform.position + new Vector3(3f, 0f, 0f));
            var far = Orb(orbs, p2.transform.position + new Vector3(10f, 0f, 0f));
            bool split = Plugin.UniqueDropsSplitByPlayers.Value;
            int cap = Plugin.UniqueItemsMaxPerHero.Value;
            // Splitting is turned off so that the single roll always passes and only the cap
            // decides what happens.
            Plugin.UniqueDropsSplitByPlayers.Value = false;
            // The two orbs already in the list fill a cap of 2, so the new drop has to free a
            // place first.
            Plugin.UniqueItemsMaxPerHero.Value = 2;
            try { orbs.GenerateLoot(p2, GameStatsHealthType.None); }
            finally
            {
                Plugin.UniqueDropsSplitByPlayers.Value = split;
                Plugin.UniqueItemsMaxPerHero.Value = cap;
            }

            // The drop is made (count 1); measured from P2, who is also the loot source here, the
            // orb 10 m away is deactivated and taken out of the list while the one 3 m away stays.
            Assert.Equal(1, orbs.LootGenerated);
            Assert.False(far.gameObject.activeSelf);
            Assert.True(near.gameObject.activeSelf);
            Assert.Equal(new[] { near }, orbs._activeOrbs.ToArray());
        }

        [Fact]
        public void AtTheCapWithEveryItemHeldTheDropIsSkipped()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var orbs = Orbs(p2);
            // The only orb counts as collected, so at a cap of 1 nothing is left that could make
            // way.
            Orb(orbs, p2.transform.position + new Vector3(3f, 0f, 0f)).HasBeenCollected = true;
            bool split = Plugin.UniqueDropsSplitByPlayers.Value;
            int cap = Plugin.UniqueItemsMaxPerHero.Value;
            Plugin.UniqueDropsSplitByPlayers.Value = false;
            Plugin.UniqueItemsMaxPerHero.Value = 1;
            try { orbs.GenerateLoot(p2, GameStatsHealthType.None); }
            finally
            {
                Plugin.UniqueDropsSplitByPlayers.Value = split;
                Plugin.UniqueItemsMaxPerHero.Value = cap;
            }

            // No drop is made, and the held orb is neither removed nor replaced.
            Assert.Equal(0, orbs.LootGenerated);
            Assert.Single(orbs._activeOrbs.ToArray());
        }

        [Fact]
        public void SoloEveryRollGoesThrough()
        {
            var p1 = Host.Match(1);
            var orbs = Orbs(p1);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));

            // Alone, one roll in one passes, so all 20 are generated.
            for (int i = 0; i < 20; i++) orbs.GenerateLoot(enemy, GameStatsHealthType.None);

            Assert.Equal(20, orbs.LootGenerated);
        }

        // The Elementalist's component on the hero, with its orbs on the map.
        private static ElementalOverloadComponent Orbs(Entity hero)
        {
            var c = hero.gameObject.AddComponent<ElementalOverloadComponent>();
            // A fresh list is put on the component so that Orb can add to it and GenerateLoot
            // finds the orbs in it.
            c._activeOrbs = new Il2CppSystem.Collections.Generic.List<CollectableSecretObject>();
            return c;
        }

        /// <summary>
        /// Creates an orb at the given point and adds it to the component's active list, as if the
        /// component had spawned it.
        /// </summary>
        private static CollectableSecretObject Orb(ElementalOverloadComponent c, Vector3 at)
        {
            var orb = new GameObject("Orb").AddComponent<CollectableSecretObject>();
            orb.transform.position = at;
            c._activeOrbs.Add(orb);
            return orb;
        }
    }
}
