// CoopPlayers: the roster the Co-op screen fills: at most four players, in join order, P1 first.
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// The tests drive the roster only through button presses on the title and the Co-op screen,
    /// and read it back through CoopPlayers. Count and DeviceOf give the device held by each slot,
    /// in join order.
    /// </summary>
    public class CoopPlayersTests
    {
        [Fact]
        public void AFifthPlayerIsRefused()
        {
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            // Each of the four pads presses South, so all four slots are full before the keyboard
            // tries to join.
            foreach (var pad in Host.Pads) StandInGame.Press(pad.buttonSouth);
            Assert.Equal(4, CoopPlayers.Count);

            StandInGame.Press(Keyboard.current.enterKey);

            Assert.Equal(4, CoopPlayers.Count);
            // KeyboardSlot stays -1 because the refused Enter press never gave the keyboard a
            // slot.
            Assert.Equal(-1, CoopPlayers.KeyboardSlot);
        }

        [Fact]
        public void WhenP1LeavesTheNextPlayerIsP1()
        {
            Host.MainMenu();
            StandInGame.OpenCoopScreen();
            StandInGame.Press(Host.Pads[0].buttonSouth);
            StandInGame.Press(Host.Pads[1].buttonSouth);
            StandInGame.Press(Host.Pads[2].buttonSouth);

            // Pad 0, the current P1, leaves with East. The remaining players move up, so pad 1
            // becomes P1 and pad 2 becomes P2.
            StandInGame.Press(Host.Pads[0].buttonEast);

            Assert.Equal(2, CoopPlayers.Count);
            Assert.Equal(1, CoopPlayers.DeviceOf(0));
            Assert.Equal(2, CoopPlayers.DeviceOf(1));
            // Start on pad 1 is accepted because pad 1 is now P1. The logged roster lists the
            // players in their new order.
            StandInGame.Press(Host.Pads[1].startButton);
            Assert.True(Host.Logged("[Co-op menu] Players: P1=Gamepad1 #2, P2=Gamepad2 #3"));
        }
    }
}
