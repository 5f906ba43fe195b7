using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>With several players in the match, each boss wave brings extra lords for the other
/// players, every lord spawns near a player, and the lord kill objectives grow with the waves.</summary>
internal static partial class CoopBosses
{
    /// <summary>
    /// Shared by both shuffles. Not thread-safe, so the shuffles are expected on the game's main
    /// thread.
    /// </summary>
    private static readonly System.Random _rng = new();
    /// <summary>
    /// Filled by SpawnBossesPre and consumed one entry per redirected spawn-point call. Entries
    /// left over are dropped at the next wave summon or match start.
    /// </summary>
    private static readonly Queue<Entity> _targets = new(); // positions for the lords being spawned now
    private static readonly List<BossPrefabs> _lordBag = [];        // boss types still to hand out
    private static readonly List<BossPrefabs> _lordKinds = [];      // the distinct boss types of the map's list
    // Never both of these in the same wave if there is any other choice.
    private static readonly string[] _neverTogether = ["BossNameMedusa", "BossNamePlaguebringer"];
    private static readonly HashSet<string> _prevSpawn = [];
    private static bool _redirecting;
    private static int _queuedBefore;
    private static nint _bagOf;
    private static bool _loggedLordList;
    private static bool? _bossRoom;

    // The game's own totals of the lord kill objectives, by objective.
    private static readonly Dictionary<nint, int> _objectiveTotals = [];
    private static SurvivorsGameManager _survivors;
    private static float _nextProgressCheck;
    private static readonly HashSet<nint> _scaledProgress = [];
    private static readonly Dictionary<nint, int> _progressOriginal = [];

    /// <summary>
    /// Every line from this class carries the "[Lords]" prefix, so the log can be filtered by it.
    /// </summary>
    private static void Info(string msg) => Plugin.Log.LogInfo("[Lords] " + msg);

    /// <summary>
    /// Mastery matches and single-player matches are never touched. The player count is of all
    /// player entities, living or not.
    /// </summary>
    private static bool LordsMode(BossSpawnProcessor p) =>
        p != null && p.SurvivorsGameManager != null && p.MasteryGameManager == null &&
        CoopPlayers.CoopEnabled && CoopInput.InMatch() && GameManagerUtil.PlayerEntities.Count >= 2;

    /// <summary>The match's living players, any of them a client's hero.</summary>
    private static List<Entity> AlivePlayers() => CoopPlayers.StandingPlayers();

    private static int Queued(BossSpawnProcessor p)
    {
        // Returns -1 if the queue cannot be read. The value is only logged.
        try { return (p.HighPrioritySpawnQueue?.Count ?? 0) + p._pendingBosses; }
        catch { return -1; }
    }

    // ---- spawn side -------------------------------------------------------------

    /// <summary>Every wave summon gets extra lords for the other players (capped by the
    /// settings). Each lord is given a living player to spawn near: every player gets
    /// equally many, the remainder goes to randomly chosen players, and the order is shuffled.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnBosses))]
    private static void SpawnBossesPre(BossSpawnProcessor __instance, ref int additionalBossQuantity)
    {
        // Incremented before any early return so that SpawnBossesFinalizer always has a matching
        // decrement.
        _inSpawn++;
        try
        {
            if (!LordsMode(__instance)) return;
            _queuedBefore = Queued(__instance);
            int players = GameManagerUtil.PlayerEntities.Count;
            // The game's own wave size. A negative additionalBossQuantity counts as zero.
            int gameCount = 1 + System.Math.Max(0, additionalBossQuantity);
            // Example: 3 players, 2 extra lords per player and a cap of 3 give min(3, 2 × 2) = 3
            // extras. One game lord then makes a total of 4.
            int extras = System.Math.Min(
                System.Math.Max(0, Plugin.MaxExtraLords.Value),
                System.Math.Max(0, Plugin.ExtraLordsPerPlayer.Value) * (players - 1));
            additionalBossQuantity += extras;
            int total = gameCount + extras;
            // Objectives are scaled from the game's wave size, not from the raised
            // additionalBossQuantity.
            ScaleLordObjectives(__instance.SurvivorsGameManager, gameCount, total);
            ExtendLordList(__instance, total);

            var alive = AlivePlayers();
            // With nobody standing, the lords are summoned but no positions are queued, so every
            // lord keeps the game's spawn point.
            if (alive.Count == 0) return;
            var order = new List<Entity>();
            // Example: 4 lords and 3 standing players give each = 1 and rest = 1. Every player
            // gets one lord, and one randomly picked player gets a second.
            int each = total / alive.Count, rest = total % alive.Count;
            foreach (var p in alive)
                for (int i = 0; i < each; i++) order.Add(p);
            var rks = new List<Entity>(alive);
            Shuffle(rks);
            // rks is shuffled separately so the remainder falls on distinct players. No player
            // gets two extras from the remainder.
            for (int i = 0; i < rest; i++) order.Add(rks[i]);
            // Final shuffle so that the order in which spawn points are requested does not decide
            // who gets which lord.
            Shuffle(order);
            _targets.Clear();
            foreach (var e in order) _targets.Enqueue(e);
            Info($"game wanted {gameCount}, co-op adds {extras} -> {total} ({string.Join(", ", Split(order))}); queue before={_queuedBefore}");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Lords] " + ex.Message); }
    }

