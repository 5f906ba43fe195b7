using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop
{
    /// <summary>
    /// The game window's stay up at launch: the window is found by its Unity window class in
    /// this process and raised to the foreground. The class name is read through the Unicode
    /// entry point.
    /// </summary>
    internal static class CoopWindow
    {
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        private static IntPtr FindGameWindow()
        {
            // Only this process's windows count, so another Unity game running alongside is
            // skipped.
            var me = (uint)Process.GetCurrentProcess().Id;
            var found = IntPtr.Zero;
            // The callback returns true to keep enumerating and false to stop at the first match.
            EnumWindows((h, _) =>
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (pid != me) return true;
                // 64 characters is room for the class name; GetClassName is given the buffer's
                // capacity, so a longer name would be cut short and then fail the comparison.
                var cls = new StringBuilder(64);
                GetClassName(h, cls, cls.Capacity);
                if (cls.ToString() != "UnityWndClass") return true;
                found = h;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// -1 and -2 are the HWND_TOPMOST and HWND_NOTOPMOST values for SetWindowPos.
        /// </summary>
        private static readonly IntPtr TopMost = new IntPtr(-1), NotTopMost = new IntPtr(-2);
        /// <summary>
        /// 9 restores a minimized window and 5 shows it, as ShowWindow commands.
        /// </summary>
        private const int SW_RESTORE = 9, SW_SHOW = 5;
        private const uint NoMoveNoSize = 0x0003; // SWP_NOMOVE | SWP_NOSIZE

        /// <summary>
        /// The foreground raise is tried a fixed number of times, with _at holding the time of the
        /// next try and _done set once it is finished.
        /// </summary>
        private const int Tries = 5;
        private static float _at = -1f;
        private static bool _done;
        private static int _try;

        /// <summary>
        /// From the first frames on, once a second: the window is restored if minimized, lifted over the
        /// other windows and made the foreground window, until it is in front or the tries are spent.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
        private static void RaiseAtLaunch()
        {
            if (_done || Time.unscaledTime < _at) return;
            _at = Time.unscaledTime + 1f;
            _try++;
            try
            {
                var h = FindGameWindow();
                if (h == IntPtr.Zero)
                {
                    if (_try >= Tries) { _done = true; Plugin.Log.LogInfo("[Window] the game window was not found."); }
                    return;
                }
                if (GetForegroundWindow() != h)
                {
                    if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                    else if (!IsWindowVisible(h)) ShowWindow(h, SW_SHOW);
                    // Windows lets only the thread that has the input hand the foreground on, so
                    // ours joins the foreground window's input while it asks.
                    uint other = GetWindowThreadProcessId(GetForegroundWindow(), out _);
                    uint mine = GetCurrentThreadId();
                    bool joined = other != 0 && other != mine && AttachThreadInput(mine, other, true);
                    try
                    {
                        // Topmost and back again lifts the window over the others without keeping
                        // it above them.
                        SetWindowPos(h, TopMost, 0, 0, 0, 0, NoMoveNoSize);
                        SetWindowPos(h, NotTopMost, 0, 0, 0, 0, NoMoveNoSize);
                        BringWindowToTop(h);
                        SetForegroundWindow(h);
                    }
                    finally
                    {
                        if (joined) AttachThreadInput(mine, other, false);
                    }
                }
                bool front = GetForegroundWindow() == h;
                if (front || _try >= Tries)
                {
                    _done = true;
                    Plugin.Log.LogInfo(front ? $"[Window] the game window is in front (try {_try} of {Tries})."
                                             : $"[Window] the game window is still behind after {Tries} tries.");
                }
            }
            catch (Exception e)
            {
                // Without the user32 calls (not Windows, no desktop) there is nothing to raise.
                _done = true;
                Plugin.Log.LogWarning("[Window] " + e.Message);
            }
        }
    }
}
