// CoopBottomBars: a copy of the game's bottom bar (health and skills) for each player, the unique-skill
// panels of the extra players, the side pieces moved clear of the bars and the level row's own
// pending level-ups counter.
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Checks the co-op bottom bars: each player gets health and skill bars and a badge under
    /// Bottom-Holder, and the game's own bar pieces are hidden. Extras get a unique-skill panel,
    /// the side pieces move out of the way, and the level row gets the mod's own pending level-ups
    /// counter. BottomHud builds the game's match interface, and each test then waits 2.1 seconds
    /// so a build pass can run before reading the objects. Options turned off are turned back on in
    /// finally blocks, so later tests see the defaults.
    /// </summary>
    public class CoopBottomBarsTests
    {
        [Fact]
        public void EachPlayerGetsABottomBarAndTheGamesOwnIsHidden()
        {
            Host.Match(2);
            var hud = BottomHud();
            Host.Seconds(2.1f);

            // The second argument to Assert.True names the failing object in the message.
            foreach (var name in new[] { "CoopHealth_P1", "CoopHealth_P2", "CoopSkills_P1", "CoopSkills_P2", "CoopBarBadge_P1", "CoopBarBadge_P2" })
                Assert.True(hud.Find(name).gameObject.activeSelf, name);
            Assert.False(hud.Find("Health-Bar-Holder/Health-Bar-Frame").gameObject.activeSelf);
            Assert.False(hud.Find("Skill-Bar-Holder").gameObject.activeSelf);
            Assert.False(hud.Find("Skill-Frame-Dash").gameObject.activeSelf);
            Assert.False(hud.Find("Health-Bar-Holder/Auto-Aim-Toggle").gameObject.activeSelf);
            Assert.True(Host.Logged("[Bars] 2 bottom bars built (scale"));
        }

        [Fact]
        public void EachBarShowsItsOwnPlayersHealthAndSkills()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            var hud = BottomHud();
            var p1Skill = StandInGame.GiveSkills(p1, "Fireball")[0];
            var p2Skills = StandInGame.GiveSkills(p2, "Arrow", "Shield");
            // A cooldown of 4 with 1 remaining gives a fill of 1/4 = 0.25, checked to three
            // places.
            p2Skills[1].Cooldown = 4f;
            p2Skills[1].RemainingCooldown = 1f;
            Host.Seconds(2.1f);

            // A 60-point hit takes P2 from 100 to "40" on their own bar, while P1's bar still
            // reads "100".
            StandInGame.Hit(null, p2, 60f);
            Host.Frames(1);
            Assert.Equal("40", hud.Find("CoopHealth_P2/Health-Bar-Value").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("100", hud.Find("CoopHealth_P1/Health-Bar-Value").GetComponent<TextMeshProUGUI>().text);

            var p2Slots = Slots(hud, "CoopSkills_P2");
            Assert.Same(p2Skills[0], p2Slots[0].SlotSkill);
            Assert.Same(p2Skills[1], p2Slots[1].SlotSkill);
            Assert.Equal("icon_Arrow", p2Slots[0].SkillIcon.sprite.name);
            // P2 has two skills, so the third slot is empty.
            Assert.Null(p2Slots[2].SlotSkill);
            Assert.Equal(0.25f, p2Slots[1].CooldownFill.fillAmount, 3);
            Assert.Same(p1Skill, Slots(hud, "CoopSkills_P1")[0].SlotSkill);
        }

        [Fact]
        public void ARuneThatAddsSkillSlotsRebuildsThatPlayersBarLonger()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var hud = BottomHud();
            Host.Seconds(2.1f);
            // Six slots are shown before any rune.
            Assert.Equal(6, Slots(hud, "CoopSkills_P2").Count(s => s.gameObject.activeSelf));

            (p2._runes ?? p2.gameObject.AddComponent<RunesComponent>()).ChangeNumberOfSkillSlots = 2;
            p2.CacheReferences();
            Host.Seconds(2.1f);
            Assert.True(Host.Logged("[Bars] P2 skill slots: 8 (game 6, runes +2)"));
            Assert.Equal(8, Slots(hud, "CoopSkills_P2").Count(s => s.gameObject.activeSelf));
            Assert.Equal(6, Slots(hud, "CoopSkills_P1").Count(s => s.gameObject.activeSelf));
        }

        [Fact]
        public void EachExtraPlayerGetsAUniqueSkillPanelOnce()
        {
            Host.Match(3);
            var hud = BottomHud();
            Host.Seconds(4.2f);                     // two builds

            var panels = hud.Find("AscensionUIContainer");
            Assert.Equal(new[] { "UniqueSkills_Player1", "UniqueSkills_Player2", "UniqueSkills_Player3" },
                Enumerable.Range(0, panels.childCount).Select(i => panels.GetChild(i).name));
            Assert.True(Host.Logged("[Bars] unique-skill panel for P2: 1 new panel(s)."));
            Assert.True(Host.Logged("[Bars] unique-skill panel for P3: 1 new panel(s)."));
        }

        [Fact]
        public void TheSidePiecesMakeRoomForTheBars()
        {
            Host.Match(2);
            var hud = BottomHud();
            var side = (RectTransform)GameManagerUtil.GameplayUIManager.PowerUpPanel.Find("Collected-Resources-Holder");
            // The side piece's world height is taken before the build and must be higher after it,
            // once Rune-Slots is hidden.
            float home = side.position.y;
            Host.Seconds(2.1f);

            Assert.False(GameManagerUtil.GameplayUIManager.PowerUpPanel.Find("Rune-Slots").gameObject.activeSelf);
            Assert.True(side.position.y > home);
        }

        [Fact]
        public void TheLevelRowGetsTheModsOwnPendingLevelUpsCounter()
        {
            Host.Match(2);
            var hud = BottomHud();
            var level = (RectTransform)hud.Find("Level-Frame");
            float levelHome = level.anchoredPosition.x;
            var pending = GameManagerUtil.GameplayUIManager.LevelUpPanel.SkillPointsLabel;
            // The game's pending label is set to "2" before the build. The mod's counter copies
            // it, while the game's own indicator is hidden by alpha 0 and a disabled glow.
            pending.text = "2";
            Host.Seconds(2.1f);

            Assert.True(level.anchoredPosition.x > levelHome);
            var own = hud.Find("CoopPendingLevels");
            Assert.True(own.gameObject.activeSelf);
            Assert.Equal("2", own.Find("Label").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(0f, pending.transform.parent.GetComponent<CanvasGroup>().alpha);
            Assert.False(pending.transform.parent.Find("VFX_Glow").GetComponent<Image>().enabled);
            Assert.True(Host.Logged("[Bars] own pending level-ups counter"));
        }

        [Fact]
        public void WithoutTheOwnCounterTheGamesIndicatorMovesToTheLevelRow()
        {
            Host.Match(2);
            var hud = BottomHud();
            var pending = GameManagerUtil.GameplayUIManager.LevelUpPanel.SkillPointsLabel.transform.parent;
            var home = pending.position;
            // With the mod's counter off, none is built and the game's indicator is moved instead
            // of hidden.
            Plugin.OwnPendingIndicator.Value = false;
            try
            {
                Host.Seconds(2.1f);
                Assert.Null(hud.Find("CoopPendingLevels"));
                Assert.NotEqual(home, pending.position);
            }
            finally { Plugin.OwnPendingIndicator.Value = true; }
        }

        [Fact]
        public void NoBarsWithTheOptionOffOrAlone()
        {
            Host.Match(2);
            var hud = BottomHud();
            Plugin.PlayerBottomBars.Value = false;
            try
            {
                Host.Seconds(2.1f);
                Assert.Null(hud.Find("CoopHealth_P1"));
            }
            finally { Plugin.PlayerBottomBars.Value = true; }

            // In a one-player match no bars are built and the game's skill bar stays visible.
            Host.Match(1);
            hud = BottomHud();
            Host.Seconds(2.1f);
            Assert.Null(hud.Find("CoopHealth_P1"));
            Assert.True(hud.Find("Skill-Bar-Holder").gameObject.activeSelf);
        }

        // ---- helpers ----

        // The game's match interface; returns its Bottom-Holder.
        private static Transform BottomHud()
        {
            StandInGame.MatchInterface();
            return GameManagerUtil.GameplayUIManager.GameplayPanel.transform.Find("Bottom-Holder");
        }

        private static SkillBarItemReferencesSurvivors[] Slots(Transform hud, string card) =>
            hud.Find(card).GetComponentsInChildren<SkillBarItemReferencesSurvivors>(true).ToArray();
    }
}
