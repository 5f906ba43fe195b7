using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoulstoneCoop
{
    /// With several players in a match, every level-up round is split into picks by player: each local player
    /// picks in turn, with his own deck, skills and stat-only choice while his pick is set up. During his pick
    /// the other gamepads are gated off. A player who isn't standing is owed his picks for later. A titan card
    /// can be given to every local player. When the offers for a pick can't be built, the pick is retried with
    /// stat power-ups only and then skipped, rather than left half open and blocking everyone else.
    /// Pick decks are tracked per player.
    internal static partial class CoopLevelUp
    {
        // ------------------------------------------------------------------ picks taken from one queue

        private static int _picks;        // picks taken in the current round's sequence
        private static MatchPowerUpData _p1Data;
        private static bool? _appliedSkip;
        private static bool _sequenced;
        private static bool _recovering;
        private static bool _retryPending;
        private static int _cardSetups;
        private static nint _replaceableOf;
        private static nint _cardsOf;
        private static bool _fitting;
        private static bool _titanRound;
        private static float _setAsideBackAt;
        private static int _turn = -1;
        private static readonly Dictionary<nint, MatchPowerUpData> _dataByPlayer = new Dictionary<nint, MatchPowerUpData>();
        private static readonly Dictionary<nint, (string weaponId, CharactersType characterId)> _identity =
            new Dictionary<nint, (string weaponId, CharactersType characterId)>();
        private static readonly List<InputDevice> _disabled = new List<InputDevice>();
        private static readonly List<int> _order = new List<int>();
        private static readonly Dictionary<int, List<PowerUpRequest>> _owed = new Dictionary<int, List<PowerUpRequest>>();
        private static int _forcedPlayer = -1;
        private static readonly Dictionary<int, bool> _skipSkills = new Dictionary<int, bool>();
        private static readonly List<LevelUpPanelReplaceableSkillItem> _allReplaceable = new List<LevelUpPanelReplaceableSkillItem>();
        private static readonly List<GameObject> _hiddenReplaceable = new List<GameObject>();
        private static readonly List<LevelUpPanelItem> _allCards = new List<LevelUpPanelItem>();
        private static int _lastCardCount = -1;
        private static readonly List<PowerUpRequest> _setAside = new List<PowerUpRequest>();
        private static float _matchStartedAt = -100f;
        private static readonly string[] _groupNames = { "SpecificTypes", "CommonTypes", "BroadTypes" };
        private static float _titanSeenAt = -1f;

        /// The special sources that make a request a titan card.
        private const int TitanSourceBits = 0x0FCF0000;

        /// The spending slot currently set up (-1 in an ordinary round).
        internal static int TurnSlot => _turn;

        private static void Info(string msg) => Plugin.Log.LogInfo($"[LevelUp] {msg}");

        private static bool Active()
            => Plugin.CoopLevelUp.Value && CoopInput.InMatch() && GameManagerUtil.PlayerEntities.Count >= 2;

        private static bool IsLocal(int slot)
            => !CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(slot));

        /// <summary>Decides who picks in the round about to open; false keeps the panel shut.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.OpenPopup))]
        private static bool OpenPopup(LevelUpPanelManager __instance)
        {
            try
            {
                // Checked before Active() and before a turn in progress, so during the first
                // seconds of a match no panel opens at all, not even for a round already under
                // way.
                if (PlayersStillComing())
                    return false;                        // a multi-player match is still waiting for players to come
                // Once a turn is set up the game's own reopening goes through untouched. Splitting
                // the queue again here would throw away the running order.
                if (!Active() || _turn >= 0)
                    return true;
                var reqs = __instance.PowerUpRequests;
                // Set by Safety() just before it calls OpenPopup, so this branch only runs for
                // picks owed to a player. _sequenced stays false, so SetupPopup never splits these
                // requests again. With one entry in _order, every pick of the batch wraps round to
                // him.
                if (_forcedPlayer >= 0)
                {
                    // Picks owed to one player: the panel was opened for him alone.
                    _order.Clear();
                    _order.Add(_forcedPlayer);
                    _sequenced = false;
                    _forcedPlayer = -1;
                    _picks = 0;
                    return true;
                }
                // Checked before the empty check, since a titan round rebuilds the queue itself.
                // When no local player is standing it returns false and the round goes on as an
                // ordinary one.
                if (StartTitanRound(reqs))
                    return true;                         // the next titan card: a round of its own
                if ((reqs?.Count ?? 0) == 0)
                    return false;                        // nothing to pick
                // With hold, false keeps the panel shut until every standing player has a request
                // of his own.
                return BuildSequence(reqs, hold: true);  // ordinary round: all the picks, everybody's turns
            }
            catch (Exception e) { Plugin.Log.LogError($"[LevelUp] OpenPopup: {e}"); return true; }
        }

        /// <summary>
        /// Splits the round's requests among the local players: a request of a tracked level goes to the player
        /// who reached it, the others go round in turn. Standing players pick back to back, in slot order; the
        /// requests of local players not standing are owed to them. With <paramref name="hold"/>, nothing opens
        /// until every standing player has a pick.
        /// </summary>
        private static bool BuildSequence(Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs, bool hold)
        {
            var players = GameManagerUtil.PlayerEntities;
            var standing = new List<int>();
            var local = new List<int>();
            for (int i = 0; i < players.Count; i++)
            {
                if (!IsLocal(i)) continue;
                local.Add(i);
                if (CoopPlayers.IsStanding(players[i]))
                    standing.Add(i);
            }
            if (local.Count == 0 || reqs == null || reqs.Count == 0)
                return false;

            int count = reqs.Count;
            var owner = new int[count];
            for (int i = 0; i < count; i++) owner[i] = -1;
            var tracked = CoopLevelTurns.Tracked;
            // Tracked entries are matched from the newest. Each one claims at most one request of
            // its level (the break), and only requests with no special source. A level reached by
            // a player who isn't local goes to local[0].
            for (int t = tracked.Count - 1; t >= 0; t--)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    // owner[i] < 0 keeps two tracked entries of the same level from claiming the
                    // same request.
                    if (owner[i] < 0 && reqs[i].SpecialSource == 0 && reqs[i].PlayerLevel == tracked[t].level)
                    {
                        owner[i] = local.Contains(tracked[t].playerId) ? tracked[t].playerId : local[0];
                        break;
                    }
                }
            }
            // What no tracked level claimed goes round the local players in slot order. Example:
            // five requests, local {0, 2}, none tracked gives owners 0, 2, 0, 2, 0.
            int next = 0;
            for (int i = 0; i < count; i++)
                if (owner[i] < 0) owner[i] = local[next++ % local.Count];

            // Example: one request and two standing players. P2 owns nothing, so the round waits
            // for the next request instead of opening for P1 alone.
            if (hold)
            {
                foreach (int slot in standing)
                    if (Array.IndexOf(owner, slot) < 0)
                        return false;                    // a standing player has no pick yet: wait for it
            }
            if (standing.Count == 0)
                return false;

            // _order runs parallel to the rebuilt queue: _order[k] is the player of request k.
            // Each standing player's picks come back to back, lowest slot first.
            var sequence = new List<PowerUpRequest>();
            _order.Clear();
            foreach (int slot in standing)
            {
                for (int i = 0; i < count; i++)
                {
                    if (owner[i] != slot) continue;
                    sequence.Add(reqs[i]);
                    _order.Add(slot);
                }
            }
            // A request owned by a local player who isn't standing is left out of the rebuilt
            // queue. Safety() hands it to him once he stands again.
            foreach (int slot in local)
            {
                if (standing.Contains(slot)) continue;
                for (int i = 0; i < count; i++)
                {
                    if (owner[i] != slot) continue;
                    if (!_owed.TryGetValue(slot, out var owed))
                        _owed[slot] = owed = new List<PowerUpRequest>();
                    owed.Add(reqs[i]);
                }
            }
            // The panel's own list is refilled in place, because the game keeps reading that same
            // object.
            reqs.Clear();
            foreach (var r in sequence) reqs.Add(r);
            // Tracked levels are used up by this split. A later split only goes round in turn.
            tracked.Clear();
            _picks = 0;
            _sequenced = true;

            var summary = new List<string>();
            foreach (int slot in standing)
            {
                int picks = 0;
                foreach (int o in _order)
                    if (o == slot) picks++;
                summary.Add($"P{slot + 1} x{picks}");
            }
            Info($"picks in sequence: {string.Join(", ", summary)}.");
            // Can be false without hold, when every request belonged to players who aren't
            // standing.
            return reqs.Count > 0;
        }

        // ------------------------------------------------------------------ turns

        /// <summary>Counts the pick and hands a local player's pick to the online picks.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.OnOptionSelected))]
        private static void OptionSelected(PowerUpData powerUpCollected)
        {
            // Outside a turn nothing is counted, so _picks only indexes _order while a sequence
            // runs.
            if (_turn < 0) return;
            Info($"P{_turn + 1} picked {powerUpCollected?.Id}.");
            _picks++;
            if (IsLocal(_turn))
                Online.NetPicks.Picked(powerUpCollected?.Id, _turn);
        }

        /// <summary>Sets the panel up for the player whose turn the next pick is, with his stat-only choice.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.SetupPopup))]
        private static void SetupPopup(LevelUpPanelManager __instance, ref bool ignoreSkills)
        {
            try
            {
                if (!Active()) return;
                // Once every pick in the order is spent but requests remain, the late ones are
                // split without waiting. A titan round keeps its fixed one-pick-each order.
                if (_sequenced && _picks >= _order.Count
                    && (__instance.PowerUpRequests?.Count ?? 0) > 0 && !_titanRound)
                    BuildSequence(__instance.PowerUpRequests, hold: false);   // requests that came in after the sequence
                // No sequence (Active() turned true mid-round, say): every local player in slot
                // order.
                if (_order.Count == 0)
                {
                    for (int i = 0; i < GameManagerUtil.PlayerEntities.Count; i++)
                        if (IsLocal(i)) _order.Add(i);
                }
                // The modulo wraps when there are more picks than entries. Example: _order [2]
                // with three picks gives P3, P3, P3.
                int turn = _order[_picks % _order.Count];
                bool newTurn = turn != _turn;
                // P1's stat-only choice is read from the panel once, before any turn, and only if
                // it isn't known yet. ResetForMatch drops it so the next match reads it again.
                if (_turn < 0 && !_skipSkills.ContainsKey(0))
                    _skipSkills[0] = __instance.IgnoreActiveSkills;
                // Any difference from what was last applied in the same turn can only come from
                // the player switching the toggle.
                if (!newTurn && _turn >= 0 && _appliedSkip.HasValue && __instance.IgnoreActiveSkills != _appliedSkip.Value)
                {
                    // the toggle changed during this player's turn
                    _skipSkills[turn] = __instance.IgnoreActiveSkills;
                    Info($"P{turn + 1} only stat power-ups: {__instance.IgnoreActiveSkills}.");
                }
                ApplyTurn(__instance, turn);
                // Read after ApplyTurn and before this player's choice is applied. It is the value
                // the caller most likely passed through.
                bool shown = __instance.IgnoreActiveSkills;
                bool skip = _skipSkills.TryGetValue(turn, out bool saved) && saved;
                SetSkipSkills(__instance, skip);
                _appliedSkip = skip;
                // An argument equal to the shown toggle is replaced by this player's choice. One
                // that differs is kept, so the stat-only retry's true survives.
                if (ignoreSkills == shown)
                    ignoreSkills = skip;
                // Logged once per player, not on rerolls within his turn.
                if (newTurn)
                    LogTurn(__instance, turn, ignoreSkills);
            }
            catch (Exception e) { Plugin.Log.LogError($"[LevelUp] SetupPopup: {e}"); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(LevelUpPanelItem), nameof(LevelUpPanelItem.Setup))]
        private static void CardSetUp() => _cardSetups++;

        /// <summary>One more replace item, copied from the last one, for a player with more skill slots than P1.</summary>
        private static bool AddReplaceableItem()
        {
            // Needs at least one item to copy. Callers hold a non-empty _allReplaceable.
            var last = _allReplaceable[_allReplaceable.Count - 1];
            if (last == null || last.WasCollected) return false;
            var parent = last.transform.parent;
            var copy = UnityEngine.Object.Instantiate(last.gameObject, parent);
            copy.name = $"{last.gameObject.name} (coop {_allReplaceable.Count + 1})";
            var item = copy.GetComponent<LevelUpPanelReplaceableSkillItem>();
            if (item == null)
            {
                UnityEngine.Object.Destroy(copy);
                return false;
            }
            bool layoutGroup = parent != null && parent.GetComponent<LayoutGroup>() != null;
            // Two items are needed to know the step. Example: items at x 0 and 120 put the copy at
            // 240.
            if (!layoutGroup && _allReplaceable.Count >= 2)
            {
                // no layout group places it: one more step past the last item
                var before = _allReplaceable[_allReplaceable.Count - 2].GetComponent<RectTransform>();
                var lastRect = last.GetComponent<RectTransform>();
                var rect = copy.GetComponent<RectTransform>();
                if (before != null && lastRect != null && rect != null)
                    rect.anchoredPosition = lastRect.anchoredPosition + (lastRect.anchoredPosition - before.anchoredPosition);
            }
            _allReplaceable.Add(item);
            Info($"replace items: added item {_allReplaceable.Count} for a player with more skill slots than P1 (layout group {layoutGroup}).");
            return true;
        }

        /// <summary>
        /// The panel's replace items fitted to a player's skill slots: one item per slot. Copies are added for a
        /// player with more slots than there are items, and the items past his count are hidden and left out of
        /// the panel's list.
        /// </summary>
        private static void FitReplaceableItems(LevelUpPanelManager panel, Entity player)
        {
            try
            {
                var items = panel.ReplaceableSkillItems;
                var slots = player?._playerSkillSlots?.Slots;
                if (items == null || slots == null) return;
                // The items are taken once per list object, so a later fit can give back what an
                // earlier one left out of it.
                if (_replaceableOf != items.Pointer)
                {
                    _replaceableOf = items.Pointer;
                    _allReplaceable.Clear();
                    _hiddenReplaceable.Clear();
                    for (int i = 0; i < items.Count; i++)
                        if (items[i] != null) _allReplaceable.Add(items[i]);
                }
                if (_allReplaceable.Count == 0) return;
                // Only the items hidden here are shown again, before any is copied. An item the game
                // itself turned off stays off.
                foreach (var go in _hiddenReplaceable)
                    if (go != null) go.SetActive(true);
                _hiddenReplaceable.Clear();
                int want = slots.Count;
                while (_allReplaceable.Count < want && AddReplaceableItem()) { }
                int shown = Math.Min(want, _allReplaceable.Count);
                int before = items.Count;
                // The panel's own list is refilled in place, because the game keeps reading that
                // same object.
                items.Clear();
                for (int i = 0; i < _allReplaceable.Count; i++)
                {
                    var item = _allReplaceable[i];
                    if (item == null) continue;
                    if (i < shown)
                    {
                        items.Add(item);
                        continue;
                    }
                    if (!item.gameObject.activeSelf) continue;
                    item.gameObject.SetActive(false);
                    _hiddenReplaceable.Add(item.gameObject);
                }
                if (items.Count != before)
                    Info($"replace items: {items.Count} of {_allReplaceable.Count} for {want} skill slot(s).");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[LevelUp] replace items: {e.Message}"); }
        }

        /// <summary>
        /// A setup that throws for a player: retried with stat power-ups only on the next panel update, or the
        /// pick is skipped when it already was stat power-ups only.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.SetupPopup))]
        private static Exception SetupPopupFailed(Exception __exception, LevelUpPanelManager __instance, bool ignoreSkills, bool reroll)
        {
            // While a retry or skip runs, the exception goes back to their own catch, so a failure
            // there is never turned into another retry.
            if (__exception == null || _recovering || !Active())
                return __exception;
            int turn = _turn;
            int skills = -1;
            try { skills = __instance.PlayerEntity?._playerSkillSlots?.Slots?.Count ?? -1; } catch { }
            Plugin.Log.LogWarning(
                $"[LevelUp] SetupPopup failed for P{turn + 1} (ignoreSkills={ignoreSkills}, reroll={reroll}, skills={skills}, " +
                $"replace items {__instance.ReplaceableSkillItems?.Count} of {_allReplaceable.Count}, " +
                $"requests={__instance.PowerUpRequests?.Count}, offers={__instance.PowerUpList?.Count}): " +
                __exception.Message.Split('\n')[0]);
            // A first failure with skills offered is swallowed, and the stat-only retry runs on
            // the next OnUpdate. Rethrowing would leave the panel half open.
            if (!ignoreSkills)
            {
                _retryPending = true;
                return null;
            }
            // Already stat-only: nothing left to retry with, so the pick is dropped.
            SkipPick(__instance, turn);
            return null;
        }

        private static void RetryWithoutSkills(LevelUpPanelManager panel)
        {
            // Cleared before the retry, so a retry that fails can't be scheduled again by itself.
            _retryPending = false;
            int turn = _turn;
            int setups = _cardSetups;
            bool failed = false;
            _recovering = true;
            try
            {
                panel.SetupPopup(true, false, false);
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning($"[LevelUp] retry without skills failed: {e.Message}");
            }
            finally
            {
                _recovering = false;
            }
            // A retry that threw nothing but set up no card is treated as failed. _cardSetups
            // counts LevelUpPanelItem.Setup calls.
            if (!failed && _cardSetups > setups)
            {
                Info($"P{turn + 1}: offers rebuilt with stat power-ups only.");
                return;
            }
            if (!failed)
                Info($"P{turn + 1}: the retry showed no cards.");
            SkipPick(panel, turn);
        }

        /// <summary>Drops the pick and moves on to the next one, or closes the panel when none is left.</summary>
        private static void SkipPick(LevelUpPanelManager __instance, int slot)
        {
            _recovering = true;
            try
            {
                var reqs = __instance.PowerUpRequests;
                // The pick being set up is taken to be the front request.
                if (reqs != null && reqs.Count > 0)
                    reqs.RemoveAt(0);
                // Moves the turn on, because _order is indexed by _picks.
                _picks++;
                Info($"P{slot + 1}: pick skipped (no offers could be built).");
                if (reqs != null && reqs.Count > 0)
                {
                    try
                    {
                        // The SetupPopup prefix puts the next player's own stat-only choice in
                        // place of this false.
                        __instance.SetupPopup(false, false, false);
                        return;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"[LevelUp] next player's offers failed: {e.Message}"); }
                }
                // Reached when the queue is empty or the next setup threw too. P1's state comes
                // back either way.
                try { __instance.ForceClosePopUp(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[LevelUp] closing the panel: {e.Message}"); }
                Restore(__instance);
            }
            finally
            {
                _recovering = false;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.OnToggleIgnoreActiveSkills))]
        private static void ToggledSkipSkills(LevelUpPanelManager __instance)
        {
            if (!Active()) return;
            // A toggle outside a turn is P1's choice.
            int slot = _turn >= 0 ? _turn : 0;
            _skipSkills[slot] = __instance.IgnoreActiveSkills;
            Info($"P{slot + 1} only stat power-ups: {__instance.IgnoreActiveSkills}.");
        }

        private static void SetSkipSkills(LevelUpPanelManager panel, bool on)
        {
            panel.IgnoreActiveSkills = on;
            // Without notify, so OnToggleIgnoreActiveSkills doesn't fire and record the applied
            // value as the player's choice.
            try { panel.IgnoreActiveSkillsToggle?.SetIsOnWithoutNotify(on); } catch { }
        }

        private static void LogTurn(LevelUpPanelManager panel, int turn, bool ignoreSkills)
        {
            try
            {
                int skills = panel.PlayerEntity?._playerSkillSlots?.Slots?.Count ?? -1;
                bool full = false;
                try { full = panel.IsFullOfSkills(); } catch { }
                // -99 marks a value that couldn't be read.
                int cardChange = -99;
                int slotChange = -99;
                try { cardChange = panel.PlayerEntity?._inventory?.InventoryData?.PowerUpSlotChange ?? -99; } catch { }
                try { slotChange = panel.PlayerEntity?._runes?.ChangeNumberOfSkillSlots ?? -99; } catch { }
                // The game's base is 3 cards. A card change of -1 shows 2.
                Info($"P{turn + 1} turn: skills={skills}, full={full}, only stats={panel.IgnoreActiveSkills}, ignoreSkills={ignoreSkills}, " +
                     $"card change {cardChange} (game's cards {3 + cardChange}), skill slot change {slotChange}.");
            }
            catch { }
        }

        /// <summary>
        /// While a turn is on: a titan round keeps to titan cards, a failed setup is retried, and P1 comes back
        /// once the requests are spent or the match is over.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.OnUpdate))]
        private static void PanelUpdate(LevelUpPanelManager __instance)
        {
            if (_turn < 0)
            {
                // A retry pending when the turn ended belongs to a pick that no longer exists.
                _retryPending = false;
                return;
            }
            try
            {
                // The titan filter runs before the retry, so a retry only sees titan cards.
                if (_titanRound)
                    KeepRoundTitanOnly(__instance);
                if (_retryPending && (__instance.PowerUpRequests?.Count ?? 0) > 0)
                    RetryWithoutSkills(__instance);
                // Either condition ends the whole sequence and hands deck, panel and input back to
                // P1.
                if ((__instance.PowerUpRequests?.Count ?? 0) == 0 || !CoopInput.InMatch())
                    Restore(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError($"[LevelUp] OnUpdate: {e}"); }
        }

        /// <summary>Points the game's deck, player index and the panel at this player and gates the other gamepads off.</summary>
        private static void ApplyTurn(LevelUpPanelManager panel, int turn)
        {
            var players = GameManagerUtil.PlayerEntities;
            var gd = GameManagerUtil.GameData;
            var player = players[turn];
            if (gd == null || player == null) return;
            // P1's deck is captured only before the first turn, while GameData still holds it.
            // Later turns replace it.
            if (_turn < 0)
                _p1Data = gd.PowerUpData;
            // P1 always gets the captured deck back, never one made by DataFor.
            var data = turn == 0 ? _p1Data : DataFor(player);
            if (data != null)
                gd.PowerUpData = data;
            // The index changes only when the roster slot holds this very player.
            if (gd.Players != null && turn < gd.Players.Count && gd.Players[turn] != null
                && gd.Players[turn].Pointer == player.Pointer)
                gd.PlayerIndex = turn;
            panel.PlayerEntity = player;
            // Set before fitting the items, so the fitting sees the new turn.
            _turn = turn;
            FitReplaceableItems(panel, player);
            FitOptionCards(panel, player);
            // Last, once the panel is this player's. GateInput first re-enables what the previous
            // turn disabled.
            GateInput(turn);
        }

        /// <summary>The panel's option cards before the game cuts them down to P1's count.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(LevelUpPanelManager), nameof(LevelUpPanelManager.AdjustPowerUpSelectableOptions))]
        private static void SnapshotCards(LevelUpPanelManager __instance)
        {
            if (_fitting) return;
            try
            {
                var items = __instance.Items;
                // Taken again only for a different list object or one that grew, so the game's
                // later cuts don't shrink the snapshot.
                if (items == null || (_cardsOf == items.Pointer && _allCards.Count >= items.Count)) return;
                _cardsOf = items.Pointer;
                _allCards.Clear();
                for (int i = 0; i < items.Count; i++)
                    _allCards.Add(items[i]);
                Info($"option cards: {_allCards.Count} before the game's cut for P1's runes.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[LevelUp] option cards snapshot: {e.Message}"); }
        }

        /// <summary>
        /// The option cards fitted to a player's own count, the game's 3 plus his card change, from the snapshot
        /// taken before the game's cut: cards past his count are hidden and left out of the panel's list, and
        /// cards the cut took are given back.
        /// </summary>
        private static void FitOptionCards(LevelUpPanelManager panel, Entity player)
        {
            var items = panel.Items;
            // A snapshot of another list (or none yet) has nothing to give this one.
            if (items == null || _allCards.Count == 0 || _cardsOf != items.Pointer) return;
            _fitting = true;
            try
            {
                int change = player?._inventory?.InventoryData?.PowerUpSlotChange ?? 0;
                // Example: a card change of 1 shows 4 cards, as many as the snapshot holds at most.
                int count = Mathf.Clamp(3 + change, 1, _allCards.Count);
                items.Clear();
                for (int i = 0; i < _allCards.Count; i++)
                {
                    var card = _allCards[i];
                    if (card == null) continue;
                    bool shown = i < count;
                    if (shown) items.Add(card);
                    if (card.gameObject.activeSelf != shown) card.gameObject.SetActive(shown);
                }
                if (count != _lastCardCount)
                    Info($"option cards: {count} of {_allCards.Count} (card change {change}).");
                _lastCardCount = count;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[LevelUp] option cards: {e.Message}"); }
            finally { _fitting = false; }
        }

        /// <summary>
        /// Every frame: picks owed to a player who is standing again are opened for him, set-aside requests come
        /// back, and a waiting titan card gets its round.
        /// </summary>
        [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update)), HarmonyPostfix]
        private static void Safety()
        {
            // Runs even when not Active(), so a match that ended mid-turn doesn't leave gamepads
            // disabled.
            if (_disabled.Count > 0 && !CoopInput.InMatch())
            {
                UngateInput();                                // a round cut short still gated a gamepad off
                _turn = -1;
            }
            // Between turns only. Handing things over during a turn would mix into the running
            // sequence.
            if (_turn >= 0 || !Active())
                return;
            try
            {
                var panel = GameManagerUtil.GameplayUIManager?.LevelUpPanel;
                var reqs = panel?.PowerUpRequests;
                if (reqs == null) return;
                // Owed picks wait until the queue is empty, so they never mix with a round in
                // progress.
                if (_owed.Count > 0 && reqs.Count == 0)
                {
                    // Picks owed to a player who wasn't standing: once he is, he spends them alone.
                    var players = GameManagerUtil.PlayerEntities;
                    foreach (var kv in _owed)
                    {
                        // Slots past the roster and players still down keep what they are owed.
                        if (kv.Key >= players.Count || kv.Value.Count == 0 || !CoopPlayers.IsStanding(players[kv.Key]))
                            continue;
                        foreach (var r in kv.Value) reqs.Add(r);
                        kv.Value.Clear();
                        // Set before OpenPopup, whose prefix reads it. One player per frame,
                        // because of the return.
                        _forcedPlayer = kv.Key;
                        panel.OpenPopup();                    // this player spends them
                        return;
                    }
                }
                // Set-aside requests go back before the titan check. A titan card among them
                // starts its own round.
                GiveBackSetAside(panel);
                OpenTitanRound(panel, reqs);
            }
            catch (Exception e) { Plugin.Log.LogError($"[LevelUp] handing over a saved pick: {e}"); _forcedPlayer = -1; }
        }

        // ------------------------------------------------------------------ titan cards

        private static bool IsTitan(PowerUpRequest r) => ((int)r.SpecialSource & TitanSourceBits) != 0;

        /// <summary>
        /// The first titan card only. Others wait for a later round.
        /// </summary>
        private static int TitanIndex(Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs)
        {
            for (int i = 0; reqs != null && i < reqs.Count; i++)
                if (IsTitan(reqs[i])) return i;
            return -1;
        }

        /// <summary>
        /// A titan card waiting in the queue gets a round of its own: one pick of it for every local standing
        /// player, back to back. Every other request waiting is set aside until the round is over, and local
        /// players not standing are owed the card. Returns false when the option is off, no titan card waits
        /// or nobody can pick it.
        /// </summary>
        private static bool StartTitanRound(Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs)
        {
            if (!Plugin.TitanCardForEachPlayer.Value) return false;
            int ti = TitanIndex(reqs);
            if (ti < 0) return false;
            var players = GameManagerUtil.PlayerEntities;
            var card = reqs[ti];
            var owners = new List<int>();     // the local standing players: one pick each
            for (int i = 0; i < players.Count; i++)
                if (IsLocal(i) && CoopPlayers.IsStanding(players[i]))
                    owners.Add(i);
            if (owners.Count == 0) return false;

            // Every other request waiting is set aside; it comes back once the round is over.
            for (int i = 0; i < reqs.Count; i++)
                if (i != ti) _setAside.Add(reqs[i]);
            reqs.Clear();
            _order.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                // The same card goes in once per owner, in slot order, so _order[k] is the player
                // of the k-th copy.
                if (owners.Contains(i))
                {
                    _order.Add(i);
                    reqs.Add(card);
                }
                else if (IsLocal(i))
                {
                    // a local player not standing is owed the card for later
                    if (!_owed.TryGetValue(i, out var owed))
                        _owed[i] = owed = new List<PowerUpRequest>();
                    owed.Add(card);
                }
            }
            _picks = 0;
            // A titan round has a fixed order, so SetupPopup never splits it again.
            _sequenced = false;                          // one pick each, as many as there are owners
            _titanRound = true;
            Info($"titan card ({card.SpecialSource}): one pick each for P{string.Join(", P", owners.ConvertAll(i => i + 1))}; " +
                 $"{_setAside.Count} other request(s) set aside.");
            return true;
        }

        /// <summary>During a titan round, requests of another kind that come in are set aside until it's over.</summary>
        private static void KeepRoundTitanOnly(LevelUpPanelManager panel)
        {
            var reqs = panel.PowerUpRequests;
            // Backwards, so RemoveAt doesn't shift requests not yet checked.
            for (int i = (reqs?.Count ?? 0) - 1; i >= 0; i--)
                if (!IsTitan(reqs[i]))
                {
                    _setAside.Add(reqs[i]);      // a new one (another kind) set aside for after the round
                    reqs.RemoveAt(i);
                }
        }

        /// <summary>Once the titan round is over (and a moment after), the set-aside requests go back to the panel.</summary>
        private static void GiveBackSetAside(LevelUpPanelManager panel)
        {
            // Waits until 0.5 s after Restore ended the titan round, and never during a turn.
            if (_setAside.Count == 0 || _turn >= 0 || Time.unscaledTime < _setAsideBackAt) return;
            var reqs = panel?.PowerUpRequests;
            if (reqs == null) return;
            foreach (var r in _setAside) reqs.Add(r);
            Info($"{_setAside.Count} set-aside request(s) back in the queue.");
            _setAside.Clear();
        }

        /// <summary>
        /// A titan card that has waited 2 seconds opens its round, once the game runs, no cutscene plays, the
        /// players are in, the gameplay UI shows and the panel isn't already fully shown.
        /// </summary>
        private static void OpenTitanRound(LevelUpPanelManager panel, Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs)
        {
            if (!Plugin.TitanCardForEachPlayer.Value || TitanIndex(reqs) < 0)
            {
                _titanSeenAt = -1f;
                return;
            }
            float now = Time.unscaledTime;
            // The 2-second wait counts from the first frame the card is seen. It resets whenever
            // no titan card waits.
            if (_titanSeenAt < 0f)
                _titanSeenAt = now;
            if (now - _titanSeenAt < 2f || Time.timeScale <= 0f || CoopInput.InCutscene() || PlayersStillComing())
                return;
            var ui = GameManagerUtil.GameplayUIManager;
            if (ui == null || ui.ForceHideGameplayElements)
                return;
            var animation = panel.PowerUpAnimation;
            // A panel already fully shown isn't opened again.
            if (animation != null && animation.TargetVisibility >= 1f)
                return;
            _titanSeenAt = -1f;
            Info("titan card waiting: opening its round.");
            panel.OpenPopup();
        }

        /// <summary>
        /// Prefix, so the start time is set before anything the match start triggers.
        /// </summary>
        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch)), HarmonyPrefix]
        private static void MatchStarting() => _matchStartedAt = Time.unscaledTime;

        /// <summary>For the first 10 seconds of a coop match, no panel opens while fewer players than expected
        /// (at most 4) are in.</summary>
        private static bool PlayersStillComing()
            => Plugin.CoopLevelUp.Value && CoopPlayers.CoopEnabled
               && Time.unscaledTime - _matchStartedAt < 10f
               && GameManagerUtil.PlayerEntities.Count < Math.Min(CoopPlayers.Count, 4);

        // ------------------------------------------------------------------ per player pick data

        /// <summary>
        /// Sets up a joining player's own deck (for the given weapon and character when both are known) and gives
        /// him the weapon's main and off-hand skills: a skill he already has goes into his skill slots and is
        /// recorded as collected, otherwise its power-up is applied to him.
        /// </summary>
        internal static void InitPlayer(Entity player, int index, string weaponId = null, CharactersType? characterId = null)
        {
            try
            {
                // Only the first call captures it. Later joins must not take an extra's deck for
                // P1's.
                _p1Data ??= GameManagerUtil.PowerUpData; // before anything touches this player's data
                // Stored only when both are known. Otherwise DataFor falls back to P1's weapon and
                // character.
                if (weaponId != null && characterId.HasValue)
                    _identity[player.Pointer] = (weaponId, characterId.Value);
                var d = DataFor(player);
                var weapon = d?.WeaponDefinition ?? _p1Data?.WeaponDefinition;
                if (d == null || weapon == null) return;
                var known = player._skillCaster?.Skills;
                var slots = player._playerSkillSlots?.Slots;
                foreach (var skillId in new[] { weapon.MainSkillId, weapon.OffhandSkillId })
                {
                    if (string.IsNullOrEmpty(skillId)) continue;
                    PowerUpData pu = null;
                    try { pu = d.GetPowerUpDataById(skillId); } catch { }
                    Skill skill = null;
                    for (int i = 0; known != null && i < known.Count; i++)
                    {
                        if (string.Equals(known[i]?.SkillName, skillId, StringComparison.OrdinalIgnoreCase))
                        {
                            skill = known[i];
                            break;
                        }
                    }
                    if (skill != null)
                    {
                        bool slotted = false;
                        for (int i = 0; slots != null && i < slots.Count; i++)
                        {
                            if (slots[i] != null && slots[i].Pointer == skill.Pointer)
                            {
                                slotted = true;
                                break;
                            }
                        }
                        // A known skill missing from the slots is put in, once.
                        if (!slotted && slots != null)
                            slots.Add(skill);
                        // The skill is already on him, so the power-up is only recorded, not
                        // applied again.
                        if (pu != null)
                            d.ProcessPowerUpCollected(pu);
                    }
                    else if (pu != null)
                    {
                        WithContext(player, index, d, () =>
                        {
                            PowerUpUtil.Apply(pu, player, true);
                            d.ProcessPowerUpCollected(pu);
                        });
                    }
                    else
                    {
                        Info($"P{index + 1}: power-up '{skillId}' not found.");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[LevelUp] InitPlayer: {e}"); }
        }

        /// <summary>Apply a power-up (by id) to a player and record it in his deck.</summary>
        internal static bool ReapplyPowerUp(Entity player, int index, string id)
        {
            // P1's deck is never created here. Other players get one on first use.
            var data = index == 0 ? PowerUpDataOf(player) : DataFor(player);
            if (data == null || string.IsNullOrEmpty(id)) return false;
            PowerUpData pu = null;
            try { pu = data.GetPowerUpDataById(id); } catch { }
            if (pu == null) return false;
            WithContext(player, index, data, () =>
            {
                PowerUpUtil.Apply(pu, player, true);
                data.ProcessPowerUpCollected(pu);
            });
            return true;
        }

        /// <summary>Take a power-up (by id) off a player and his deck.</summary>
        internal static bool RemovePowerUp(Entity player, int index, string id)
        {
            var data = index == 0 ? PowerUpDataOf(player) : DataFor(player);
            if (data == null || string.IsNullOrEmpty(id)) return false;
            PowerUpData pu = null;
            try { pu = data.GetPowerUpDataById(id); } catch { }
            if (pu == null) return false;
            WithContext(player, index, data, () =>
            {
                PowerUpUtil.Remove(pu, player);
                data.ProcessPowerUpRemoved(pu);
            });
            return true;
        }

        /// <summary>The extra players' stat-only choices are forgotten.</summary>
        internal static void ForgetExtrasSkipSkills()
        {
            foreach (var k in new List<int>(_skipSkills.Keys))
                if (k > 0) _skipSkills.Remove(k);           // P1's choice stays
        }

        internal static string ExtrasSkipSkills()
        {
            var parts = new List<string>();
            foreach (var kv in _skipSkills)
                if (kv.Key > 0) parts.Add($"P{kv.Key + 1}={kv.Value}");
            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }

        // ------------------------------------------------------------------ banished powers

        /// <summary>
        /// The ids banished off a player's own deck. Null when he has no deck of his own.
        /// </summary>
        internal static List<string> BanishedOf(Entity player)
        {
            if (player == null || !_dataByPlayer.TryGetValue(player.Pointer, out var data)) return null;
            var list = data?.BanishedCollection;
            if (list == null) return null;
            var ids = new List<string>(list.Count);
            for (int j = 0; j < list.Count; j++)
                if (list[j]?.Id is { } id) ids.Add(id);
            return ids;
        }

        /// <summary>
        /// Banish these ids off a player's deck, with him as the context. Ids already banished or not in his
        /// deck are passed over. Returns how many were banished.
        /// </summary>
        internal static int Rebanish(Entity player, int index, List<string> ids)
        {
            var data = DataFor(player);
            if (data == null || ids == null) return 0;
            int done = 0;
            // The set grows as ids are banished, so an id listed twice is banished once.
            var already = new HashSet<string>(BanishedOf(player) ?? new List<string>());
            WithContext(player, index, data, () =>
            {
                foreach (var id in ids)
                {
                    if (already.Contains(id)) continue;
                    PowerUpData pu = null;
                    try { pu = data.GetPowerUpDataById(id); } catch { }
                    if (pu == null) continue;                    // a power this character/weapon doesn't have
                    // A throw counts as not banished and leaves the id free for a later call.
                    try { data.BanishPowerUp(pu); done++; already.Add(id); }
                    catch { }
                }
            });
            return done;
        }

        /// <summary>
        /// The game's power-up code reads the match's one deck (GameData.PowerUpData) and the player it is
        /// about (GameData.PlayerIndex). Point both at a player for the duration of an action, and put them back.
        /// </summary>
        private static void WithContext(Entity player, int index, MatchPowerUpData data, Action action)
        {
            var gd = GameManagerUtil.GameData;
            var prevData = gd?.PowerUpData;
            // Both are restored in finally, even when the action throws.
            int prevIndex = gd?.PlayerIndex ?? 0;
            try
            {
                if (gd != null)
                {
                    gd.PowerUpData = data;
                    // The index only changes when the roster slot holds this very player.
                    if (gd.Players != null && index < gd.Players.Count
                        && gd.Players[index]?.Pointer == player.Pointer)
                        gd.PlayerIndex = index;
                }
                action();
            }
            finally
            {
                if (gd != null)
                {
                    gd.PowerUpData = prevData;
                    gd.PlayerIndex = prevIndex;
                }
            }
        }

        internal static MatchPowerUpData PowerUpDataOf(Entity player)
        {
            if (player == null) return null;
            if (_dataByPlayer.TryGetValue(player.Pointer, out var data) && data != null) return data;
            var ents = GameManagerUtil.PlayerEntities;
            // During a turn GameData holds another player's deck, so P1 gets the captured one.
            if (ents.Count > 0 && ents[0].Pointer == player.Pointer)
                return (_turn < 0 || _p1Data == null) ? GameManagerUtil.PowerUpData : _p1Data;
            return GameManagerUtil.PowerUpData;       // before the split or for an entity not seen yet
        }

        /// <summary>A player's own deck — created the first time it is asked for.</summary>
        private static MatchPowerUpData DataFor(Entity player)
        {
            if (_dataByPlayer.TryGetValue(player.Pointer, out var data) && data != null) return data;
            try
            {
                // P1's weapon and character are the default. A known identity for this player
                // overrides both.
                var weapon = _p1Data?.WeaponDefinition?.WeaponId;
                var character = _p1Data != null ? _p1Data.CharacterId : default;
                if (_identity.TryGetValue(player.Pointer, out var id)) { weapon = id.weaponId; character = id.characterId; }
                data = new MatchPowerUpData(player, weapon, character);
                _dataByPlayer[player.Pointer] = data;
                DropGroupCards(data);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[LevelUp] creating MatchPowerUpData: {e}");
                data = null;                          // no deck of his own for this player
            }
            return data;
        }

        /// <summary>
        /// Cards made for a group of skill types (SpecificTypes*, BroadTypes*, CommonTypes*) are taken out of
        /// a player's deck.
        /// </summary>
        private static void DropGroupCards(MatchPowerUpData d)
        {
            var lists = new[]
            {
                d.SpecialSourcePowerUps, d.SkillPowerUps, d.LegendaryPowerUps, d.EpicPowerUps,
                d.RarePowerUps, d.UncommonPowerUps, d.CommonPowerUps, d.StoredSpecialSourcePowerUps,
                d.StoredSkillPowerUps, d.StoredLegendaryPowerUps, d.StoredEpicPowerUps,
                d.StoredRarePowerUps, d.StoredUncommonPowerUps, d.StoredCommonPowerUps,
            };
            int dropped = 0;
            foreach (var list in lists)
            {
                if (list == null) continue;
                // Backwards, so RemoveAt doesn't skip the item after a removed one.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var id = list[i]?.Id;
                    // A match anywhere in the id counts, not only at its start.
                    if (id == null || Array.FindIndex(_groupNames, id.Contains) < 0) continue;
                    list.RemoveAt(i);
                    dropped++;
                }
            }
            if (dropped > 0)
                Info($"{dropped} card(s) made for a group of skill types taken out of an extra's deck (the game never offers them).");
        }

        /// <summary>Back to P1's deck, panel, stat-only choice and input.</summary>
        private static void Restore(LevelUpPanelManager panel)
        {
            var gd = GameManagerUtil.GameData;
            if (gd != null)
            {
                if (_p1Data != null) gd.PowerUpData = _p1Data;   // same object it was: nothing recorded changes
                gd.PlayerIndex = 0;
            }
            if (panel != null && GameManagerUtil.PlayerEntities.Count > 0)
            {
                panel.PlayerEntity = GameManagerUtil.PlayerEntities[0];
                FitReplaceableItems(panel, panel.PlayerEntity);
            }
            if (panel != null && _skipSkills.TryGetValue(0, out bool skip))
                SetSkipSkills(panel, skip);      // back to P1's choice
            _turn = -1;
            _picks = 0;
            _appliedSkip = null;
            _order.Clear();
            _sequenced = false;
            if (_titanRound)
            {
                _titanRound = false;
                // The set-aside requests wait half a second after the titan round before
                // GiveBackSetAside returns them.
                _setAsideBackAt = Time.unscaledTime + 0.5f;
            }
            UngateInput();
        }

        // ------------------------------------------------------------------ input

        private static void GateInput(int turn)
        {
            UngateInput();
            if (!Plugin.SplitGamepads.Value) return;
            CoopInput.DisableAllBut(turn, true, _disabled);
        }

        private static void UngateInput() => CoopInput.EnableAgain(_disabled);

        [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
        private static void ResetForMatch()
        {
            _dataByPlayer.Clear();
            _identity.Clear();
            _p1Data = null;
            _turn = -1;
            _picks = 0;
            _order.Clear();
            _sequenced = false;
            _owed.Clear();
            _setAside.Clear();
            // Only P1's choice is dropped. Extras' choices live on until ForgetExtrasSkipSkills.
            _skipSkills.Remove(0);
            _forcedPlayer = -1;
            _titanRound = false;
            UngateInput();
        }
    }
}
