// CoopSetup: before the match the players set up their heroes in turns on the Fight screen, from the last
// player down to P1, each with only their own device; heroes can't repeat; P1's Fight hands out the picks.
using Example;
using TMPro;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopSetupTests
    {
        private const CharactersType OtherHero = CharactersType.Elementalist;

        [Fact]
        public void ThePlayersPickInTurnsAndP1sFightHandsOutTheHeroes()
        {
            var fight = FightScreen(2);
            Assert.Equal(1, CoopSetup.TurnSlot);
            Assert.Equal("Ready", Label(fight).text);
            Assert.False(Host.Pads[0].enabled);
            Assert.True(Host.Pads[1].enabled);

            Pick(OtherHero);
            fight.OnFightPressed();
            Assert.False(fight.FightPressed);
            Assert.Equal(0, CoopSetup.TurnSlot);
            Host.Seconds(0.3f);
            Assert.True(Host.Logged("[Setup] P1's turn: hero screen opened (slot 0)."));
            Assert.True(Host.Pads[0].enabled);
            Assert.False(Host.Pads[1].enabled);
            Assert.Equal("Fight", Label(fight).text);

            Pick(CharactersType.Minotaur);
            fight.OnFightPressed();

            Assert.True(fight.FightPressed);
            Assert.Equal(OtherHero, CoopPlayers.HeroOf(1));
            Assert.True(Host.Pads[1].enabled);
            Assert.Equal(-1, CoopSetup.TurnSlot);
            Assert.True(Host.Logged($"[Setup] P1 plays Minotaur; extras: P2={OtherHero}"));
        }

        [Fact]
        public void AHeroAnotherPlayerPickedIsRefused()
        {
            var fight = FightScreen(2);
            Pick(OtherHero);
            try
            {
                fight.OnFightPressed();

                fight.OnFightPressed();

                Assert.False(fight.FightPressed);
                Assert.Equal(0, CoopSetup.TurnSlot);
                Assert.Null(CoopPlayers.HeroOf(1));
            }
            finally { Pick(CharactersType.Minotaur); }
        }

        [Fact]
        public void WithSetupTurnsOffFightStartsAtOnce()
        {
            Host.Load();
            bool was = Plugin.CoopSetupTurns.Value;
            Plugin.CoopSetupTurns.Value = false;
            try
            {
                var fight = FightScreen(2);
                Assert.Equal(-1, CoopSetup.TurnSlot);
                Assert.True(Host.Pads[0].enabled);
                fight.OnFightPressed();
                Assert.True(fight.FightPressed);
            }
            finally { Plugin.CoopSetupTurns.Value = was; }
        }

        // The hero the hero screen has selected.
        private static void Pick(CharactersType hero) => Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum = hero;

        private static TextMeshProUGUI Label(FightScreenPanel fight) => fight.FightButtonSelectable.GetComponentInChildren<TextMeshProUGUI>();

        // On the main menu with this many players joined, P1's hero selected: the game's menu panel and its
        // Fight screen, opened.
        private static FightScreenPanel FightScreen(int players)
        {
            Host.MainMenu();
            Host.JoinPlayers(players);
            Pick(CharactersType.Minotaur);
            StandInGame.MenuPages();
            var fight = StandInGame.Fight;
            fight.Open();
            Host.Frames(1);
            return fight;
        }
    }
}
