using System;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// Lowers the game's skill slots by the configured count for every player above two, checked once a second
/// while the game loop runs. The game's own count is read once and kept as the base.
internal static class CoopSkillSlots
{
    /// <summary>
    /// -1 means the game's count is not read yet. Keeping that first value as the base stops later
    /// passes from lowering an already-lowered count again.
    /// </summary>
    private static int _gameSlots = -1;
    private static float _next;

    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), "Update")]
    private static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        try
        {
            var props = Global.GameProperties;
            if (props == null) return;
            if (_gameSlots < 0) _gameSlots = props.SurvivorsSkillSlots;

            int players = CoopInput.InMatch() ? GameManagerUtil.PlayerEntities?.Count ?? 1 : 1;
            int lost = Math.Max(0, Plugin.SkillSlotsLessPerPlayerAbove2.Value) * Math.Max(0, players - 2);
            // Never below one. With a base of 6, two lost per player and four players: 6 - 2*2 =
            // 2.
            int slots = Math.Max(1, _gameSlots - lost);
            // An unchanged count skips both the write and the log line.
            if (props.SurvivorsSkillSlots == slots) return;

            props.SurvivorsSkillSlots = slots;
            Plugin.Log.LogInfo($"[Slots] {players} player(s): skill slots {slots} (game's {_gameSlots}).");
        }
        catch (Exception e) { _next = Time.unscaledTime + 30; Plugin.Log.LogWarning("[Slots] " + e.Message); }
    }
}
