/*
 * Two Harmony patches let a level-up overlay run around the vanilla level-up panel tick and keep
 * other panels from counting as blocking while that overlay is shown. The first patch calls
 * LevelUpOverlay before and after LevelUpPanelManager.OnUpdate with the same pause and end-game
 * flags. The second patch narrows a true HasOverlayPanel result to four panels while the overlay
 * is visible.
 */
using BepInEx.Logging;
using HarmonyLib;

namespace SoulstoneCoop.Ui
{
    /// <summary>
    /// Hooks the vanilla level-up panel's per-frame tick and forwards it to LevelUpOverlay
    /// before and after vanilla runs.
    /// </summary>
    [HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.OnUpdate))]
    public static class LevelUpPanelOverlayPatch
    {
        [HarmonyPrefix]
        public static void Prefix(LevelUpPanelManager __instance, bool isPaused, bool endGamePanelActive)
        {
            // Only the message is logged and the exception is swallowed, so vanilla OnUpdate and
            // the postfix still run.
            try { LevelUpOverlay.BeforeUpdate(__instance, isPaused, endGamePanelActive); }
            catch (System.Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] LevelUpPanelOverlayPatch.Prefix: {ex.Message}"); }
        }

        [HarmonyPostfix]
        public static void Postfix(LevelUpPanelManager __instance, bool isPaused, bool endGamePanelActive)
        {
            try { LevelUpOverlay.AfterUpdate(__instance, isPaused, endGamePanelActive); }
            catch (System.Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] LevelUpPanelOverlayPatch.Postfix: {ex.Message}"); }
        }
    }

    /// <summary>
    /// While the level-up overlay is visible and vanilla reports an overlay panel, HasOverlayPanel is
    /// recomputed from the end-game, pause, crusade-map and tutorial-hint panels only.
    /// </summary>
    [HarmonyPatch(typeof(GameplayUIManager), nameof(GameplayUIManager.HasOverlayPanel))]
    public static class GameplayOverlayPanelPatch
    {
        [HarmonyPostfix]
        public static void Postfix(GameplayUIManager __instance, ref bool __result)
        {
            // A false result is never changed; only a true one can be lowered, and only while the
            // overlay is visible.
            if (!__result || !LevelUpOverlay.Visible) { return; }
            // If anything throws before the assignment, __result keeps vanilla's true.
            try
            {
                var endGame = __instance.EndGamePanel;
                // The end-game panel counts when its animation group's target visibility is above
                // zero.
                bool overlay = endGame != null && endGame.AnimationGroup != null && endGame.AnimationGroup.TargetVisibility > 0f;
                var pause = __instance.PausePanel;
                overlay |= pause != null && pause.IsPaused;
                var crusadeMap = __instance.CrusadeMapSelection;
                // This term needs a non-null crusade map panel, even for the ending-screen case.
                overlay |= crusadeMap != null && (crusadeMap.IsOpen || (endGame != null && endGame.EndingScreenTriggered));
                var tutorialHint = __instance.TutorialHintPanel;
                overlay |= tutorialHint != null && tutorialHint.IsOpen;
                // Any other panel vanilla counted no longer makes the result true.
                __result = overlay;
            }
            catch (System.Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] GameplayOverlayPanelPatch: {ex.Message}"); }
        }
    }
}
