// CoopScreen: the title's Co-op button, P1 found on the first real press, and the Co-op screen where
// players join and leave with their own device and P1 confirms.
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// The screen is looked up by the name "SoulstoneCoopScreen". GameObject.Find returns null for
    /// an object that is inactive or destroyed, so a null result means the screen has closed.
    /// </summary>
    public class CoopScreenTests
    {
        [Fact]
        public void TheTitleGetsACoopButtonInOptionsPlaceThatOpensTheScreen()
        {
            var splash = Host.MainMenu();
            var options = splash.OptionsButton;
            // A few frames pass before the lookup, so the title has time to add the Co-op button.
            Host.Frames(3);

            var coop = StandInGame.CoopButton;
            Assert.NotNull(coop);
            // The Co-op button takes the y of -80 on the title. Options must end up lower than
            // that.
            Assert.Equal(new Vector3(0f, -80f, 0f), coop.transform.localPosition);
            Assert.True(options.transform.localPosition.y < -80f);
            // The selection cursor aims 240 units to the left of the button, at the same height of
            // -80.
            Assert.Equal(new Vector2(-240f, -80f), coop.GetComponent<SplashMenuSelectionState>().CursorTargetPosition);
            Assert.Equal("Co-op", coop.GetComponentInChildren<TextMeshProUGUI>().text);

            StandInGame.OpenCoopScreen();
            Assert.True(GameObject.Find("SoulstoneCoopScreen").activeSelf);
            // Nobody has joined yet, so East on pad 0 backs out of the screen.
            StandInGame.Press(Host.Pads[0].buttonEast);
            Assert.Null(GameObject.Find("SoulstoneCoopScreen"));
        }

        [Fact]
        public void TheFirstRealPressOnTheTitleIsP1()
        {
            Host.MainMenu();
            // F5 and Tab do not count as real presses, so nobody becomes P1 and the count stays 0.
            // The West press on pad 2 is the first real press, so pad 2 becomes P1 with
            // DeviceOf(0) == 2.
            StandInGame.Press(Keyboard.current.f5Key);
            StandInGame.Press(Keyboard.current.tabKey);
            Assert.Equal(0, CoopPlayers.Count);

            StandInGame.Press(Host.Pads[2].buttonWest);

            Assert.Equal(2, CoopPlayers.DeviceOf(0));
            Assert.True(Host.Logged("[Players] P1 = Gamepad2 #3"));
        }

        [Fact]
        public void TheKeyboardJoinsWithEnterAndLeavesWithEsc()
        {
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            StandInGame.Press(Host.Pads[0].buttonSouth);

            // Pad 0 is already P1, so Enter joins the keyboard into the second slot, DeviceOf(1).
            StandInGame.Press(Keyboard.current.enterKey);
            Assert.Equal(CoopPlayers.Keyboard, CoopPlayers.DeviceOf(1));

            // Esc takes the keyboard out of the roster and leaves only P1. Someone is still
            // joined, so the screen stays open.
            StandInGame.Press(Keyboard.current.escapeKey);
            Assert.Equal(1, CoopPlayers.Count);
            Assert.True(GameObject.Find("SoulstoneCoopScreen").activeSelf);
        }

        [Fact]
        public void BOrEscOfSomeoneNotJoinedOnlyGoesBackWhenNobodyIs()
        {
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            StandInGame.Press(Host.Pads[0].buttonSouth);

            // Pad 1 and the keyboard have not joined, so their back presses do nothing while P1 is
            // present. Once P1 leaves with East, an Esc from the keyboard, which is still not
            // joined, closes the screen.
            StandInGame.Press(Host.Pads[1].buttonEast);
            StandInGame.Press(Keyboard.current.escapeKey);
            Assert.True(GameObject.Find("SoulstoneCoopScreen").activeSelf);
            Assert.Equal(1, CoopPlayers.Count);

            StandInGame.Press(Host.Pads[0].buttonEast);
            StandInGame.Press(Keyboard.current.escapeKey);
            Assert.Null(GameObject.Find("SoulstoneCoopScreen"));
        }

        [Fact]
        public void YCreatesAnOnlineRoomOnTheScreenAndXLeavesIt()
        {
            Host.MainMenu();
            // The static Initialized flag is saved, and a SteamManager object is created and
            // marked initialized so an online room can be made. The finally leaves any lobby and
            // restores the flag, so later tests start from the old state.
            bool steam = SteamManager.Initialized;
            new GameObject("SteamManager").AddComponent<SteamManager>();
            SteamManager.Initialized = true;
            try
            {
                StandInGame.OpenCoopScreen();
                StandInGame.Press(Host.Pads[0].buttonNorth);
                // Joining the lobby takes frames, so the loop waits up to 120 frames and stops as
                // soon as InLobby turns true.
                for (int i = 0; i < 120 && !Online.OnlineSession.InLobby; i++) Host.Frames(1);

                Assert.True(Online.OnlineSession.InLobby);
                Assert.True(Online.OnlineSession.IsHost);
                // Two more frames let the screen's title change to its "ONLINE" text before it is
                // read.
                Host.Frames(2);
                var title = GameObject.Find("SoulstoneCoopScreen").transform.Find("Title").GetComponent<TextMeshProUGUI>();
                Assert.StartsWith("ONLINE", title.text);

                // West on the host's pad leaves the room immediately, as the check right after the
                // press shows.
                StandInGame.Press(Host.Pads[0].buttonWest);
                Assert.False(Online.OnlineSession.InLobby);
            }
            finally
            {
                Online.OnlineSession.Leave();
                SteamManager.Initialized = steam;
            }
        }

        [Fact]
        public void OnlyP1sStartConfirms()
        {
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            StandInGame.Press(Host.Pads[0].buttonSouth);
            StandInGame.Press(Host.Pads[1].buttonSouth);

            // Start from P2 is ignored and the screen stays open. Only P1's Start closes it and
            // logs the roster in slot order.
            StandInGame.Press(Host.Pads[1].startButton);
            Assert.True(GameObject.Find("SoulstoneCoopScreen").activeSelf);

            StandInGame.Press(Host.Pads[0].startButton);
            Assert.Null(GameObject.Find("SoulstoneCoopScreen"));
            Assert.True(Host.Logged("[Co-op menu] Players: P1=Gamepad #1, P2=Gamepad1 #2"));
        }
    }
}
