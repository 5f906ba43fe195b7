using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop
{
    // Heals the other players when P1 walks from the arena into the boss room. There is no boss
    // room objective before that update and there is one after it. That change is the signal.
    internal static class CoopArenaHeal
    {
        // True between UpdateAll's prefix and postfix while the boss room objective has not
        // been created yet.
        private static bool _waiting;

        // Before UpdateAll: note whether the boss room objective is still missing.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CrusadeGameManager), nameof(CrusadeGameManager.UpdateAll))]
        private static void Before()
        {
            // Reset first, so an early return or an exception below leaves the postfix with
            // nothing to do, never a stale true from an earlier update.
            _waiting = false;
            try
            {
                // Nothing to do without extra players.
                if (CoopPlayers.Extras.Count == 0) return;

                var manager = GameManagerUtil.GameData?.CrusadeManager;
                _waiting = manager != null && manager.EnterBossRoomObjective == null;
            }
            catch { }
        }

        // After UpdateAll: if the boss room objective appeared during this update, heal the
        // other players.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CrusadeGameManager), nameof(CrusadeGameManager.UpdateAll))]
        private static void After()
        {
            if (!_waiting) return;
            _waiting = false;
            try
            {
                var manager = GameManagerUtil.GameData?.CrusadeManager;
                // Re-read after the update. Still missing means P1 has not entered the boss room
                // during this update.
                if (manager == null || manager.EnterBossRoomObjective == null) return;

                // Every player after P1 who is still standing.
                var list = GameManagerUtil.PlayerEntities;
                int healed = 0;
                // Index 0 is P1 and is skipped. A null list heals nobody, and the summary still
                // logs 0.
                for (int i = 1; list != null && i < list.Count; i++)
                {
                    Entity e = list[i];
                    if (!CoopPlayers.IsStanding(e)) continue;
                    // float.MaxValue: a full heal.
                    float before = e._health.CurrentHealth;
                    UnitUtil.ChangeEntityHealth(null, e, float.MaxValue, false,
                        out _, out _, out _);
                    // Log numbers are one-based, so index 1 prints as P2.
                    Plugin.Log.LogInfo($"[ArenaHeal] P{i + 1} healed {before:0} -> {e._health.CurrentHealth:0} / {CoopPlayers.MaxHealth(e):0}");
                    healed++;
                }
                Plugin.Log.LogInfo($"[ArenaHeal] boss room door opened: game healed P1, mod healed {healed} other player(s).");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[ArenaHeal] " + ex.Message); }
        }
    }
}
