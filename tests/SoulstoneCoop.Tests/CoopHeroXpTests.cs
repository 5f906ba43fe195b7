// CoopHeroXp: the other heroes stand at the team's level, which SharedXp keeps in P1's pool.
using Example;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Both tests start a two-player match, hand XP to one hero, and compare the heroes' levels
    /// through their _experience components.
    /// </summary>
    public class CoopHeroXpTests
    {
        [Fact]
        public void TheOtherHeroesFollowP1sLevelAndExperience()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);

            // The XP goes to P2, yet P1 must reach level 2. That only happens if the pickup lands
            // in the shared pool.
            StandInGame.PickUpXp(p2, 13f);
            Host.Seconds(0.5f);

            p1._experience.GetLevelExperienceAndRequirement(out int level, out float xp, out float need);
            p2._experience.GetLevelExperienceAndRequirement(out int l2, out float x2, out float n2);
            Assert.Equal(2, level);
            // Level, current XP and requirement are compared together, so P2 must match P1 exactly
            // and not only in level.
            Assert.Equal((level, xp, need), (l2, x2, n2));
        }

        [Fact]
        public void WithoutSharedXpEachHeroKeepsTheirOwnLevel()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // The setting is restored in the finally block, before the asserts. A failing assert
            // therefore can't leave shared XP off for later tests.
            bool was = Plugin.SharedXp.Value;
            Plugin.SharedXp.Value = false;
            try
            {
                StandInGame.PickUpXp(p1, 13f);
                Host.Seconds(0.5f);
            }
            finally { Plugin.SharedXp.Value = was; }

            Assert.Equal(2, p1._experience.Level);
            Assert.Equal(1, p2._experience.Level);
            // With shared XP off, nothing is logged under the [HeroXp] tag.
            Assert.False(Host.Logged("[HeroXp]"));
        }
    }
}
