using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SoulstoneCoop
{
    /// <summary>
    /// The void survive event, made a team business: the barrier grows per extra player, one
    /// more ghost pack spawns for each extra player inside the arena, and the live pack is
    /// steered at the players standing in the ring.
    /// </summary>
    internal static class CoopVoidPresence
    {
        /// <summary>One running arena's scratch state.</summary>
        private sealed class Arena
        {
            public MapSurviveForSecondsAgainstEnemiesTask Task;
            /// <summary>
            /// The barrier ring's radius after any growth; zero when no barrier could be read.
            /// </summary>
            public float Radius;
        }

        /// <summary>
        /// Keyed by the native task pointer, so the same task maps to one entry whatever managed
        /// wrapper reaches it.
        /// </summary>
        private static readonly Dictionary<nint, Arena> _arenas = new();
        /// <summary>Pointers of pack members whose own re-targeting has been stopped.</summary>
        private static readonly HashSet<nint> _takenOver = new();

        /// <summary>
        /// _spawningMore guards the re-entrant SpawnSpecialEntities calls made below, so the extra
        /// packs add no packs of their own.
        /// </summary>
        private static bool _spawningMore, _loggedAi;
        private static float _nextTargets;

        private static void Info(string msg) => Plugin.Log.LogInfo($"[Void] {msg}");

        /// <summary>
        /// True for the survive-against-enemies task or any subclass of it, read off the native class.
        /// </summary>
        private static bool IsVoidPresence(MapSurviveForSecondsAgainstEnemiesTask task)
        {
            if (task == null) return false;
            // The native class is compared because a managed type check on an IL2CPP wrapper need
            // not show the runtime subclass.
            var klass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(task.Pointer);
            var expected = Il2CppInterop.Runtime.Il2CppClassPointerStore<MapSurviveForSecondsAgainstEnemiesTask>.NativeClassPtr;
            return klass == expected || Il2CppInterop.Runtime.IL2CPP.il2cpp_class_is_subclass_of(klass, expected, false);
        }

        /// <summary>
        /// On trigger: size the arena to the team. With more than one player the barrier is
        /// scaled up by the configured growth per extra player, and the arena is recorded.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapSurviveForSecondsAgainstEnemiesTask), nameof(MapSurviveForSecondsAgainstEnemiesTask.DoOnTrigger))]
        private static void Triggered(MapSurviveForSecondsAgainstEnemiesTask __instance)
        {
            try
            {
                if (!IsVoidPresence(__instance)) return;

                var team = GameManagerUtil.PlayerEntities.Count;
                var barrier = __instance._playerBarrierInstance;
                // Read before growth, only for the log line.
                var solo = barrier != null ? CoopGather.RadiusOf(barrier) : 0f;

                if (barrier != null && team > 1 && Plugin.ArenaGrowthPerExtraPlayer.Value > 0f)
                {
                    // Growth is linear in extra players. With 0.25 per player and 3 players, x and
                    // z scale by 1.5 and height stays the same.
                    var growth = 1f + Plugin.ArenaGrowthPerExtraPlayer.Value * (team - 1);
                    var s = barrier.transform.localScale;
                    barrier.transform.localScale = new UnityEngine.Vector3(s.x * growth, s.y, s.z * growth);
                }

                // Read again after scaling, so Inside tests against the grown ring.
                var radius = barrier != null ? CoopGather.RadiusOf(barrier) : 0f;
                _arenas[__instance.Pointer] = new Arena { Task = __instance, Radius = radius };
                Info($"event started with {team} player(s): arena radius {solo:0.0} -> {radius:0.0} m.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Void] start: " + ex.Message); }
        }

        /// <summary>
        /// One more ghost pack for each extra player standing in the arena: the game spawns
        /// one pack per call.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapSurviveForSecondsAgainstEnemiesTask), nameof(MapSurviveForSecondsAgainstEnemiesTask.SpawnSpecialEntities))]
        private static void MoreGhosts(MapSurviveForSecondsAgainstEnemiesTask __instance,
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray addresses)
        {
            // Set only during our own extra calls below; without it each extra call would spawn
            // more packs in turn.
            if (_spawningMore) return;
            try
            {
                // Get returns a temporary arena with radius zero when the task was never recorded,
                // so every player counts then.
                var arena = Inside(Get(__instance));
                var packs = arena.Count;
                _spawningMore = true;
                // Starts at 1 because the game's own call spawned the first pack. With 0 or 1
                // player inside, nothing is added.
                for (var i = 1; i < packs; i++)
                    __instance.SpawnSpecialEntities(addresses);
                Info($"ghost wave ({addresses?.Length ?? 0} kind(s)) x{Math.Max(1, packs)} for {packs} player(s) in the arena; ghosts now {__instance._specialEntities?.Count ?? 0}.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Void] more ghosts: " + ex.Message); }
            finally { _spawningMore = false; }
        }

        /// <summary>
        /// Clean and cancelled endings both lead here.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapSurviveForSecondsAgainstEnemiesTask), nameof(MapSurviveForSecondsAgainstEnemiesTask.DoOnCompleteTask))]
        private static void Completed(MapSurviveForSecondsAgainstEnemiesTask __instance) => End(__instance, "completed");

        /// <summary>The second way to finish.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapSurviveForSecondsAgainstEnemiesTask), nameof(MapSurviveForSecondsAgainstEnemiesTask.DoOnTaskCancelled))]
        private static void Cancelled(MapSurviveForSecondsAgainstEnemiesTask __instance) => End(__instance, "cancelled");

        private static void End(MapSurviveForSecondsAgainstEnemiesTask task, string how)
        {
            if (_arenas.Remove(task.Pointer)) Info("event " + how + ".");
            // Taken-over pointers are cleared only once no arena is left, since ghosts of another
            // running arena may still be in the set.
            if (_arenas.Count == 0) _takenOver.Clear();
        }

        // -- the pack's AI ----------------------------------------------

        /// <summary>
        /// Every quarter second, each live pack member is set to follow one of the players
        /// inside the ring, dealt out in turn. Leaving the match drops every arena.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
        private static void Tick()
        {
            if (_arenas.Count == 0) return;
            // Leaving the match ends no task through the hooks above, so the state is dropped
            // here.
            if (!CoopInput.InMatch())
            {
                _arenas.Clear();
                _takenOver.Clear();
                return;
            }

            // Unscaled time keeps the quarter-second cadence while the game is paused or slowed.
            var now = UnityEngine.Time.unscaledTime;
            if (now < _nextTargets) return;
            _nextTargets = now + 0.25f;

            try
            {
                // Removals are collected and made after the loop, since a dictionary can't be
                // changed while it's being enumerated.
                var stale = new List<nint>();
                foreach (var pair in _arenas)
                {
                    var arena = pair.Value;
                    if (arena.Task == null || arena.Task.WasCollected) { stale.Add(pair.Key); continue; }

                    var ghosts = arena.Task._specialEntities;
                    var alive = Inside(arena);
                    // With nobody in the ring, ghosts keep whatever target they already had.
                    if (ghosts == null || alive.Count == 0) continue;

                    var n = 0;
                    for (var i = 0; i < ghosts.Count; i++)
                    {
                        var ghost = ghosts[i];
                        if (ghost == null || ghost.WasCollected || ghost._health == null || ghost._health.HasBeenKilled) continue;
                        // Living ghosts are dealt round-robin. With 5 ghosts and 2 players inside,
                        // the targets are A,B,A,B,A.
                        Follow(ghost, alive[n++ % alive.Count]);
                    }
                }
                foreach (var p in stale) _arenas.Remove(p);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Void] targets: " + ex.Message);
                // After a failure the next try waits two seconds, so a repeating error doesn't
                // flood the log.
                _nextTargets = now + 2f;
            }
        }

        private static void Follow(Entity ghost, Entity target)
        {
            var brain = ghost.GetComponent<BasicAIComponent>();
            if (brain == null) return;

            if (!_loggedAi)
            {
                _loggedAi = true;
                Info($"ghost '{ghost.name}' AI: {brain.GetIl2CppType().Name}.");
            }

            // Add is true only the first time this ghost is seen, so StopRefreshingTarget runs
            // once for each ghost.
            if (_takenOver.Add(ghost.Pointer))
            {
                // the brain stops picking its own target once.
                try { brain.StopRefreshingTarget(); } catch { }
            }

            // The target is already set, so the fields are left alone.
            if (brain._hasEntityToFollow && brain._entityToFollow != null
                && brain._entityToFollow.Pointer == target.Pointer) return;

            // The entity and its transform are set together with their has-flags.
            brain._entityToFollow = target;
            brain._hasEntityToFollow = true;
            brain._transformToFollow = target.transform;
            brain._hasTransformToFollow = true;
        }

        private static Arena Get(MapSurviveForSecondsAgainstEnemiesTask task)
            => _arenas.TryGetValue(task.Pointer, out var arena) ? arena : new Arena { Task = task };

        /// <summary>
        /// The players within the ring, measured flat; a downed player counts where their body
        /// lies. Without a barrier or radius every player counts.
        /// </summary>
        private static List<Entity> Inside(Arena arena)
        {
            var list = new List<Entity>();
            var players = GameManagerUtil.PlayerEntities;
            var barrier = arena.Task?._playerBarrierInstance;
            var center = barrier != null ? barrier.transform.position : UnityEngine.Vector3.zero;
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null) continue;
                if (barrier != null && arena.Radius > 0f)
                {
                    // A downed player is measured where the body lies, not where the entity is
                    // now.
                    var pos = (CoopDeath.IsDowned(player) ? CoopDeath.BodyPosition(player) : player.transform.position) - center;
                    // Height is ignored so slopes or jumps don't take a player out of the ring.
                    pos.y = 0f;
                    if (pos.magnitude > arena.Radius) continue;
                }
                list.Add(player);
            }
            return list;
        }
    }
}
