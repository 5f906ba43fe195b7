using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ModifiedCharacter = ECM2.Characters.ModifiedCharacter;
using UnityEngine;

namespace SoulstoneCoop
{
    /// <summary>
    /// Widens the game's own spawners for a team:
    ///  - the live wave budget is larger,
    ///  - the pause between waves is shortened while the field is short of its target,
    ///  - enemies that are far from the first player but near another one are not recycled,
    ///  - bodies dissolve sooner the more players there are.
    /// </summary>
    internal static class CoopSpawns
    {
        private static List<Entity> AlivePlayers()
        {
            return CoopPlayers.StandingPlayers();
        }

        private static bool Active()
        {
            return CoopInput.InMatch() && GameManagerUtil.PlayerEntities.Count >= 2;
        }

        /// <summary>
        /// _inEvent counts the game's own event spawners that are running: guardians, loot enemies and elite tasks.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InteractableGuardedRewardObject), "TrySpawnGuardians")]
        private static void GuardiansStart()
        {
            _inEvent++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(InteractableGuardedRewardObject), "TrySpawnGuardians")]
        private static System.Exception GuardiansEnd(System.Exception __exception)
        {
            // The finalizer runs whether or not the original threw, so the count always comes back
            // down; the floor of zero keeps a finalizer without its prefix from driving it
            // negative.
            _inEvent = System.Math.Max(0, _inEvent - 1);
            // Returning the exception unchanged lets the game's own error pass on; only the
            // counter is touched here.
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManagerLootEnemySpawnerComponent), "OnUpdate")]
        private static void LootStart()
        {
            _inEvent++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(GameManagerLootEnemySpawnerComponent), "OnUpdate")]
        private static System.Exception LootEnd(System.Exception __exception)
        {
            _inEvent = System.Math.Max(0, _inEvent - 1);
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MapKillElitesInAreaTask), "DoOnUpdate")]
        private static void EliteTaskStart()
        {
            _inEvent++;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(MapKillElitesInAreaTask), "DoOnUpdate")]
        private static System.Exception EliteTaskEnd(System.Exception __exception)
        {
            _inEvent = System.Math.Max(0, _inEvent - 1);
            return __exception;
        }

        /// <summary>The factor applied to elites: the setting is added once for every extra player.</summary>
        internal static float EliteMultiplier()
        {
            int players = GameManagerUtil.PlayerEntities?.Count ?? 1;
            // With a setting of 0.25 and three players: 1 + 0.25 * 2 = 1.5. A negative setting
            // counts as zero, and a missing player list counts as one player.
            return 1.0f + (System.Math.Max(0.0f, Plugin.EliteIncreasePerExtraPlayer.Value) * System.Math.Max(0, players - 1));
        }

        /// <summary>
        /// The factor by which the spawners' budgets are raised. The second player adds the full setting, the third two
        /// thirds of it and every further one half. In the final boss fight, with the smaller increase on, it is 1 + (n - 1) / n.
        /// </summary>
        internal static float EnemyMultiplier()
        {
            int players = GameManagerUtil.PlayerEntities?.Count ?? 1;
            if (players < 2)
            {
                return 1.0f;
            }
            if (Plugin.SmallerIncreaseInBossFights.Value && CoopBosses.FinalBossFight)
            {
                // With three players this gives 1 + 2/3, about 1.67, and it never reaches 2
                // however many players join.
                return 1.0f + ((players - 1.0f) / players);
            }

            float each = System.Math.Max(0.0f, Plugin.EnemyIncreasePerExtraPlayer.Value);
            float factor = 1.0f;
            for (int extra = 2; extra <= players; extra++)
            {
                // With a setting of 0.5 and four players: 1 + 0.5 + 0.333 + 0.25 = 2.083.
                factor += each * (extra == 2 ? 1.0f : extra == 3 ? 2.0f / 3.0f : 0.5f);
            }
            return factor;
        }

        /// <summary>True for an enemy that came out of a wave rather than one placed by the level.</summary>
        internal static bool IsWaveEnemy(nint entity)
        {
            return _tracked.ContainsKey(entity);
        }

        private static void MoveToNextPlayer(Entity enemy, float extraDistanceMultiplier)
        {
            List<Entity> players = AlivePlayers();
            if (players.Count < 2)
            {
                return;
            }

            // Round robin over the standing players; when the pick falls on the first player
            // nothing is moved, so about one call in n leaves the enemy where it is.
            Entity target = players[_rr++ % players.Count];
            if (target == null || target == GameManagerUtil.PlayerEntities[0])
            {
                return;
            }

            Vector3 from = enemy.transform.position;
            Vector3 spot = GameManagerUtil.GetRandomSpawnPointOutsideOfView(target.transform.position, extraDistanceMultiplier);
            // Teleport keeps the character controller's own state in step with the new position; moving only the transform would not.
            ModifiedCharacter character = enemy.GetComponent<ModifiedCharacter>();
            if (character != null)
            {
                character.Teleport(spot);
            }
            else
            {
                enemy.transform.position = spot;
            }
            if (!_loggedMove && Plugin.Debug.Value)
            {
                _loggedMove = true;
                Plugin.Log.LogInfo($"[Spawn] moved a wave enemy so that {target.name} fights alongside {GameManagerUtil.PlayerEntities[0].name} " +
                                   $"(distance from {Vector3.Distance(from, GameManagerUtil.PlayerEntities[0].transform.position):0}).");
            }
        }

        /// <summary>
        /// Every enemy the game spawns outside the map events is a wave enemy: it is tracked, and with
        /// SplitSpawnsBetweenPlayers it is moved in turns next to each standing player. Each game spawn
        /// also brings its share of extra copies: regular enemies by the enemy factor (times the pace),
        /// elites by the elite factor, never above the enemy factor. The fractions carry over between
        /// spawns.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyPrefabsUtil), "SpawnEnemyEntity")]
        private static void WaveEnemySpawned(EntityByEnemyPrefabData prefabData, float delay, bool isElite, Vector3 position, Entity __result)
        {
            // Event spawners' enemies are not waves, and a guest's copies of the host's enemies are
            // the host's business.
            if (__result == null || _inEvent > 0 || Online.NetEnemies.MakingPuppet || !Active())
            {
                return;
            }
            try
            {
                Track(__result, _inExtra);
                if (Plugin.SplitSpawns.Value)
                {
                    MoveToNextPlayer(__result, 1.0f);
                }
                // The extra copies come back through this postfix with _inExtra set: tracked and
                // moved, but no copies of their own.
                if (_inExtra)
                {
                    return;
                }
                float enemies = EnemyMultiplier();
                int copies;
                if (isElite)
                {
                    // With the defaults and two players: min(1.5, 2.5) gives half an extra elite per
                    // elite, so every second elite brings one more.
                    _eliteAcc += System.Math.Min(EliteMultiplier(), enemies) - 1.0f;
                    copies = (int)_eliteAcc;
                    _eliteAcc -= copies;
                }
                else
                {
                    // With the default 1.5 and two players each regular enemy brings 1.5 more at
                    // pace 1: one, then two, then one...
                    _extraAcc += (enemies - 1.0f) * Pace;
                    copies = (int)_extraAcc;
                    _extraAcc -= copies;
                }
                if (copies <= 0)
                {
                    return;
                }
                _inExtra = true;
                try
                {
                    for (int i = 0; i < copies; i++)
                    {
                        EnemyPrefabsUtil.SpawnEnemyEntity(prefabData, delay, isElite, position);
                    }
                }
                finally
                {
                    _inExtra = false;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Spawn] wave enemy: {ex.Message}");
            }
        }

        private static readonly HashSet<nint> _scaledQueues = new HashSet<nint>();

        private static bool ShouldScale(Il2CppSystem.Object component, out float mult)
        {
            mult = 1.0f;
            // A component already in the set is never scaled again, so the raised limit is not
            // compounded on every update.
            if (component == null || _scaledQueues.Contains(component.Pointer) || !Active())
            {
                return false;
            }
            mult = EnemyMultiplier();
            // Add runs only when the factor is above one, so a queue seen while alone or at factor
            // one can still be scaled once a second player joins.
            return mult > 1.0f && _scaledQueues.Add(component.Pointer);
        }

        /// <summary>
        /// Each spawn queue's alive limit is raised once by the co-op factor.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManagerSpawnQueuesBaseComponent), "OnUpdate")]
        private static void QueueUpdated(GameManagerSpawnQueuesBaseComponent __instance)
        {
            try
            {
                if (!ShouldScale(__instance, out float mult))
                {
                    return;
                }
                int limit = __instance.AliveUnitLimit;
                // Scaled from the current value once; with a limit of 40 and a factor of 1.5 it
                // becomes 60.
                __instance.AliveUnitLimit = Mathf.RoundToInt(limit * mult);
                Plugin.Log.LogInfo($"[Spawn] {__instance.GetIl2CppType().Name}: alive limit {limit} -> {__instance.AliveUnitLimit}.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Spawn] queue: {ex.Message}");
            }
        }

        private static GameManagerRegularEnemyContinuousSpawnComponent _spawner;
        private static float _baseWaveDelay = -1.0f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManagerRegularEnemyContinuousSpawnComponent), "OnUpdate")]
        private static void SpawnerUpdated(GameManagerRegularEnemyContinuousSpawnComponent __instance)
        {
            try
            {
                if (!ShouldScale(__instance, out float mult))
                {
                    return;
                }
                _spawner = __instance;
                // Saved before the target is raised, so the pace divides the game's own pause and
                // not one already shortened.
                _baseWaveDelay = __instance.DelayBetweenWaves;

                // The continuous spawner's target is raised once; its wave delay is kept for the pace.
                int target = __instance.MaxTargetEnemiesAlive;
                __instance.MaxTargetEnemiesAlive = Mathf.RoundToInt(target * mult);
                Plugin.Log.LogInfo($"[Spawn] {__instance.GetIl2CppType().Name}: target enemies alive {target} -> {__instance.MaxTargetEnemiesAlive} " +
                                   $"(difficulty factor {__instance.TargetEnemiesAliveDifficultyFactor}).");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Spawn] spawner: {ex.Message}");
            }
        }

        internal static int KeptNearOthers => _keptNearOthers;
        private static int _keptNearOthers;

        /// <summary>
        /// Enemies the game recycles for being far from the first player are kept while another player is within
        /// 35 metres of them.
        /// </summary>
        private const float RecycleSqrDistance = 35.0f * 35.0f;
        private static bool _inDistanceRecycler;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EntityRegistry), "DefaultContinuousRecycler")]
        private static void DistanceRecyclerStart()
        {
            // The flag marks recycles coming from the distance recycler; any other Recycle call
            // passes straight through.
            _inDistanceRecycler = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EntityRegistry), "DefaultContinuousRecycler")]
        private static void DistanceRecyclerEnd()
        {
            // A postfix does not run when the original throws, so the catch below also clears the
            // flag.
            _inDistanceRecycler = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Entity), "Recycle")]
        private static bool KeepNearOtherPlayers(Entity __instance)
        {
            if (!_inDistanceRecycler)
            {
                return true;
            }
            try
            {
                Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
                if (players == null || players.Count < 2 || __instance == null)
                {
                    return true;
                }
                Vector3 from = __instance.transform.position;
                // Index 0 is the first player, whom the game already measured against; only the
                // others are checked.
                for (int i = 1; i < players.Count; i++)
                {
                    Entity other = players[i];
                    if (other == null || other.WasCollected || other.Pointer == __instance.Pointer)
                    {
                        continue;
                    }
                    // Squared distances avoid a square root; 35 m gives 1225.
                    if ((other.transform.position - from).sqrMagnitude > RecycleSqrDistance)
                    {
                        continue;
                    }
                    // Only the first kept enemy is logged; the counter still counts every one.
                    if (_keptNearOthers++ == 0)
                    {
                        Plugin.Log.LogInfo($"[Spawn] {__instance.name} is far from P1 but near P{i + 1}: not recycled.");
                    }
                    // Returning false skips the game's Recycle, so the enemy stays in the world.
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Cleared so that a failure here does not leave every later Recycle call treated
                // as a distance recycle.
                _inDistanceRecycler = false;
                Plugin.Log.LogWarning($"[Spawn] recycle: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// An exception thrown by the game's HealthComponent.UpdateAll is swallowed. The component at the list's current
        /// iteration index is repaired where possible, and the first ten and every hundredth of these are logged.
        /// </summary>
        private static int _healthRepairs;

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(HealthComponent), "UpdateAll")]
        private static System.Exception HealthUpdateError(System.Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            string cause = "";
            try
            {
                ComponentList<HealthComponent> list = HealthComponent.Instances;
                Il2CppArrayBase<HealthComponent> elements = list?.Elements;
                int i = list != null ? list.IterationIndex : -1;
                // The iteration index is read after the throw, so it points at the component being
                // updated when the exception happened, if it is still in range.
                HealthComponent current = elements != null && i >= 0 && i < elements.Length ? elements[i] : null;
                if (current == null)
                {
                    cause = $"component #{i} is missing";
                }
                else
                {
                    cause = RepairHealth(current);
                }
            }
            catch (System.Exception ex)
            {
                cause = $"repair failed: {ex.Message}";
            }
            _healthRepairs++;
            // Logs numbers 1 to 10, then 100, 200 and so on, so a fault repeating every frame does
            // not flood the log.
            if (_healthRepairs <= 10 || _healthRepairs % 100 == 0)
            {
                Plugin.Log.LogWarning($"[Health] the game's HealthComponent.UpdateAll threw {__exception.GetType().Name} (#{_healthRepairs}): {cause}.");
            }
            // Returning null swallows the exception so the game's loop carries on.
            return null;
        }

        /// <summary>
        /// Clears what a component reads that no longer exists: missing lists, attackers without an entity or health, and
        /// references to a destroyed character layer, animator or stats component. Returns what was found.
        /// </summary>
        private static string RepairHealth(HealthComponent h)
        {
            var sb = new System.Text.StringBuilder(h.WasCollected ? "(destroyed)" : h.name);
            int before = sb.Length;
            Entity entity = h.Entity;
            if (entity == null)
            {
                // Without an entity nothing else can be checked; the component is switched off
                // rather than repaired.
                h.SetUp = false;
                sb.Append(" had no entity: no longer updated");
                return sb.ToString();
            }
            if (h.TemporaryShields == null)
            {
                h.TemporaryShields = new Il2CppSystem.Collections.Generic.List<TemporaryShield>();
                sb.Append(", no shield list");
            }
            if (h.AttackerList == null)
            {
                h.AttackerList = new Il2CppSystem.Collections.Generic.List<HealthComponent.AttackerReference>();
                sb.Append(", no attacker list");
            }
            var attackers = h.AttackerList;
            int attackersDropped = 0;
            // Walked backwards so RemoveAt does not shift entries not yet visited.
            for (int a = attackers.Count - 1; a >= 0; a--)
            {
                Entity attacker = attackers[a].Entity;
                if (attacker == null || (attacker.Health.HasReference && attacker.Health.Reference == null))
                {
                    attackers.RemoveAt(a);
                    attackersDropped++;
                }
            }
            if (attackersDropped > 0)
            {
                sb.Append($", {attackersDropped} attacker(s) with no entity/health dropped");
            }
            CharacterLayerComponentReference layer = h._characterLayer;
            if (layer.HasReference && layer.Reference == null)
            {
                layer.HasReference = false;
                // The reference is a value type copy, so it has to be written back for the change
                // to stick; the same holds for the animator and stats below.
                h._characterLayer = layer;
                sb.Append(", empty character layer");
            }
            AnimatorComponentReference animator = entity.Animator;
            if (animator.HasReference && animator.Reference == null)
            {
                animator.HasReference = false;
                entity.Animator = animator;
                sb.Append(", empty animator");
            }
            StatsComponentReference stats = entity.Stats;
            if (stats.HasReference && (stats.Reference == null || stats.Reference.Stats == null))
            {
                stats.HasReference = false;
                entity.Stats = stats;
                sb.Append(", empty stats");
            }
            // Nothing was appended after the name, so no known cause matched.
            if (sb.Length == before)
            {
                sb.Append(": cause not found");
            }
            sb.Append($" (killed {h.HasBeenKilled}, player {entity.IsPlayer()})");
            return sb.ToString();
        }

        private static void Track(Entity e, bool extra)
        {
            _tracked[e.Pointer] = (e, extra);
            if (extra)
            {
                _spawnedExtra++;
            }
            else
            {
                _spawnedGame++;
            }
        }

        internal static int Bodies { get; private set; }
        internal static int Alive { get; private set; }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EntityRegistry), "UnregisterEntity")]
        private static void BodyUnregistered(Entity entity)
        {
            try
            {
                if (!Plugin.FasterBodies.Value || entity == null || !Active())
                {
                    return;
                }
                HealthComponent health = entity._health;
                // Players are left alone, and so is a body that is already dissolving.
                if (health == null || !health.HasBeenKilled || health.TriggeredDissolve || entity.IsPlayer())
                {
                    return;
                }
                // The frame is saved so a body that never starts dissolving can be dropped after a
                // few frames.
                _newBodies.Add((health, Time.frameCount));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Bodies] {ex.Message}");
            }
        }

        /// <summary>
        /// A body waits HealthComponent.CurrentTimeToWaitUntilDissolve before it dissolves. Once its dissolve is triggered,
        /// the wait is divided by the number of players and the dissolve speed multiplied by it.
        /// </summary>
        private static readonly List<(HealthComponent health, int frame)> _newBodies = new List<(HealthComponent, int)>();
        /// <summary>
        /// Keyed by pointer; holds the speed the game had and the speed last written here.
        /// </summary>
        private static readonly Dictionary<nint, (float speed, float set)> _baseDissolveSpeed = new Dictionary<nint, (float, float)>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(HealthComponent), "UpdateAll")]
        private static void ShortenBodyTime()
        {
            if (_newBodies.Count == 0)
            {
                return;
            }
            try
            {
                // At least one, so the divisions below never divide by zero.
                int playersLeft = Mathf.Max(1, GameManagerUtil.PlayerEntities.Count);
                for (int i = _newBodies.Count - 1; i >= 0; i--)
                {
                    (HealthComponent health, int frame) = _newBodies[i];
                    if (health == null || health.WasCollected || health.HasBeenRecycled)
                    {
                        _newBodies.RemoveAt(i);
                        continue;
                    }
                    if (!health.TriggeredDissolve)
                    {
                        // Not dissolving yet: given up after five frames.
                        if (Time.frameCount - frame > 5)
                        {
                            _newBodies.RemoveAt(i);
                        }
                        continue;
                    }
                    float wait = health.CurrentTimeToWaitUntilDissolve;
                    // With a 6 s wait and three players the body waits 2 s.
                    health.CurrentTimeToWaitUntilDissolve = wait / (float)playersLeft;
                    // The original speed is saved against the value that was set, so a body seen again is not sped up twice.
                    float speed = health.DissolveSpeedMultiplier;
                    if (!_baseDissolveSpeed.TryGetValue(health.Pointer, out (float speed, float set) saved) ||
                        Mathf.Abs(speed - saved.set) > 0.0001f)
                    {
                        saved = (speed, speed);
                    }
                    // Scaled from the saved base, never from the already raised value, so three
                    // players always give three times the base.
                    float speedUp = saved.speed * playersLeft;
                    health.DissolveSpeedMultiplier = speedUp;
                    _baseDissolveSpeed[health.Pointer] = (saved.speed, speedUp);
                    _newBodies.RemoveAt(i);
                    if (!_loggedBodyWait)
                    {
                        _loggedBodyWait = true;
                        Plugin.Log.LogInfo($"[Bodies] a body waits {wait:0.##} s before dissolving, dissolve speed {saved.speed:0.##}; with {playersLeft} player(s): {wait / playersLeft:0.##} s, speed {speedUp:0.##}.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // All pending bodies are dropped so one bad entry cannot throw on every frame.
                _newBodies.Clear();
                Plugin.Log.LogWarning($"[Bodies] {ex.Message}");
            }
        }

        private static bool _loggedBodyWait;

        /// <summary>
        /// Once a second the tracked enemies are counted, alive and lying dead, and the wave pace is set from the living count.
        /// </summary>
        private static readonly Dictionary<nint, (Entity e, bool extra)> _tracked = new Dictionary<nint, (Entity, bool)>();
        private static float _nextCensus;
        private static float _nextCensusLog;
        private static int _peakAlive, _spawnedExtra, _spawnedGame;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameLoop), "Update")]
        private static void Census()
        {
            if (Time.unscaledTime < _nextCensus)
            {
                return;
            }
            // Unscaled time keeps the census at once a second of real time even when the game is
            // slowed or paused.
            _nextCensus = Time.unscaledTime + 1.0f;
            try
            {
                if (!Active())
                {
                    return;
                }
                int alive = 0;
                int fromExtra = 0;
                int bodies = 0;
                // Keys are gathered first because a dictionary cannot be changed while it is
                // enumerated.
                List<nint> gone = new List<nint>();
                foreach (KeyValuePair<nint, (Entity e, bool extra)> pair in _tracked)
                {
                    Entity e = pair.Value.e;
                    if (e == null || e.WasCollected || !e.gameObject.activeInHierarchy || e._health == null)
                    {
                        gone.Add(pair.Key);
                        continue;
                    }
                    if (e._health.HasBeenKilled)
                    {
                        bodies++;
                    }
                    else
                    {
                        alive++;
                        if (pair.Value.extra)
                        {
                            fromExtra++;
                        }
                    }
                }
                foreach (nint k in gone)
                {
                    _tracked.Remove(k);
                }
                Bodies = bodies;
                Alive = alive;
                _peakAlive = System.Math.Max(_peakAlive, alive);
                UpdatePace(alive);
                int elites = GameManagerUtil.EliteEntities?.Count ?? 0;
                _peakElitesWindow = System.Math.Max(_peakElitesWindow, elites);
                _peakElitesMatch = System.Math.Max(_peakElitesMatch, elites);
                // Every 30 s a summary: the peak of elites is that of the 30 s just gone.
                if (Time.unscaledTime >= _nextCensusLog)
                {
                    _nextCensusLog = Time.unscaledTime + 30.0f;
                    Plugin.Log.LogInfo($"[Census] alive {alive} ({fromExtra} extra), bodies {bodies}, peak alive {_peakAlive}; spawned {_spawnedGame} by the game + {_spawnedExtra} extra; " +
                                       $"elites peak {_peakElitesWindow} (match {_peakElitesMatch}); pace {Pace:0.00} (shortfall {_lastError:0.00}).");
                    _peakElitesWindow = 0;
                }
            }
            catch (System.Exception ex)
            {
                // After a failure the next try waits ten seconds instead of one.
                _nextCensus = Time.unscaledTime + 10.0f;
                Plugin.Log.LogWarning($"[Census] {ex.Message}");
            }
        }

        /// <summary>
        /// The average health of the players, with dead and downed ones counted as empty, smoothed over the samples and
        /// put through HealthCurve.
        /// </summary>
        private static float HealthFactor()
        {
            if (!Plugin.HealthAwareSpawns.Value)
            {
                return 1.0f;
            }
            Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
            float total = 0.0f;
            int living = 0;
            for (int i = 0; i < players.Count; i++)
            {
                Entity player = players[i];
                if (player == null)
                {
                    continue;
                }
                // Counts every present player, dead or downed included, so they pull the average
                // down as zero health.
                living++;
                if (player._health == null || player._health.HasBeenKilled || CoopDeath.IsDowned(player))
                {
                    continue;
                }
                float max = CoopPlayers.MaxHealth(player);
                total += Mathf.Clamp01(player._health.CurrentHealth / max);
            }
            float team = living > 0 ? total / living : 1.0f;
            // Moves a fifth of the way toward the new value each census; a drop from 1.0 to 0.5
            // reads 0.9 after one second.
            _teamHealth += (team - _teamHealth) * 0.2f;
            return HealthCurve(_teamHealth);
        }

        /// <summary>At or above HealthFull the wave is full size; at or below HealthFloor it is GoalAtFloor of it, linear in between.</summary>
        private const float HealthFull = 0.7f;
        private const float HealthFloor = 0.3f;
        private const float GoalAtFloor = 0.6f;

        internal static float HealthCurve(float h)
        {
            if (h >= HealthFull)
            {
                return 1.0f;
            }
            if (h <= HealthFloor)
            {
                return GoalAtFloor;
            }
            // Halfway, at 0.5, this gives 0.6 + 0.2 * 0.4 / 0.4 = 0.8.
            return GoalAtFloor + (h - HealthFloor) * (1.0f - GoalAtFloor) / (HealthFull - HealthFloor);
        }

        internal static float Pace { get; private set; } = 1.0f;
        private static float _teamHealth = 1.0f;
        private const float Kp = 1.2f;
        private const float Leak = 0.9f;
        private static float _integral, _lastError;
        private const float Ki = 0.15f;
        private const float MinPace = 0.2f;
        private const float MaxPace = 2.0f;

        /// <summary>
        /// Sets the pace from how far the living count is below its target: a proportional and a leaking integral term,
        /// smoothed. The continuous spawner's pause between waves is its original pause divided by the pace, kept
        /// between 0.5 and 2.5.
        /// </summary>
        private static void UpdatePace(int alive)
        {
            if (!Plugin.AdaptiveSpawns.Value || _spawner == null || _spawner.WasCollected)
            {
                Pace = 1.0f;
                return;
            }

            // Never below five, so the division below cannot hit zero; with a target of 60, a fill
            // setting of 0.8 and full health it is 48.
            float target = System.Math.Max(5, _spawner.MaxTargetEnemiesAlive * Mathf.Clamp(Plugin.SpawnFillTarget.Value, 0.5f, 1.0f) * HealthFactor());
            // With 48 wanted and 24 alive the error is 0.5; more alive than wanted gives a
            // negative error, capped at -1.
            float error = Mathf.Clamp((target - alive) / target, -1.0f, 1.0f);
            _lastError = error;
            // The leak of 0.9 lets old shortfalls fade, and the clamp keeps a long shortfall from
            // winding the term up without end.
            _integral = Mathf.Clamp(_integral * Leak + error, -5.0f, 5.0f);
            // With error 0.5 and integral 0.5: 1 + 0.6 + 0.075 = 1.675.
            float pace = Mathf.Clamp(1.0f + (Kp * error) + (Ki * _integral), MinPace, MaxPace);
            // Moves half way to the new pace each second so the wave delay does not jump.
            Pace += (pace - Pace) * 0.5f;
            if (_baseWaveDelay < 0)
            {
                _baseWaveDelay = _spawner.DelayBetweenWaves;
            }
            // A zero or negative pause is left alone.
            if (_baseWaveDelay > 0)
            {
                // A 10 s pause with a pace of 2 becomes 5 s; with a pace of 0.2 the clamp makes it
                // 20 s, not 50.
                _spawner.DelayBetweenWaves = _baseWaveDelay / Mathf.Clamp(Pace, 0.5f, 2.5f);
            }
        }

        private static int _rr;
        private static float _extraAcc, _eliteAcc;
        private static bool _loggedMove, _inExtra;
        private static int _inEvent;
        private static int _peakElitesWindow, _peakElitesMatch;

        /// <summary>
        /// Between matches the totals and the pace start over.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManagerUtil), "StartMatch")]
        private static void ResetForMatch()
        {
            // Pointers from the last match may be reused by new objects, so every pointer-keyed
            // set is emptied.
            _tracked.Clear();
            int zero = 0;
            _peakElitesWindow = _peakElitesMatch = _peakAlive = _spawnedExtra = _spawnedGame = zero;
            _spawner = null;
            _baseWaveDelay = -1.0f;
            _integral = _lastError = 0.0f;
            _teamHealth = Pace = 1.0f;
            // Cleared so the new match's queues, which may reuse pointers, are scaled again.
            _scaledQueues.Clear();
            _extraAcc = _eliteAcc = 0.0f;
            _loggedMove = false;
            _newBodies.Clear();
            _loggedBodyWait = false;
            _keptNearOthers = 0;
            // Cleared in case a recycle pass was cut off before its postfix ran.
            _inDistanceRecycler = false;
        }
    }
}
