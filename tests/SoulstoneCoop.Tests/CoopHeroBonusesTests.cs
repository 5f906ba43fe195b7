// CoopHeroBonuses: a hero's rerolls, banishes, locks and extra lives from the skill trees and its active
// rune presets, as CoopCarryOver reads them when an extra player spawns.
using System;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test installs a skill tree bundle and rune presets through WithSave, starts a
    /// two-player match, and checks the bonuses line that is logged when the extra player spawns.
    /// </summary>
    public class CoopHeroBonusesTests
    {
        [Fact]
        public void AGlobalSkillTreeItemGivesItsAmountPerLevel()
        {
            // One global reroll item gives 2 per level. Unlocked at level 3, it gives 3 × 2 = 6
            // rerolls.
            var reroll = Item<SkillTreeRerollSO>("Reroll");
            reroll.RerollsPerLevel = 2;
            var global = Tree(reroll);
            // No hero trees and no rune callback are passed, so the global tree is the only source
            // of bonuses here.
            WithSave(global, null, tree => tree.Add(3, reroll), null, () =>
            {
                Host.Match(2);
                // Both players show 6 because the global tree counts for every hero, not only
                // P1's.
                Assert.True(Host.Logged("Bonuses: P1 (Minotaur) rerolls 6, banishes 0, locks 0, extra lives 0; P2 rerolls 6, banishes 0, locks 0, extra lives 0."));
            });
        }

        [Fact]
        public void OnlyThisHerosTreeAndItsActiveRunePresetsCount()
        {
            var own = Item<SkillTreeBanishSO>("MinotaurBanish");
            own.BanishesPerLevel = 1;
            var others = Item<SkillTreeBanishSO>("ElementalistBanish");
            others.BanishesPerLevel = 5;
            // Each hero's tree gets its own banish item. If the Elementalist's item (5 per level,
            // unlocked at level 2, so 10) were counted for the Minotaur, P1's banishes would not
            // be 1.
            var bundleTrees = new (CharactersType, SkillTreeCollectionSO)[]
            {
                (CharactersType.Minotaur, Tree(own)),
                (CharactersType.Elementalist, Tree(others)),
            };
            // The locks rune is the only one in an active Minotaur preset, so P1 gets its 2 locks.
            var locks = ScriptableObjectOf<RuneExtraInventoryDataSO>();
            locks.Locks = 2;
            // The lives rune sits in an inactive Minotaur preset and in an Elementalist preset.
            // Neither counts for P1, so his extra lives stay 0.
            var lives = ScriptableObjectOf<RuneExtraInventoryDataSO>();
            lives.DeathGuards = 3;
            // The global tree is empty, so every bonus in the expected line comes from the hero
            // tree or the runes.
            WithSave(Tree(), bundleTrees, tree =>
            {
                tree.Add(1, own);
                tree.Add(2, others);
            }, runes =>
            {
                // These ids go into the fresh RuneCollection that WithSave installs before it
                // calls this callback. Registering them earlier would put them in the collection
                // that is later restored.
                Global.RuneCollection.RunesById["Locks"] = locks;
                Global.RuneCollection.RunesById["Lives"] = lives;
                runes.RunesPresets.Add(Presets(CharactersType.Minotaur, (true, "Locks"), (false, "Lives")));
                runes.RunesPresets.Add(Presets(CharactersType.Elementalist, (true, "Lives")));
            }, () =>
            {
                Host.Match(2);
                // The expected text stops at P1's semicolon, so only P1's part of the line is
                // checked.
                Assert.True(Host.Logged("Bonuses: P1 (Minotaur) rerolls 0, banishes 1, locks 2, extra lives 0;"));
            });
        }

        // ---- The save and the game's skill tree assets -----------------------------------------

        private static T ScriptableObjectOf<T>() where T : UnityEngine.ScriptableObject => UnityEngine.ScriptableObject.CreateInstance<T>();

        private static T Item<T>(string id) where T : SkillTreeItemSO
        {
            var item = ScriptableObjectOf<T>();
            item.Id = id;
            return item;
        }

        private static SkillTreeCollectionSO Tree(params SkillTreeItemSO[] items)
        {
            var tree = ScriptableObjectOf<SkillTreeCollectionSO>();
            foreach (var i in items) tree.Items.Add(i);
            return tree;
        }

        /// <summary>
        /// Each tuple becomes one RunePreset holding a single rune id, with its active flag as
        /// given.
        /// </summary>
        private static RunePresetsByCharacterId Presets(CharactersType hero, params (bool Active, string Rune)[] presets)
        {
            var byHero = new RunePresetsByCharacterId { CharacterIdAsEnum = hero };
            foreach (var (active, rune) in presets)
            {
                var preset = new RunePreset { IsActive = active };
                preset.RuneIds.Add(rune);
                byHero.RunesPresets.Add(preset);
            }
            return byHero;
        }

        /// <summary>Runs the test with the save's skill tree and rune presets and the game's tree bundle set, then puts back what was there.</summary>
        private static void WithSave(SkillTreeCollectionSO global, (CharactersType, SkillTreeCollectionSO)[] heroTrees,
            Action<PlayerProfileSkillTree> unlock, Action<PlayerProfileRunesPresets> runes, Action test)
        {
            // The save is loaded first so that Global.PlayerProfile exists before its skill tree
            // and presets are read and replaced.
            Host.Load();
            var profile = Global.PlayerProfile;
            // The four values are captured before anything is replaced, so the finally block can
            // put them back even if the test throws.
            var (tree, presets, bundle, collection) = (profile.SkillTree, profile.RunesPresets, Global.SkillTreeCollectionBundle, Global.RuneCollection);
            try
            {
                var b = ScriptableObjectOf<SkillTreeCollectionBundleSO>();
                b.GlobalSkillTree = global;
                // A null heroTrees is read as an empty list, so only the global tree is set.
                foreach (var (hero, t) in heroTrees ?? Array.Empty<(CharactersType, SkillTreeCollectionSO)>()) b.SkillTreeCollectionLookupTable[hero] = t;
                Global.SkillTreeCollectionBundle = b;
                Global.RuneCollection = ScriptableObjectOf<RuneCollectionSO>();
                // Unlocks are applied to a fresh PlayerProfileSkillTree, so levels already in the
                // loaded save don't add to the expected counts.
                profile.SkillTree = new PlayerProfileSkillTree();
                unlock(profile.SkillTree);
                profile.RunesPresets = new PlayerProfileRunesPresets();
                // The runes callback may be null. The presets are still replaced with an empty
                // set.
                runes?.Invoke(profile.RunesPresets);
                test();
            }
            finally
            {
                (profile.SkillTree, profile.RunesPresets, Global.SkillTreeCollectionBundle, Global.RuneCollection) = (tree, presets, bundle, collection);
            }
        }
    }
}
