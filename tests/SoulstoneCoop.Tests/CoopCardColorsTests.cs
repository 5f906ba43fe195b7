// CoopCardColors: once the game has set the level-up cards up, they are tinted toward the picking
// player's colour and carry his P-diamond; with the option off (or alone) they keep the game's look.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopCardColorsTests
    {
        private static readonly Color GameFace = new(0.2f, 0.2f, 0.2f, 0.9f);

        [Fact]
        public void TheCardsTakeThePickersColourAndDiamond()
        {
            Host.Match(2);
            var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
            var card = Card(panel);
            Queue(panel, 2);
            Queue(panel, 3);
            panel.OpenPopup();
            panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
            Assert.Equal(Tinted(0), card.Button.targetGraphic.color);
            Assert.NotNull(card.transform.Find("CoopCardBadge_P1"));

            // P1 picks; the game sets the cards up again for P2.
            panel.OnOptionSelected(ScriptableObject.CreateInstance<PowerUpData>());
            panel.PowerUpRequests.RemoveAt(0);
            panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
            Host.Frames(1);

            Assert.Equal(Tinted(1), card.Button.targetGraphic.color);
            Assert.NotNull(card.transform.Find("CoopCardBadge_P2"));
            Assert.Null(card.transform.Find("CoopCardBadge_P1"));
            Assert.True(Host.Logged("[Cards] level-up cards in P2's color (4 card(s))."));
        }

        [Fact]
        public void WithTheOptionOffTheCardsGoBackToTheGamesLook()
        {
            Host.Match(2);
            var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
            var card = Card(panel);
            panel.SetupPopup(false, false, false);
            Assert.Equal(Tinted(0), card.Button.targetGraphic.color);

            bool was = Plugin.PlayerCardColors.Value;
            Plugin.PlayerCardColors.Value = false;
            try
            {
                panel.SetupPopup(false, false, false);
                Host.Frames(1);
            }
            finally { Plugin.PlayerCardColors.Value = was; }
            Assert.Equal(GameFace, card.Button.targetGraphic.color);
            Assert.Null(card.transform.Find("CoopCardBadge_P1"));
        }

        private static Color Tinted(int slot)
        {
            var c = Color.Lerp(GameFace, CoopPlayers.ColorOf(slot), 0.35f);
            c.a = GameFace.a;
            return c;
        }

        private static void Queue(LevelUpPanelManager panel, int level) =>
            panel.PowerUpRequests.Add(new PowerUpRequest(level, PowerUpSpecialSource.Levelup, true, true));

        /// <summary>The match interface; returns the level-up panel's first option card, its face in the game's colour.</summary>
        private static LevelUpPanelItem Card(LevelUpPanelManager panel)
        {
            StandInGame.MatchInterface();
            Assert.Equal(GameFace, panel.Items[0].Button.targetGraphic.color);
            return panel.Items[0];
        }
    }
}
