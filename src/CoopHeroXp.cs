using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// With shared XP every player's experience goes to P1's pool (SharedXp), so the other heroes' own pools
/// never move. A few times a second each other hero's level and experience are set to P1's, so every hero
/// stands at the team's level.
/// </summary>
internal static class CoopHeroXp
{
    private static float _next;
    private static int _loggedLevel;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void FollowTeamLevel()
    {
        // Unscaled time, so the heroes still follow while the game is paused for a level-up.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        if (!Plugin.SharedXp.Value || !CoopInput.InMatch()) return;
        try
        {
            var players = GameManagerUtil.PlayerEntities;
            var pool = players != null && players.Count >= 2 && players[0] != null ? players[0]._experience : null;
            if (pool == null) return;
            pool.GetLevelExperienceAndRequirement(out int level, out float xp, out float need);
            int moved = 0;
            for (int i = 1; i < players.Count; i++)
            {
                var own = players[i] != null ? players[i]._experience : null;
                if (own == null) continue;
                own.GetLevelExperienceAndRequirement(out int l, out float x, out float n);
                if (l == level && Mathf.Approximately(x, xp) && Mathf.Approximately(n, need)) continue;
                // Set, not added: an added amount would go to P1's pool again (SharedXp).
                own.SetLevelAndExperience(level, xp, need);
                moved++;
            }
            // One line per team level.
            if (moved > 0 && level != _loggedLevel)
            {
                _loggedLevel = level;
                Plugin.Log.LogInfo($"[HeroXp] team level {level}: the other heroes' level and experience follow P1's.");
            }
        }
        catch (System.Exception e)
        {
            _next = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("[HeroXp] " + e.Message);
        }
    }
}
