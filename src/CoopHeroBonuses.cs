/*
 * Adds up one hero's inventory bonuses from two sources. The first is skill tree items the profile
 * has levelled, limited to items in the global tree or that hero's own tree. The second is the
 * extra-inventory runes in the hero's active rune presets. Items are matched by their native
 * Pointer in a set, so the same item object found in both trees counts once. A missing bundle,
 * tree or preset list adds nothing, and a missing profile returns all zeros.
 */
using System.Collections.Generic;

namespace SoulstoneCoop
{
    /// <summary>
    /// Sums a hero's extra rerolls, banishes, locks and extra lives from the global and
    /// hero-specific skill trees and the hero's active rune presets.
    /// </summary>
    internal static class CoopHeroBonuses
    {
        internal static Bonus Of(CharactersType hero)
        {
            Bonus bonus = default(Bonus);
            PlayerProfile profile = Global.PlayerProfile;
            if (profile == null)
                return bonus;
            PlayerProfileSkillTree tree = profile.SkillTree;
            SkillTreeCollectionBundleSO bundle = Global.SkillTreeCollectionBundle;
            var heroItems = new HashSet<nint>();
            AddItems(heroItems, bundle?.GlobalSkillTree);
            try
            {
                var lookup = bundle?.SkillTreeCollectionLookupTable;
                // If the lookup fails, only items from the global tree stay eligible.
                if (lookup != null && lookup.ContainsKey(hero))
                    AddItems(heroItems, lookup[hero]);
            }
            catch
            {
            }

            int level = 0;
            SkillTreeItemSO item = null;
            for (int i = 0; tree != null && i < tree.GetCount(); i++)
            {
                // Unowned entries (level 0) and items outside the allowed trees are skipped.
                if (!tree.TryGetIndex(i, ref level, ref item) || item == null || level <= 0
                    || !heroItems.Contains(item.Pointer))
                    continue;

                // Each item counts under the first type it casts to, in the order reroll, banish,
                // lock, death guard, and an item of none of these adds nothing. Per-level values
                // are multiplied by the level: 2 rerolls per level at level 3 adds 6.
                SkillTreeRerollSO reroll = item.TryCast<SkillTreeRerollSO>();
                if (reroll != null)
                {
                    bonus.Rerolls += reroll.RerollsPerLevel * level;
                    continue;
                }
                SkillTreeBanishSO banish = item.TryCast<SkillTreeBanishSO>();
                if (banish != null)
                {
                    bonus.Banishes += banish.BanishesPerLevel * level;
                    continue;
                }
                SkillTreeLockSO lockItem = item.TryCast<SkillTreeLockSO>();
                if (lockItem != null)
                {
                    bonus.Locks += lockItem.LocksPerLevel * level;
                    continue;
                }
                SkillTreeDeathGuardSO deathGuard = item.TryCast<SkillTreeDeathGuardSO>();
                if (deathGuard != null)
                    bonus.DeathGuards += deathGuard.DeathGuardsPerLevel * level;
            }

            var presets = profile.RunesPresets?.RunesPresets;
            for (int p = 0; presets != null && p < presets.Count; p++)
            {
                RunePresetsByCharacterId byHero = presets[p];
                // Only presets stored for this hero are read, and of those only the active ones.
                if (byHero == null || byHero.CharacterIdAsEnum != hero || byHero.RunesPresets == null)
                    continue;
                for (int r = 0; r < byHero.RunesPresets.Count; r++)
                {
                    RunePreset preset = byHero.RunesPresets[r];
                    if (preset == null || !preset.IsActive || preset.RuneIds == null)
                        continue;
                    // Every listed id is counted, so an id repeated in one preset, or found in two
                    // active presets, adds its values each time.
                    foreach (string runeId in preset.RuneIds)
                    {
                        RuneDefinitionSO rune = null;
                        try
                        {
                            // An id the collection can't resolve leaves rune null, and it is
                            // skipped.
                            rune = Global.RuneCollection.GetRuneById(runeId);
                        }
                        catch
                        {
                        }
                        // Runes that aren't extra-inventory runes add nothing.
                        RuneExtraInventoryDataSO extra = rune?.TryCast<RuneExtraInventoryDataSO>();
                        if (extra != null)
                        {
                            bonus.Rerolls += extra.Rerolls;
                            bonus.Banishes += extra.Banishes;
                            bonus.Locks += extra.Locks;
                            bonus.DeathGuards += extra.DeathGuards;
                        }
                    }
                }
            }
            return bonus;
        }

        private static void AddItems(HashSet<nint> set, SkillTreeCollectionSO collection)
        {
            var items = collection?.Items;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                if (items[i] != null)
                    set.Add(items[i].Pointer);
            }
        }

        /// <summary>
        /// Starts at all zeros and is returned by value, so each caller gets its own copy.
        /// </summary>
        internal struct Bonus
        {
            public int Rerolls;
            public int Banishes;
            public int Locks;
            public int DeathGuards;

            public override string ToString()
            {
                return $"rerolls {Rerolls}, banishes {Banishes}, locks {Locks}, extra lives {DeathGuards}";
            }
        }
    }
}