    /// <summary>If the entries of one wave hold both bosses that must not come together, the
    /// later one is swapped for a boss not yet in the wave, or else for any other allowed one.
    /// The same boss twice is left as it is.</summary>
    private static void SeparatePair(Il2CppSystem.Collections.Generic.List<BossPrefabs> list,
        List<BossPrefabs> distinct, int start, int count)
    {
        // Clamped so that a range running past the list end is only checked up to the end.
        int end = System.Math.Min(list.Count, start + count);
        int firstIndex = -1;
        for (int i = start; i < end; i++)
        {
            string w = list[i]?.BossNameId;
            if (System.Array.IndexOf(_neverTogether, w) < 0) continue;
            if (firstIndex < 0) { firstIndex = i; continue; }
            // Two of the same boss cannot be split with a swap, so it is left alone.
            if (list[firstIndex]?.BossNameId == w) continue; // same boss twice: unavoidable
            var inSpawn = new HashSet<string>();
            // Built from the list as it is now, so swaps already made earlier in this pass count
            // as present.
            for (int k = start; k < end; k++) if (list[k] != null) inSpawn.Add(list[k].BossNameId);
            var alt = distinct.Find(b => b != null && !inSpawn.Contains(b.BossNameId)
                && System.Array.IndexOf(_neverTogether, b.BossNameId) < 0)
                      ?? distinct.Find(b => b != null && System.Array.IndexOf(_neverTogether, b.BossNameId) < 0);
            // When no allowed boss exists the pair stays together.
            if (alt == null) return;
            Info($"{w} would come with {list[firstIndex].BossNameId}: swapped for {alt.BossNameId}.");
            list[i] = alt;
        }
    }

    private static void RefillBag(List<BossPrefabs> distinct)
    {
        var fresh = new List<BossPrefabs>();
        var repeat = new List<BossPrefabs>();
        // Split by whether the boss came in the previous spawn; each half is shuffled on its own.
        foreach (var b in distinct) (_prevSpawn.Contains(b.BossNameId) ? repeat : fresh).Add(b);
        Shuffle(fresh);
        Shuffle(repeat);
        _lordBag.Clear();
        _lordBag.AddRange(fresh);
        _lordBag.AddRange(repeat); // bosses of the previous spawn go behind the others
    }

