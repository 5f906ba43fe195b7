// CoopBackToTitle: in the menu's pause state, outside a match, B / Backspace asks whether to go back
// to the title screen; confirmed, the screen fades out, the menu scene loads again and it fades in.
using Example;
using GameSmithing;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Checks the back-to-title button on the title screen. A MenuManager is put in its pause
    /// state, and the mod's overlay is found as a "CoopBackToTitle" object with Hint, Question and
    /// Black children. B on any pad or Backspace asks the question, Enter confirms and another B
    /// cancels. Each test closes the pause state in a finally block, along with any global flag or
    /// option it changed, so the next test starts from the same menu.
    /// </summary>
    public class CoopBackToTitleTests
    {
        [Fact]
        public void ConfirmingTheQuestionLoadsTheTitleScreenAgain()
        {
            var menu = PauseState();
            try
            {
                // The hint shows while the question can be asked, and pad 0's east button asks it.
                Assert.True(Hint().activeSelf);
                StandInGame.Press(Host.Pads[0].buttonEast);
                Assert.True(Host.Logged("[BackToTitle] asked."));
                Assert.True(Part("Question").activeSelf);

                // After Enter the screen fades for 0.5 seconds and then reloads MainMenu. The
                // profile-clearing flag is set for that load, and the finally block resets it.
                StandInGame.Press(Keyboard.current.enterKey);
                Assert.True(Host.Logged("[BackToTitle] fading out."));
                Host.Seconds(0.5f);
                Assert.True(Host.Logged("[BackToTitle] loading 'MainMenu' again (title screen)."));
                Assert.True(Global.ClearPlayerProfileOnMenuManagerLoad);

                // Builds the title screen the reloaded scene would have; a further second lets the
                // fade-in finish and hide Black.
                StandInGame.MainMenu();             // the menu scene builds its title screen
                Host.Seconds(1f);
                Assert.True(Host.Logged("[BackToTitle] back on the title screen."));
                Assert.False(Part("Black").activeSelf);
            }
            finally { Global.ClearPlayerProfileOnMenuManagerLoad = false; Leave(menu); }
        }

        [Fact]
        public void BackOnTheQuestionCancelsIt()
        {
            var menu = PauseState();
            try
            {
                // Backspace asks and the second pad's east button cancels, so any player's device
                // can do either.
                StandInGame.Press(Keyboard.current.backspaceKey);
                StandInGame.Press(Host.Pads[1].buttonEast);
                Assert.True(Host.Logged("[BackToTitle] cancelled."));
                Assert.False(Part("Question").activeSelf);
                Assert.True(Hint().activeSelf);
                Assert.False(Host.Logged("fading out"));
            }
            finally { Leave(menu); }
        }

        [Fact]
        public void NoHintWithTheOptionOffAnOverlayOpenOrOutsideThePauseState()
        {
            var menu = PauseState();
            try
            {
                // With the option off, one frame hides the hint, and the button no longer asks.
                Plugin.BackToTitleButton.Value = false;
                Host.Frames(1);
                Assert.False(Hint().activeSelf);
                StandInGame.Press(Host.Pads[0].buttonEast);
                Assert.False(Host.Logged("[BackToTitle] asked."));
                Plugin.BackToTitleButton.Value = true;

                // An options overlay at full visibility hides the hint. Once its target visibility
                // drops to 0 the hint comes back, so the hint follows the overlay's visibility,
                // not only its Open call.
                var options = new GameObject("OptionsScreen").AddComponent<OptionsScreenPanel>();
                options.AnimationGroup = options.gameObject.AddComponent<UIDeltaTimeAnimationGroup>();
                options.AnimationGroup.TargetVisibility = 1f;
                options.Open();
                Host.Frames(1);
                Assert.False(Hint().activeSelf);
                options.AnimationGroup.TargetVisibility = 0f;
                Host.Frames(1);
                Assert.True(Hint().activeSelf);

                // Leaving the pause state hides the hint even with the option on.
                menu.CloseState(MainMenuState.PAUSE);
                Host.Frames(1);
                Assert.False(Hint().activeSelf);
            }
            finally { Plugin.BackToTitleButton.Value = true; Leave(menu); }
        }

        // ---- helpers ----

        // The title screen with the menu manager in its pause state, past the state's first moments.
        private static MenuManager PauseState()
        {
            Host.MainMenu();
            var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
            menu.OpenState(MainMenuState.PAUSE);
            // Waits 0.4 seconds into the state before any press is sent.
            Host.Seconds(0.4f);
            return menu;
        }

        private static void Leave(MenuManager menu)
        {
            menu.CloseState(MainMenuState.PAUSE);
            Host.Frames(1);
        }

        /// <summary>
        /// GameObject.Find only finds active objects, so the CoopBackToTitle root must stay active
        /// while its parts are hidden. A missing root or part throws here.
        /// </summary>
        private static GameObject Part(string name) => GameObject.Find("CoopBackToTitle").transform.Find(name).gameObject;

        private static GameObject Hint() => Part("Hint");
    }
}
