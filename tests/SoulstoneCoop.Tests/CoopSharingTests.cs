// CoopSharing: a health crystal heals every standing player, a buff from a cast skill of the bar goes to
// the other players, and a skill-modifier card is re-aimed at the entity's own slot.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Host.Match(n) starts a match with n players and returns P1, and Host.Player(k) returns
    /// player k. Each option a test changes is restored in a finally, so the other tests see the
    /// values they started with.
    /// </summary>
    public class CoopSharingTests
    {
        // ---- Health crystals ----------------------------------------------------------------------

        [Fact]
        public void AHealthCrystalReachesEveryStandingPlayer()
        {
            var p1 = Host.Match(3);
            var p2 = Host.Player(2);
            var p3 = Host.Player(3);
            var crystal = Crystal(p2);

            // DoOnReachedTarget is the game's crystal pickup. ReachedBy lists each hero the heal
            // reached, in order.
            crystal.DoOnReachedTarget();

            // The gatherer comes first, followed by the other players in player order.
            // _collectingEntity is still the gatherer, not changed to whoever was healed last.
            Assert.Equal(new[] { p2, p1, p3 }, crystal.ReachedBy);
            Assert.Same(p2, crystal._collectingEntity);
        }

        [Fact]
        public void ADownedPlayerGetsNothingAndTheOptionOffHealsOnlyTheGatherer()
        {
            var p1 = Host.Match(3);
            var p3 = Host.Player(3);
            var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
            // 1000 damage from the enemy downs P3. The two frames let the downed state take effect
            // before it is checked.
            StandInGame.Hit(enemy, p3, 1000f);
            Host.Frames(2);
            Assert.True(CoopDeath.IsDowned(p3));
            var crystal = Crystal(p1);
            crystal.DoOnReachedTarget();
            // The downed P3 is left out, so only the gatherer and P2 heal.
            Assert.Equal(new[] { p1, Host.Player(2) }, crystal.ReachedBy);

            var alone = Crystal(p1);
            bool was = Plugin.SharedHealing.Value;
            // With SharedHealing off, the crystal heals only the gatherer.
            Plugin.SharedHealing.Value = false;
            try { alone.DoOnReachedTarget(); }
            finally { Plugin.SharedHealing.Value = was; }
            Assert.Equal(new[] { p1 }, alone.ReachedBy);
        }

        // ---- Buffs ---------------------------------------------------------------------------------

        [Fact]
        public void ABuffFromASkillOfTheBarGoesToTheOtherPlayers()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // GiveSkills puts WarCry in P1's skill bar and returns the skills it gave. Casting a
            // skill from the bar is the case where the buff is shared.
            var skill = StandInGame.GiveSkills(p1, "WarCry")[0];
            // Buffs runs before the cast, so the counts read later hold only what the cast gave
            // P2.
            var others = Buffs(p2);

            p1._skillCaster.CastSkillAtTarget(skill, null);

            Assert.Equal(1, others.Applied);
            Assert.Equal(BuffSkillType, others.LastType);
            // P2 receives the same buff type as the cast and a 5-second duration.
            Assert.Equal(5f, others.LastDuration);
        }

        [Fact]
        public void ABuffFromOutsideTheBarOrWithTheOptionOffStaysWithItsCaster()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var skill = StandInGame.GiveSkills(p1, "WarCry")[0];
            var caster = p1._skillCaster;
            var others = Buffs(p2);

            // This skill is outside the bar but uses the same OnCast as WarCry. Whether the buff
            // is shared therefore depends on where the skill sits, not on its effect.
            var unique = new GameObject("Ascension").AddComponent<Skill>();   // not in the bar
            unique.OnCast = skill.OnCast;
            caster.CastSkillAtTarget(unique, null);
            Assert.Equal(0, others.Applied);

            bool was = Plugin.SharedBuffs.Value;
            Plugin.SharedBuffs.Value = false;
            try { caster.CastSkillAtTarget(skill, null); }
            finally { Plugin.SharedBuffs.Value = was; }
            Assert.Equal(0, others.Applied);
            // P1 received its own buff from both casts, so its Applied count is 2 while P2's is
            // still 0.
            Assert.Equal(2, p1.BuffStatus.Reference.Applied);
        }

        [Fact]
        public void WhileTheScreenIsSplitABuffStaysWithItsCaster()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // P2 moved 60 units away splits the screen once the game updates run for half a
            // second. While the screen is split, a buff is not shared.
            p2.transform.position = new Vector3(60f, 0f, 0f);
            Host.GameUpdates();
            Host.Seconds(0.5f);
            Assert.True(CoopSplitScreen.Split);
            var skill = StandInGame.GiveSkills(p1, "WarCry")[0];
            var others = Buffs(p2);

            p1._skillCaster.CastSkillAtTarget(skill, null);

            Assert.Equal(0, others.Applied);
        }

        // ---- Skill-modifier cards ------------------------------------------------------------------

        [Fact]
        public void ASkillModifierCardIsAimedAtTheEntitysOwnSlotOfThatSkill()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            StandInGame.GiveSkills(p2, "Frost", "Fireball");
            // The card arrives aimed at slot 0. Apply has to move it to the slot where P2 holds
            // Fireball, which is 1 because Frost fills slot 0.
            var card = Card("Fireball", 0);

            card.Apply(p2);

            Assert.True(card.TargetPlayerSkillSlotIndex.HasValue);
            Assert.Equal(1, card.TargetPlayerSkillSlotIndex.Value);
        }

        [Fact]
        public void ACardForASkillNotInTheBarAimsAtNoSlot()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            StandInGame.GiveSkills(p2, "Frost");
            var card = Card("Fireball", 0);

            card.Apply(p2);

            // When the skill is not in the bar, Apply clears the slot index instead of leaving it
            // at 0.
            Assert.False(card.TargetPlayerSkillSlotIndex.HasValue);
        }

        private const BuffStatusType BuffSkillType = (BuffStatusType)1;   // what a cast of StandInGame's skills gives

        private static CollectableHealth Crystal(Entity gatherer)
        {
            // The gatherer is set as _collectingEntity before the pickup, the way the game's
            // crystal holds the hero that collected it.
            var c = new GameObject("HealthCrystal").AddComponent<CollectableHealth>();
            c._collectingEntity = gatherer;
            return c;
        }

        // The hero's buffs, as the game's buff status shows them.
        private static BuffStatusComponent Buffs(Entity hero)
        {
            StandInGame.GiveSkills(hero);
            return hero.BuffStatus.Reference;
        }

        /// <summary>
        /// The slot index is a Il2CppSystem.Nullable&lt;int&gt;, so the tests can tell whether
        /// Apply set it, kept it, or emptied it.
        /// </summary>
        private static SkillModifierPowerUpData Card(string skillId, int slot) => new SkillModifierPowerUpData
        {
            SkillToModify = new SkillModifierPowerUpData.SkillReference { Data = new SkillModifierPowerUpData.SkillData { Id = skillId } },
            TargetPlayerSkillSlotIndex = new Il2CppSystem.Nullable<int>(slot),
        };
    }
}
