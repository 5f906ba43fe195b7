/*
 * Keeps host and client on the same map when a portal is taken, by wrapping the game's portal code
 * with prefix and postfix hooks. On the host, OnPortalPrefix turns on capturing, OnMapDrawn
 * records the map drawn while it is on, and OnPortalPostfix sends that map in a transition
 * message. On the client, OnPortalTransition stores a pending follow that TryPending retries from
 * Tick until the portal objective exists; ClientFollow then replays the game's portal with
 * FromNetwork set and loads the host's map, or takes the Home portal if the map can't be loaded.
 * Client portal walks go the other way: AskHost sends a request, and OnPortalRequest stores a
 * pending request that ends in HostEnter. Both directions share one set of pending fields, so only
 * one follow or request is outstanding at a time, and it is dropped after FollowTimeout.
 */
using System;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Life;
using SoulstoneCoop.Loot;
using SoulstoneCoop.Net;
using SoulstoneCoop.Summons;
using SoulstoneCoop.Ui;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop.Lobby
{
    /// <summary>
    /// Keeps the players of a run on the same map when a portal is taken. Scene changes are host-driven:
    /// <list type="bullet">
    ///   <item>host enters a portal -> a portal transition message names the next map and the client follows;</item>
    ///   <item>client walks into a portal -> a portal request tells the host, which enters it, so the client is pulled along.</item>
    /// </list>
    /// A client that can't follow (unknown map or scene) takes the Home portal instead.
    /// </summary>
    public static class PortalSync
    {
        /// <summary>
        /// Unscaled seconds that a pending follow or request keeps retrying in Tick before GiveUp
        /// drops it.
        /// </summary>
        private const float FollowTimeout = 30f;
        /// <summary>
        /// AskHost ignores calls within 1.5 unscaled seconds of the last request, so a client that
        /// keeps touching a portal sends at most one request per interval.
        /// </summary>
        private const float RequestInterval = 1.5f;
        private const float NextStageDelay = 2f;
        /// <summary>
        /// Both ids are the first byte of their packet: a transition carries a kind byte and a map
        /// string, and a request carries only the kind byte.
        /// </summary>
        private const byte MsgPortalTransition = 90;
        private const byte MsgPortalRequest = 91;
        /// <summary>
        /// Compared with Global.SelectedGameMode so the debug hotkey only runs in that mode.
        /// </summary>
        private const GameModes SurvivorsMode = 0;

        /// <summary>
        /// Set while the client replays the game's portal code to follow the host, so the portal prefix lets it run.
        /// </summary>
        internal static bool FromNetwork;

        /// <summary>
        /// True from a host's prefix to its postfix, so OnMapDrawn records only maps drawn during
        /// that portal call; cleared by the postfix and by OnLocalSceneGone.
        /// </summary>
        private static bool _capturing;
        private static string _drawnMap;
        /// <summary>
        /// A value above zero means a follow or request is pending, and Tick counts it down; the
        /// fields below describe that one pending action, and _pendingIsRequest is true when the
        /// host is serving a client request rather than the client following the host.
        /// </summary>
        private static float _pendingTimer;
        private static PortalKind _pendingKind;
        private static string _pendingMap;
        private static bool _pendingIsRequest;

        // The quest portal's destination, set by the quest sync.
        internal static string QuestMap;

        /// <summary>
        /// Key state from the previous frame, used to fire the hotkey only on the frame F5 goes
        /// down.
        /// </summary>
        private static bool _prevF5;
        /// <summary>
        /// Starts at -10 so the first request is never throttled.
        /// </summary>
        private static float _lastRequestTime = -10f;

        /// <summary>
        /// Returns whether the game's own portal code may run, and reports through wasCompleted
        /// whether the portal objective was already done; a missing objective counts as done, so
        /// the postfix then does nothing.
        /// </summary>
        internal static bool OnPortalPrefix(PortalKind kind, out bool wasCompleted)
        {
            SimpleObjective objective = GameManagerUtil.GameData?.EnterPortalObjective;
            wasCompleted = objective == null || objective.Completed;
            // Checked first, so a portal the client replays to follow the host always runs.
            if (FromNetwork)
                return true;

            // Without a connection a host still captures the drawn map, because the postfix
            // reports it to RunSync before checking the connection.
            if (!CoopSession.Connected)
            {
                if (NetworkManager.Role == NetRole.Host)
                {
                    _capturing = true;
                    _drawnMap = null;
                }
                return true;
            }

            // A connected client never runs its own portal; it asks the host, but only if no
            // portal has been taken here yet.
            if (NetworkManager.Role == NetRole.Client)
            {
                if (!wasCompleted)
                    AskHost(kind);
                return false;
            }

            if (!wasCompleted)
                CoopLife.PrepareForStageTransition();
            _capturing = true;
            _drawnMap = null;
            return true;
        }

        /// <summary>
        /// Picks the destination by kind: Quest uses QuestMap, BossRush reads the game's boss rush
        /// map, and any other kind uses the map captured by OnMapDrawn. The capture state is read
        /// and cleared before any early return.
        /// </summary>
        internal static void OnPortalPostfix(PortalKind kind, bool wasCompleted)
        {
            bool captured = _capturing;
            _capturing = false;
            string map = kind switch
            {
                PortalKind.Quest => QuestMap,
                PortalKind.BossRush => BossRushMap(),
                _ => _drawnMap,
            };
            _drawnMap = null;

            SimpleObjective objective = GameManagerUtil.GameData?.EnterPortalObjective;
            // Continues only when this call moved the objective from not done to done; for
            // example, wasCompleted false and Completed true goes on, while wasCompleted true
            // means a portal was already taken and returns.
            if (wasCompleted || objective == null || !objective.Completed)
            {
                if (kind == PortalKind.Quest)
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][portal] Quest portal to {map}: the game didn't complete the portal objective (was {wasCompleted}, obj {objective != null}).");
                return;
            }

            // Runs before the connection check, so a host playing alone still reports the new
            // stage.
            if (NetworkManager.Role == NetRole.Host && captured && !string.IsNullOrEmpty(map))
                RunSync.OnHostStageChanged(map);

            if (!CoopSession.Connected)
                return;

            // Only the host's own capture is sent; a client's replayed portal has captured false
            // and only resets pause and starts the transition below.
            if (NetworkManager.Role == NetRole.Host && captured)
            {
                if (string.IsNullOrEmpty(map))
                {
                    Plugin.StaticLog.LogWarning($"[SoulstoneCoop][portal] Host took the {kind} portal but the next map is unknown - partner not told.");
                    CoopSession.Notice(Ui.Loc.Msg("nt.portal_cant_take",
                        new System.ValueTuple<string, object>("portal", Label(kind)),
                        new System.ValueTuple<string, object>("others", CoopSession.OthersLabel)), 6f);
                }
                else
                {
                    // Written in the order OnPortalTransition reads it: id, kind byte, map string.
                    NetDataWriter w = new NetDataWriter();
                    w.Put(MsgPortalTransition);
                    w.Put((byte)kind);
                    w.Put(map);
                    NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                    CoopSession.Notice(Ui.Loc.Msg("nt.portal_going",
                        new System.ValueTuple<string, object>("portal", Label(kind)),
                        new System.ValueTuple<string, object>("others", CoopSession.OthersLabel),
                        new System.ValueTuple<string, object>("map", map)), 5f);
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Host took the {kind} portal: next map {map}, partner told.");
                }
            }

            // Reached by the host after telling the client (or failing to), and by a connected
            // client whose replayed portal completed the objective.
            PauseSync.ResetForRun();
            CoopSession.BeginStageTransition($"{kind} portal");
        }

        internal static void OnMapDrawn(MapDefinition result)
        {
            // Maps drawn outside a portal call are ignored; a null result stores null, which the
            // postfix treats as an unknown map.
            if (!_capturing)
                return;
            _drawnMap = result?.MapId;
        }

        private static SurvivorsBossRoomGameManager BossRoom()
        {
            // Turns a destroyed Unity object into a real null so callers' plain null checks work.
            SurvivorsBossRoomGameManager room = UnityEngine.Object.FindObjectOfType<SurvivorsBossRoomGameManager>();
            return room != null ? room : null;
        }

        internal static bool HasPortalOwner() =>
            GameManagerUtil.GameData?.SurvivorsGameManager != null || BossRoom() != null;

        /// <summary>
        /// Returns false when no survivors manager or boss room is found. Any kind except BossRush
        /// runs the game's endless handler.
        /// </summary>
        internal static bool EnterPortal(PortalKind kind)
        {
            if (kind == PortalKind.Quest)
            {
                // The host enters the quest portal through QuestSync; a client uses the endless
                // handler instead, since ClientFollow loads the host's map itself afterwards.
                if (NetworkManager.Role != NetRole.Client)
                    return QuestSync.EnterHostQuestPortal();
                kind = PortalKind.Endless;
            }

            SurvivorsGameManager sgm = GameManagerUtil.GameData?.SurvivorsGameManager;
            if (sgm != null)
            {
                if (kind == PortalKind.BossRush)
                    sgm.OnPlayerEnterBossRushPortal();
                else
                    sgm.OnPlayerEnterEndlessPortal();
                return true;
            }

            SurvivorsBossRoomGameManager room = BossRoom();
            if (room == null)
                return false;
            if (kind == PortalKind.BossRush)
                room.OnPlayerEnterBossRushPortal();
            else
                room.OnPlayerEnterEndlessPortal();
            return true;
        }

        internal static bool EnterHomePortal()
        {
            // Tried in order: survivors manager, crusade map, boss room; false when none exists.
            SurvivorsGameManager sgm = GameManagerUtil.GameData?.SurvivorsGameManager;
            if (sgm != null)
            {
                sgm.OnPlayerEnterPortal();
                return true;
            }

            CrusadeGameManager crusade = CrusadeSync.Map();
            if (crusade != null)
            {
                crusade.OnPlayerEnterHomePortal();
                return true;
            }

            SurvivorsBossRoomGameManager room = BossRoom();
            if (room == null)
                return false;
            room.OnPlayerEnterPortal();
            return true;
        }

        private static string BossRushMap()
        {
            try
            {
                // Any exception while reading the properties gives null, which the postfix treats
                // as an unknown map.
                return Global.BossRushProperties?.BossRushMapId;
            }
            catch
            {
                return null;
            }
        }

        private static string Label(PortalKind kind) => Ui.Loc.Msg(kind switch
        {
            PortalKind.Quest => "portal.quest",
            PortalKind.BossRush => "portal.challenge",
            _ => "portal.endless",
        });

        internal static void AskHostQuestPortal() => AskHost(PortalKind.Quest);

        private static void AskHost(PortalKind kind)
        {
            // No request while a scene change is already under way.
            if (CoopSession.StageTransition)
                return;
            if (Time.unscaledTime - _lastRequestTime < RequestInterval)
                return;
            _lastRequestTime = Time.unscaledTime;

            NetDataWriter w = new NetDataWriter();
            w.Put(MsgPortalRequest);
            w.Put((byte)kind);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            CoopSession.Notice(Ui.Loc.Msg("nt.portal_calling", new System.ValueTuple<string, object>("portal", Label(kind))), 3f);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Client walked into the {kind} portal: asking the host.");
        }

        public static void OnPortalTransition(NetDataReader r)
        {
            // The map string is read for every kind, so a Restart message reaches
            // RunSync.OnHostRestart with the reader already past it.
            PortalKind kind = (PortalKind)r.GetByte();
            string map = r.GetString();
            if (kind == PortalKind.Restart)
            {
                RunSync.OnHostRestart(r);
                return;
            }
            if (NetworkManager.Role != NetRole.Client)
                return;

            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Client: host took the {kind} portal to {map} (local {CoopSession.LocalPlace}).");
            // Ignored when the client isn't in a match, is already changing scene, or is left
            // alone.
            if (!CoopLife.InMatchNow || CoopSession.StageTransition || CoopLife.LeftAlone)
            {
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][portal] Client: not in a match (or already changing scene) - ignored.");
                return;
            }

            // Starting the transition first makes any repeated transition message fail the
            // StageTransition check above.
            CoopSession.BeginStageTransition($"following the host's {kind} portal");
            _pendingKind = kind;
            _pendingMap = map;
            _pendingIsRequest = false;
            // If the objective isn't there yet, TryPending leaves the timer running and Tick
            // retries each frame for up to 30 seconds.
            _pendingTimer = FollowTimeout;
            TryPending();
        }

        private static void ClientFollow(PortalKind kind, string map, SimpleObjective objective)
        {
            // Any reason from MissingMap sends the client home instead, with the stage transition
            // cancelled first.
            string missing = MissingMap(map, kind);
            if (missing != null)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][portal] Client can't follow to {map}: {Ui.Loc.Plain(missing)}. Taking the Home portal.");
                RunSync.Refuse(Ui.Loc.Msg("nt.cant_follow_home", new System.ValueTuple<string, object>("reason", missing)), missing);
                CoopSession.CancelStageTransition("can't follow");
                try
                {
                    CoopLife.FromNetwork = true;
                    EnterHomePortal();
                }
                finally
                {
                    // Cleared in finally, so the flag is reset even if the Home portal code
                    // throws.
                    CoopLife.FromNetwork = false;
                }
                return;
            }

            CoopLife.PrepareForStageTransition();
            try
            {
                // Lets OnPortalPrefix pass this call through; cleared in finally so a later client
                // walk-in is still blocked.
                FromNetwork = true;
                EnterPortal(kind);
            }
            finally
            {
                FromNetwork = false;
            }

            // Still not done means no portal owner was found or the game's code didn't complete
            // the objective, so nothing is loaded and the transition is cancelled.
            if (!objective.Completed)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][portal] Client: the game's {kind} portal code didn't run.");
                CoopSession.CancelStageTransition("portal didn't run");
                return;
            }

            // The scene loaded is the host's map, given explicitly.
            GameManagerUtil.LoadNextScene(map, NextStageDelay, false);
            CoopSession.Notice(Ui.Loc.Msg("nt.portal_follow", new System.ValueTuple<string, object>("portal", Label(kind))), 5f);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Client followed the host's {kind} portal: LoadNextScene({map}).");
        }

        /// <summary>Why the map can't be loaded here, or null if it can.</summary>
        private static string MissingMap(string map, PortalKind kind)
        {
            // Empty covers the empty string that TryPending passes for a missing map.
            if (string.IsNullOrEmpty(map))
                return Ui.Loc.Msg("why.unknown_map");

            MapCollectionSO mc = Global.MapCollection;
            // Quest maps and a missing collection skip this lookup and are only checked as a
            // loadable scene.
            if (kind != PortalKind.Quest && mc != null && mc.GetMapById(map) == null)
                return Ui.Loc.Msg("why.no_map", new System.ValueTuple<string, object>("map", map));

            if (!Application.CanStreamedLevelBeLoaded(map))
                return Ui.Loc.Msg("why.no_scene", new System.ValueTuple<string, object>("map", map));

            return null;
        }

        public static void OnPortalRequest(NetDataReader r)
        {
            PortalKind kind = (PortalKind)r.GetByte();
            // Only the host acts on requests, and only for the three kinds a client can ask for.
            if (NetworkManager.Role != NetRole.Host)
                return;
            if (kind != PortalKind.Endless && kind != PortalKind.BossRush && kind != PortalKind.Quest)
                return;

            if (!CoopLife.InMatchNow || CoopSession.StageTransition || CoopLife.LeftAlone)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Host: client asked for the {kind} portal - ignored (not in a match or already changing scene).");
                return;
            }
            // A request already pending wins; a second one is dropped rather than replacing it.
            if (_pendingTimer > 0f && _pendingIsRequest)
                return;

            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Host: client asked for the {kind} portal.");
            _pendingKind = kind;
            _pendingMap = null;
            _pendingIsRequest = true;
            _pendingTimer = FollowTimeout;
            TryPending();
        }

        private static void HostEnter(PortalKind kind, string why)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Host enters the {kind} portal ({why}).");
            if (!EnterPortal(kind))
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][portal] Host: no scene manager with portals here.");
        }

        /// <summary>
        /// Attempts the pending action once the portal objective exists; until then it returns with
        /// the timer still running so Tick calls it again.
        /// </summary>
        private static void TryPending()
        {
            GameData gd = GameManagerUtil.GameData;
            SimpleObjective objective = gd != null ? gd.EnterPortalObjective : null;
            if (objective == null)
                return;

            PortalKind kind = _pendingKind;
            string map = _pendingMap;
            bool isRequest = _pendingIsRequest;
            // Clearing the timer here makes this the only attempt; a failure afterwards is not
            // retried.
            _pendingTimer = 0f;
            _pendingMap = null;

            // Done means a portal was already taken on this side. A follow is cancelled and
            // refused, while a request is dropped quietly because the host is already moving.
            if (objective.Completed)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] {kind}: a portal was already taken on this side - not following.");
                if (!isRequest)
                {
                    CoopSession.CancelStageTransition("portal already taken here");
                    RunSync.Refuse(Ui.Loc.Msg("nt.host_other_portal"), Ui.Loc.Msg("why.other_portal"));
                }
                return;
            }

            if (isRequest)
            {
                HostEnter(kind, "a client walked in");
                return;
            }
            // A missing map becomes the empty string, which MissingMap reports as unknown and
            // which sends the client home.
            ClientFollow(kind, map ?? "", objective);
        }

        public static void Tick(float unscaledDeltaTime)
        {
            try
            {
                // Each frame the timer drops first; a lost run or connection gives up at once,
                // expiry gives up, and otherwise the attempt is retried. With 0.016 s frames a 30
                // s timer allows about 1875 retries.
                if (_pendingTimer > 0f)
                {
                    _pendingTimer -= unscaledDeltaTime;
                    if (!GameManagerUtil.HasGameManager || !CoopSession.Connected)
                        GiveUp("run or connection gone");
                    else if (_pendingTimer <= 0f)
                        GiveUp("the portal never opened on this side");
                    else
                        TryPending();
                }
                HandleHotkey();
            }
            catch (Exception ex)
            {
                // A throwing attempt clears the pending action so it doesn't throw again every
                // frame.
                _pendingTimer = 0f;
                Plugin.StaticLog.LogError($"[SoulstoneCoop][portal] Tick: {ex}");
            }
        }

        private static void GiveUp(string why)
        {
            _pendingTimer = 0f;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][portal] Gave up the pending {_pendingKind} portal ({(_pendingIsRequest ? "client request" : "following the host")}): {why}.");
            // Only a follow had started a stage transition and told the player, so only it is
            // cancelled and noticed.
            if (!_pendingIsRequest)
            {
                CoopSession.CancelStageTransition(why);
                CoopSession.Notice(Ui.Loc.Msg("nt.portal_follow_failed"), 6f);
            }
            _pendingMap = null;
        }

        // Host debug key: F5 enters the endless portal, Shift+F5 the challenge portal.
        private static void HandleHotkey()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null)
                return;

            bool down = kb.f5Key.isPressed;
            // _prevF5 is updated before the role and typing checks, so holding F5 never fires
            // later once those checks pass.
            bool pressed = down && !_prevF5;
            _prevF5 = down;
            if (!pressed || NetworkManager.Role != NetRole.Host || CoopUi.IsTyping)
                return;

            PortalKind kind = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed ? PortalKind.BossRush : PortalKind.Endless;
            GameData gd = GameManagerUtil.GameData;
            // Requires game data, the checked game mode and a survivors manager or boss room.
            if (gd == null || Global.SelectedGameMode != SurvivorsMode || !HasPortalOwner())
            {
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][portal] F5: only in a Survivors-mode match.");
                return;
            }
            // Without a portal objective the portal can't be tracked, so only a notice is shown.
            if (gd.EnterPortalObjective == null)
            {
                CoopSession.Notice(Ui.Loc.Msg("nt.portal_debug"), 4f);
                return;
            }
            HostEnter(kind, "F5");
        }

        internal static void OnHostLeftScene()
        {
            try
            {
                // The next match is up only when the local player is still in the run and not
                // already changing scene; this choice is passed to ClientPuppets.
                bool nextMatchUp = CoopSession.LocalInRun && !CoopSession.StageTransition;
                ClientPuppets.DropStaleFromHostScene(nextMatchUp);
                LootSync.DropPendingFromOldScene();
                ObjectiveSync.ResetForNewScene();
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][portal] Client: host left its scene - stale puppets/loot dropped (our next match up: {nextMatchUp}).");
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop][portal] OnHostLeftScene: {ex}");
            }
        }

        internal static void OnLocalSceneGone()
        {
            // Clears capture in case a portal call never reached its postfix, and drops any
            // pending action before the scene-bound state below is reset.
            _capturing = false;
            if (_pendingTimer > 0f)
                GiveUp("scene destroyed");
            CoopSession.OnGameManagerUnset();
            ClientPuppets.OnLocalSceneGone();
            EnemyCasts.ClearMatchCaches();
            ObjectiveSync.ResetForNewScene();
            SummonSync.OnLocalSceneGone();
        }
    }
}
