using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>Adds configurable extra opacity to the expanded map.</summary>
internal static class CoopMapOpacity {
    private static float _gameAlpha = -1f, _applied = -1f;
    private static string _lastLog;

    /// <summary>After the minimap update, raises the active minimap's canvas
    /// alpha while the map image sits under the center holder (expanded). It
    /// restores the game's own alpha when the map collapses again.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(MinimapManager), "OnUpdate")]
    private static void AfterMinimapUpdate() {
        try {
            float extra = Plugin.ExpandedMapExtraOpacity.Value;
            MinimapPanelReferences active = MinimapManager._activeMinimap;
            if (extra <= 0f || active == null || active.CanvasGroup == null
                || active.CenterHolder == null || active.MinimapImage == null) return;
            var group = active.CanvasGroup;
            bool expanded = active.CenterHolder.gameObject.activeInHierarchy
                && active.MinimapImage.transform.IsChildOf(active.CenterHolder.transform);
            float alpha = group.alpha;
            // An alpha that differs from the value last applied was set by the game, so it becomes
            // the base to restore.
            if (_applied < 0f || System.Math.Abs(alpha - _applied) > 0.0001f) _gameAlpha = alpha;
            if (!expanded) {
                // Restores only if the alpha still holds our value, so a value the game set
                // meanwhile is kept.
                if (_applied >= 0f && System.Math.Abs(alpha - _applied) <= 0.0001f) group.alpha = _gameAlpha;
                _applied = -1f;
                return;
            }
            // Capped at 1, e.g. game 0.6 plus extra 0.5 gives 1.0.
            _applied = Mathf.Min(1f, _gameAlpha + extra);
            group.alpha = _applied;
            string line = $"{_gameAlpha:0.00}->{_applied:0.00}";
            // Logs only when the pair changes, not every frame.
            if (line != _lastLog) {
                _lastLog = line;
                Plugin.Log.LogInfo(
                    $"[Map] expanded map opacity {line} (map image alpha {active.MinimapImage.color.a:0.00})");
            }
        } catch (Exception ex) { Plugin.Log.LogWarning($"[Map] {ex.Message}"); }
    }
}
