using System;
using HarmonyLib;

namespace SoulstoneCoop.Ui;

/// <summary>
/// While the co-op panel wants to keep its keyboard selection (CoopUi.KeepSelection),
/// the game's Global.ForceCleanEventSystemSelectedObjectKeyboard flag is switched off for
/// the duration of GameLoop.Update and restored afterwards, so the game's per-frame
/// selection clear leaves the panel's selection alone.
/// </summary>
[HarmonyPatch(typeof(GameLoop), "Update")]
public static class GameLoopKeepSelectionPatch
{
    /// <summary>
    /// This is true only when Prefix itself switched the flag off. Postfix then never turns on a
    /// flag the game had already left off.
    /// </summary>
    private static bool _restore;
    /// <summary>
    /// The message is logged once per session, not every frame.
    /// </summary>
    private static bool _logged;

    [HarmonyPrefix]
    public static void Prefix()
    {
        // Reset first so an exception below cannot leave a restore pending from a different frame.
        _restore = false;
        try
        {
            if (!CoopUi.KeepSelection || !Global.ForceCleanEventSystemSelectedObjectKeyboard) return;
            Global.ForceCleanEventSystemSelectedObjectKeyboard = false;
            _restore = true;
            if (!_logged)
            {
                _logged = true;
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][ui] Co-op panel open: holding the game's per-frame selection clear (ForceCleanEventSystemSelectedObjectKeyboard was on).");
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] GameLoopKeepSelectionPatch.Prefix: {e.Message}");
        }
    }

    [HarmonyPostfix]
    public static void Postfix()
    {
        if (!_restore) return;
        _restore = false;
        try
        {
            Global.ForceCleanEventSystemSelectedObjectKeyboard = true;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] GameLoopKeepSelectionPatch.Postfix: {e.Message}");
        }
    }
}
