// CoopCursor: with the match kept running while the window is away, the mouse cursor goes back to the
// desktop and returns as it was, through the game interface's focus message.
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Both tests lock and hide the cursor before the focus change, so any change afterwards comes
    /// from the focus handling; finally always leaves it unlocked and visible.
    /// </summary>
    public class CoopCursorTests
    {
        [Fact]
        public void TheCursorIsFreedWhileAwayAndPutBackOnReturn()
        {
            Host.Match(2);
            // The option's value is saved and put back, since the cursor is freed only while the
            // match keeps running unfocused.
            bool was = Plugin.KeepRunningUnfocused.Value;
            Plugin.KeepRunningUnfocused.Value = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            try
            {
                Focus(false);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                // The log records the state before freeing (Locked, hidden), which is the state
                // the return to focus must restore.
                Assert.True(Host.Logged("[Cursor] window left with the match running: mouse cursor freed (was Locked, hidden)."));

                Focus(true);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                Assert.True(Host.Logged("[Cursor] window back: mouse cursor as it was."));
            }
            finally
            {
                Plugin.KeepRunningUnfocused.Value = was;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        [Fact]
        public void WhenTheGamePausesOnFocusTheCursorIsLeftToIt()
        {
            // KeepRunningUnfocused is not set here; the test expects it off, in which case the
            // game's own handling keeps the cursor as it was and nothing of ours acts.
            Host.Match(2);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            try
            {
                Focus(false);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                // Only the prefix is given, so any cursor message at all would fail this check.
                Assert.False(Host.Logged("[Cursor]"));
            }
            finally
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        // The engine's focus message to the match interface.
        private static void Focus(bool focus) =>
            typeof(GameplayUIManager).GetMethod("OnApplicationFocus", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(GameManagerUtil.GameplayUIManager, new object[] { focus });
    }
}
