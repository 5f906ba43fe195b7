using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// In an online room the match keeps running when the window loses its focus: NetPause skips the game's own
/// focus handling. While the window is away the mouse cursor is given back to the desktop (freed and shown),
/// and when the window has the focus again it is put back as it was.
/// </summary>
internal static class CoopCursor
{
    private static bool _freed;
    private static CursorLockMode _lock;
    private static bool _visible;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameplayUIManager), "OnApplicationFocus")]
    private static void FocusChanged(bool focus, bool __runOriginal)
    {
        // When the game's own focus handling ran, the cursor is the game's business.
        if (__runOriginal) return;
        try
        {
            if (!focus && !_freed)
            {
                _lock = Cursor.lockState;
                _visible = Cursor.visible;
                _freed = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                Plugin.Log.LogInfo($"[Cursor] window left with the match running: mouse cursor freed (was {_lock}, {(_visible ? "shown" : "hidden")}).");
            }
            else if (focus && _freed)
            {
                _freed = false;
                Cursor.lockState = _lock;
                Cursor.visible = _visible;
                Plugin.Log.LogInfo("[Cursor] window back: mouse cursor as it was.");
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Cursor] " + e.Message); }
    }
}
