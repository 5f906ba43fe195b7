// Line B's interface with a partner (src/Ui): the co-op panel's status, the party HUD (PartyHud), the
// compact level-up overlay (LevelUpOverlay through LevelUpPanelOverlayPatch,
// GameplayOverlayPanelPatch), the camera zoom-out (CameraZoom through CameraZoomPatch) and the
// session banner. The plug-in plays one PC in this process and a raw LiteNetLib party (LineBWire) is
// the partner.
using System.Linq;
using Example;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Tests the partner-facing interface in this process against a raw LiteNetLib partner: party
    /// HUD rows, the co-op panel's status text, the loading banner, the compact level-up overlay,
    /// and the camera and fog zoom. The constructor builds the co-op canvas first, because the HUD
    /// and banner rows are looked up under it. Settings and render values that a test changes are
    /// saved and put back in finally blocks, since they are global. Dispose hides any level-up
    /// popup still open before the base teardown.
    /// </summary>
    public class LineBUiRunTests : LineBLobbyWireTests
    {
        public LineBUiRunTests()
        {
            // The co-op canvas (banner and party HUD) is built at the main menu.
            CoopMenuScene.Open();
        }

        public override void Dispose()
        {
            // A level-up popup left on screen fades out before the match ends, as the game's end
            // screen does with it.
            var panel = GameManagerUtil.GameplayUIManager?.LevelUpPanel;
            if (panel != null && panel.PowerUpAnimation != null)
            {
                LevelUpPopup.Hide(panel);
                // Two frames let the hide take effect before the base teardown runs.
                Host.Frames(2);
            }
            base.Dispose();
        }

        /// <summary>
        /// Rows are named Partner-1, Partner-2 and so on under PartyHud, so a slot number picks its
        /// row.
        /// </summary>
        private static GameObject PartyRow(int n) => CoopMenuScene.Ui($"PartyHud/Partner-{n}");

        private static string RowText(int n, string child) =>
            PartyRow(n).transform.Find(child).GetComponent<TextMeshProUGUI>().text;

        // ---- Party HUD ------------------------------------------------------------------------

        [Fact]
        public void PartyHudShowsThePartnersRowInTheRun()
        {
            HostWithGuest();
            // Health 60 of 120 with a 0 flag shows as "60 / 120". The status packet carries the
            // level 7 that the row must show.
            Wire.Packet(PacketType.PartnerHealth, w => { w.Put(60f); w.Put(120f); w.Put((byte)0); });
            Wire.Packet(PacketType.PartyStatus, w => { w.Put((ushort)7); w.Put((byte)128); w.Put((byte)2); });
            Assert.True(Wire.Until(() => PartyRow(1) is { activeInHierarchy: true } && RowText(1, "Health/Text") == "60 / 120"));
            Assert.Contains("Wire", RowText(1, "Name"));
            Assert.Contains("7", RowText(1, "Level"));
            // Only one partner is connected, so the second row stays off.
            Assert.False(PartyRow(2).activeSelf);
        }

        [Fact]
        public void PartyHudShowsADownedPartnerAsDown()
        {
            HostWithGuest();
            // Zero health with the flag set to 1 marks the partner as down. The text says so, and
            // the health fill is hidden.
            Wire.Packet(PacketType.PartnerHealth, w => { w.Put(0f); w.Put(120f); w.Put((byte)1); });
            Assert.True(Wire.Until(() => PartyRow(1) is { activeInHierarchy: true } && RowText(1, "Health/Text").Contains(Ui.Loc.T("party.down"))), "not shown down");
            Assert.False(PartyRow(1).transform.Find("Health/Fill").gameObject.activeSelf);
        }

        [Fact]
        public void PartyHudShowsThePartnersPrestigeStars()
        {
            // Star counts {0, 1, 2, 3}, indexed by prestige. Prestige 2 picks a count of 2, so
            // stars 1 and 2 show and star 3 stays off.
            var stars = ScriptableObject.CreateInstance<PrestigeConfigSO>();
            var star = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            stars.StarCountPerLevel = new[] { 0, 1, 2, 3 };
            stars.StarSpritePerLevel = new[] { star, star, star, star };
            HostWithGuest();
            Wire.HelloAs("Wire", CharactersType.Elementalist, prestige: 2);
            // A failed look-up for the game's prestige config is tried again after 5 s.
            Host.Seconds(5.5f);
            // This waits only after the 5.5 s above, because the config is found only on the
            // retry.
            Assert.True(Wire.Until(() => PartyRow(1).transform.Find("Prestige-Star-2").gameObject.activeSelf), "no stars");
            Assert.False(PartyRow(1).transform.Find("Prestige-Star-3").gameObject.activeSelf);
            Assert.Same(star, PartyRow(1).transform.Find("Prestige-Star-1").GetComponent<UnityEngine.UI.Image>().sprite);
        }

        [Fact]
        public void PartyHudShowsWhereAPartnerOutOfTheRunIs()
        {
            // For a partner outside the run, the health text names where they are instead: the
            // menu here.
            HostWithGuest(inRun: false);
            Assert.True(Wire.Until(() => PartyRow(1) is { activeInHierarchy: true }));
            Assert.Contains(Ui.Loc.T("place.menu"), RowText(1, "Health/Text"));
        }

        [Fact]
        public void PartyHudKeepsAGoneRowForAPartnerWhoDroppedMidRun()
        {
            HostWithGuest();
            Assert.True(Wire.Until(() => PartyRow(1) is { activeInHierarchy: true }));
            // Closing the guest's connection drops slot 1. The host may take up to 15 s to notice.
            Wire.Dispose();
            Wire = null;
            Assert.True(LineBSession.Until(() => !Players.IsPresent(1), 15f));
            // After the drop, the row stays visible and now reads gone rather than disappearing.
            Host.Seconds(0.3f);
            Assert.True(PartyRow(1).activeInHierarchy);
            Assert.Contains(Ui.Loc.T("party.gone"), RowText(1, "Health/Text"));
        }

        [Fact]
        public void PartyHudSwitchedOffShowsNothing()
        {
            // The setting is global, so its value is saved and put back whatever the test does.
            bool before = PartyHud.Enabled.Value;
            try
            {
                PartyHud.Enabled.Value = false;
                HostWithGuest();
                Wire.Run(0.3f);
                Assert.False(CoopMenuScene.Ui("PartyHud").activeSelf);
            }
            finally { PartyHud.Enabled.Value = before; }
        }

        // ---- The co-op panel's status in a session ---------------------------------------------

        private static void OpenPanel()
        {
            // Opens the co-op panel over the main menu's panel and gives it two frames to fill in
            // its status.
            CoopMenuScene.OpenPanel(UnityEngine.Object.FindObjectOfType<MenuManager>().MainMenuPanel);
            Host.Frames(2);
        }

        [Fact]
        public void TheHostsStatusListsThePartnersAndWhereTheyAre()
        {
            HostAtMenu(LobbyPlace.Loading);
            OpenPanel();
            string status = CoopMenuScene.Status();
            // The host counts itself, so one guest gives 2 of 8. The guest's place shows as
            // loading, and the text ends by waiting for everyone to reach the menu.
            Assert.StartsWith(Ui.Loc.T("st.hosting", ("kind", "IP"), ("n", 2), ("max", 8)), status);
            Assert.Contains("Wire (Wire)", status);
            Assert.Contains(Ui.Loc.T("place.loading"), status);
            Assert.EndsWith(Ui.Loc.T("st.wait_all_menu"), status);
        }

        [Fact]
        public void TheClientsStatusNamesTheHostAndWhetherItIsInARun()
        {
            // Here this process is the client, and the host it joined is already in a run, which
            // the status must say at its end.
            ClientAtMenu(LobbyPlace.InRun);
            OpenPanel();
            string status = CoopMenuScene.Status();
            Assert.Contains("Hoster (Wire)", status);
            Assert.EndsWith(Ui.Loc.T("st.host_in_run"), status);
        }

        // ---- Banner ---------------------------------------------------------------------------

        [Fact]
        public void BannerSaysWhoIsStillLoadingWhileTheMatchHoldsForThem()
        {
            HostWithGuest();
            Wire.Place(LobbyPlace.Loading);
            // A guest still loading makes the run hold. Two frames later the banner names that
            // guest and the log notes the wait.
            Assert.True(Wire.Until(() => RunSync.HoldForPartner));
            Host.Frames(2);
            var banner = CoopMenuScene.Ui("CoopBanner");
            Assert.True(banner.activeSelf);
            Assert.Equal(Ui.Loc.T("bn.loading", ("names", "Wire")), banner.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.True(Host.Logged("[run] Others still loading"));
        }

        // ---- Level-up overlay -----------------------------------------------------------------

        [Fact]
        public void LevelUpWithoutPauseShowsTheCompactOverlayAndItsKeysPick()
        {
            bool before = LevelUpPolicy.PauseOnLevelUp.Value;
            try
            {
                LevelUpPolicy.PauseOnLevelUp.Value = false;
                HostRunFromFight();
                var panel = LevelUpPopup.Build();
                LevelUpPopup.Show(panel);
                Host.Frames(2);
                // With pause on level-up off, the popup is shrunk below full scale at 0.8 opacity,
                // and moving stays allowed.
                Assert.True(LevelUpOverlay.Visible);
                var popup = panel.PowerUpAnimation.transform;
                Assert.True(popup.localScale.x < 0.99f, $"popup scale {popup.localScale}");
                Assert.Equal(0.8f, popup.GetComponent<CanvasGroup>().alpha, 3);
                Assert.True(Host.Logged("[levelup] Overlay input: moving allowed."));

                // Number keys count from 1 while items count from 0, so key 2 selects Items[1].
                StandInGame.Press(Keyboard.current.digit2Key);
                Assert.True(panel.Items[1].Selected);
                Assert.True(Host.Logged("[levelup] Key 2: option 2."));
            }
            finally { LevelUpPolicy.PauseOnLevelUp.Value = before; }
        }

        [Fact]
        public void WithAPadTheDpadMovesTheHighlightAndUpPicks()
        {
            bool before = LevelUpPolicy.PauseOnLevelUp.Value;
            var input = MainUIManager.Instance.InputManager;
            var device = input.ActiveInputType;
            try
            {
                LevelUpPolicy.PauseOnLevelUp.Value = false;
                // With gamepad input, the highlight starts on the first of three items.
                input.ActiveInputType = ActiveInputType.Gamepad;
                HostRunFromFight();
                var panel = LevelUpPopup.Build();
                LevelUpPopup.Show(panel);
                Host.Frames(2);
                Assert.True(Host.Logged("[levelup] Pad: highlight 1 of 3."));
                var pad = Gamepad.current;
                // Right moves the highlight to index 1, and up then picks that item. The banner
                // names A as the confirm button.
                StandInGame.Press(pad.dpad.right);
                Assert.Equal(1, panel.SelectedLevelUpPanelItemIndex);
                Assert.True(Host.Logged("[levelup] Pad: highlight 2 of 3."));
                StandInGame.Press(pad.dpad.up);
                Assert.True(panel.Items[1].Selected);
                Assert.Equal(Ui.Loc.T("bn.levelup_pad_hint", ("ok", "A")), CoopMenuScene.Ui("CoopBanner").GetComponentInChildren<TextMeshProUGUI>().text);
            }
            finally
            {
                LevelUpPolicy.PauseOnLevelUp.Value = before;
                input.ActiveInputType = device;
            }
        }

        [Fact]
        public void TheOverlaySitsAboveTheCharacterAtTheTopOrRightAboveTheHudAtTheBottom()
        {
            bool before = LevelUpPolicy.PauseOnLevelUp.Value;
            var position = LevelUpOverlay.Position.Value;
            try
            {
                LevelUpPolicy.PauseOnLevelUp.Value = false;
                HostRunFromFight();
                var panel = LevelUpPopup.Build();
                LevelUpPopup.Show(panel);
                Host.Frames(2);
                // The canvas is 1080 high; no HUD here, so its top is taken a quarter up the screen.
                // Top: the popup's bottom clears the character (the middle + 8%) by nothing more;
                // Bottom: 2% over the HUD's top.
                Assert.Equal(540f + 86.4f, LevelUpOverlay.PanelScreenSpan.Value.x, 1);
                // Switched to Bottom, the popup moves within two frames to its place above the
                // HUD.
                LevelUpOverlay.Position.Value = LevelUpOverlayPosition.Bottom;
                Host.Frames(2);
                Assert.Equal(270f + 21.6f, LevelUpOverlay.PanelScreenSpan.Value.x, 1);
            }
            finally
            {
                LevelUpPolicy.PauseOnLevelUp.Value = before;
                LevelUpOverlay.Position.Value = position;
            }
        }

        [Fact]
        public void TabHidesAndShowsTheOverlayAndTheBannerCountsTheWaitingLevelUps()
        {
            bool before = LevelUpPolicy.PauseOnLevelUp.Value;
            var input = MainUIManager.Instance.InputManager;
            var device = input.ActiveInputType;
            try
            {
                LevelUpPolicy.PauseOnLevelUp.Value = false;
                input.ActiveInputType = ActiveInputType.KeyboardAndMouse;
                HostRunFromFight();
                var panel = LevelUpPopup.Build();
                LevelUpPopup.Show(panel);
                // Two more level-up requests queue behind the open one. While the overlay is
                // hidden, the banner counts these 2.
                panel.PowerUpRequests.Add(new PowerUpRequest(2, PowerUpSpecialSource.Levelup, true, true));
                panel.PowerUpRequests.Add(new PowerUpRequest(3, PowerUpSpecialSource.Levelup, true, true));
                Host.Frames(2);
                // Tab hides the overlay, which drops the popup's opacity to 0.
                StandInGame.Press(Keyboard.current.tabKey);
                Host.Frames(1);
                Assert.True(Host.Logged("[levelup] Overlay hidden."));
                Assert.Equal(0f, panel.PowerUpAnimation.GetComponent<CanvasGroup>().alpha);
                Assert.Equal(Ui.Loc.T("bn.levelup", ("n", 2)), CoopMenuScene.Ui("CoopBanner").GetComponentInChildren<TextMeshProUGUI>().text);
                // Hidden, the number keys pick nothing.
                StandInGame.Press(Keyboard.current.digit1Key);
                // Hidden, the number keys select nothing, so Items[0] stays unpicked.
                Assert.False(panel.Items[0].Selected);
                // Tab again shows it.
                StandInGame.Press(Keyboard.current.tabKey);
                Host.Frames(1);
                Assert.True(Host.Logged("[levelup] Overlay shown."));
                // Shown again, the opacity returns to 0.8.
                Assert.Equal(0.8f, panel.PowerUpAnimation.GetComponent<CanvasGroup>().alpha, 3);
            }
            finally
            {
                LevelUpPolicy.PauseOnLevelUp.Value = before;
                input.ActiveInputType = device;
            }
        }

        [Fact]
        public void LevelUpThatPausesKeepsTheGamesOwnPanel()
        {
            bool before = LevelUpPolicy.PauseOnLevelUp.Value;
            try
            {
                // With pause on, the game's own panel stays at full scale and the overlay is not
                // used.
                LevelUpPolicy.PauseOnLevelUp.Value = true;
                HostRunFromFight();
                var panel = LevelUpPopup.Build();
                LevelUpPopup.Show(panel);
                Host.Frames(2);
                Assert.False(LevelUpOverlay.Visible);
                Assert.Equal(Vector3.one, panel.PowerUpAnimation.transform.localScale);
            }
            finally { LevelUpPolicy.PauseOnLevelUp.Value = before; }
        }

        [Fact]
        public void WhileTheOverlayShowsTheLevelUpPopupIsNoOverlayPanelButThePauseMenuIs()
        {
            bool before = LevelUpPolicy.PauseOnLevelUp.Value;
            try
            {
                LevelUpPolicy.PauseOnLevelUp.Value = false;
                HostRunFromFight();
                var panel = LevelUpPopup.Build();
                LevelUpPopup.Show(panel);
                Host.Frames(2);
                var ui = GameManagerUtil.GameplayUIManager;
                // The compact popup does not count as an overlay panel, but an open pause menu
                // does.
                Assert.False(ui.HasOverlayPanel());
                ui.PausePanel = new GameObject("PausePanel").AddComponent<PausePanelManager>();
                ui.PausePanel.IsPaused = true;
                Assert.True(ui.HasOverlayPanel());
            }
            finally { LevelUpPolicy.PauseOnLevelUp.Value = before; }
        }

        // ---- Camera zoom ----------------------------------------------------------------------

        [Fact]
        public void CameraZoomsOutByThePercentageInACoopRun()
        {
            float before = CameraZoom.ZoomOut.Value;
            bool fog = RenderSettings.fog;
            float start = RenderSettings.fogStartDistance, end = RenderSettings.fogEndDistance;
            try
            {
                // The zoom is 0 while the match starts, so the offset and far clip captured below
                // are the game's own.
                CameraZoom.ZoomOut.Value = 0f;
                HostWithGuest();
                var controller = GameManagerUtil.PlayerCamera;
                RenderSettings.fog = true;
                RenderSettings.fogStartDistance = 10f;
                RenderSettings.fogEndDistance = 100f;
                var offset = controller.transform.localPosition;   // the game's own, unzoomed
                float far = controller.Camera.farClipPlane;

                // 25% scales the offset and far clip by 1.25, moves fog start from 10 to 12.5 and
                // fog end from 100 to 125.
                CameraZoom.ZoomOut.Value = 25f;
                controller.UpdateAll();
                Assert.Equal(offset * 1.25f, controller.transform.localPosition);
                Assert.Equal(far * 1.25f, controller.Camera.farClipPlane);
                Assert.Equal(12.5f, RenderSettings.fogStartDistance);
                Assert.Equal(125f, RenderSettings.fogEndDistance);

                // The next frame starts from the game's own offset: no compounding.
                controller.UpdateAll();
                Assert.Equal(offset * 1.25f, controller.transform.localPosition);
                Assert.Equal(far * 1.25f, controller.Camera.farClipPlane);
                Assert.Equal(125f, RenderSettings.fogEndDistance);
            }
            finally
            {
                // The zoom setting and the fog values are global, so they are put back here.
                CameraZoom.ZoomOut.Value = before;
                (RenderSettings.fog, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance) = (fog, start, end);
            }
        }

        [Fact]
        public void CameraZoomOffPutsTheFarClipAndFogBack()
        {
            float before = CameraZoom.ZoomOut.Value;
            bool fog = RenderSettings.fog;
            float start = RenderSettings.fogStartDistance, end = RenderSettings.fogEndDistance;
            try
            {
                CameraZoom.ZoomOut.Value = 0f;
                HostWithGuest();
                var controller = GameManagerUtil.PlayerCamera;
                RenderSettings.fog = true;
                RenderSettings.fogStartDistance = 10f;
                RenderSettings.fogEndDistance = 100f;
                var offset = controller.transform.localPosition;   // the game's own, unzoomed
                float far = controller.Camera.farClipPlane;
                CameraZoom.ZoomOut.Value = 50f;
                controller.UpdateAll();

                // Back at 0, the offset, far clip and fog must return exactly to the captured
                // values rather than keep the 50% ones.
                CameraZoom.ZoomOut.Value = 0f;
                controller.UpdateAll();
                Assert.Equal(offset, controller.transform.localPosition);
                Assert.Equal(far, controller.Camera.farClipPlane);
                Assert.Equal(10f, RenderSettings.fogStartDistance);
                Assert.Equal(100f, RenderSettings.fogEndDistance);
            }
            finally
            {
                CameraZoom.ZoomOut.Value = before;
                (RenderSettings.fog, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance) = (fog, start, end);
            }
        }

        [Fact]
        public void CameraStaysPutInARunWithoutPartners()
        {
            float before = CameraZoom.ZoomOut.Value;
            try
            {
                CameraZoom.ZoomOut.Value = 25f;
                // A match with a single player, so the 25% setting must leave the camera offset as
                // it was.
                Host.Match(1);
                var controller = GameManagerUtil.PlayerCamera;
                var offset = controller.transform.localPosition;
                controller.UpdateAll();
                Assert.Equal(offset, controller.transform.localPosition);
            }
            finally { CameraZoom.ZoomOut.Value = before; }
        }

        [Fact]
        public void VolumetricFogReachesFartherWithTheZoom()
        {
            float before = CameraZoom.ZoomOut.Value;
            try
            {
                CameraZoom.ZoomOut.Value = 50f;
                HostWithGuest();
                var volume = new GameObject("Fog").AddComponent<VolumetricFogAndMist2.VolumetricFog>();
                volume.profile = ScriptableObject.CreateInstance<VolumetricFogAndMist2.VolumetricFogProfile>();
                volume.profile.maxDistance = 200f;
                Host.Seconds(1.1f);                         // the volumes are gone through once a second
                // At 50%, 200 becomes 300. A second pass keeps 300 rather than 450, so the scaling
                // starts from the profile's own value.
                Assert.Equal(300f, volume.profile.maxDistance);
                Host.Seconds(1.1f);
                Assert.Equal(300f, volume.profile.maxDistance);
            }
            finally { CameraZoom.ZoomOut.Value = before; }
        }
    }
}
