// CoopMinimap: every player of a co-op match gets a minimap icon of his own, a copy of the game's picture
// in his colour (the game's icon of P1 kept off), the big map is placed as for the middle of the map, and
// a match that would start on the big map starts with the map in its corner.
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopMinimapTests
    {
        [Fact]
        public void EachPlayerGetsAnIconInHisColourAndTheGamesIconOfP1StaysOff()
        {
            var gameIcon = MatchOnAFreshMap(2, withGameIcon: true);
            Host.Seconds(2.2f);

            for (int i = 0; i < 2; i++)
            {
                var hero = Host.Player(i + 1);
                var icon = Items().Single(it => it.TransformToFollow == hero.transform && it != gameIcon);
                var picture = icon.References.RectTransform.GetComponent<Image>();
                var color = CoopPlayers.ColorOf(i);
                Assert.Equal(new Color(color.r, color.g, color.b, 1f), picture.sprite.texture.GetPixel(4, 4));   // a coloured copy of the white icon
                Assert.Equal(new Color(1f, 1f, 1f, 0.8f), picture.color);
                Assert.True(Host.Logged($"[Minimap] icon {icon.ItemId} tinted: 1 picture(s)"));
            }
            var gamePicture = gameIcon.References.RectTransform.GetComponent<Image>();
            Assert.False(gamePicture.enabled);
            gamePicture.enabled = true;                           // the game draws it again
            Host.Frames(1);
            Assert.False(gamePicture.enabled);
        }

        [Fact]
        public void WithMinimapIconsOffNoIconIsAdded()
        {
            bool was = Plugin.MinimapIcons.Value;
            Plugin.MinimapIcons.Value = false;
            try
            {
                MatchOnAFreshMap(2, withGameIcon: false);
                Host.Seconds(1.1f);
                Assert.Empty(Items());
            }
            finally { Plugin.MinimapIcons.Value = was; }
        }

        [Fact]
        public void TheBigMapIsPlacedAsForTheMiddleOfTheMap()
        {
            var map = CoopMapOpacityTests.Minimap(1f);
            var p1 = Host.Player(1);
            p1.transform.position = new Vector3(-50f, 0f, -50f);   // a quarter of the way across the map
            StandInGame.ExpandMap(true);
            // The game centres the big map on P1: 400 per unit of scale for the rest of the way.
            map.CenterHolder.anchoredPosition = new Vector2(300f, 300f);

            MinimapManager.OnUpdate();
            Assert.Equal(new Vector2(200f, 200f), map.CenterHolder.anchoredPosition);

            // Collapsed: the map's place is the game's.
            StandInGame.ExpandMap(false);
            map.CenterHolder.anchoredPosition = new Vector2(300f, 300f);
            MinimapManager.OnUpdate();
            Assert.Equal(new Vector2(300f, 300f), map.CenterHolder.anchoredPosition);
        }

        [Fact]
        public void ACoopMatchStartsWithTheMapInItsCornerButASoloOneAsSet()
        {
            Host.Load();
            var prefs = Global.GamePreferences;
            bool applied = Plugin.GameDefaultsApplied.Value;
            Plugin.GameDefaultsApplied.Value = true;              // the player's own options
            Global.GamePreferences = new GamePreferences { MinimapScreenPosition = MinimapScreenPosition.BigScreen };
            try
            {
                Host.Match(1);
                Assert.Equal(MinimapScreenPosition.BigScreen, Global.GamePreferences.MinimapScreenPosition);

                Host.Match(2);
                Assert.Equal(MinimapScreenPosition.Corner, Global.GamePreferences.MinimapScreenPosition);
                Assert.True(Host.Logged("[Minimap] match starts with the minimap in its corner (it was on the big map)."));
            }
            finally { Global.GamePreferences = prefs; Plugin.GameDefaultsApplied.Value = applied; }
        }

        // ---- The game's minimap ----------------------------------------------------------------

        private static MinimapItem[] Items() =>
            MinimapManager._items._elements.Take(MinimapManager._items.Count).Where(i => i != null).ToArray();

        /// <summary>A match with the game's interface on a map whose minimap starts empty; with the game's own icon of P1 when asked.</summary>
        private static MinimapItem MatchOnAFreshMap(int players, bool withGameIcon)
        {
            Host.MainMenu();
            MinimapManager._items = new MinimapItemList();
            Host.JoinPlayers(players);
            var p1 = StandInGame.StartMatch();
            Assert.True(StandInGame.WaitForPlayers(players));
            StandInGame.MatchInterface();
            if (!withGameIcon) return null;
            int id = MinimapManager.RequestIcon(MinimapIconType.Enemy, p1.transform, p1.transform.position);
            Host.Frames(1);
            return Items().Single(i => i.ItemId == id);
        }
    }
}