    /// <summary>The first <paramref name="total"/> entries of the processor's lord list become
    /// this spawn's lords, dealt from the bag: every boss kind comes once before any comes again.
    /// The kinds are the game's list as first seen for this processor; a shorter list grows.</summary>
    private static void ExtendLordList(BossSpawnProcessor p, int total)
    {
        try
        {
            var list = p.BossList;
            if (list == null || total <= 0) return;
            // A new processor (a new map) starts a new bag from its own list.
            if (_bagOf != p.Pointer)
            {
                _bagOf = p.Pointer;
                _lordBag.Clear();
                _prevSpawn.Clear();
                _lordKinds.Clear();
                var names = new HashSet<string>();
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null && names.Add(list[i].BossNameId)) _lordKinds.Add(list[i]);
            }
            if (_lordKinds.Count == 0) return;
            if (!_loggedLordList)
            {
                _loggedLordList = true;
                Info($"lord list: {_lordKinds.Count} kind(s) ({string.Join(", ", _lordKinds.Select(b => b.BossNameId))}), dealt from a shuffled bag.");
            }
            var drawn = new List<string>();
            for (int i = 0; i < total; i++)
            {
                if (_lordBag.Count == 0)
                {
                    // Refilled in the middle of a spawn, the kinds already dealt in it go behind
                    // the others instead, so the spawn repeats none while it can help it.
                    if (drawn.Count > 0)
                    {
                        _prevSpawn.Clear();
                        foreach (var n in drawn) _prevSpawn.Add(n);
                    }
                    RefillBag(_lordKinds);
                }
                var b = _lordBag[0];
                _lordBag.RemoveAt(0);
                if (i < list.Count) list[i] = b; else list.Add(b);
                drawn.Add(b.BossNameId);
            }
            SeparatePair(list, _lordKinds, 0, total);
            var spawn = new List<string>();
            for (int i = 0; i < total; i++) spawn.Add(list[i]?.BossNameId);
            _prevSpawn.Clear();
            foreach (var n in spawn) if (n != null) _prevSpawn.Add(n);
            Info($"lords of this spawn: {string.Join(", ", spawn)}.");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Lords] lord list: " + ex.Message); }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnBosses))]
    private static System.Exception SpawnBossesFinalizer(BossSpawnProcessor __instance, System.Exception __exception)
    {
        _inSpawn = System.Math.Max(0, _inSpawn - 1);
        try { if (LordsMode(__instance)) Info($"queue after={Queued(__instance)} (positions still to assign: {_targets.Count})"); }
        catch { }
        // Returning the exception unchanged lets Harmony rethrow it. Returning null would swallow
        // it.
        return __exception;
    }

