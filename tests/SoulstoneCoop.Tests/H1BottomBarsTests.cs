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
    public class H1BottomBarsTests
    {
        [Fact]
        public void EachPlayerGetsABottomBarAndTheGamesOwnIsHidden()
        {
            Host.Match(2);
            var hud = BottomHud();
            Host.Seconds(2.1f);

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
            var p1Skill = GiveSkills(p1, "Fireball")[0];
            var p2Skills = GiveSkills(p2, "Arrow", "Shield");
            p2Skills[1].Cooldown = 4f;
            p2Skills[1].RemainingCooldown = 1f;
            Host.Seconds(2.1f);

            StandInGame.Hit(null, p2, 60f);
            Host.Frames(1);
            Assert.Equal("40", hud.Find("CoopHealth_P2/Health-Bar-Value").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("100", hud.Find("CoopHealth_P1/Health-Bar-Value").GetComponent<TextMeshProUGUI>().text);

            var p2Slots = Slots(hud, "CoopSkills_P2");
            Assert.Same(p2Skills[0], p2Slots[0].SlotSkill);
            Assert.Same(p2Skills[1], p2Slots[1].SlotSkill);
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
            Assert.Equal(new[] { "P1's", "UniqueSkills_Player2", "UniqueSkills_Player3" },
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

            Host.Match(1);
            hud = BottomHud();
            Host.Seconds(2.1f);
            Assert.Null(hud.Find("CoopHealth_P1"));
            Assert.True(hud.Find("Skill-Bar-Holder").gameObject.activeSelf);
        }

        // ---- helpers ----

        // The game's gameplay panel at the bottom of a 1920x1080 overlay canvas: P1's health bar, skill
        // bar (six slots and the rune slot), dash, Death Guard, unique-skill holder with P1's panel and
        // level row; the power-up panel's rune pieces and side buttons; the pending level-ups
        // indicator with its glow. Returns the Bottom-Holder.
        private static Transform BottomHud()
        {
            var canvas = new GameObject("GameplayCanvas");
            canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var gpm = Rect("GameplayPanel", canvas.transform, Vector2.zero, new Vector2(1920f, 1080f)).gameObject.AddComponent<GameplayPanelManager>();
            var bottom = Rect("Bottom-Holder", gpm.transform, Vector2.zero, new Vector2(1920f, 200f));
            bottom.anchorMin = bottom.anchorMax = new Vector2(0.5f, 0f);

            var holder = Rect("Health-Bar-Holder", bottom, new Vector2(0f, 60f), new Vector2(600f, 60f));
            var frame = Rect("Health-Bar-Frame", holder, Vector2.zero, new Vector2(530f, 40f));
            frame.gameObject.AddComponent<Image>();
            Rect("Health-Bar", frame, Vector2.zero, new Vector2(530f, 30f)).gameObject.AddComponent<Image>();
            Rect("Health-Bar-Green", frame, Vector2.zero, new Vector2(530f, 30f)).gameObject.AddComponent<Image>();
            Rect("Health-Bar-Value", frame, Vector2.zero, new Vector2(100f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            Rect("Auto-Aim-Toggle", holder, new Vector2(320f, 0f), new Vector2(40f, 40f));

            var skills = Rect("Skill-Bar-Holder", bottom, new Vector2(0f, 20f), new Vector2(522f, 80f));
            for (int i = 0; i < 7; i++)
            {
                var slot = Rect(i < 6 ? "Skill-Frame-" + (i + 1) : "Skill-Frame-Survivors-Rune", skills, new Vector2(i * 86.09f, 0f), new Vector2(80f, 80f));
                slot.gameObject.AddComponent<Image>();
                var item = slot.gameObject.AddComponent<SkillBarItemReferencesSurvivors>();
                item.SkillIcon = Rect("Icon", slot, Vector2.zero, new Vector2(70f, 70f)).gameObject.AddComponent<Image>();
                item.CooldownFill = Rect("Cooldown", slot, Vector2.zero, new Vector2(70f, 70f)).gameObject.AddComponent<Image>();
            }
            Rect("Skill-Frame-Dash", bottom, new Vector2(400f, 20f), new Vector2(80f, 80f));
            Rect("Skill-Frame-Death-Guard", bottom, new Vector2(-400f, 20f), new Vector2(80f, 80f));
            gpm.AscensionUIContainer = Rect("AscensionUIContainer", bottom, new Vector2(0f, 150f), new Vector2(400f, 100f));
            Rect("P1's", gpm.AscensionUIContainer, Vector2.zero, new Vector2(400f, 100f));
            Rect("Level-Frame", bottom, new Vector2(-300f, 110f), new Vector2(60f, 40f));
            Rect("Xp-Bar-Background", bottom, new Vector2(0f, 110f), new Vector2(600f, 20f));
            Rect("Xp-Bar-Divisors_Spike", bottom, new Vector2(0f, 110f), new Vector2(600f, 20f));

            var ui = GameManagerUtil.GameplayUIManager;
            ui.GameplayPanel = gpm;
            var powerUps = Rect("PowerUpPanel", canvas.transform, Vector2.zero, new Vector2(1920f, 1080f));
            ui.PowerUpPanel = powerUps;
            Rect("Rune-Slots", powerUps, new Vector2(800f, 500f), new Vector2(100f, 100f));
            var side = Rect("Collected-Resources-Holder", powerUps, new Vector2(860f, 40f), new Vector2(100f, 100f));
            Rect("Button-Materials-Inventory", side, Vector2.zero, new Vector2(80f, 40f));
            Rect("Button-PowerUps-Inventory", side, new Vector2(0f, 40f), new Vector2(80f, 40f));

            var pending = Rect("Pending-Level-Ups", canvas.transform, new Vector2(960f, 700f), new Vector2(60f, 60f));
            pending.gameObject.AddComponent<Image>();
            Rect("VFX_Glow", pending, Vector2.zero, new Vector2(90f, 90f)).gameObject.AddComponent<Image>();
            ui.LevelUpPanel.SkillPointsLabel = Rect("Count", pending, Vector2.zero, new Vector2(60f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
            return bottom;
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        // The hero's skill slots hold these skills.
        private static Skill[] GiveSkills(Entity hero, params string[] names)
        {
            var slots = hero._playerSkillSlots ?? hero.gameObject.AddComponent<PlayerSkillSlotsComponent>();
            var skills = names.Select(n =>
            {
                var skill = new GameObject(n).AddComponent<Skill>();
                skill.SkillName = n;
                slots.Slots.Add(skill);
                return skill;
            }).ToArray();
            hero.CacheReferences();
            return skills;
        }

        private static SkillBarItemReferencesSurvivors[] Slots(Transform hud, string card) =>
            hud.Find(card).GetComponentsInChildren<SkillBarItemReferencesSurvivors>(true).ToArray();
    }
}
