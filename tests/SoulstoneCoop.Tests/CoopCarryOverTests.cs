// CoopCarryOver: each extra player's build kept from stage to stage, their own starting counts, and
// the team's extra-lives pool held by P1.
using System;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Checks how the extra players' starting counts and builds carry over. On a new run, the
    /// save's skill-tree bonuses decide the shared extra lives, held in P1's inventory, and each
    /// extra's own rerolls. On the next stage the extras get their counts and power-ups back,
    /// unless a restart starts a new run instead. The helpers change the profile's skill tree and
    /// the hero prefab's inventory, and always put them back: through an undo, or in a finally
    /// block once the match has read the values.
    /// </summary>
    public class CoopCarryOverTests
    {
        [Fact]
        public void ANewRunSharesTheMostExtraLivesAnyHeroWouldHave()
        {
            using var save = SaveWithBonuses();
            // P1 comes in with 3 lives and 5 rerolls, which already include the Minotaur's tree
            // bonus.
            var p1 = MatchWithElementalistP2(p1Lives: 3, p1Rerolls: 5);

            Assert.Equal(4, p1._inventory.InventoryData.DeathGuards);    // (3 - Minotaur's 1) + Elementalist's 2
            Assert.True(Host.Logged("[CarryOver] shared extra lives = the most any hero has: 4 (P1 3, P2 4)."));
        }

        [Fact]
        public void AnExtraStartsWithP1sCountsLessP1sHeroBonusPlusTheirOwn()
        {
            using var save = SaveWithBonuses();
            // Zero lives here, so only the rerolls matter.
            MatchWithElementalistP2(p1Lives: 0, p1Rerolls: 5);

            Assert.Equal(3, Host.Player(2)._inventory.InventoryData.Rerolls);   // 5 - Minotaur's 2 + Elementalist's 0
            Assert.True(Host.Logged("[CarryOver] P2 (Elementalist) starts with rerolls 3, banishes 0, locks 0"));
        }

        [Fact]
        public void TheNextStageGivesTheExtrasTheirBuildsBack()
        {
            // P2's build is saved with counts 5, 1, 2 and the power-up "Haste". The counts come
            // back, but the name is not found, so no power-up is given back.
            NextStageWithP2sBuild();
            Assert.True(Host.Logged("[CarryOver] next stage: saved the builds of 1 extra player(s)."));

            StartNextMatch();
            var p2 = Host.Player(2)._inventory.InventoryData;
            Assert.Equal((5, 1, 2), (p2.Rerolls, p2.Banishes, p2.Locks));
            Assert.True(Host.Logged("[CarryOver] match start: next stage, builds will be given back"));
            Assert.True(Host.Logged("[CarryOver] P2: 0 power-up(s) given back, 1 not found."));
        }

        [Fact]
        public void ARestartStartsANewRunWithoutTheSavedBuilds()
        {
            NextStageWithP2sBuild();
            // A restart from the pause panel drops the saved builds, so P2 starts at zero.
            new GameObject("PausePanel").AddComponent<PausePanelManager>().OnRestartPressed();

            StartNextMatch();
            var p2 = Host.Player(2)._inventory.InventoryData;
            Assert.Equal((0, 0, 0), (p2.Rerolls, p2.Banishes, p2.Locks));
            Assert.True(Host.Logged("[CarryOver] match start: new run"));
            Assert.False(Host.Logged("given back"));
        }

        // ---- helpers ----

        // The save's skill trees: the Minotaur's gives 1 extra life and 2 rerolls, the Elementalist's
        // 2 extra lives.
        private static IDisposable SaveWithBonuses()
        {
            Host.Load();
            var profile = Global.PlayerProfile;
            var tree = new PlayerProfileSkillTree();
            var bundle = ScriptableObject.CreateInstance<SkillTreeCollectionBundleSO>();
            void Tree(CharactersType hero, params SkillTreeItemSO[] items)
            {
                var collection = ScriptableObject.CreateInstance<SkillTreeCollectionSO>();
                foreach (var item in items)
                {
                    // Each item gets an Id made of the hero and its type name, and goes into the
                    // profile's tree at level 1 and into that hero's collection.
                    item.Id = hero + "_" + item.GetType().Name;
                    collection.Items.Add(item);
                    tree.Add(1, item);
                }
                bundle.SkillTreeCollectionLookupTable[hero] = collection;
            }
            Tree(CharactersType.Minotaur,
                new SkillTreeDeathGuardSO { DeathGuardsPerLevel = 1 }, new SkillTreeRerollSO { RerollsPerLevel = 2 });
            Tree(CharactersType.Elementalist, new SkillTreeDeathGuardSO { DeathGuardsPerLevel = 2 });
            var oldTree = profile.SkillTree;
            var oldBundle = Global.SkillTreeCollectionBundle;
            profile.SkillTree = tree;
            Global.SkillTreeCollectionBundle = bundle;
            return new TestScene.Undo(() => { profile.SkillTree = oldTree; Global.SkillTreeCollectionBundle = oldBundle; });
        }

        // A new run's first match, in which P2 picked the Elementalist and P1 (the Minotaur) comes in
        // with these lives and rerolls (their save's).
        private static Entity MatchWithElementalistP2(int p1Lives, int p1Rerolls)
        {
            // P1 is built from the hero prefab's inventory. The counts are changed only for this
            // match start, then restored in the finally block even if an assertion fails.
            var data = StandInGame.HeroPrefab.GetComponent<InventoryComponent>().InventoryData;
            var (lives, rerolls) = (data.DeathGuards, data.Rerolls);
            try
            {
                data.DeathGuards = p1Lives;
                data.Rerolls = p1Rerolls;
                Host.MainMenu();
                Host.JoinPlayers(2);
                // Slot 1 is P2, who plays the Elementalist.
                CoopPlayers.SetHero(1, CharactersType.Elementalist);
                new GameObject("FightScreen").AddComponent<FightScreenPanel>().Open();
                var p1 = StandInGame.StartMatch();
                Assert.True(StandInGame.WaitForPlayers(2));
                return p1;
            }
            finally { (data.DeathGuards, data.Rerolls) = (lives, rerolls); }
        }

        // A match in which P2 found a power-up and has their own rerolls, banishes and locks, then the
        // stage's portal is reached.
        private static void NextStageWithP2sBuild()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            foreach (var hero in new[] { p1, p2 })
            {
                // P1 and P2 both get a power-up component. CacheReferences must run so that
                // _powerUps is set before it is used below.
                hero.gameObject.AddComponent<PowerUpsComponent>();
                hero.CacheReferences();
            }
            p2._powerUps.AddedPowerUps.Add("Haste");
            var data = p2._inventory.InventoryData;
            (data.Rerolls, data.Banishes, data.Locks) = (5, 1, 2);
            Host.Seconds(1.1f);
            GameManagerUtil.LoadNextStageAfterDelay();
        }

        // The game starts the next match with the players who are in.
        private static void StartNextMatch()
        {
            // Clearing the log means later checks only see lines from this match start, which is
            // why the restart test can assert that "given back" is absent.
            Host.ClearLog();
            StandInGame.StartMatch();
            Assert.True(StandInGame.WaitForPlayers(2));
        }
    }
}
