// CoopMapOpacity: the expanded map gets extra opacity (HUD.ExpandedMapExtraOpacity) on top
// of the game's, and the game's own opacity comes back when the map collapses.
using Example;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopMapOpacityTests
    {
        [Fact]
        public void TheExpandedMapIsMoreOpaqueAndTheCornerMapAsTheGameMadeIt()
        {
            var map = Minimap(0.6f);

            StandInGame.ExpandMap(true);
            Host.Frames(1);
            Assert.Equal(0.7f, map.CanvasGroup.alpha, 4);
            Assert.True(Host.Logged("[Map] expanded map opacity 0.60->0.70"));

            StandInGame.ExpandMap(false);
            Host.Frames(1);
            Assert.Equal(0.6f, map.CanvasGroup.alpha, 4);
        }

        [Fact]
        public void TheExtraIsCappedAtFullOpacityAndZeroTurnsItOff()
        {
            var map = Minimap(0.6f);
            float was = Plugin.ExpandedMapExtraOpacity.Value;
            try
            {
                StandInGame.ExpandMap(true);
                Plugin.ExpandedMapExtraOpacity.Value = 0.5f;
                Host.Frames(1);
                Assert.Equal(1f, map.CanvasGroup.alpha, 4);

                StandInGame.ExpandMap(false);
                Host.Frames(1);
                Plugin.ExpandedMapExtraOpacity.Value = 0f;
                StandInGame.ExpandMap(true);
                Host.Frames(1);
                Assert.Equal(0.6f, map.CanvasGroup.alpha, 4);
            }
            finally { Plugin.ExpandedMapExtraOpacity.Value = was; }
        }

        /// <summary>A match with the game's interface; the minimap at the opacity the player set.</summary>
        internal static MinimapPanelReferences Minimap(float alpha)
        {
            Host.Match(2);
            StandInGame.MatchInterface();
            var map = MinimapManager._activeMinimap;
            map.CanvasGroup.alpha = alpha;
            return map;
        }
    }
}
