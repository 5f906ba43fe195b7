// CoopGameDefaults: the game's Interface options set once to the co-op values, from CoopScreen's tick.
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Both tests replace the global preferences object and the applied mark, and put both back in
    /// finally so other tests see the player's own values.
    /// </summary>
    public class CoopGameDefaultsTests
    {
        [Fact]
        public void TheGamesOptionsAreSetOnceToTheCoopValues()
        {
            Host.MainMenu();
            var saved = Global.GamePreferences;
            bool applied = Plugin.GameDefaultsApplied.Value;
            // The start values differ from the co-op ones and the mark is cleared, so a single
            // main-menu frame must set every option and the mark.
            Global.GamePreferences = new GamePreferences { MinimapScreenPosition = MinimapScreenPosition.BigScreen, EnemyHealthBarsDisabled = false };
            Plugin.GameDefaultsApplied.Value = false;
            try
            {
                Host.Frames(1);
                var prefs = Global.GamePreferences;
                Assert.Equal(MinimapScreenPosition.TopLeft, prefs.MinimapScreenPosition);
                Assert.Equal(0.7f, prefs.MinimapOpacity);
                Assert.True(prefs.DamageNumbersEnabled);
                Assert.True(prefs.EnemyHealthBarsDisabled);
                Assert.Equal(0.7f, prefs.DamageOverlayIntensity);
                Assert.True(Plugin.GameDefaultsApplied.Value);
                Assert.True(Host.Logged("[Options] the game's Interface options set to the co-op recommended values (once)."));
            }
            finally { Global.GamePreferences = saved; Plugin.GameDefaultsApplied.Value = applied; }
        }

        [Fact]
        public void OptionsTheMarkSaysWereSetAreLeftAsThePlayerMadeThem()
        {
            Host.MainMenu();
            var saved = Global.GamePreferences;
            bool applied = Plugin.GameDefaultsApplied.Value;
            Global.GamePreferences = new GamePreferences { MinimapScreenPosition = MinimapScreenPosition.BigScreen, MinimapOpacity = 1f };
            // With the mark already set, two frames must leave BigScreen and opacity 1 exactly as
            // they were.
            Plugin.GameDefaultsApplied.Value = true;
            try
            {
                Host.Frames(2);
                Assert.Equal(MinimapScreenPosition.BigScreen, Global.GamePreferences.MinimapScreenPosition);
                Assert.Equal(1f, Global.GamePreferences.MinimapOpacity);
            }
            finally { Global.GamePreferences = saved; Plugin.GameDefaultsApplied.Value = applied; }
        }
    }
}
