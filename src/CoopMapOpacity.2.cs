using System;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

// Expanded map opacity. While the map image sits under the center holder, the
// map's CanvasGroup alpha is raised by the configured extra opacity, capped at
// 1. Otherwise the game's own alpha is restored.
static class CoopMapOpacity
{
    static string _lastLog;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MinimapManager), "OnUpdate")]
    static void AfterMinimapUpdate()
    {
        try
        {
            float gap = Plugin.ExpandedMapExtraOpacity.Value;

            var map = MinimapManager._activeMinimap;
            if (gap <= 0f || map == null || map.CanvasGroup == null
                || map.CenterHolder == null || map.MinimapImage == null) return;

            var group = map.CanvasGroup;
            bool owned = map.CenterHolder.gameObject.activeInHierarchy
                && map.MinimapImage.transform.IsChildOf(map.CenterHolder);
            float current = group.alpha;
            // A group alpha that no longer matches ours means the game has set it since. That
            // value is taken as the new base, so the extra is never stacked on itself.
            if (_applied < 0f || Math.Abs(current - _applied) > 0.0001f)
            {
                _gameAlpha = current;
            }
            if (!owned)
            {
                // Hand the group back at the game's alpha if ours is still in effect.
                if (_applied >= 0f && Math.Abs(current - _applied) <= 0.0001f) group.alpha = _gameAlpha;
                _applied = -1f;
                return;
            }
            // The result is always based on the game's alpha, never on the previous result. With a
            // game alpha of 0.6 and an extra of 0.5, this gives 1.
            _applied = Mathf.Min(1f, _gameAlpha + gap);
            group.alpha = _applied;

            string note = $"{_gameAlpha:0.00}->{_applied:0.00}";
            // A line is logged only when the rounded transition changes, not every update.
            if (note != _lastLog)
            {
                _lastLog = note;
                Plugin.Log.LogInfo("[Map] expanded map opacity " + note +
                    " (map image alpha " + map.MinimapImage.color.a.ToString("0.00") + ")");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Map] " + e.Message); }
    }

    // The game's own alpha, remembered whenever our value is not in effect.
    static float _gameAlpha = -1f;
    // The alpha this patch last set; -1 when none is in effect.
    static float _applied = -1f;
}
