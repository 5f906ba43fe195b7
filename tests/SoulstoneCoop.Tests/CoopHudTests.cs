// CoopHud: the party's corner panel, the whose-pick label of the level-up turns, and the game's overhead
// bars over the heroes in each player's colour, from the game loop's late update in a co-op match.
using Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Every test starts a two-player match and lets frames run, so the late-update HUD code has
    /// acted before the assertions.
    /// </summary>
    public class CoopHudTests
    {
        [Fact]
        public void TheCornerPanelShowsEachPlayersHealthAndTheSharedLives()
        {
            // The corner panel is off by default, so it is switched on here and switched back in
            // the finally block.
            bool was = Plugin.CornerPanel.Value;
            Plugin.CornerPanel.Value = true;
            try
            {
                Host.Match(2);
                var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
                // A 30-point hit on P2's 100 health should read as 70/100 on P2's row, while P1's
                // row stays at 100/100.
                StandInGame.Hit(enemy, Host.Player(2), 30f);
                Host.Frames(1);

                var hud = GameObject.Find("SoulstoneCoopHud");
                Assert.NotNull(hud);
                // The HUD canvas uses sorting order −2.
                Assert.Equal(-2, hud.GetComponent<Canvas>().sortingOrder);
                Assert.Equal("Player 1   <size=80%>100/100</size>", Text(hud, "Panel/Label0"));
                Assert.Equal("Player 2   <size=80%>70/100</size>", Text(hud, "Panel/Label1"));
                // Only the start of the lives row is checked: the localised extra-lives name
                // followed by a colon.
                Assert.StartsWith(Loc.ExtraLivesName() + ": ", Text(hud, "Panel/Lives"));
            }
            finally { Plugin.CornerPanel.Value = was; }
        }

        [Fact]
        public void ADownedPlayersRowCountsDownToGettingUp()
        {
            bool was = Plugin.CornerPanel.Value;
            Plugin.CornerPanel.Value = true;
            try
            {
                Host.Match(2);
                var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f));
                // A hit of 1000 is far above the 100 health, so P2 goes down.
                StandInGame.Hit(enemy, Host.Player(2), 1000f);
                Host.Seconds(1f);

                // P1 stands in the revive zone: the timer runs four times faster.
                Assert.Matches(@"^Player 2   <size=80%>DOWN 1[5-7]s x4</size>$", Text(GameObject.Find("SoulstoneCoopHud"), "Panel/Label1"));
            }
            finally { Plugin.CornerPanel.Value = was; }
        }

        [Fact]
        public void TheSwitchesTakeThePanelOrTheWholeHudAway()
        {
            Host.Match(2);
            var hud = GameObject.Find("SoulstoneCoopHud");
            Assert.NotNull(hud);
            // Right after the match starts the HUD object exists, but its Panel child is inactive.
            Assert.False(hud.transform.Find("Panel").gameObject.activeSelf);   // CornerPanel is off by default

            bool was = Plugin.ShowCoopHud.Value;
            Plugin.ShowCoopHud.Value = false;
            try
            {
                // One frame is enough for the HUD to notice the switch and remove its object, so
                // Find returns null.
                Host.Frames(1);
                Assert.Null(GameObject.Find("SoulstoneCoopHud"));
            }
            finally { Plugin.ShowCoopHud.Value = was; }
        }

        [Fact]
        public void TheLabelAtTheTopSaysWhosePickItIs()
        {
            Host.Match(2);
            var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
            StandInGame.PickUpXp(Host.Player(2), 40f);              // two levels: one pick each
            Host.Seconds(0.5f);

            // The popup is set up by hand, as the game would do once the panel opens, so the turn
            // label has a pick to name.
            panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
            Host.Frames(1);
            var turn = GameObject.Find("SoulstoneCoopHud").transform.Find("Turn").GetComponent<TextMeshProUGUI>();
            Assert.True(turn.gameObject.activeSelf);
            Assert.Equal("Player 1's pick", turn.text);

            StandInGame.PickCard("Fire");
            Host.Frames(1);
            Assert.Equal("Player 2's pick", turn.text);
            // ColorOf is zero-based, so index 1 is P2's colour.
            Assert.Equal(CoopPlayers.ColorOf(1), turn.color);

            StandInGame.PickCard("Fire");
            Host.Frames(1);
            // After the second pick both turns are spent and the label is hidden.
            Assert.False(turn.gameObject.activeSelf);
        }

        [Fact]
        public void EachHeroGetsTheGamesBarInItsPlayersColour()
        {
            Host.Match(2);
            var bars = BarPanel();
            // One second gives the HUD time to find P2 without an overhead bar and request one.
            // The log line checked below records that request.
            Host.Seconds(1f);
            var p2Bar = BarOf(bars, Host.Player(2));
            Assert.NotNull(p2Bar);
            Assert.NotNull(BarOf(bars, Host.Player(1)));
            Assert.True(Host.Logged("[HUD] Player2 had no bar over the hero: requested."));

            var renderer = p2Bar.SpriteRenderer;
            // The alpha is lowered on purpose. After one frame the HUD has set it back to 1.
            p2Bar.Alpha = 0.2f;
            Host.Frames(1);

            // The HUD's texture is read from the renderer's property block. It is named after the
            // player, and its first pixel carries P2's colour.
            var tex = (Texture2D)BarTexture(renderer);
            Assert.Equal("CoopHealthBar_P2", tex.name);
            Assert.Equal(CoopPlayers.ColorOf(1), tex.GetPixel(0, 0));
            Assert.Equal(1f, p2Bar.Alpha);

            // Once P1 has taken the portal, the bar stays hidden.
            GameManagerUtil.PortalEntryAccepted = true;
            try { GameManagerUtil.ProcessOnPlayerEnterPortal(); }
            finally { GameManagerUtil.PortalEntryAccepted = false; }
            Host.Frames(1);
            Assert.Equal(0f, p2Bar.Alpha);
        }

        [Fact]
        public void ABarHandedOnToAnEnemyGetsTheGamesLookBack()
        {
            Host.Match(2);
            var bars = BarPanel();
            Host.Seconds(1f);
            var p2Bar = BarOf(bars, Host.Player(2));
            var renderer = p2Bar.SpriteRenderer;
            // This is the game's bar texture, read from the shared material before the HUD
            // overrides it through the property block.
            var gameTexture = renderer.sharedMaterial.GetTexture("_BarTexture");
            Host.Frames(1);
            // After a frame the property block holds a different texture, which shows the override
            // is in place.
            Assert.NotSame(gameTexture, BarTexture(renderer));

            // Pointing the bar at an enemy stands for the game reusing the bar for a non-player.
            p2Bar.TransformToFollow = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f)).transform;
            Host.Frames(1);

            // The same texture object as the game's, not just an equal one, must be back in the
            // property block.
            Assert.Same(gameTexture, BarTexture(renderer));
        }

        [Fact]
        public void BuffIconsShowingAPersonAreHiddenOnThePlayersBars()
        {
            Host.Match(2);
            var bars = BarPanel();
            Host.Seconds(1f);
            var p2Bar = BarOf(bars, Host.Player(2));
            // Both icons are added to P2's bar. Only the one whose sprite name refers to an ally
            // should be hidden after the next frame.
            var ally = BuffIcon(p2Bar, "icon_ally_aura");
            var haste = BuffIcon(p2Bar, "icon_haste");

            Host.Frames(1);

            Assert.False(ally.gameObject.activeSelf);
            Assert.True(haste.gameObject.activeSelf);
        }

        // ---- The game's part -------------------------------------------------------------------

        private static string Text(GameObject root, string path) => root.transform.Find(path).GetComponent<TextMeshProUGUI>().text;

        /// <summary>The match interface; returns its panel of overhead health bars, each bar drawn with the game's picture.</summary>
        private static WorldSpaceOverheadHealthBarPanelManager BarPanel()
        {
            StandInGame.MatchInterface();
            return GameManagerUtil.GameplayUIManager.WorldSpaceHealthBarPanel;
        }

        /// <summary>
        /// A bar belongs to a hero when it follows that hero's transform. The result is null when
        /// no active bar does.
        /// </summary>
        private static WorldSpaceOverheadHealthBarItemReferences BarOf(WorldSpaceOverheadHealthBarPanelManager panel, Entity hero)
        {
            foreach (var item in panel.ActiveItems)
                if (item.TransformToFollow == hero.transform) return item;
            return null;
        }

        /// <summary>
        /// Reading the per-renderer property block, and not the shared material, shows only what
        /// was set on this one bar.
        /// </summary>
        private static Texture BarTexture(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetTexture(Shader.PropertyToID("_BarTexture"));
        }

        /// <summary>
        /// A 2×2 sprite is enough because only its name matters. The icon is registered in the
        /// bar's BuffStatusItems so the HUD can see it.
        /// </summary>
        private static BuffStatusItemReferences BuffIcon(WorldSpaceOverheadHealthBarItemReferences bar, string sprite)
        {
            var go = new GameObject("Buff");
            go.transform.SetParent(bar.transform, false);
            var buff = go.AddComponent<BuffStatusItemReferences>();
            buff.IconSpriteRenderer = go.AddComponent<SpriteRenderer>();
            buff.IconSpriteRenderer.sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
            buff.IconSpriteRenderer.sprite.name = sprite;
            bar.BuffStatusItems.Add(buff);
            return buff;
        }
    }
}
