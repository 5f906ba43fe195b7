// CoopCrosshair: a crosshair on each extra player's aim, in their colour, and the mouse cursor in the
// keyboard player's colour.
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Each test sets up its match through Host and puts back, in a finally block, the stick axis
    /// or option it changed, so a failed assertion does not leave P2's stick tilted or crosshairs
    /// switched off for the tests that follow.
    /// </summary>
    public class CoopCrosshairTests
    {
        [Fact]
        public void P2sCrosshairFollowsTheirAimInTheirColour()
        {
            Host.Match(2);
            StandInGame.CharacterUpdates();
            var canvas = GameCrosshair();
            // The second pad drives P2 here, which is why the crosshair is looked up as
            // CoopCrosshair_P2 and its colour is compared with Colors[1].
            var stick = Host.Pads[1].rightStick;
            try
            {
                stick.x.Set(1f);
                // Two frames pass after each stick change before anything is read, so the
                // crosshair has been placed from the new aim.
                Host.Frames(2);
                var mark = canvas.Find("CoopCrosshair_P2");
                Assert.True(mark.gameObject.activeSelf);
                var color = mark.GetComponent<Image>().color;
                // Only red, green and blue are compared, so the image's alpha may differ from the
                // player colour's alpha.
                Assert.Equal((CoopPlayers.Colors[1].r, CoopPlayers.Colors[1].g, CoopPlayers.Colors[1].b), (color.r, color.g, color.b));
                float right = ((RectTransform)mark).anchoredPosition.x;

                stick.x.Set(-1f);
                Host.Frames(2);
                // Only the order of the two positions is checked: full left must sit left of full
                // right, whatever exact mapping from aim to screen is used.
                Assert.True(((RectTransform)mark).anchoredPosition.x < right);
            }
            finally { stick.x.Set(0f); }
        }

        [Fact]
        public void NoCrosshairWithTheOptionOffNorForADownedPlayer()
        {
            Host.Match(2);
            StandInGame.CharacterUpdates();
            var canvas = GameCrosshair();
            var stick = Host.Pads[1].rightStick;
            try
            {
                stick.x.Set(1f);
                Plugin.ShowCrosshairs.Value = false;
                Host.Frames(2);
                // With the option off the element is expected not to exist at all, not merely to
                // be hidden.
                Assert.Null(canvas.Find("CoopCrosshair_P2"));

                Plugin.ShowCrosshairs.Value = true;
                Host.Frames(2);
                // A 1000-point hit with no source is lethal, and in a two-player match it leaves
                // P2 downed, so the crosshair object exists but must be inactive.
                StandInGame.Hit(null, Host.Player(2), 1000f);
                Host.Frames(2);
                Assert.False(canvas.Find("CoopCrosshair_P2").gameObject.activeSelf);
            }
            finally { Plugin.ShowCrosshairs.Value = true; stick.x.Set(0f); }
        }

        [Fact]
        public void WithoutTheGamesScreenCrosshairP2GetsATintedCopyOfTheCamerasTarget()
        {
            Host.Match(2);
            StandInGame.CharacterUpdates();
            var stick = Host.Pads[1].rightStick;
            try
            {
                stick.x.Set(1f);
                Host.Frames(2);
                var mark = GameObject.Find("CoopCrosshair_P2");
                var p2 = Host.Player(2).transform.position;
                // With no screen crosshair in the scene, the mark is a world object; full right
                // aim puts it 5 units along x from P2, checked to three decimals.
                Assert.Equal(p2.x + 5f, mark.transform.position.x, 3);
                var color = mark.GetComponent<SpriteRenderer>().color;
                Assert.Equal((CoopPlayers.Colors[1].r, CoopPlayers.Colors[1].g, CoopPlayers.Colors[1].b), (color.r, color.g, color.b));
            }
            finally { stick.x.Set(0f); }
        }

        [Fact]
        public void TheMouseCursorTakesTheKeyboardPlayersColour()
        {
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            // The presses put the pad in first and the keyboard second, so the keyboard player is
            // slot 1 (P2), as the KeyboardSlot assertion confirms and Colors[1] expects.
            StandInGame.Press(Host.Pads[0].buttonSouth);
            StandInGame.Press(Keyboard.current.enterKey);
            StandInGame.Press(Host.Pads[0].startButton);
            StandInGame.StartMatch();
            Assert.True(StandInGame.WaitForPlayers(2));
            Assert.Equal(1, CoopPlayers.KeyboardSlot);

            var panel = new GameObject("GameplayPanel").AddComponent<GameplayPanelManager>();
            var cursor = new Texture2D(2, 2);
            var white = new Color32[4];
            // A white 2×2 texture with alpha 200: tinting white by the player colour gives exactly
            // that colour, and alpha must be left alone.
            for (int i = 0; i < 4; i++) white[i] = new Color32(255, 255, 255, 200);
            cursor.SetPixels32(white);
            panel.CursorTextureInUse = cursor;
            panel.OnUpdate();

            var p2 = CoopPlayers.Colors[1];
            var pixel = cursor.GetPixels32()[0];
            // The expected bytes come from truncating casts, e.g. a channel of 1.0 gives 255 and
            // 0.5 gives 127 (127.5 cut down), while alpha stays 200.
            Assert.Equal(((byte)(p2.r * 255), (byte)(p2.g * 255), (byte)(p2.b * 255), (byte)200), (pixel.r, pixel.g, pixel.b, pixel.a));
            // The texture is tinted in place and that same object is handed to the cursor, not a
            // copy.
            Assert.Same(cursor, Cursor.Texture);

            Host.MainMenu();                        // the keyboard player left
            panel = new GameObject("GameplayPanel").AddComponent<GameplayPanelManager>();
            panel.OnUpdate();
            // A fresh panel is used so the check cannot see a colour kept by the earlier one; with
            // no keyboard player in a match, its update must leave CursorColorInUse at -1.
            Assert.Equal(-1f, panel.CursorColorInUse);
        }

        // The game's interface with its screen crosshair, under P1's gameplay canvas. Returns the canvas.
        private static Transform GameCrosshair()
        {
            // The match interface must exist before the lookup, or Find would return null and the
            // caller's Find on the canvas would throw.
            StandInGame.MatchInterface();
            return GameObject.Find("GameplayCanvas").transform;
        }
    }
}
