// CoopWindow: at launch the game window is raised to the foreground (user32 stand-in).
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopWindowTests
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        [Fact]
        public void TheGameWindowIsInFrontOnceTheGameRuns()
        {
            Host.MainMenu();
            // One second after the main menu is reached gives the mod time to raise the window.
            Host.Seconds(1f);

            var front = GetForegroundWindow();
            // A zero handle would mean no window is in front at all; otherwise the window in front
            // must belong to this test process, where the game runs.
            Assert.NotEqual(IntPtr.Zero, front);
            // The return value is a thread id and is ignored; only the process id written to pid
            // is compared.
            GetWindowThreadProcessId(front, out uint pid);
            Assert.Equal((uint)Environment.ProcessId, pid);
        }
    }
}
