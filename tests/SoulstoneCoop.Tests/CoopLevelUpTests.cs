// CoopLevelUp: a level-up round split into one pick per local player, each with his own deck, stat-only
// choice, replace items and card count, with the other pads gated off; picks owed to a player who is
// down; a titan card picked once by every player.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test queues level-up requests on the game's panel by hand and opens it through Open or
    /// RunUntilOpened. It then follows the turns through PickCard and the log.
    /// </summary>
    public class CoopLevelUpTests
    {
        /// <summary>
        /// The log line for the titan round prints this value as its number.
        /// </summary>
        private const PowerUpSpecialSource TitanSoul = (PowerUpSpecialSource)0x00010000;

        [Fact]
        public void EachPlayerPicksInTurnWithHisOwnDeckAndOnlyHisPad()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var panel = Panel();
            var p1Deck = new MatchPowerUpData();
            // P1's deck is what the game holds before the round. It must be back after P2's turn.
            GameManagerUtil.GameData.PowerUpData = p1Deck;

            Queue(panel, 2);
            // Two requests with two players standing make one pick each.
            Queue(panel, 3);
            Assert.True(Open(panel));
            Assert.True(Host.Logged("[LevelUp] picks in sequence: P1 x1, P2 x1."));
            Assert.Same(p1, panel.PlayerEntity);
            Assert.Same(p1Deck, GameManagerUtil.GameData.PowerUpData);

            StandInGame.PickCard("Fire");
            Assert.Same(p2, panel.PlayerEntity);
            // On P2's turn the game data holds a deck other than P1's, and it is not null.
            Assert.NotNull(GameManagerUtil.GameData.PowerUpData);
            Assert.NotSame(p1Deck, GameManagerUtil.GameData.PowerUpData);
            // During P2's turn only pad 1 is enabled, so P1's pad can't pick for him.
            Assert.False(Host.Pads[0].enabled);
            Assert.True(Host.Pads[1].enabled);
            Assert.True(Host.Logged("[LevelUp] P1 picked Fire."));
            Assert.True(Host.Logged("[LevelUp] P2 turn: "));

            StandInGame.PickCard("Ice");
            Assert.Same(p1, panel.PlayerEntity);
            // After P2's pick, P1's deck and P1's pad are both back.
            Assert.Same(p1Deck, GameManagerUtil.GameData.PowerUpData);
            Assert.True(Host.Pads[0].enabled);
            Assert.True(Host.Logged("[LevelUp] P2 picked Ice."));
        }

        [Fact]
        public void ARoundWaitsForEveryStandingPlayersPickAndADownedPlayersPickWaitsForHim()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var panel = Panel();

            Queue(panel, 2);
            // One request for two standing players is not enough to open a round.
            Assert.False(Open(panel));                          // P2 has no pick yet

            StandInGame.Hit(StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f)), p2, 1000f);
            Host.Frames(1);
            Queue(panel, 3);
            // With P2 down, only P1 is owed a pick, so the one new request opens the round.
            Assert.True(Open(panel));
            Assert.True(Host.Logged("[LevelUp] picks in sequence: P1 x1."));
            StandInGame.PickCard("Fire");
            // Once P1 has picked, the queue is empty. P2's owed pick is kept outside the queue
            // until he is up.
            Assert.Empty(panel.PowerUpRequests);

            // Within 21 seconds P2 gets up, and the panel opens by itself with his single pick.
            Assert.True(RunUntilOpened(panel, 21f));            // P2 gets up and spends it
            Assert.True(CoopPlayers.IsStanding(p2));
            Assert.Single(panel.PowerUpRequests);
            Assert.Same(p2, panel.PlayerEntity);
        }

        [Fact]
        public void ATitanCardWaitingOpensARoundWithOnePickEachThenTheOtherPicksComeBack()
        {
            Host.Match(2);
            var panel = Panel();
            Queue(panel, 2);
            panel.PowerUpRequests.Add(new PowerUpRequest(0, TitanSoul, false, false));

            // The titan round does not open within 1.5 seconds, but it does within the next
            // second.
            Assert.False(RunUntilOpened(panel, 1.5f));
            Assert.True(RunUntilOpened(panel, 1f));
            Assert.True(Host.Logged("[LevelUp] titan card waiting: opening its round."));
            Assert.True(Host.Logged("[LevelUp] titan card (65536): one pick each for P1, P2; 1 other request(s) set aside."));
            // The titan round holds one titan request per player. The level-up request is set
            // aside and not counted.
            Assert.Equal(2, panel.PowerUpRequests.Count);
            Assert.All(panel.PowerUpRequests, r => Assert.Equal(TitanSoul, r.SpecialSource));

            StandInGame.PickCard("TitanHeart");
            Assert.Same(Host.Player(2), panel.PlayerEntity);
            StandInGame.PickCard("TitanHeart");
            Host.Seconds(0.6f);
            // About half a second after the second titan pick, the set-aside level-up request is
            // back in the queue.
            Assert.True(Host.Logged("[LevelUp] 1 set-aside request(s) back in the queue."));
            Assert.Equal(PowerUpSpecialSource.Levelup, Assert.Single(panel.PowerUpRequests).SpecialSource);
        }

        [Fact]
        public void RequestsSetAsideForATitanRoundStayInTheirMatch()
        {
            Host.Match(2);
            var panel = Panel();
            Queue(panel, 2);
            panel.PowerUpRequests.Add(new PowerUpRequest(0, TitanSoul, false, false));
            Assert.False(RunUntilOpened(panel, 1.5f));
            Assert.True(RunUntilOpened(panel, 1f));

            // A new match begins while requests are set aside. They must not come back into the
            // new match's queue.
            Host.Match(2);
            Host.Seconds(1f);
            Assert.False(Host.Logged("set-aside request(s) back in the queue."));
        }

        [Fact]
        public void WithTitanCardForEachPlayerOffATitanCardIsAnOrdinaryPick()
        {
            Host.Match(2);
            var panel = Panel();
            bool was = Plugin.TitanCardForEachPlayer.Value;
            Plugin.TitanCardForEachPlayer.Value = false;
            try
            {
                Queue(panel, 2);
                panel.PowerUpRequests.Add(new PowerUpRequest(0, TitanSoul, false, false));
                // With the switch off, the titan request is just a second pick. Two requests for
                // two players give one pick each.
                Assert.True(Open(panel));
            }
            finally { Plugin.TitanCardForEachPlayer.Value = was; }
            Assert.True(Host.Logged("[LevelUp] picks in sequence: P1 x1, P2 x1."));
            Assert.False(Host.Logged("titan card"));
        }

        [Fact]
        public void EachPlayerKeepsHisOwnOnlyStatPowerUpsChoice()
        {
            Host.Match(2);
            var panel = Panel();
            Queue(panel, 2);
            Queue(panel, 3);
            Open(panel);
            StandInGame.PickCard("Fire");
            panel.OnToggleIgnoreActiveSkills();                 // P2 switches to stat power-ups only
            Assert.True(Host.Logged("[LevelUp] P2 only stat power-ups: True."));
            StandInGame.PickCard("Ice");
            Assert.False(panel.IgnoreActiveSkills);             // P1's choice back

            // In the next round P1 starts with his own choice, still off. P2's True comes back
            // when his turn starts.
            Queue(panel, 4);
            Queue(panel, 5);
            Open(panel);
            Assert.False(panel.IgnoreActiveSkills);
            StandInGame.PickCard("Fire");
            Assert.True(panel.IgnoreActiveSkills);
        }

        [Fact]
        public void APlayerWithMoreSkillSlotsGetsAReplaceItemForEachAndFewerHidesTheRest()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // The match interface holds a row of two replace items. P1 has two skills and P2 has
            // three.
            StandInGame.MatchInterface();                       // a row of two replace items
            StandInGame.GiveSkills(p1, "Arrow", "Shield");
            StandInGame.GiveSkills(p2, "Arrow", "Shield", "Frost");
            var panel = Panel();
            // The original items are kept so the test can tell that the third item is a new copy.
            var items = panel.ReplaceableSkillItems.ToArray();

            Queue(panel, 2);
            Queue(panel, 3);
            Open(panel);
            Assert.Equal(2, panel.ReplaceableSkillItems.Count);
            StandInGame.PickCard("Fire");

            Assert.Equal(3, panel.ReplaceableSkillItems.Count);
            var copy = panel.ReplaceableSkillItems[2];
            Assert.NotSame(items[1], copy);
            // The copy is placed at (240, 0) in the row.
            Assert.Equal(new Vector2(240f, 0f), copy.GetComponent<RectTransform>().anchoredPosition);
            Assert.True(Host.Logged("[LevelUp] replace items: added item 3 for a player with more skill slots than P1"));

            StandInGame.PickCard("Ice");
            Assert.Equal(2, panel.ReplaceableSkillItems.Count);
            // Back on P1's turn, the copy is hidden and only two items are counted.
            Assert.False(copy.gameObject.activeSelf);
        }

        [Fact]
        public void ACopyOfAnItemHiddenOnTheLastTurnIsShown()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            StandInGame.MatchInterface();
            // With one skill, P1's turn leaves the second replace item hidden, and that item is
            // the one later copied.
            StandInGame.GiveSkills(p1, "Fireball");             // the second item is hidden on P1's turn
            StandInGame.GiveSkills(p2, "Arrow", "Shield", "Frost");
            var panel = Panel();
            Queue(panel, 2);
            Queue(panel, 3);
            Open(panel);
            Assert.Single(panel.ReplaceableSkillItems);

            StandInGame.PickCard("Fire");

            Assert.Equal(3, panel.ReplaceableSkillItems.Count);
            // On P2's turn all three items must be active, including the copy made from a hidden
            // item.
            Assert.All(panel.ReplaceableSkillItems, item => Assert.True(item.gameObject.activeSelf));
        }

        [Fact]
        public void APlayerWithAnExtraCardGetsTheCardTheGameCutForP1()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            // A card change of 1 gives P2 one option card more than the game showed P1.
            p2._inventory.InventoryData = new InventoryData { PowerUpSlotChange = 1 };
            var panel = Panel();
            var cards = new LevelUpPanelItem[4];
            for (int i = 0; i < 4; i++)
            {
                cards[i] = new GameObject("Card" + i).AddComponent<LevelUpPanelItem>();
                panel.Items.Add(cards[i]);
            }

            Queue(panel, 2);
            Queue(panel, 3);
            Open(panel);
            // The game's cut to P1's three cards.
            panel.AdjustPowerUpSelectableOptions();
            // The fourth card is removed and deactivated here, as the game does when it cuts down
            // to P1's three cards.
            panel.Items.RemoveAt(3);
            cards[3].gameObject.SetActive(false);

            StandInGame.PickCard("Fire");
            Assert.Equal(4, panel.Items.Count);
            // On P2's turn the cut card is back in the list and active again, which makes 4 of 4.
            Assert.True(cards[3].gameObject.activeSelf);
            Assert.True(Host.Logged("[LevelUp] option cards: 4 of 4 (card change 1)."));
        }

        // ---- The game's level-up panel ---------------------------------------------------------

        private static LevelUpPanelManager Panel() => GameManagerUtil.GameplayUIManager.LevelUpPanel;

        /// <summary>A level reached: the game queues its pick.</summary>
        private static void Queue(LevelUpPanelManager panel, int level) =>
            panel.PowerUpRequests.Add(new PowerUpRequest(level, PowerUpSpecialSource.Levelup, true, true));

        /// <summary>The game opens the panel; an open panel sets its offers up. True when it opened.</summary>
        private static bool Open(LevelUpPanelManager panel)
        {
            // OpenCount only rises when the panel really opens. A refused open returns false
            // without setting anything up.
            int was = panel.OpenCount;
            panel.OpenPopup();
            if (panel.OpenCount == was) return false;
            // The player's current stat-only choice is passed on, so setup doesn't override it.
            panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
            return true;
        }

        /// <summary>The game running until the panel opens by itself (and sets its offers up at once), at most the given seconds.</summary>
        private static bool RunUntilOpened(LevelUpPanelManager panel, float seconds)
        {
            int was = panel.OpenCount;
            // Time advances one game frame per step, so the bound is counted in game seconds, not
            // in loop passes.
            for (float t = 0f; t < seconds; t += StandInGame.Frame)
            {
                Host.Frames(1);
                // The popup is set up on the first frame the panel opens. The method then returns
                // true at once.
                if (panel.OpenCount == was) continue;
                panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
                return true;
            }
            return false;
        }
    }
}
