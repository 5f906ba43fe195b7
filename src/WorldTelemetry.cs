using BepInEx.Logging;

namespace SoulstoneCoop
{
    /// <summary>
    /// Host-side world-entity census, every few seconds: how many entities the
    /// registry holds, how many it reports active, and how many of them are
    /// enemies and allies (plus the peak enemy count seen so far).
    /// </summary>
    public static class WorldTelemetry
    {
        private const float IntervalSeconds = 5f;
        private static float _timer;
        private static int _peakEnemies;

        public static void Tick(float unscaledDeltaTime)
        {
            // Host-side only: on the joiner the entity set is already the host's
            // streamed view, counts would just mirror it.
            if (!CoopRole.IsHostSide)
                return;
            _timer += unscaledDeltaTime;
            if (_timer < IntervalSeconds)
                return;
            // Reset rather than subtract, so one long frame gives a single log instead of a burst;
            // the wait also restarts when there is no game manager.
            _timer = 0f;
            if (!GameManagerUtil.HasGameManager)
                return;

            Il2CppSystem.Collections.Generic.List<Entity> all = EntityRegistry.AllEntities;
            if (all == null)
                return;

            int enemies = 0, allies = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Entity e = all[i];
                if (e == null)
                    continue;
                TeamComponent tc = e._team;
                if (tc == null)
                    continue;
                // The enemy test runs first, so a team with bits in both masks counts only as an
                // enemy.
                int team = (int)tc.Team;
                // Enemy team bits are 12, allied team bits are 3.
                if ((team & 12) != 0)
                    enemies++;
                else if ((team & 3) != 0)
                    allies++;
            }
            // Nothing resets the peak, so it spans every run since load.
            if (enemies > _peakEnemies)
                _peakEnemies = enemies;

            // allEntities also counts null and teamless entries, which the enemy and ally counts
            // skip.
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][volume] allEntities={all.Count} " +
                $"activeCount={EntityRegistry.GetCurrentActiveEntitiesCount()} " +
                $"enemies={enemies} allies={allies} peakEnemies={_peakEnemies}");
        }
    }
}
