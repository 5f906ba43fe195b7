/*
 * Runs the game's single level-up panel as a series of per-player turns, all held in static fields
 * shared by the Harmony hooks below. The OpenPopup prefix decides who gets a turn and in what
 * order, or holds the panel back. Before every offer build, the SetupPopup prefix swaps in that
 * player's power-up data and PlayerIndex. The OptionSelected prefix counts picks so the next build
 * moves to the next player, and the OnUpdate postfix and SetupPopup finalizer handle failed builds
 * and end the session with Restore. Between sessions, the GameLoop.Update postfix hands out
 * withheld picks, returns set-aside requests and opens deferred titan rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace SoulstoneCoop
{
    // Level-ups would put the power-up panel up ONCE but let every player pick power-ups and skills.
    // SetupPopup builds everything from one MatchPowerUpData (GameData.PowerUpData), so the level-up turns are run
    // one player at a time over each player's OWN MatchPowerUpData with GameData.PowerUpData swapped (and restored).
    // PlayerIndex is pointed at whoever the panel will apply the pick to.
    // A level that belongs to a player who isn't standing when the panel opens is kept for them; they get it in
    // GameLoop.Update once they're up.
    // When SetupPopup fails, the turn is retried with stat power-ups only; if that shows no cards either, that
    // player's pick is dropped so the rest still come.
    // Titan card: with the option on, whatever queued a titan card becomes a round on its own, one pick each for
    // every standing player, everything else set aside until that round is done. The round is deferred a couple
    // of seconds first.
    internal static partial class CoopLevelUp
    {
        /// <summary>
        /// Bit mask tested against a request's SpecialSource by IsTitan; a request counts as a
        /// titan card when any bit overlaps.
        /// </summary>
        private const int TitanSources = 0x0FCF0000;

        /// <summary>
        /// Slot of the player whose turn is on screen, or -1 when no coop turn is running; most
        /// hooks read a value of 0 or more as "a session is in progress".
        /// </summary>
        private static int _turn = -1;
        /// <summary>
        /// Picks made or skipped in this session; SetupPopup takes _order[_picks % _order.Count],
        /// so with order [0, 2] and one pick done the next turn is slot 2.
        /// </summary>
        private static int _picks;
        /// <summary>
        /// P1's own MatchPowerUpData, captured before any swap so Restore and turn 0 can put it
        /// back.
        /// </summary>
        private static MatchPowerUpData _p1Data;
        /// <summary>
        /// The stat-only value SetupPopup last wrote to the panel, or null between sessions; a
        /// mismatch with the panel's flag on the same turn means the player changed it.
        /// </summary>
        private static bool? _appliedSkip;
        /// <summary>
        /// Counts rotation batches; RotateLevels uses it to pick how far to rotate the next batch.
        /// </summary>
        private static int _batch;
        /// <summary>
        /// True while this class itself calls SetupPopup, so the finalizer passes those exceptions
        /// back to the caller instead of starting another recovery.
        /// </summary>
        private static bool _recovering;
        /// <summary>
        /// Set by the finalizer and consumed by PanelUpdate, which runs the stat-only retry outside
        /// the failed call.
        /// </summary>
        private static bool _retryPending;
        /// <summary>
        /// Counts option card setups; RetryWithoutSkills compares it before and after a rebuild to
        /// tell whether any card was shown.
        /// </summary>
        private static int _cardSetups;
        private static nint _replaceableOf;
        /// <summary>
        /// Native pointer of the card list last copied into _allCards, so the same list is not
        /// snapshotted twice.
        /// </summary>
        private static nint _cardsOf;
        /// <summary>
        /// While true, SnapshotCards leaves _allCards as it is.
        /// </summary>
        private static bool _fitting;
        /// <summary>
        /// True from StartTitanRound until Restore; while set, PanelUpdate keeps only titan
        /// requests in the queue.
        /// </summary>
        private static bool _titanRound;
        /// <summary>
        /// Unscaled time before which GiveBackSetAside will not requeue set-aside requests.
        /// </summary>
        private static float _setAsideBackAt;
        /// <summary>
        /// Per-player power-up data keyed by the entity's native pointer; DataFor fills it on
        /// demand and ResetForMatch empties it.
        /// </summary>
        private static readonly Dictionary<nint, MatchPowerUpData> _dataByPlayer = new Dictionary<nint, MatchPowerUpData>();
        /// <summary>
        /// Weapon id and character recorded by InitPlayer, so DataFor builds the player's data for
        /// their own loadout rather than P1's.
        /// </summary>
        private static readonly Dictionary<nint, (string, CharactersType)> _identity = new Dictionary<nint, (string, CharactersType)>();
        /// <summary>
        /// Devices that GateInput turned off; UngateInput turns them back on.
        /// </summary>
        private static readonly List<InputDevice> _disabled = new List<InputDevice>();
        /// <summary>
        /// Player slots in turn order for the current session.
        /// </summary>
        private static readonly List<int> _order = new List<int>();
        /// <summary>
        /// Requests withheld from players who were down, keyed by slot; Safety gives them back once
        /// that player stands.
        /// </summary>
        private static readonly Dictionary<int, List<PowerUpRequest>> _owed = new Dictionary<int, List<PowerUpRequest>>();
        /// <summary>
        /// Slot that Safety reopened the panel for; OpenPopup consumes it and builds a one-player
        /// order.
        /// </summary>
        private static int _forcedPlayer = -1;
        /// <summary>
        /// Stat-only choice per slot. Key 0 is P1's and is dropped on each match start, while keys
        /// above 0 last until ForgetExtrasSkipSkills.
        /// </summary>
        private static readonly Dictionary<int, bool> _skipSkills = new Dictionary<int, bool>();
        private static readonly List<LevelUpPanelReplaceableSkillItem> _allReplaceable = new List<LevelUpPanelReplaceableSkillItem>();
        private static readonly List<UnityEngine.GameObject> _hiddenReplaceable = new List<UnityEngine.GameObject>();
        private static readonly List<LevelUpPanelItem> _allCards = new List<LevelUpPanelItem>();
        private static int _lastCardCount = -1;
        /// <summary>
        /// Requests pulled out of the queue for a titan round, returned later by GiveBackSetAside.
        /// </summary>
        private static readonly List<PowerUpRequest> _setAside = new List<PowerUpRequest>();
        /// <summary>
        /// Starts at -100 so PlayersStillComing is false before any match has started.
        /// </summary>
        private static float _matchStartedAt = -100f;
        /// <summary>
        /// Unscaled time a queued titan request was first seen with no session running, or -1 when
        /// none is waiting.
        /// </summary>
        private static float _titanSeenAt = -1f;

        /// <summary>
        /// Turn slot for other classes; -1 outside a turn.
        /// </summary>
        internal static int TurnSlot => _turn;

        private static void Info(string msg)
        {
            Plugin.Log.LogInfo("[LevelUp] " + msg);
        }

        /// <summary>
        /// The coop level-up logic applies only with the option on, inside a match, and with at
        /// least two player entities.
        /// </summary>
        private static bool Active()
        {
            return Plugin.CoopLevelUp.Value && CoopInput.InMatch() && GameManagerUtil.PlayerEntities.Count >= 2;
        }

        /// <summary>
        /// Returning false stops the game from opening the panel. The checks run in order: players
        /// still joining, an inactive feature or a running session, a forced hand-over, a titan
        /// round, too few requests, and then a normal batch.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelUpPanelManager), "OpenPopup")]
        private static bool OpenPopup(LevelUpPanelManager __instance)
        {
            try
            {
                // Held while players are still being spawned, so the first batch isn't split
                // before everyone is in.
                if (PlayersStillComing())
                    return false;
                // A running session (_turn >= 0) lets the game reopen as it likes without the
                // order being rebuilt.
                if (!Active() || _turn >= 0)
                    return true;

                Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
                int playerCount = players.Count;
                Il2CppSystem.Collections.Generic.List<PowerUpRequest> requests = __instance.PowerUpRequests;
                int requestCount = requests != null ? requests.Count : 0;

                // Safety has already queued this player's withheld requests, so they are the only
                // one in the order.
                if (_forcedPlayer >= 0)
                {
                    _order.Clear();
                    _order.Add(_forcedPlayer);
                    _forcedPlayer = -1;
                    _picks = 0;
                    return true;
                }
                if (StartTitanRound(requests))
                    return true;
                // Waits until there is one level per player; with 3 players and 2 queued requests
                // the panel stays shut.
                if (requestCount < playerCount)
                    return false;

                // Standing players get turns in slot order. Each downed player takes the last
                // request off the queue into _owed; with 3 players, P2 down and 3 requests, the
                // order is [0, 2] and 2 requests stay queued.
                _order.Clear();
                for (int i = 0; i < playerCount; i++)
                {
                    if (CoopPlayers.IsStanding(players[i]))
                    {
                        _order.Add(i);
                    }
                    else if (requests != null && requests.Count > 0)
                    {
                        PowerUpRequest last = requests[requests.Count - 1];
                        requests.RemoveAt(requests.Count - 1);
                        if (!_owed.TryGetValue(i, out List<PowerUpRequest> owed))
                            _owed[i] = owed = new List<PowerUpRequest>();
                        owed.Add(last);
                    }
                }
                // Everyone is down, so every request has moved to _owed and nothing is shown.
                if (_order.Count == 0)
                    return false;

                RotateLevels(requests, _order.Count);
                _picks = 0;
                return true;
            }
            catch (Exception e)
            {
                // On an error the game opens the panel normally, without a coop order.
                Plugin.Log.LogError("[LevelUp] OpenPopup: " + e);
                return true;
            }
        }

        /// <summary>
        /// Rotates the first m requests left by _batch % m, so successive batches hand the levels
        /// out from a different starting point; requests past m are untouched. Example: m = 3,
        /// shift 1, [a, b, c, d] becomes [b, c, a, d]. It needs at least two turns and m requests.
        /// </summary>
        private static void RotateLevels(Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs, int m)
        {
            if (reqs == null || m < 2 || reqs.Count < m)
                return;

            int shift = _batch++ % m;
            for (int i = 0; i < shift; i++)
            {
                PowerUpRequest first = reqs[0];
                reqs.RemoveAt(0);
                reqs.Insert(m - 1, first);
            }

            var levels = new List<string>();
            for (int i = 0; i < m; i++)
                levels.Add(reqs[i].PlayerLevel.ToString());
            Info($"batch {_batch}: levels in turn order {string.Join(", ", levels)}.");
        }

        /// <summary>
        /// Counts a pick only during a coop turn; the next SetupPopup reads the count to pick the
        /// next player.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelUpPanelManager), "OnOptionSelected")]
        private static void OptionSelected(PowerUpData powerUpCollected)
        {
            if (_turn < 0)
                return;
            Info($"P{_turn + 1} picked {powerUpCollected?.Id}.");
            _picks++;
        }

        /// <summary>
        /// Runs before every offer build and chooses whose turn it is from _order and _picks. An
        /// empty order falls back to every slot. Exceptions are logged so the game's own build
        /// still runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelUpPanelManager), "SetupPopup")]
        private static void SetupPopup(LevelUpPanelManager __instance, ref bool ignoreSkills)
        {
            try
            {
                if (!Active())
                    return;

                if (_order.Count == 0)
                {
                    for (int i = 0; i < GameManagerUtil.PlayerEntities.Count; i++)
                        _order.Add(i);
                }
                int turn = _order[_picks % _order.Count];
                bool newTurn = turn != _turn;

                // On the first turn of a session, saves P1's panel setting once, before any swap
                // overwrites it.
                if (_turn < 0 && !_skipSkills.ContainsKey(0))
                    _skipSkills[0] = __instance.IgnoreActiveSkills;
                // On a rebuild for the same player, a panel flag that differs from what was
                // applied is kept as that player's own choice.
                if (!newTurn && _turn >= 0 && _appliedSkip.HasValue && __instance.IgnoreActiveSkills != _appliedSkip.Value)
                {
                    _skipSkills[turn] = __instance.IgnoreActiveSkills;
                    Info($"P{turn + 1} only stat power-ups: {__instance.IgnoreActiveSkills}.");
                }

                ApplyTurn(__instance, turn);
                // Read before SetSkipSkills overwrites the panel flag with the player's saved
                // choice.
                bool panelSkip = __instance.IgnoreActiveSkills;
                bool skip = _skipSkills.TryGetValue(turn, out bool saved) && saved;
                SetSkipSkills(__instance, skip);
                _appliedSkip = skip;
                // The argument is replaced only when it matches the panel's flag, meaning the
                // caller passed the panel's setting along. A different value, such as the retry's
                // true, stays. Example: panel false, argument false, saved true gives true.
                if (ignoreSkills == panelSkip)
                    ignoreSkills = skip;
                if (newTurn)
                    LogTurn(__instance, turn, ignoreSkills);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LevelUp] SetupPopup: " + e);
            }
        }

        /// <summary>
        /// Counts each option card set up; used by RetryWithoutSkills to detect a rebuild that
        /// showed cards.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelUpPanelItem), "Setup")]
        private static void CardSetUp()
        {
            _cardSetups++;
        }

        /// <summary>
        /// Clones the last replaceable skill item under the same parent and appends it to
        /// _allReplaceable; the list must not be empty. It returns false if the last item is gone
        /// or the clone lacks the component.
        /// </summary>
        private static bool AddReplaceableItem()
        {
            LevelUpPanelReplaceableSkillItem last = _allReplaceable[_allReplaceable.Count - 1];
            if (last == null || last.WasCollected)
                return false;

            UnityEngine.Transform parent = last.transform.parent;
            UnityEngine.GameObject copy = UnityEngine.Object.Instantiate(last.gameObject, parent);
            copy.name = last.gameObject.name + " (coop " + (_allReplaceable.Count + 1) + ")";
            LevelUpPanelReplaceableSkillItem item = copy.GetComponent<LevelUpPanelReplaceableSkillItem>();
            if (item == null)
            {
                UnityEngine.Object.Destroy(copy);
                return false;
            }

            // Without a layout group, the copy is placed one step past the last item, using the
            // step between the last two. For example, positions (0,-100) and (0,-200) put the copy
            // at (0,-300).
            bool hasLayout = parent != null && parent.GetComponent<UnityEngine.UI.LayoutGroup>() != null;
            if (!hasLayout && _allReplaceable.Count >= 2)
            {
                UnityEngine.RectTransform before = _allReplaceable[_allReplaceable.Count - 2].GetComponent<UnityEngine.RectTransform>();
                UnityEngine.RectTransform lastRect = last.GetComponent<UnityEngine.RectTransform>();
                UnityEngine.RectTransform copyRect = copy.GetComponent<UnityEngine.RectTransform>();
                if (before != null && lastRect != null && copyRect != null)
                    copyRect.anchoredPosition = lastRect.anchoredPosition + (lastRect.anchoredPosition - before.anchoredPosition);
            }

            _allReplaceable.Add(item);
            Info($"replace items: added item {_allReplaceable.Count} for a player with more skill slots than P1 (layout group {hasLayout}).");
            return true;
        }

        /// <summary>
        /// Handles a SetupPopup exception unless the mod itself made the call or the feature is
        /// off; returning null suppresses the exception. A build that included skills is marked for
        /// a stat-only retry on the next panel update. A build that already ignored skills skips
        /// this player's pick.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(LevelUpPanelManager), "SetupPopup")]
        private static Exception SetupPopupFailed(Exception __exception, LevelUpPanelManager __instance, bool ignoreSkills, bool reroll)
        {
            if (__exception == null || _recovering || !Active())
                return __exception;

            int turn = _turn;
            int skills = -1;
            try
            {
                // Only read for the warning; any failure leaves -1.
                skills = __instance.PlayerEntity?._playerSkillSlots?.Slots?.Count ?? -1;
            }
            catch
            {
            }

            Plugin.Log.LogWarning($"[LevelUp] SetupPopup failed for P{turn + 1} (ignoreSkills={ignoreSkills}, reroll={reroll}, skills={skills}, "
                + $"replace items {__instance.ReplaceableSkillItems?.Count} of {_allReplaceable.Count}, "
                + $"requests={__instance.PowerUpRequests?.Count}, offers={__instance.PowerUpList?.Count}): "
                + __exception.Message.Split('\n')[0]);

            if (!ignoreSkills)
            {
                _retryPending = true;
                return null;
            }
            SkipPick(__instance, turn);
            return null;
        }

        /// <summary>
        /// Rebuilds the offers with skills ignored. _recovering makes the finalizer hand any
        /// exception back here. The rebuild counts as a success only if it threw nothing and at
        /// least one card was set up; otherwise the pick is skipped.
        /// </summary>
        private static void RetryWithoutSkills(LevelUpPanelManager panel)
        {
            _retryPending = false;
            int turn = _turn;
            int setupsBefore = _cardSetups;
            bool failed = false;
            _recovering = true;
            try
            {
                panel.SetupPopup(true, false, false);
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("[LevelUp] retry without skills failed: " + e.Message);
            }
            finally
            {
                _recovering = false;
            }

            if (!failed && _cardSetups > setupsBefore)
            {
                Info($"P{turn + 1}: offers rebuilt with stat power-ups only.");
                return;
            }
            if (!failed)
                Info($"P{turn + 1}: the retry showed no cards.");
            SkipPick(panel, turn);
        }

        /// <summary>
        /// Drops the front request and counts it as a pick so the turn moves on. It then builds the
        /// next player's offers, or, when none remain or that build throws, closes the panel and
        /// ends the session. _recovering covers the nested SetupPopup call.
        /// </summary>
        private static void SkipPick(LevelUpPanelManager panel, int slot)
        {
            _recovering = true;
            try
            {
                Il2CppSystem.Collections.Generic.List<PowerUpRequest> requests = panel.PowerUpRequests;
                if (requests != null && requests.Count > 0)
                    requests.RemoveAt(0);
                _picks++;
                Info($"P{slot + 1}: pick skipped (no offers could be built).");

                if (requests != null && requests.Count > 0)
                {
                    try
                    {
                        panel.SetupPopup(false, false, false);
                        return;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[LevelUp] next player's offers failed: " + e.Message);
                    }
                }
                try
                {
                    panel.ForceClosePopUp();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[LevelUp] closing the panel: " + e.Message);
                }
                Restore(panel);
            }
            finally
            {
                _recovering = false;
            }
        }

        /// <summary>
        /// Stores the toggle as the current turn's choice, or as P1's outside a turn.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelUpPanelManager), "OnToggleIgnoreActiveSkills")]
        private static void ToggledSkipSkills(LevelUpPanelManager __instance)
        {
            if (!Active())
                return;
            int slot = _turn >= 0 ? _turn : 0;
            _skipSkills[slot] = __instance.IgnoreActiveSkills;
            Info($"P{slot + 1} only stat power-ups: {__instance.IgnoreActiveSkills}.");
        }

        /// <summary>
        /// Sets the flag and moves the toggle with SetIsOnWithoutNotify, which skips the toggle's
        /// value-changed listeners. A missing or failing toggle is ignored.
        /// </summary>
        private static void SetSkipSkills(LevelUpPanelManager panel, bool on)
        {
            panel.IgnoreActiveSkills = on;
            try
            {
                panel.IgnoreActiveSkillsToggle?.SetIsOnWithoutNotify(on);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs one diagnostic line per new turn. Each read is guarded on its own, and -99 marks a
        /// value that couldn't be read; the game's card count is logged as 3 plus the card change.
        /// </summary>
        private static void LogTurn(LevelUpPanelManager panel, int turn, bool ignoreSkills)
        {
            try
            {
                int skills = panel.PlayerEntity?._playerSkillSlots?.Slots?.Count ?? -1;
                bool full = false;
                try
                {
                    full = panel.IsFullOfSkills();
                }
                catch
                {
                }
                int cardChange = -99;
                int slotChange = -99;
                try
                {
                    cardChange = panel.PlayerEntity?._inventory?.InventoryData?.PowerUpSlotChange ?? -99;
                }
                catch
                {
                }
                try
                {
                    slotChange = panel.PlayerEntity?._runes?.ChangeNumberOfSkillSlots ?? -99;
                }
                catch
                {
                }
                Info($"P{turn + 1} turn: skills={skills}, full={full}, only stats={panel.IgnoreActiveSkills}, ignoreSkills={ignoreSkills}, "
                    + $"card change {cardChange} (game's cards {3 + cardChange}), skill slot change {slotChange}.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Outside a turn, this only clears a stale retry flag. During a turn it keeps a titan
        /// round titan-only, runs a pending retry while requests remain, and ends the session when
        /// the queue is empty or the match is left.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelUpPanelManager), "OnUpdate")]
        private static void PanelUpdate(LevelUpPanelManager __instance)
        {
            if (_turn < 0)
            {
                _retryPending = false;
                return;
            }
            try
            {
                if (_titanRound)
                    KeepRoundTitanOnly(__instance);
                if (_retryPending && (__instance.PowerUpRequests?.Count ?? 0) > 0)
                    RetryWithoutSkills(__instance);
                if ((__instance.PowerUpRequests?.Count ?? 0) == 0 || !CoopInput.InMatch())
                    Restore(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LevelUp] OnUpdate: " + e);
            }
        }

        /// <summary>
        /// Points the game and panel at the player in the given slot, which must be within
        /// PlayerEntities. Turn 0 uses P1's saved data, and other slots get their own data from
        /// DataFor.
        /// </summary>
        private static void ApplyTurn(LevelUpPanelManager panel, int turn)
        {
            Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
            GameData gameData = GameManagerUtil.GameData;
            Entity player = players[turn];
            if (gameData == null || player == null)
                return;

            // The check runs before _turn is set below, so P1's data is captured only when a
            // session starts.
            if (_turn < 0)
                _p1Data = gameData.PowerUpData;
            MatchPowerUpData data = turn == 0 ? _p1Data : DataFor(player);
            if (data != null)
                gameData.PowerUpData = data;

            // PlayerIndex is changed only when GameData's player list holds this same entity at
            // that slot; otherwise it keeps its value.
            if (gameData.Players != null && turn < gameData.Players.Count && gameData.Players[turn] != null
                && gameData.Players[turn].Pointer == player.Pointer)
                gameData.PlayerIndex = turn;

            panel.PlayerEntity = player;
            _turn = turn;
            FitReplaceableItems(panel, player);
            FitOptionCards(panel, player);
            GateInput(turn);
        }

        /// <summary>
        /// Copies the panel's full card list before AdjustPowerUpSelectableOptions cuts it. Nothing
        /// is copied when the same list was already captured with at least as many cards.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelUpPanelManager), "AdjustPowerUpSelectableOptions")]
        private static void SnapshotCards(LevelUpPanelManager __instance)
        {
            if (_fitting)
                return;
            try
            {
                Il2CppSystem.Collections.Generic.List<LevelUpPanelItem> cards = __instance.Items;
                if (cards == null || (_cardsOf == cards.Pointer && _allCards.Count >= cards.Count))
                    return;

                _cardsOf = cards.Pointer;
                _allCards.Clear();
                for (int i = 0; i < cards.Count; i++)
                    _allCards.Add(cards[i]);
                Info($"option cards: {_allCards.Count} before the game's cut for P1's runes.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LevelUp] option cards snapshot: " + e.Message);
            }
        }

        private static bool IsTitan(PowerUpRequest r)
        {
            return ((int)r.SpecialSource & TitanSources) != 0;
        }

        /// <summary>
        /// Index of the first titan request, or -1 for none or a null list.
        /// </summary>
        private static int TitanIndex(Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs)
        {
            for (int i = 0; reqs != null && i < reqs.Count; i++)
            {
                if (IsTitan(reqs[i]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Turns the queue into one titan pick per standing player. Other requests move to
        /// _setAside, and each downed player gets the titan request in _owed. Example: 3 players
        /// with P3 down and [level, titan, level] give the queue [titan, titan], order [0, 1] and
        /// two set aside. With nobody standing the queue is left as it is and false is returned.
        /// </summary>
        private static bool StartTitanRound(Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs)
        {
            if (!Plugin.TitanCardForEachPlayer.Value)
                return false;
            int titanIndex = TitanIndex(reqs);
            if (titanIndex < 0)
                return false;

            Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
            PowerUpRequest titan = reqs[titanIndex];
            var standing = new List<int>();
            for (int i = 0; i < players.Count; i++)
            {
                if (CoopPlayers.IsStanding(players[i]))
                    standing.Add(i);
            }
            if (standing.Count == 0)
                return false;

            for (int i = 0; i < reqs.Count; i++)
            {
                if (i != titanIndex)
                    _setAside.Add(reqs[i]);
            }
            reqs.Clear();
            _order.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                if (standing.Contains(i))
                {
                    _order.Add(i);
                    reqs.Add(titan);
                }
                else
                {
                    if (!_owed.TryGetValue(i, out List<PowerUpRequest> owed))
                        _owed[i] = owed = new List<PowerUpRequest>();
                    owed.Add(titan);
                }
            }
            _picks = 0;
            _titanRound = true;
            Info($"titan card ({titan.SpecialSource}): one pick each for P{string.Join(", P", standing.ConvertAll(i => i + 1))}; {_setAside.Count} other request(s) set aside.");
            return true;
        }

        /// <summary>
        /// Walks backwards so each RemoveAt leaves the indices still to be checked unchanged.
        /// </summary>
        private static void KeepRoundTitanOnly(LevelUpPanelManager panel)
        {
            Il2CppSystem.Collections.Generic.List<PowerUpRequest> requests = panel.PowerUpRequests;
            for (int i = (requests != null ? requests.Count : 0) - 1; i >= 0; i--)
            {
                if (!IsTitan(requests[i]))
                {
                    _setAside.Add(requests[i]);
                    requests.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Appends the set-aside requests to the end of the queue, but only between sessions and
        /// once _setAsideBackAt has passed.
        /// </summary>
        private static void GiveBackSetAside(LevelUpPanelManager panel)
        {
            if (_setAside.Count == 0 || _turn >= 0 || UnityEngine.Time.unscaledTime < _setAsideBackAt)
                return;
            Il2CppSystem.Collections.Generic.List<PowerUpRequest> requests = panel?.PowerUpRequests;
            if (requests == null)
                return;
            foreach (PowerUpRequest request in _setAside)
                requests.Add(request);
            Info($"{_setAside.Count} set-aside request(s) back in the queue.");
            _setAside.Clear();
        }

        /// <summary>
        /// Prefix on StartMatch: starts the window in which PlayersStillComing can hold the panel.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManagerUtil), "StartMatch")]
        private static void MatchStarting()
        {
            _matchStartedAt = UnityEngine.Time.unscaledTime;
        }

        /// <summary>
        /// True for 10 unscaled seconds after a match start while fewer entities exist than the
        /// smaller of the coop player count and 4. Example: count 3, two entities 4 s in gives
        /// true.
        /// </summary>
        private static bool PlayersStillComing()
        {
            return Plugin.CoopLevelUp.Value && CoopPlayers.CoopEnabled
                && UnityEngine.Time.unscaledTime - _matchStartedAt < 10f
                && GameManagerUtil.PlayerEntities.Count < Math.Min(CoopPlayers.Count, 4);
        }

        /// <summary>
        /// Gives a player the power-ups for their weapon's main and offhand skills in their own
        /// data. The identity is recorded first because DataFor caches the data on its first call
        /// for this entity. A skill the entity already has is only slotted and marked collected;
        /// otherwise the power-up is applied under the player's context.
        /// </summary>
        internal static void InitPlayer(Entity player, int index, string weaponId = null, CharactersType? characterId = null)
        {
            try
            {
                if (_p1Data == null)
                    _p1Data = GameManagerUtil.PowerUpData;
                if (weaponId != null && characterId.HasValue)
                    _identity[player.Pointer] = (weaponId, characterId.Value);

                MatchPowerUpData data = DataFor(player);
                // The weapon falls back to P1's when the player's data has none.
                WeaponDefinition weapon = data?.WeaponDefinition ?? _p1Data?.WeaponDefinition;
                if (data == null || weapon == null)
                    return;

                Il2CppSystem.Collections.Generic.List<Skill> skills = player._skillCaster?.Skills;
                Il2CppSystem.Collections.Generic.List<Skill> slots = player._playerSkillSlots?.Slots;
                foreach (string id in new[] { weapon.MainSkillId, weapon.OffhandSkillId })
                {
                    if (string.IsNullOrEmpty(id))
                        continue;

                    PowerUpData powerUp = null;
                    try
                    {
                        powerUp = data.GetPowerUpDataById(id);
                    }
                    catch
                    {
                    }

                    Skill skill = null;
                    for (int i = 0; skills != null && i < skills.Count; i++)
                    {
                        if (string.Equals(skills[i]?.SkillName, id, StringComparison.OrdinalIgnoreCase))
                        {
                            skill = skills[i];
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
                        if (!slotted && slots != null)
                            slots.Add(skill);
                        if (powerUp != null)
                            data.ProcessPowerUpCollected(powerUp);
                    }
                    else if (powerUp != null)
                    {
                        WithContext(player, index, data, () =>
                        {
                            PowerUpUtil.Apply(powerUp, player, true);
                            data.ProcessPowerUpCollected(powerUp);
                        });
                    }
                    else
                    {
                        Info($"P{index + 1}: power-up '{id}' not found.");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LevelUp] InitPlayer: " + e);
            }
        }

        /// <summary>
        /// Applies one power-up by id to the player under their own data and PlayerIndex. It
        /// returns false for missing data, an empty id, or an id the data can't find.
        /// </summary>
        internal static bool ReapplyPowerUp(Entity player, int index, string id)
        {
            MatchPowerUpData data = DataFor(player);
            if (data == null || string.IsNullOrEmpty(id))
                return false;

            PowerUpData powerUp = null;
            try
            {
                powerUp = data.GetPowerUpDataById(id);
            }
            catch
            {
            }
            if (powerUp == null)
                return false;

            WithContext(player, index, data, () =>
            {
                PowerUpUtil.Apply(powerUp, player, true);
                data.ProcessPowerUpCollected(powerUp);
            });
            return true;
        }

        /// <summary>
        /// Keys are copied first because removing from a Dictionary while enumerating it throws.
        /// Slot 0's choice stays.
        /// </summary>
        internal static void ForgetExtrasSkipSkills()
        {
            foreach (int key in new List<int>(_skipSkills.Keys))
            {
                if (key > 0)
                    _skipSkills.Remove(key);
            }
        }

        /// <summary>
        /// Formats the choices for slots above 0 as "P2=True, P3=False", or "none".
        /// </summary>
        internal static string ExtrasSkipSkills()
        {
            var parts = new List<string>();
            foreach (KeyValuePair<int, bool> entry in _skipSkills)
            {
                if (entry.Key > 0)
                    parts.Add($"P{entry.Key + 1}={entry.Value}");
            }
            if (parts.Count <= 0)
                return "none";
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Reads only data that already exists, without creating any, and returns null when there
        /// is none; null ids are skipped.
        /// </summary>
        internal static List<string> BanishedOf(Entity player)
        {
            if (player == null || !_dataByPlayer.TryGetValue(player.Pointer, out MatchPowerUpData data))
                return null;
            Il2CppSystem.Collections.Generic.List<PowerUpData> banished = data?.BanishedCollection;
            if (banished == null)
                return null;

            var ids = new List<string>(banished.Count);
            for (int i = 0; i < banished.Count; i++)
            {
                string id = banished[i]?.Id;
                if (id != null)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Banishes each listed id the player hasn't already banished, under their context, and
        /// returns how many succeeded. Repeated ids count once because each success is added to the
        /// set, and ids that fail are skipped.
        /// </summary>
        internal static int Rebanish(Entity player, int index, List<string> ids)
        {
            MatchPowerUpData data = DataFor(player);
            if (data == null || ids == null)
                return 0;

            int done = 0;
            var already = new HashSet<string>(BanishedOf(player) ?? new List<string>());
            WithContext(player, index, data, () =>
            {
                foreach (string id in ids)
                {
                    if (already.Contains(id))
                        continue;
                    PowerUpData powerUp = null;
                    try
                    {
                        powerUp = data.GetPowerUpDataById(id);
                    }
                    catch
                    {
                    }
                    if (powerUp == null)
                        continue;
                    try
                    {
                        data.BanishPowerUp(powerUp);
                        done++;
                        already.Add(id);
                    }
                    catch
                    {
                    }
                }
            });
            return done;
        }

        /// <summary>
        /// Swaps in the player's data and, when GameData lists this entity at index, their
        /// PlayerIndex. It runs the action and restores both in finally, even if the action throws.
        /// </summary>
        private static void WithContext(Entity player, int index, MatchPowerUpData data, Action action)
        {
            GameData gameData = GameManagerUtil.GameData;
            MatchPowerUpData previousData = gameData?.PowerUpData;
            int previousIndex = gameData?.PlayerIndex ?? 0;
            try
            {
                if (gameData != null)
                {
                    gameData.PowerUpData = data;
                    if (gameData.Players != null && index < gameData.Players.Count)
                    {
                        Entity listed = gameData.Players[index];
                        // The cast to object makes this a plain reference null check, bypassing
                        // any overloaded == on the entity type.
                        nint? listedPointer = (object)listed == null ? (nint?)null : listed.Pointer;
                        if (listedPointer == player.Pointer)
                            gameData.PlayerIndex = index;
                    }
                }
                action();
            }
            finally
            {
                if (gameData != null)
                {
                    gameData.PowerUpData = previousData;
                    gameData.PlayerIndex = previousIndex;
                }
            }
        }

        /// <summary>
        /// Looks up cached data first. For P1 during a turn it returns the saved _p1Data, since
        /// GameData then holds another player's data. In every other case it returns GameData's
        /// current data.
        /// </summary>
        internal static MatchPowerUpData PowerUpDataOf(Entity player)
        {
            if (player == null)
                return null;
            if (_dataByPlayer.TryGetValue(player.Pointer, out MatchPowerUpData data) && data != null)
                return data;

            Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
            if (players.Count > 0 && players[0].Pointer == player.Pointer)
            {
                if (_turn < 0 || _p1Data == null)
                    return GameManagerUtil.PowerUpData;
                return _p1Data;
            }
            return GameManagerUtil.PowerUpData;
        }

        /// <summary>
        /// Creates and caches data on first use, using the recorded identity or else P1's weapon
        /// and character. A failure returns null and caches nothing, so the next call tries again.
        /// </summary>
        private static MatchPowerUpData DataFor(Entity player)
        {
            if (_dataByPlayer.TryGetValue(player.Pointer, out MatchPowerUpData data) && data != null)
                return data;
            try
            {
                string weaponId = _p1Data?.WeaponDefinition?.WeaponId;
                CharactersType character = _p1Data != null ? _p1Data.CharacterId : default;
                if (_identity.TryGetValue(player.Pointer, out (string, CharactersType) identity))
                {
                    weaponId = identity.Item1;
                    character = identity.Item2;
                }
                data = new MatchPowerUpData(player, weaponId, character);
                _dataByPlayer[player.Pointer] = data;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LevelUp] creating MatchPowerUpData: " + e);
                data = null;
            }
            return data;
        }

        /// <summary>
        /// Ends a session by putting back P1's data, index 0, panel entity, replaceable items and
        /// stat-only setting. It clears the turn state and re-enables input. Ending a titan round
        /// also lets set-aside requests return 0.5 s later.
        /// </summary>
        private static void Restore(LevelUpPanelManager panel)
        {
            GameData gameData = GameManagerUtil.GameData;
            if (gameData != null)
            {
                if (_p1Data != null)
                    gameData.PowerUpData = _p1Data;
                gameData.PlayerIndex = 0;
            }
            if (panel != null && GameManagerUtil.PlayerEntities.Count > 0)
            {
                panel.PlayerEntity = GameManagerUtil.PlayerEntities[0];
                FitReplaceableItems(panel, panel.PlayerEntity);
            }
            if (panel != null && _skipSkills.TryGetValue(0, out bool skip))
                SetSkipSkills(panel, skip);

            _turn = -1;
            _picks = 0;
            _order.Clear();
            _appliedSkip = null;
            if (_titanRound)
            {
                _titanRound = false;
                _setAsideBackAt = UnityEngine.Time.unscaledTime + 0.5f;
            }
            UngateInput();
        }

        /// <summary>
        /// Releases any previous gate first, then with split gamepads on disables every device but
        /// the turn player's, recording them in _disabled.
        /// </summary>
        private static void GateInput(int turn)
        {
            UngateInput();
            if (!Plugin.SplitGamepads.Value)
                return;
            CoopInput.DisableAllBut(turn, true, _disabled);
        }

        private static void UngateInput()
        {
            CoopInput.EnableAgain(_disabled);
        }

        /// <summary>
        /// Postfix on StartMatch that clears per-match state; stat-only choices for slots above 0
        /// and the rotation counter carry over.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameManagerUtil), "StartMatch")]
        private static void ResetForMatch()
        {
            _dataByPlayer.Clear();
            _identity.Clear();
            _p1Data = null;
            _turn = -1;
            _picks = 0;
            _order.Clear();
            _owed.Clear();
            _setAside.Clear();
            _skipSkills.Remove(0);
            _forcedPlayer = -1;
            _titanRound = false;
            UngateInput();
        }

        /// <summary>
        /// Runs every game loop frame. It releases input left gated outside a match. Between
        /// sessions it hands withheld picks to a standing player once the queue is empty, reopening
        /// the panel for them alone, and at most one such hand-over happens per frame. Otherwise it
        /// returns set-aside requests and checks for a waiting titan round.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameLoop), "Update")]
        private static void Safety()
        {
            if (_disabled.Count > 0 && !CoopInput.InMatch())
            {
                UngateInput();
                _turn = -1;
            }
            if (_turn >= 0 || !Active())
                return;

            try
            {
                LevelUpPanelManager panel = GameManagerUtil.GameplayUIManager?.LevelUpPanel;
                Il2CppSystem.Collections.Generic.List<PowerUpRequest> requests = panel?.PowerUpRequests;
                if (requests == null)
                    return;

                if (_owed.Count > 0 && requests.Count == 0)
                {
                    Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
                    foreach (KeyValuePair<int, List<PowerUpRequest>> entry in _owed)
                    {
                        if (entry.Key < players.Count && entry.Value.Count != 0 && CoopPlayers.IsStanding(players[entry.Key]))
                        {
                            foreach (PowerUpRequest request in entry.Value)
                                requests.Add(request);
                            entry.Value.Clear();
                            _forcedPlayer = entry.Key;
                            panel.OpenPopup();
                            return;
                        }
                    }
                }
                GiveBackSetAside(panel);
                OpenTitanRound(panel, requests);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LevelUp] handing over a saved pick: " + e);
                // Clears the forced slot so a failed hand-over doesn't steer the next opening.
                _forcedPlayer = -1;
            }
        }

        /// <summary>
        /// Opens the panel for a queued titan request once it has waited 2 unscaled seconds. The
        /// game must be unpaused, out of cutscenes, not adding players, showing gameplay UI, and
        /// the panel not already fully visible. OpenPopup then starts the round through
        /// StartTitanRound.
        /// </summary>
        private static void OpenTitanRound(LevelUpPanelManager panel, Il2CppSystem.Collections.Generic.List<PowerUpRequest> reqs)
        {
            if (!Plugin.TitanCardForEachPlayer.Value || TitanIndex(reqs) < 0)
            {
                // With no titan request waiting, the timer is cleared so the next one waits its
                // full time.
                _titanSeenAt = -1f;
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            if (_titanSeenAt < 0f)
                _titanSeenAt = now;
            if (now - _titanSeenAt < 2f || UnityEngine.Time.timeScale <= 0f || CoopInput.InCutscene() || PlayersStillComing())
                return;

            GameplayUIManager ui = GameManagerUtil.GameplayUIManager;
            if (ui == null || ui.ForceHideGameplayElements)
                return;
            GameSmithing.UIDeltaTimeAnimationGroup animation = panel.PowerUpAnimation;
            if (animation != null && animation.TargetVisibility >= 1f)
                return;

            _titanSeenAt = -1f;
            Info("titan card waiting: opening its round.");
            panel.OpenPopup();
        }
    }
}
