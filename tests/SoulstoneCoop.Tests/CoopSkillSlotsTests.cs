// CoopSkillSlots: fewer skill slots for every player above two, checked once a second by the game loop.
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopSkillSlotsTests
    {
        [Fact]
        public void FourPlayersLoseASlotEachAboveTwo()
        {
            // The baseline comes from a two-player match, so it is the game's own count, which the
            // tests below compare against.
            int game = GameSlots();
            int was = Plugin.SkillSlotsLessPerPlayerAbove2.Value;
            // One less per player above two: four players lose two slots, so 6 becomes 4.
            Plugin.SkillSlotsLessPerPlayerAbove2.Value = 1;
            try
            {
                Host.Match(4);
                Host.Seconds(1.1f);
                Assert.Equal(game - 2, Global.GameProperties.SurvivorsSkillSlots);
                Assert.True(Host.Logged($"[Slots] 4 player(s): skill slots {game - 2} (game's {game})."));
            }
            finally { Plugin.SkillSlotsLessPerPlayerAbove2.Value = was; }
        }

        [Fact]
        public void NeverFewerThanOneSlotAndTheGamesCountBackWithTwo()
        {
            int game = GameSlots();
            int was = Plugin.SkillSlotsLessPerPlayerAbove2.Value;
            // Ten less per player above two would take three players from 6 down to -4, so the
            // assertion expects the floor of 1.
            Plugin.SkillSlotsLessPerPlayerAbove2.Value = 10;
            try
            {
                Host.Match(3);
                Host.Seconds(1.1f);
                Assert.Equal(1, Global.GameProperties.SurvivorsSkillSlots);

                // Returning to two players must restore the game's count rather than keep the
                // reduced one.
                Host.Match(2);
                Host.Seconds(1.1f);
                Assert.Equal(game, Global.GameProperties.SurvivorsSkillSlots);
            }
            finally { Plugin.SkillSlotsLessPerPlayerAbove2.Value = was; }
        }

        // The game's properties with its own slot count (6 unless the game had them already), as a
        // two-player match leaves them.
        private static int GameSlots()
        {
            // Properties are created with 6 slots only when none exist yet; otherwise the game's
            // existing count is used.
            if (Global.GameProperties == null)
            {
                var props = ScriptableObject.CreateInstance<GamePropertiesSO>();
                props.SurvivorsSkillSlots = 6;
                Global.GameProperties = props;
            }
            Host.Match(2);
            // Waiting just over a second lets the once-a-second check run before the count is
            // read.
            Host.Seconds(1.1f);
            return Global.GameProperties.SurvivorsSkillSlots;
        }
    }
}
