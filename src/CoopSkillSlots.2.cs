using System;
using HarmonyLib;

namespace SoulstoneCoop
{
    /// <summary>Lowers the game's skill slot count by SkillSlotsLessPerPlayerAbove2 for each player
    /// above 2 (never below 1 slot). The value is re-derived every second from the game's original
    /// count rather than subtracted per tick, so it tracks mid-run joins and doesn't compound.</summary>
    static class CoopSkillSlots
    {
        /// <summary>
        /// The game's own slot count, read once on the first tick that has game properties; -1
        /// until then.
        /// </summary>
        static int _gameSlots = -1;
        static float _next;

        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), "Update")]
        static void Tick()
        {
            // Runs at most once per second of unscaled time, so it keeps running while the game is
            // paused.
            if (UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + 1f;
            try
            {
                GameProperties gameProperties = Global.GameProperties;
                if (gameProperties == null) return;
                if (_gameSlots < 0) _gameSlots = gameProperties.SurvivorsSkillSlots;
                // Outside a match it counts as one player, which restores the game's full count.
                int players = CoopInput.InMatch() ? GameManagerUtil.PlayerEntities?.Count ?? 1 : 1;
                // Negative settings count as 0. For example, a setting of 1 with 4 players removes
                // 2 slots, so 6 becomes 4.
                int less = Math.Max(0, Plugin.SkillSlotsLessPerPlayerAbove2.Value) * Math.Max(0, players - 2);
                int slots = Math.Max(1, _gameSlots - less);
                // Writes and logs only when the value changes.
                if (gameProperties.SurvivorsSkillSlots == slots) return;
                gameProperties.SurvivorsSkillSlots = slots;
                Plugin.Log.LogInfo($"[Slots] {players} player(s): skill slots {slots} (game's {_gameSlots}).");
            }
            catch (Exception e)
            {
                // After an error, waits 30 s before retrying so the log isn't flooded.
                _next = UnityEngine.Time.unscaledTime + 30;
                Plugin.Log.LogWarning("[Slots] " + e.Message);
            }
        }
    }
}
