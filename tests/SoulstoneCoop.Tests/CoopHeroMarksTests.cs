// CoopHeroMarks: during the setup turns, the heroes the other players already took are marked on the
// hero screen (a veil, edges and a P-tag in the taker's colour), and unmarked once no longer taken.
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopHeroMarksTests
    {
        [Fact]
        public void AHeroP2PickedIsMarkedAsTakenByP2OnP1sHeroScreen()
        {
            Host.MainMenu();
            Host.JoinPlayers(2);
            var fight = FightScreen();
            fight.Open();                               // the setup turns: P2 picks first
            fight.OnFightPressed();                     // P2 is ready with the selected hero (Minotaur)
            var (minotaur, elementalist) = HeroScreen();
            var iconWas = minotaur.CharacterIcon.color;

            Host.Seconds(0.3f);

            var mark = minotaur.CharacterButton.transform.Find("CoopTaken");
            Assert.NotNull(mark);
            Assert.True(mark.gameObject.activeSelf);
            var tag = mark.GetComponentInChildren<TextMeshProUGUI>();
            Assert.Equal("P2", tag.text);
            Assert.Equal(CoopPlayers.ColorOf(1), tag.color);
            Assert.All(mark.GetComponentsInChildren<Image>().Where(i => i.name == "Edge"), e => Assert.Equal(CoopPlayers.ColorOf(1), e.color));
            Assert.Equal(Color.Lerp(iconWas, CoopPlayers.ColorOf(1), 0.5f), minotaur.CharacterIcon.color);
            Assert.Null(elementalist.CharacterButton.transform.Find("CoopTaken"));
            Assert.True(Host.Logged("[Setup] hero screen: Minotaur marked as taken by P2."));
        }

        [Fact]
        public void TheMarkGoesWithItsTintOnceTheSetupIsOver()
        {
            Host.MainMenu();
            Host.JoinPlayers(2);
            var fight = FightScreen();
            fight.Open();
            fight.OnFightPressed();
            var (minotaur, _) = HeroScreen();
            var iconWas = minotaur.CharacterIcon.color;
            Host.Seconds(0.3f);
            Assert.True(minotaur.CharacterButton.transform.Find("CoopTaken").gameObject.activeSelf);

            Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum = CharactersType.Elementalist;
            try
            {
                fight.OnFightPressed();                 // P1 confirms: the setup is over
                Host.Seconds(0.3f);
            }
            finally { Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum = CharactersType.Minotaur; }

            Assert.False(minotaur.CharacterButton.transform.Find("CoopTaken").gameObject.activeSelf);
            Assert.Equal(iconWas, minotaur.CharacterIcon.color);
            Assert.True(Host.Logged("[Setup] hero screen: Minotaur mark removed."));
        }

        /// <summary>The title's Fight screen with its Fight button.</summary>
        private static FightScreenPanel FightScreen()
        {
            StandInGame.MenuPages();
            return StandInGame.Fight;
        }

        /// <summary>The hero screen, open, with the Minotaur's and the Elementalist's list items.</summary>
        private static (CharacterScreenListItem, CharacterScreenListItem) HeroScreen()
        {
            var items = StandInGame.HeroList(CharactersType.Minotaur, CharactersType.Elementalist).GetComponentsInChildren<CharacterScreenListItem>();
            return (items[0], items[1]);
        }
    }
}