    /// <summary>Position redirects apply to wave spawns only.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BossSpawnProcessor._SpawnBossRoutine_d__39), nameof(BossSpawnProcessor._SpawnBossRoutine_d__39.MoveNext))]
    private static void RoutinePre() => _inSpawn++;

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BossSpawnProcessor._SpawnBossRoutine_d__39), nameof(BossSpawnProcessor._SpawnBossRoutine_d__39.MoveNext))]
    private static System.Exception RoutineFinalizer(System.Exception __exception)
    {
        // Max(0, …) keeps the counter from going negative when ResetForMatch zeroed it while a
        // routine step was running.
        _inSpawn = System.Math.Max(0, _inSpawn - 1);
        return __exception;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.GetRandomSpawnPointOutsideOfView))]
    private static void SpawnPointPost(float extraDistanceMultiplier, ref Vector3 __result)
    {
        // _redirecting stops the nested GetRandomSpawnPointOutsideOfView call below from
        // re-entering this postfix and dequeuing a second target.
        if (_inSpawn == 0 || _redirecting || _targets.Count == 0) return;
        try
        {
            // Dequeued before the checks, so a lord for the first player or for a vanished player
            // still uses up its entry.
            var target = _targets.Dequeue();
            var first = GameManagerUtil.PlayerEntities[0];
            // A lord meant for the first player keeps the game's own spawn point.
            if (target == null || target.WasCollected || (first != null && target.Pointer == first.Pointer)) return;
            _redirecting = true;
            var original = __result;
            __result = GameManagerUtil.GetRandomSpawnPointOutsideOfView(target.transform.position, extraDistanceMultiplier);
            Info($"lord spawn point moved to {target.name}: {original} -> {__result}");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Lords] spawn point: " + ex.Message); }
        finally { _redirecting = false; }
    }

    /// <summary>Every kill objective whose game total is at least one wave of the game's grows
    /// by the same ratio as the wave; smaller ones are left out. The game's total is
    /// remembered the first time an objective is seen.</summary>
    private static void ScaleLordObjectives(SurvivorsGameManager gm, int gameCount, int total)
    {
        // Objectives are changed only when co-op actually adds lords to the wave.
        if (gm == null || gameCount <= 0 || total <= gameCount) return;
        try
        {
            var objs = gm.EliminationObjectives;
            for (int i = 0; objs != null && i < objs.Count; i++)
            {
                var o = objs[i];
                if (o == null) continue;
                // Cached on first sight so later waves scale from the game's total instead of
                // compounding an already scaled one.
                if (!_objectiveTotals.TryGetValue(o.Pointer, out int gameTotal))
                    _objectiveTotals[o.Pointer] = gameTotal = o.Total;
                // Example: a game total of 3, waves of 1 grown to 3, gives round(3 × 3 / 1) = 9
                // kills.
                if (gameTotal < gameCount) continue;
                int scaled = (int)System.Math.Round(gameTotal * (double)total / gameCount);
                if (o.Total != scaled) { o.Total = scaled; Info($"objective '{o.Id}': {gameTotal} -> {scaled} lords (waves of {gameCount} -> {total})."); }
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Lords] objective: " + ex.Message); }
    }

    /// <summary>Co-op ended during the match: the summon objectives get the game's totals back,
    /// and each grown lord objective has what is still due scaled back to the game's ratio.</summary>
    internal static void CoopEnded()
    {
        try
        {
            var gm = _survivors ?? GameManagerUtil.GameData?.SurvivorsGameManager;
            var progress = gm?.ProgressObjectives;
            for (int i = 0; progress != null && i < progress.Count; i++)
            {
                var o = progress[i];
                if (o != null && _progressOriginal.TryGetValue(o.Pointer, out int orig) && o.Total != orig)
                { Info($"summon objective '{o.Id}': back to the game's {orig} (was {o.Total})."); o.Total = orig; }
            }
            var objs = gm?.EliminationObjectives;
            for (int i = 0; objs != null && i < objs.Count; i++)
            {
                var o = objs[i];
                if (o == null || !_objectiveTotals.TryGetValue(o.Pointer, out int baseTotal)) continue;
                // Only objectives that were grown are scaled back.
                if (o.Total <= baseTotal || o.Total <= 0) continue;
                // Only what is still due is scaled back; kills already made stay counted.
                int remaining = System.Math.Max(0, o.Total - o.Current);
                // Example: base 3, total 9 and 4 kills give 5 still due and ceil(5 × 3 / 9) = 2,
                // so the new total is 6.
                int want = o.Current + (int)System.Math.Ceiling(remaining * (double)baseTotal / o.Total);
                Info($"objective '{o.Id}': {o.Current}/{o.Total} -> {o.Current}/{want} lords (one hero left).");
                o.Total = want;
                // The reduced total becomes the base for any later scaling in this match.
                _objectiveTotals[o.Pointer] = want;
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Lords] co-op ended: " + ex.Message); }
    }

    /// <summary>Once a second, each summon objective of the match not yet scaled is multiplied
    /// by the co-op enemy multiplier, rounded to hundreds and at least 100. After an error the
    /// next check waits ten seconds.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void ScaleProgressObjectives()
    {
        // The next check is scheduled before the try block, so early returns also wait a full
        // second.
        if (Time.unscaledTime < _nextProgressCheck) return;
        _nextProgressCheck = Time.unscaledTime + 1f;
        try
        {
            if (!CoopPlayers.CoopEnabled || !CoopInput.InMatch() || GameManagerUtil.PlayerEntities.Count < 2) return;
            if (_survivors == null || _survivors.WasCollected) _survivors = GameManagerUtil.GameData?.SurvivorsGameManager;
            var list = _survivors?.ProgressObjectives;
            if (list == null) return;
            float mult = CoopSpawns.EnemyMultiplier();
            // Returns before marking anything, so the objectives can still be scaled once the
            // multiplier rises above 1.
            if (mult <= 1.001f) return;
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                // The pointer is added before the zero check, so an objective seen with a zero
                // total is never scaled later in the match.
                if (o == null || !_scaledProgress.Add(o.Pointer) || o.Total <= 0) continue;
                int gameTotal = o.Total;
                _progressOriginal[o.Pointer] = gameTotal;
                // Example: 250 × 1.5 = 375, which rounds to 4 hundreds, so the total becomes 400.
                // 40 × 1.2 rounds to 0 hundreds, so the minimum of 100 applies. Math.Round rounds
                // halves to the even number.
                o.Total = System.Math.Max(100, (int)System.Math.Round(o.Total * mult / 100.0) * 100);
                Info($"summon objective '{o.Id}': total {gameTotal} -> {o.Total} (starting at {o.Starting}).");
            }
        }
        catch (System.Exception ex) { _nextProgressCheck = Time.unscaledTime + 10f; Plugin.Log.LogWarning("[Lords] summon objective: " + ex.Message); }
    }

    /// <summary>
    /// Fisher–Yates: j ranges over 0..i inclusive, so every order is equally likely.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = _rng.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>
    /// Counts the lords per player slot tag, only for the log line.
    /// </summary>
    private static IEnumerable<string> Split(List<Entity> order)
    {
        var counts = new Dictionary<string, int>();
        foreach (var e in order)
        {
            string tag = "P" + (CoopPlayers.SlotOf(e) + 1);
            counts[tag] = counts.TryGetValue(tag, out int c) ? c + 1 : 1;
        }
        foreach (var kv in counts) yield return $"{kv.Key}={kv.Value}";
    }

    private static int _inSpawn, _inSpecific;

    /// <summary>Specific-boss spawns must stay plain: position redirects are for wave lords only.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnSpecificBoss))]
    private static void SpecificPre() => _inSpecific++;

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BossSpawnProcessor), nameof(BossSpawnProcessor.SpawnSpecificBoss))]
    private static System.Exception SpecificFinalizer(System.Exception __exception)
    {
        _inSpecific = System.Math.Max(0, _inSpecific - 1);
        return __exception;
    }

    /// <summary>Classify every boss the match registers: a lord comes from a wave spawn (spawn
    /// running, no specific-boss spawn underway, no boss room in the scene); anything else is
    /// a final boss.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.RegisterBossEntity))]
    private static void BossRegistered(Entity entity)
    {
        try
        {
            if (entity == null || !CoopInput.InMatch()) return;
            // Thanks to the && short-circuit, the boss room lookup runs only for candidate wave
            // bosses. It is then cached until the next match start.
            bool wave = _inSpawn > 0 && _inSpecific == 0 && !(_bossRoom ??= Object.FindObjectOfType<SurvivorsBossRoomGameManager>() != null);
            if (wave) _lords.Add(entity.Pointer); else _finalBosses.Add(entity);
            Plugin.Log.LogInfo($"[Bosses] {entity.name}: {(wave ? "lord" : "final boss")} (spawn routine={_inSpawn > 0}, specific={_inSpecific > 0}, boss room={_bossRoom})");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Bosses] " + ex.Message); }
    }

    private static readonly List<Entity> _finalBosses = [];
    internal static bool FinalBossFight
    {
        get
        {
            // Walks backwards so that RemoveAt does not shift entries not yet visited. It stops at
            // the first living final boss, so dead entries after it are pruned on a later call.
            for (int i = _finalBosses.Count - 1; i >= 0; i--)
            {
                var b = _finalBosses[i];
                if (b == null || b.WasCollected || b._health == null || b._health.HasBeenKilled) _finalBosses.RemoveAt(i);
                else return true;
            }
            return false;
        }
    }
    private static readonly HashSet<nint> _lords = [];

    internal static bool IsLord(nint entity) => _lords.Contains(entity);

    /// <summary>New match: all tracking starts over.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void ResetForMatch()
    {
        // Objective pointers and entity pointers from the previous match could match new objects,
        // so every map keyed by them is cleared.
        _objectiveTotals.Clear();
        _scaledProgress.Clear();
        _progressOriginal.Clear();
        _survivors = null;
        _targets.Clear();
        _inSpawn = 0;
        _inSpecific = 0;
        _finalBosses.Clear();
        _lords.Clear();
        _bossRoom = null;
        _lordBag.Clear();
        _bagOf = System.IntPtr.Zero;
        _lordKinds.Clear();
        _prevSpawn.Clear();
        _loggedLordList = false;
    }
}
