using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop
{
    // When a stage is cleared the game starts a new run for every player. These
    // rules decide what the extra players keep:
    //
    //   * Power-ups: the power-ups each extra player found during the run are
    //     saved before the next stage loads and given back once it has started.
    //   * Rerolls, banishes and locks: every player keeps its own, instead of
    //     everyone being refilled to what P1 has.
    //   * Banished power-ups are banished again on the next stage.
    //   * Deaths left: they are a team pool held by P1, set only at the first
    //     stage of a run.
    internal static class CoopCarryOver
    {
        /// <summary>
        /// Every power-up an extra player had found, by slot, from the last
        /// snapshot taken during the match or just before the next stage loads.
        /// </summary>
        private static readonly Dictionary<int, List<string>> _saved = new Dictionary<int, List<string>>();
        private static readonly Dictionary<int, Counts> _savedCounts = new Dictionary<int, Counts>();
        private static readonly Dictionary<int, List<string>> _savedBanished = new Dictionary<int, List<string>>();

        private struct Counts
        {
            public int Rerolls, Banishes, Locks;
            public override string ToString() => $"rerolls {Rerolls}, banishes {Banishes}, locks {Locks}";
        }

        private static Counts? CountsOf(Entity e)
        {
            InventoryData inv = e?._inventory?.InventoryData;
            return inv == null ? (Counts?)null : new Counts { Rerolls = inv.Rerolls, Banishes = inv.Banishes, Locks = inv.Locks };
        }

        private static void SetCounts(Entity e, Counts c)
        {
            InventoryData inv = e?._inventory?.InventoryData;
            if (inv == null) return;
            inv.Rerolls = c.Rerolls;
            inv.Banishes = c.Banishes;
            inv.Locks = c.Locks;
        }

        private static void Info(string msg) => Plugin.Log.LogInfo("[CarryOver] " + msg);
        private static int _savedP1Count;
        private static Counts _savedP1Counts;

        /// <summary>
        /// True when the next match start begins a new run rather than the next
        /// stage of the current one. Starting over (the fight screen, the pause
        /// restart or the end-game restart) sets it; reaching the next stage
        /// clears it.
        /// </summary>
        private static bool _newRunPending = true;

        /// <summary>Every power-up an entity has found this run.</summary>
        private static List<string> Added(Entity e)
        {
            Il2CppSystem.Collections.Generic.List<string> l = e?._powerUps?.AddedPowerUps;
            if (l == null) return null;
            var list = new List<string>(l.Count);
            for (int i = 0; i < l.Count; i++) list.Add(l[i]);
            return list;
        }

        private static float _nextSnapshot;

        [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update)), HarmonyPostfix]
        private static void Tick()
        {
            // Unscaled time, so snapshots keep coming once a second even while the game is paused
            // or slowed.
            if (Time.unscaledTime < _nextSnapshot) return;
            _nextSnapshot = Time.unscaledTime + 1f;
            // The timer still moves on when there is nothing to snapshot, so checks stay a second
            // apart.
            if (CoopPlayers.Extras.Count == 0 || !CoopInput.InMatch()) return;
            Snapshot();
        }

        private static void Snapshot()
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<Entity> all = GameManagerUtil.PlayerEntities;
                // Fewer than two entities means there are no extra players to save.
                if (all == null || all.Count < 2) return;
                List<string> p1 = Added(all[0]);
                if (p1 == null) return;

                var fresh = new Dictionary<int, List<string>>();
                var freshCounts = new Dictionary<int, Counts>();
                var freshBanished = new Dictionary<int, List<string>>();
                for (int i = 1; i < all.Count; i++)
                {
                    // One missing or collected extra player stops the whole snapshot, so the last
                    // full snapshot is kept rather than a partial one that would drop that
                    // player's build.
                    if (all[i] == null || all[i].WasCollected) return; // not settled yet
                    List<string> mine = Added(all[i]);
                    if (mine != null) fresh[i] = mine;
                    Counts? mc = CountsOf(all[i]);
                    if (mc.HasValue) freshCounts[i] = mc.Value;
                    List<string> banished = CoopLevelUp.BanishedOf(all[i]);
                    if (banished != null) freshBanished[i] = banished;
                }
                // The saved dictionaries are only replaced once every extra player has been read,
                // so a throw or an early return above leaves the previous snapshot whole.
                _saved.Clear();
                foreach (var kv in fresh) _saved[kv.Key] = kv.Value;
                _savedCounts.Clear();
                foreach (var kv in freshCounts) _savedCounts[kv.Key] = kv.Value;
                _savedBanished.Clear();
                foreach (var kv in freshBanished) _savedBanished[kv.Key] = kv.Value;
                _savedP1Count = p1.Count;
                Counts? c1 = CountsOf(all[0]);
                // Keep the last good counts while P1's inventory data reads as
                // empty, so P1 is not left with nothing afterwards.
                if (c1.HasValue && (c1.Value.Rerolls > 0 || c1.Value.Banishes > 0 || c1.Value.Locks > 0)) _savedP1Counts = c1.Value;
            }
            catch { /* inventories still loading, keep the last good snapshot */ }
        }

        /// <summary>Called just before the game loads the next stage.</summary>
        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.LoadNextStageAfterDelay)), HarmonyPrefix]
        private static void BeforeNextStage()
        {
            // Takes a last snapshot so power-ups found after the last periodic tick are kept.
            Snapshot();
            _nextStage = true;
            // Setting this here means a portal reached after a restart still counts as the next
            // stage.
            _newRunPending = false; // a run that reached the portal has had a stage cleared
            Info($"next stage: saved the builds of {_saved.Count} extra player(s).");
        }

        // Whether this match start follows a reached portal.
        private static bool _nextStage;

        // Whether this match start is a new stage of the run rather than the first.
        private static bool _restore;

        // Every screen that restarts the run does it before starting the match.
        [HarmonyPatch(typeof(FightScreenPanel), nameof(FightScreenPanel.Open)), HarmonyPostfix]
        private static void FightScreenOpened() => _newRunPending = true;

        [HarmonyPatch(typeof(PausePanelManager), nameof(PausePanelManager.OnRestartPressed)), HarmonyPostfix]
        private static void PauseRestart() => _newRunPending = true;

        [HarmonyPatch(typeof(EndGamePanelManager), nameof(EndGamePanelManager.OnRestartPressed)), HarmonyPostfix]
        private static void EndGameRestart() => _newRunPending = true;

        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch)), HarmonyPostfix]
        private static void AfterStartMatch()
        {
            int p1Powers = -1;
            // Used only for the log line; -1 means P1's power-ups could not be read.
            try { p1Powers = Added(GameManagerUtil.PlayerEntity)?.Count ?? -1; } catch { }
            // Read and cleared in one step, so only the one match start that follows a restart
            // counts as a new run.
            bool newRun = _newRunPending;
            _newRunPending = false;
            // Builds are only given back when something was saved and the run
            // was not started over.
            _restore = _saved.Count > 0 && !newRun;
            if (_saved.Count > 0)
                Info($"match start: {(_restore ? "next stage, builds will be given back" : "new run")} (P1 power-ups {p1Powers}, saved {_savedP1Count}, portal={_nextStage}).");
            if (!_restore)
            {
                // Cleared so a later match start can't give back the builds of an abandoned run.
                _saved.Clear();
                _savedCounts.Clear();
                _savedBanished.Clear();
                CoopLevelUp.ForgetExtrasSkipSkills();
            }
            else Info("'only stat power-ups' kept: " + CoopLevelUp.ExtrasSkipSkills() + ".");
            _nextStage = false;

            // Extra deaths are a team life pool, held by P1. Only a run's first
            // stage sets it; the next stages keep what is left.
            if (newRun)
            {
                // Run after _restore is decided and only for a new run; a next stage keeps
                // whatever lives were left in P1's pool.
                SetLifePool();
                // P1's counts at the start of the run, to measure what P1 gains
                // against when the extra players' counts are given back.
                _savedP1Counts = CountsOf(GameManagerUtil.PlayerEntity).GetValueOrDefault();
            }

            // Everyone's own counts, shown so the next time this happens is easy
            // to diagnose.
            try
            {
                Info($"P1 starts with {CountsOf(GameManagerUtil.PlayerEntity)} and {CoopDeath.SharedExtraLives()} extra live(s).");
            }
            catch { }
        }

        /// <summary>
        /// The extra deaths of a run whose first stage is starting. The pool is
        /// the most any hero would have: P1's lives without its hero's bonus,
        /// plus each hero's own bonus, and never less than what P1 already has.
        /// </summary>
        private static void SetLifePool()
        {
            try
            {
                // With a single player there is no team pool to set, and P1's lives are left as
                // they are.
                if (CoopPlayers.Count < 2) return;
                InventoryData p1 = GameManagerUtil.PlayerEntity?._inventory?.InventoryData;
                if (p1 == null) return;
                // What P1 has besides its own hero's bonus.
                CoopHeroBonuses.Bonus heroBonus = CoopHeroBonuses.Of(CoopPlayers.P1Hero());
                // P1's lives without its hero bonus, floored at zero. Example: P1 has 3 and its
                // hero gives 1, so the base is 2; a player whose hero gives 2 would have 4, so the
                // pool becomes 4.
                int heroBase = System.Math.Max(0, p1.DeathGuards - heroBonus.DeathGuards);
                // Starting from P1's own count keeps the pool from ever going below what P1
                // already has.
                int pool = p1.DeathGuards;
                var lines = new List<string> { $"P1 {p1.DeathGuards}" };
                for (int s = 1; s < CoopPlayers.Count; s++)
                {
                    int share = heroBase + CoopHeroBonuses.Of(CoopPlayers.HeroPlayedBy(s)).DeathGuards;
                    lines.Add($"P{s + 1} {share}");
                    pool = System.Math.Max(pool, share);
                }
                p1.DeathGuards = pool;
                Info($"shared extra lives = the most any hero has: {pool} ({string.Join(", ", lines)}).");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[CarryOver] extra lives: " + ex.Message); }
        }

        /// <summary>
        /// Called for each extra player once the match has started. Either restores
        /// what it had saved, or sets its starting counts.
        /// </summary>
        internal static void AfterSpawn(Entity e, int slot)
        {
            if (e == null) return;
            CoopAscensions.Sync(e, slot);

            if (!_restore)
            {
                StartingCounts(e, slot);
                return;
            }
            if (_saved.TryGetValue(slot, out List<string> ids))
            {
                // Entries are removed as they are used, so a slot that spawns again in the same
                // match gets nothing a second time.
                _saved.Remove(slot);
                GiveBack(e, slot, ids);
            }
            if (_savedCounts.TryGetValue(slot, out Counts counts))
            {
                _savedCounts.Remove(slot);
                GiveBackCounts(e, slot, counts);
            }
            else StartingCounts(e, slot);
            if (_savedBanished.TryGetValue(slot, out List<string> banished))
            {
                _savedBanished.Remove(slot);
                if (banished.Count > 0)
                    Info($"P{slot + 1}: {CoopLevelUp.Rebanish(e, slot, banished)} of {banished.Count} banished power-up(s) banished again.");
            }

            // Once every saved slot has been handed back, later spawns in this match get starting
            // counts instead of a restore.
            if (_saved.Count == 0 && _savedCounts.Count == 0 && _savedBanished.Count == 0) _restore = false;
        }

        /// <summary>
        /// What an extra player starts with: P1's rerolls, banishes and locks
        /// without P1's hero bonus, plus this player's own hero bonus. Its own
        /// extra lives are cleared, since P1 holds the team pool.
        /// </summary>
        private static void StartingCounts(Entity e, int slot)
        {
            try
            {
                InventoryData inv = e?._inventory?.InventoryData;
                // Cleared before the P1 checks below, so even when P1's data can't be read the
                // extra player never holds lives of its own.
                if (inv != null) inv.DeathGuards = 0; // not each player's own lives
                InventoryData p1 = GameManagerUtil.PlayerEntity?._inventory?.InventoryData;
                if (p1 == null || inv == null) return;
                CharactersType p1Hero = CoopPlayers.P1Hero();
                CharactersType mine = CoopPlayers.HeroPlayedBy(slot);
                CoopHeroBonuses.Bonus heroBonus = CoopHeroBonuses.Of(p1Hero);
                CoopHeroBonuses.Bonus myBonus = CoopHeroBonuses.Of(mine);
                // P1's counts without its own hero bonus, never below zero,
                // plus this player's hero bonus.
                Counts basic = new Counts
                {
                    Rerolls = System.Math.Max(0, p1.Rerolls - heroBonus.Rerolls) + myBonus.Rerolls,
                    Banishes = System.Math.Max(0, p1.Banishes - heroBonus.Banishes) + myBonus.Banishes,
                    Locks = System.Math.Max(0, p1.Locks - heroBonus.Locks) + myBonus.Locks,
                };
                Counts? before = CountsOf(e);
                SetCounts(e, basic);
                Info($"P{slot + 1} ({mine}) starts with {basic} (had {before}); shared extra lives {p1.DeathGuards}. " +
                     $"Bonuses: P1 ({p1Hero}) {heroBonus}; P{slot + 1} {myBonus}.");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[CarryOver] P{slot + 1} starting counts: {ex}"); }
        }

        private static void GiveBackCounts(Entity e, int slot, Counts saved)
        {
            try
            {
                // If P1's inventory can't be read, P1's counts are taken as unchanged, so the
                // extra player gets back only its own saved counts.
                Counts cur = CountsOf(GameManagerUtil.PlayerEntity).GetValueOrDefault(_savedP1Counts);
                Counts restored = new Counts
                {
                    Rerolls = saved.Rerolls + System.Math.Max(0, cur.Rerolls - _savedP1Counts.Rerolls),
                    Banishes = saved.Banishes + System.Math.Max(0, cur.Banishes - _savedP1Counts.Banishes),
                    Locks = saved.Locks + System.Math.Max(0, cur.Locks - _savedP1Counts.Locks),
                };
                SetCounts(e, restored);
                // The extra lives stay in P1's team pool.
                InventoryData inv = e._inventory?.InventoryData;
                // Set after the counts so only the team pool held by P1 carries extra lives.
                if (inv != null) inv.DeathGuards = 0;
                Info($"P{slot + 1}: {restored} given back (had {saved}; P1 went from {_savedP1Counts} to {cur}).");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[CarryOver] P{slot + 1} counts: {ex.Message}"); }
        }

        /// <summary>Puts a list of powerup ids back on an entity.</summary>
        private static void GiveBack(Entity e, int slot, List<string> ids)
        {
            try
            {
                List<string> mine = Added(e) ?? new List<string>();
                int restored = 0, missing = 0;
                foreach (string id in ids)
                {
                    // Each saved id is matched to one entry of the current list and that entry is
                    // removed, so duplicates count: two saved copies against one present copy puts
                    // back only the second.
                    int i = mine.IndexOf(id);
                    if (i >= 0) { mine.RemoveAt(i); continue; } // already there
                    if (CoopLevelUp.ReapplyPowerUp(e, slot, id)) restored++;
                    else missing++;
                }
                Info($"P{slot + 1}: {restored} power-up(s) given back{(missing > 0 ? $", {missing} not found" : "")}.");
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[CarryOver] P{slot + 1}: {ex}"); }
        }
    }
}
