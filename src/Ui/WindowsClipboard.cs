/*
 * Reads and writes Unicode text on the Windows clipboard through user32 and kernel32 calls. Both
 * methods open the clipboard with no owner window and close it in a finally block on every path
 * after a successful open. They report failures as false or null rather than throwing, logging a
 * warning only when an exception is caught.
 */
using System;
using System.Runtime.InteropServices;

namespace SoulstoneCoop.Ui;

/// <summary>
/// Reads and writes text on the Windows clipboard directly through Win32.
/// </summary>
internal static class WindowsClipboard
{
    private const uint CF_UNICODETEXT = 13;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(nint mem);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint mem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalFree(nint mem);

    public static bool TrySetText(string text)
    {
        try
        {
            if (!OpenClipboard(IntPtr.Zero)) return false;
            try
            {
                EmptyClipboard();
                // UTF-16 takes 2 bytes per char plus a 2-byte terminator, so "abc" needs 8 bytes.
                // The zero-init flag already leaves the terminator bytes zero.
                var ptr = GlobalAlloc(0x0042 /*GMEM_MOVEABLE | GMEM_ZEROINIT*/, (UIntPtr)((text.Length + 1) * 2));
                if (ptr == IntPtr.Zero) return false;
                var data = GlobalLock(ptr);
                // A block that cannot be locked is freed here, because nothing else holds it yet.
                if (data == IntPtr.Zero) { GlobalFree(ptr); return false; }
                try
                {
                    var chars = (text + "\0").ToCharArray();
                    Marshal.Copy(chars, 0, data, chars.Length);
                }
                finally { GlobalUnlock(ptr); }
                // On success the system takes ownership of the block, so it is only freed here
                // when the handoff fails.
                if (SetClipboardData(CF_UNICODETEXT, ptr) == IntPtr.Zero) { GlobalFree(ptr); return false; }
                return true;
            }
            finally { CloseClipboard(); }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Clipboard write: {e.Message}");
            return false;
        }
    }

    /// <summary>Returns the current clipboard text, "" when empty, null on failure.</summary>
    public static string? TryGetText()
    {
        try
        {
            if (!OpenClipboard(IntPtr.Zero)) return null;
            try
            {
                var handle = GetClipboardData(CF_UNICODETEXT);
                // No handle means the clipboard holds no Unicode text, which is reported as "" to
                // tell it apart from a failure.
                if (handle == IntPtr.Zero) return "";
                var data = GlobalLock(handle);
                if (data == IntPtr.Zero) return null;
                // The clipboard still owns this handle, so it is only unlocked, never freed. The
                // string is read up to the first null character.
                try { return Marshal.PtrToStringUni(data); }
                finally { GlobalUnlock(handle); }
            }
            finally { CloseClipboard(); }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][ui] Clipboard: {e.Message}");
            return null;
        }
    }
}
