/*
 * Raises the boss count of each co-op wave, deals the bosses across the standing players and moves
 * their spawn points toward them. The SpawnBosses prefix computes the new total, scales lord
 * objectives and fills a queue of target players. While a nesting counter shows that the spawn
 * call or its coroutine step is running, each spawn-point lookup takes one target from that queue
 * and re-rolls the point around that player. Registered bosses are sorted into lords or final
 * bosses by whether a general spawn (not a specific one) is running and whether a boss room
 * exists. Progress objectives are scaled once each from a throttled Update hook, and StartMatch
 * clears all of this shared state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoulstoneCoop;

// Director lords in co-op: the game's boss count for a wave is raised by ExtraLordsPerPlayer for
// every player beyond the first (capped by MaxExtraLords). The bosses are split across the
// players still standing, and each spawn point picked while the spawn routine runs is moved next
// to the player that boss was dealt to. The host's own picks pass through unchanged.
// Lord-counted objectives are scaled to the larger waves, and enemy-count objectives follow the
// enemy multiplier.
[HarmonyPatch]
static partial class CoopBosses
{
    /// <summary>
    /// Nesting depth of SpawnBosses and of the spawn coroutine's MoveNext. Each prefix raises it
    /// and each finalizer lowers it, never below zero. Nonzero gates spawn-point redirection and
    /// lord classification.
    /// </summary>
    static int _inSpawn;
    /// <summary>
    /// Set while SpawnPointPost calls GetRandomSpawnPointOutsideOfView itself, so the postfix on
    /// that nested call returns at once instead of dequeuing a second target.
    /// </summary>
    static bool _redirecting;
    /// <summary>
    /// Queue size before the spawn, used here only in log lines.
    /// </summary>
    static int _queuedBefore;
    static nint _bagOf;
    static bool _loggedLordList;
    static SurvivorsGameManager _survivors;
    static float _nextProgressCheck;
    static readonly System.Random _rng = new();
    static readonly Queue<Entity> _targets = new();
    // the distinct boss forms, shuffled so no boss comes twice before they all have
    static readonly List<BossPrefabs> _lordBag = new();
    static readonly string[] _neverTogether = { "BossNameMedusa", "BossNamePlaguebringer" };
    // the bosses of the previous spawn, which go to the back of a refilled bag
    static readonly HashSet<string> _prevSpawn = new();
    /// <summary>
    /// The first Total seen for each elimination objective, keyed by native pointer. Scaling always
    /// starts from this value, so repeated waves never compound the increase.
    /// </summary>
    static readonly Dictionary<nint, int> _objectiveTotals = new();
    /// <summary>
    /// Progress objectives already scaled. A failed Add skips them, so each one is multiplied once
    /// per match.
    /// </summary>
    static readonly HashSet<nint> _scaledProgress = new();
    // final bosses, kept while their fight is on
    static readonly List<Entity> _finalBosses = new();
    // director-spawned lords, by entity
    static readonly HashSet<nint> _lords = new();
    /// <summary>
    /// Depth of SpawnSpecificBoss calls. A boss registered inside one counts as a final boss even
    /// while a spawn routine runs.
    /// </summary>
    static int _inSpecific;
    /// <summary>
    /// Null until the first boss registration of a match, then caches whether a boss room manager
    /// exists.
    /// </summary>
    static bool? _bossRoom;

    static void Info(string msg) => Plugin.Log.LogInfo("[Lords] " + msg);

    static bool LordsMode(BossSpawnProcessor p) =>
        p != null
        && p.SurvivorsGameManager != null
        && p.MasteryGameManager == null
        && CoopPlayers.CoopEnabled
        && CoopInput.InMatch()
        && GameManagerUtil.PlayerEntities.Count >= 2;

    // players still standing
    static List<Entity> AlivePlayers() => CoopPlayers.StandingPlayers();

    static int Queued(BossSpawnProcessor p)
    {
        // Returns -1 when reading either field throws; that value only reaches the logs.
        try { return (p.HighPrioritySpawnQueue?.Count ?? 0) + p._pendingBosses; } catch { return -1; }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BossSpawnProcessor), "SpawnBosses")]
    static void SpawnBossesPre(BossSpawnProcessor __instance, ref int additionalBossQuantity)
    {
        // Raised before the LordsMode check so the finalizer's decrement stays balanced even when
        // this prefix returns early.
        _inSpawn++;
        try
        {
            if (!LordsMode(__instance)) return;

            _queuedBefore = Queued(__instance);
            int players = GameManagerUtil.PlayerEntities.Count;
            int wanted = 1 + Math.Max(0, additionalBossQuantity);
            // Negative config values count as zero. Example: the game passes 1, so wanted is 2;
            // with three players, 2 per player and a cap of 3, added = min(3, 4) = 3 and total is
            // 5.
            int added = Math.Min(Math.Max(0, Plugin.MaxExtraLords.Value), Math.Max(0, Plugin.ExtraLordsPerPlayer.Value) * (players - 1));
            additionalBossQuantity += added;
            int total = wanted + added;

            ScaleLordObjectives(__instance.SurvivorsGameManager, wanted, total);
            ExtendLordList(__instance, total);

            var alive = AlivePlayers();
            // The boss count is still raised, but no new targets are dealt for this spawn.
            if (alive.Count == 0) return;

            // every standing player gets an equal share, the remainder goes to random players
            var order = new List<Entity>();
            // Example: total 5 with two standing players gives share 2 and rest 1, so the first
            // player of a shuffled copy gets a third boss. The final shuffle mixes the order in
            // which players come up.
            int share = total / alive.Count;
            int rest = total % alive.Count;
            foreach (Entity player in alive)
                for (int n = 0; n < share; n++)
                    order.Add(player);
            var extra = new List<Entity>(alive);
            Shuffle(extra);
            for (int n = 0; n < rest; n++)
                order.Add(extra[n]);
            Shuffle(order);

            // Targets left over from an earlier spawn are dropped so the queue matches this
            // spawn's deal.
            _targets.Clear();
            foreach (Entity q in order)
                _targets.Enqueue(q);

            Info("game wanted " + wanted + ", co-op adds " + added + " -> " + total + " (" + string.Join(", ", Split(order)) + "); queue before=" + _queuedBefore);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Lords] " + e.Message);
        }
    }

    // Medusa and the Plaguebringer never come in the same spawn: the second one is swapped for a
    // boss not yet in it (or any other boss when all are).
    static void SeparatePair(Il2CppSystem.Collections.Generic.List<BossPrefabs> list, List<BossPrefabs> distinct, int start, int count)
    {
        // Scans only the slice from start to end, clamped to the list. first marks the first pair
        // member, and a later copy of the same name is left alone.
        int end = Math.Min(list.Count, start + count);
        int first = -1;
        for (int jd = start; jd < end; jd++)
        {
            string id = list[jd]?.BossNameId;
            if (Array.IndexOf(_neverTogether, id) < 0) continue;
            if (first < 0) { first = jd; continue; }
            if (list[first]?.BossNameId == id) continue;

            var inSpawn = new HashSet<string>();
            for (int k = start; k < end; k++)
                if (list[k] != null)
                    inSpawn.Add(list[k].BossNameId);

            // The replacement must be neither pair member; a boss not already in the slice is
            // preferred. With no candidate at all the list is left unchanged.
            BossPrefabs swap = distinct.Find(b => b != null && !inSpawn.Contains(b.BossNameId) && Array.IndexOf(_neverTogether, b.BossNameId) < 0);
            if (swap == null)
                swap = distinct.Find(b => b != null && Array.IndexOf(_neverTogether, b.BossNameId) < 0);
            if (swap == null) return;

            Info(id + " would come with " + list[first].BossNameId + ": swapped for " + swap.BossNameId + ".");
            list[jd] = swap;
        }
    }

    static void RefillBag(List<BossPrefabs> distinct)
    {
        // Bosses from the previous spawn go after the fresh ones, so they are drawn last; each
        // group is shuffled on its own.
        List<BossPrefabs> fresh = new(), past = new();
        foreach (BossPrefabs prefab in distinct)
            (_prevSpawn.Contains(prefab.BossNameId) ? past : fresh).Add(prefab);
        Shuffle(fresh);
        Shuffle(past);
        _lordBag.Clear();
        _lordBag.AddRange(fresh);
        _lordBag.AddRange(past);
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BossSpawnProcessor), "SpawnBosses")]
    static Exception SpawnBossesFinalizer(BossSpawnProcessor __instance, Exception __exception)
    {
        _inSpawn = Math.Max(0, _inSpawn - 1);
        try
        {
            if (LordsMode(__instance)) Info("queue after=" + Queued(__instance) + " (positions still to assign: " + _targets.Count + ")");
        }
        catch { }
        // Returning the exception it was given lets any error from the original method propagate
        // unchanged.
        return __exception;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BossSpawnProcessor._SpawnBossRoutine_d__39), "MoveNext")]
    static void RoutinePre()
    {
        // The coroutine's steps run after SpawnBosses has returned, so each step raises the
        // counter itself; spawn-point picks inside it then still count as spawning.
        _inSpawn++;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BossSpawnProcessor._SpawnBossRoutine_d__39), "MoveNext")]
    static Exception RoutineFinalizer(Exception __exception)
    {
        _inSpawn = Math.Max(0, _inSpawn - 1);
        return __exception;
    }

    // Each spawn point picked while a spawn runs is moved next to the player the next boss was
    // dealt to; picks dealt to the host pass through.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.GetRandomSpawnPointOutsideOfView))]
    static void SpawnPointPost(float extraDistanceMultiplier, ref Vector3 __result)
    {
        if (_inSpawn == 0 || _redirecting || _targets.Count == 0)
            return;
        try
        {
            // The target is dequeued before the host check, so a boss dealt to the host still uses
            // up its slot and later picks stay aligned with the deal.
            Entity player = _targets.Dequeue();
            Entity host = GameManagerUtil.PlayerEntities[0];
            // Players are compared by native pointer rather than by wrapper reference.
            if (player == null || player.WasCollected || host != null && player.Pointer == host.Pointer)
                return;

            _redirecting = true;
            var previous = __result;
            // Re-rolls around the target player, keeping the caller's distance multiplier.
            __result = GameManagerUtil.GetRandomSpawnPointOutsideOfView(player.transform.position, extraDistanceMultiplier);
            Info("lord spawn point moved to " + player.name + ": " + previous + " -> " + __result);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Lords] spawn point: " + e.Message);
        }
        finally
        {
            // Cleared even after a failure, otherwise every later pick would be skipped.
            _redirecting = false;
        }
    }

    static void ScaleLordObjectives(SurvivorsGameManager gm, int gameCount, int total)
    {
        // Skips when nothing was added; checking gameCount also keeps the division below from
        // dividing by zero.
        if (gm == null || gameCount <= 0 || total <= gameCount)
            return;
        try
        {
            var objectives = gm.EliminationObjectives;
            for (int i = 0; objectives != null && i < objectives.Count; i++)
            {
                var e = objectives[i];
                if (e == null) continue;
                if (!_objectiveTotals.TryGetValue(e.Pointer, out int old))
                    _objectiveTotals[e.Pointer] = old = e.Total;
                // Objectives whose original total is below one game wave are not scaled.
                if (old < gameCount) continue;
                // Example: an original total of 10 with waves of 2 raised to 5 gives 25.
                // Math.Round rounds halves to even, so 3 scaled from 2 to 3 gives 4.5, then 4.
                int scaled = (int)Math.Round((double)old * total / gameCount);
                if (e.Total == scaled) continue;
                e.Total = scaled;
                Info("objective '" + e.Id + "': " + old + " -> " + scaled + " lords (waves of " + gameCount + " -> " + total + ").");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Lords] objective: " + ex.Message);
        }
    }

    // Enemy-count objectives follow the enemy multiplier, rounded to hundreds.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    static void ScaleProgressObjectives()
    {
        // Runs at most once a second on unscaled time, so the check also runs while the game is
        // paused.
        if (Time.unscaledTime < _nextProgressCheck)
            return;
        _nextProgressCheck = Time.unscaledTime + 1f;
        try
        {
            if (!CoopPlayers.CoopEnabled || !CoopInput.InMatch() || GameManagerUtil.PlayerEntities.Count < 2)
                return;
            // The cached manager is fetched again when it is missing or its native object was
            // collected.
            if (_survivors == null || _survivors.WasCollected)
                _survivors = GameManagerUtil.GameData?.SurvivorsGameManager;
            var progress = _survivors?.ProgressObjectives;
            if (progress == null)
                return;
            var mult = CoopSpawns.EnemyMultiplier();
            // Objectives are not marked here, so if the multiplier rises later in the match they
            // are scaled then.
            if (mult <= 1.001f)
                return;
            for (int i = 0; i < progress.Count; i++)
            {
                var o = progress[i];
                if (o == null || !_scaledProgress.Add(o.Pointer) || o.Total <= 0) continue;
                int old = o.Total;
                // Example: 250 at x1.5 is 375, which rounds to 400. 40 at x1.2 is 48, which rounds
                // to 0 hundreds and is raised to the minimum of 100.
                o.Total = Math.Max(100, (int)Math.Round(o.Total * mult / 100d) * 100);
                Info("summon objective '" + o.Id + "': total " + old + " -> " + o.Total + " (starting at " + o.Starting + ").");
            }
        }
        catch (Exception e)
        {
            // After a failure the next attempt waits 10 seconds instead of 1.
            _nextProgressCheck = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("[Lords] summon objective: " + e.Message);
        }
    }

    /// <summary>
    /// Fisher-Yates shuffle in place, using the shared random source.
    /// </summary>
    static void Shuffle<T>(List<T> list)
    {
        for (int j = list.Count - 1; j > 0; j--)
        {
            int i = _rng.Next(j + 1);
            (list[j], list[i]) = (list[i], list[j]);
        }
    }

    static IEnumerable<string> Split(List<Entity> order)
    {
        var counts = new Dictionary<string, int>();
        foreach (Entity entity in order)
        {
            // Labels players by slot counted from 1, for example P1=3.
            string key = "P" + (CoopPlayers.SlotOf(entity) + 1);
            counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
        }
        foreach (var t in counts)
            yield return $"{t.Key}={t.Value}";
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BossSpawnProcessor), "SpawnSpecificBoss")]
    static void SpecificPre()
    {
        _inSpecific++;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BossSpawnProcessor), "SpawnSpecificBoss")]
    static Exception SpecificFinalizer(Exception __exception)
    {
        _inSpecific = Math.Max(0, _inSpecific - 1);
        return __exception;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.RegisterBossEntity))]
    static void BossRegistered(Entity entity)
    {
        try
        {
            if (entity == null || !CoopInput.InMatch()) return;
            if (!_bossRoom.HasValue)
                _bossRoom = UnityEngine.Object.FindObjectOfType<SurvivorsBossRoomGameManager>() != null;
            // Only bosses registered during a general spawn, outside any specific spawn and with
            // no boss room, are lords; every other boss counts as a final boss.
            bool lord = _inSpawn > 0 && _inSpecific == 0 && !_bossRoom.Value;
            if (!lord)
                _finalBosses.Add(entity);
            else
                _lords.Add(entity.Pointer);
            Plugin.Log.LogInfo("[Bosses] " + entity.name + ": " + (lord ? "lord" : "final boss")
                + " (spawn routine=" + (_inSpawn > 0) + ", specific=" + (_inSpecific > 0) + ", boss room=" + _bossRoom + ")");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Bosses] " + ex.Message);
        }
    }

    internal static bool FinalBossFight
    {
        get
        {
            // Walks backwards so RemoveAt never skips an entry. It prunes dead or collected bosses
            // until it finds a live one, then returns true and leaves the entries before it
            // unchecked.
            for (int i = _finalBosses.Count - 1; i >= 0; i--)
            {
                var boss = _finalBosses[i];
                if (boss == null || boss.WasCollected || boss._health == null || boss._health.HasBeenKilled)
                    _finalBosses.RemoveAt(i);
                else
                    return true;
            }
            return false;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    static void ResetForMatch()
    {
        // Clears every per-match cache and counter so nothing carries over from the previous
        // match.
        _objectiveTotals.Clear();
        _scaledProgress.Clear();
        _survivors = null;
        _targets.Clear();
        _inSpawn = 0;
        _inSpecific = 0;
        _finalBosses.Clear();
        _lords.Clear();
        _bossRoom = null;
        _lordBag.Clear();
        _bagOf = nint.Zero;
        _prevSpawn.Clear();
        _loggedLordList = false;
    }

    /// <summary>
    /// Looked up by native pointer; entries stay after a lord dies until the next match clears
    /// them.
    /// </summary>
    internal static bool IsLord(nint entity) => _lords.Contains(entity);
}
