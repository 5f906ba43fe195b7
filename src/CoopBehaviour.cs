/*
 * Drives the coop mod from a single injected Unity component kept alive across scene loads.
 * EnsureCreated registers the type with IL2CPP, creates the persistent object once, hooks the
 * network subsystems once, starts the Steam lobby and may auto-connect or auto-host. Unity then
 * calls Update every frame: it polls the network first, ticks each sync subsystem in a fixed order
 * with Perf timing laps, and creates or destroys a ghost for each remote player in
 * CoopSession.Remotes. Once a second it rebuilds faulty ghosts, and every two seconds while
 * networked it logs sync statistics. Static flags make each one-time step run at most once per
 * process.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using SoulstoneCoop.Life;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Steam;
using SoulstoneCoop.Ui;
using UnityEngine;
using UnityEngine.InputSystem;
using BehaviourBase = UnityEngine.MonoBehaviour;

namespace SoulstoneCoop;

/// <summary>Coop entry point component that lives on its own DontDestroyOnLoad GameObject.</summary>
public class CoopBehaviour : BehaviourBase
{
    /// <summary>
    /// Holds the one live component, so repeated EnsureCreated calls reuse it instead of creating a
    /// second GameObject.
    /// </summary>
    private static CoopBehaviour? _instance;
    private static bool _firstUpdateLogged;
    /// <summary>
    /// Guards the event hooks so repeated EnsureCreated calls do not add duplicate handlers.
    /// </summary>
    private static bool _networkEventsHooked;
    /// <summary>
    /// These hold last frame's key states, so HandleDebugHotkeys acts only on the frame a key goes
    /// down.
    /// </summary>
    private bool _prevPageDown;
    private bool _prevInsert;
    private bool _prevDelete;
    /// <summary>
    /// Static, so auto-connect or auto-host is tried at most once, even if EnsureCreated runs
    /// again.
    /// </summary>
    private static bool _autoConnectDone;
    /// <summary>
    /// Adds up unscaled seconds; RebuildGhostIfModelInactive checks only when this reaches 1 and
    /// then resets it to zero.
    /// </summary>
    private float _ghostCheckTimer;
    private float _statsTimer;
    /// <summary>
    /// Ghost made by the PageDown hotkey, not tied to any remote player; each press replaces the
    /// previous one.
    /// </summary>
    private static GameObject? _debugGhost;

    /// <summary>
    /// Injected IL2CPP types need this pointer constructor so the runtime can wrap the native
    /// object.
    /// </summary>
    public CoopBehaviour(nint ptr) : base(ptr)
    {
    }

    public static void EnsureCreated()
    {
        // Keeps the game running while unfocused so network polling continues; Update sets it
        // again every frame.
        Application.runInBackground = true;
        if (_instance == null)
        {
            // The type must be registered with IL2CPP before AddComponent can use it, and
            // registering it twice is avoided by this check.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<CoopBehaviour>())
            {
                ClassInjector.RegisterTypeInIl2Cpp<CoopBehaviour>();
            }

            GameObject go = new("SoulstoneCoop");
            // Survives scene loads, so Update keeps ticking across stage changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<CoopBehaviour>();
            Plugin.StaticLog.LogInfo("[SoulstoneCoop] CoopBehaviour created and attached.");
        }

        if (!_networkEventsHooked)
        {
            _networkEventsHooked = true;
            // CoopSession.Get may find no player for the slot; DestroyGhost returns early on null.
            Players.Left += slot =>
            {
                DestroyGhost(CoopSession.Get(slot));
            };
            CoopSession.EnsureHooked();
            PauseSync.EnsureHooked();
            SoulstoneCoop.Life.PartyStatus.EnsureHooked();
            SoulstoneCoop.Enemies.HostEnemySync.EnsureHooked();
            SoulstoneCoop.Enemies.ClientPuppets.EnsureHooked();
            SoulstoneCoop.Enemies.RemoteProxy.EnsureHooked();
            SoulstoneCoop.Skills.RemoteCaster.EnsureHooked();
            SoulstoneCoop.Life.CoopLife.EnsureHooked();
            SoulstoneCoop.Life.PartnerHealth.EnsureHooked();
            SoulstoneCoop.Summons.SummonSync.EnsureHooked();
        }

        // A Steam failure is only logged, so the auto-connect step below still runs.
        try
        {
            SteamLobby.EnsureInit();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] SteamLobby.EnsureInit: {e}");
        }

        // Skipped once any role is set, for example by a hotkey; a connect address takes priority
        // over hosting.
        if (!_autoConnectDone && NetworkManager.Role == NetRole.None)
        {
            _autoConnectDone = true;
            if (Plugin.ConnectAddressArg != null)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Auto-connect to {Plugin.ConnectAddressArg}.");
                NetworkManager.StartClient(Plugin.ConnectAddressArg);
            }
            else if (Plugin.HostArg || Plugin.AutoHost.Value)
            {
                Plugin.StaticLog.LogInfo("[SoulstoneCoop] Auto-host: starting host.");
                NetworkManager.StartHost();
            }
        }
    }

    /// <summary>
    /// Builds a ghost, placed beside the local player, for each remote player that is in the
    /// run with us, and removes it when either side leaves the run or a stage transition starts.
    /// </summary>
    private static void UpdateGhostLifecycle()
    {
        Entity? local = GameState.LocalPlayerEntity;
        // A ghost is wanted only when connected, in a run, not mid stage transition, and a local
        // player entity exists.
        bool inRun = CoopSession.Connected && CoopSession.LocalInRun && !CoopSession.StageTransition && local != null;

        foreach (RemotePlayer remote in CoopSession.Remotes)
        {
            // Combines our run state with the remote's own, so a ghost is removed when either side
            // leaves.
            bool wantGhost = inRun && remote.InRun;
            if (wantGhost && remote.Ghost == null)
            {
                // A fresh ghost starts with no rebuild attempts spent and clean per-slot health
                // and status state.
                PlayerSync.ResetForNewGhost(remote);
                remote.GhostRebuilds = 0;
                remote.IdentityRebuilds = 0;
                PartnerHealth.Reset(remote.Slot);
                PartyStatus.Reset(remote.Slot);
                // local is non-null here because wantGhost implies inRun, which checks local.
                Transform lt = local!.gameObject.transform;
                // Two units to the local player's right: at (0,0,0) with right = (1,0,0), the
                // anchor is (2,0,0).
                Vector3 anchor = lt.position + lt.right * 2f;
                remote.Ghost = VisualGhostFactory.Create(
                    local, remote, anchor, lt.rotation, $"SoulstoneCoop_RemoteGhost{remote.Slot}");
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Slot {remote.Slot} ({remote.Name}) is in the run with us - ghost created.");
            }
            else if (!wantGhost && remote.Ghost is not null)
            {
                DestroyGhost(remote);
            }
        }
    }

    /// <summary>
    /// Clears the ghost and its cached Animator on the player before destroying the object, so
    /// later code sees null at once; it logs only when there was an object.
    /// </summary>
    private static void DestroyGhost(RemotePlayer? r)
    {
        if (r == null)
        {
            return;
        }

        GameObject? ghost = r.Ghost;
        r.Ghost = null;
        r.ModelAnimator = null;
        if (ghost != null)
        {
            UnityEngine.Object.Destroy(ghost);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop] Ghost of slot {r.Slot} removed.");
        }
    }

    /// <summary>
    /// The outer catch keeps one exception from disabling the component, but it skips every later
    /// tick for that frame.
    /// </summary>
    private void Update()
    {
        try
        {
            if (!_firstUpdateLogged)
            {
                _firstUpdateLogged = true;
                Plugin.StaticLog.LogInfo("[SoulstoneCoop] First Update() tick received.");
            }

            Application.runInBackground = true;
            // Perf.Begin starts the frame timing; each Perf.Lap records the time since the
            // previous lap under the given label.
            Perf.Begin();
            // Runs first so every subsystem below sees the messages received this frame.
            NetworkManager.PollEvents();
            Perf.Lap("NetworkManager.PollEvents");
            // Subsystems with their own try block only log a failure, and the rest of the frame
            // carries on.
            try
            {
                SteamLobby.Tick(Time.unscaledDeltaTime);
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop] SteamLobby.Tick: {e}");
            }
            Perf.Lap("SteamLobby");
            try
            {
                CoopSession.Tick(Time.unscaledDeltaTime);
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop] CoopSession.Tick: {e}");
            }
            Perf.Lap("CoopSession");
            // Runs after CoopSession.Tick so it uses this frame's connection, run and transition
            // flags, and before PlayerSync so a new ghost can be synced the same frame.
            UpdateGhostLifecycle();
            Perf.Lap("UpdateGhostLifecycle");
            try
            {
                Ui.Loc.Tick();
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop] Ui.Loc.Tick: {e}");
            }
            Perf.Lap("Loc");
            CoopUi.Tick();
            Perf.Lap("CoopUi");
            PlayerSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("PlayerSync");
            GhostOverhead.Tick(Time.unscaledDeltaTime);
            Perf.Lap("GhostOverhead");
            LobbyPartners.Tick();
            Perf.Lap("LobbyPartners");
            PartnerHealth.Tick(Time.unscaledDeltaTime);
            Perf.Lap("PartnerHealth");
            SoulstoneCoop.Summons.SummonSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("SummonSync");
            ClientSpawnBlock.Tick(Time.unscaledDeltaTime);
            Perf.Lap("ClientSpawnBlock");
            WorldTelemetry.Tick(Time.unscaledDeltaTime);
            Perf.Lap("WorldTelemetry");
            SoulstoneCoop.Enemies.HostEnemySync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("HostEnemySync");
            SoulstoneCoop.Enemies.ClientPuppets.Tick(Time.unscaledDeltaTime);
            Perf.Lap("ClientPuppets");
            SoulstoneCoop.Enemies.RemoteProxy.Tick(Time.unscaledDeltaTime);
            Perf.Lap("RemoteProxy");
            SoulstoneCoop.Enemies.ClientIncomingDamage.Tick(Time.unscaledDeltaTime);
            Perf.Lap("ClientIncomingDamage");
            SoulstoneCoop.Skills.CastSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("CastSync");
            SoulstoneCoop.Loot.LootSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("LootSync");
            SoulstoneCoop.Loot.ChestSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("ChestSync");
            SoulstoneCoop.Loot.QuestSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("QuestSync");
            SoulstoneCoop.Net.Reconnect.Tick(Time.unscaledDeltaTime);
            Perf.Lap("Reconnect");
            SoulstoneCoop.Life.CoopLife.Tick(Time.unscaledDeltaTime);
            Perf.Lap("CoopLife");
            SoulstoneCoop.Life.HealOrbs.Tick(Time.unscaledDeltaTime);
            Perf.Lap("HealOrbs");
            SoulstoneCoop.Life.GhostDowned.Tick();
            Perf.Lap("GhostDowned");
            SoulstoneCoop.Lobby.PortalSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("PortalSync");
            SoulstoneCoop.Lobby.MasterySync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("MasterySync");
            SoulstoneCoop.Lobby.CrusadeSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("CrusadeSync");
            SoulstoneCoop.Life.PartyStatus.Tick(Time.unscaledDeltaTime);
            Perf.Lap("PartyStatus");
            SoulstoneCoop.Ui.PartyHud.Tick(Time.unscaledDeltaTime);
            Perf.Lap("PartyHud");
            SoulstoneCoop.Enemies.EnemyCasts.Tick(Time.unscaledDeltaTime);
            Perf.Lap("EnemyCasts");
            SoulstoneCoop.Enemies.GuestEffects.Tick(Time.unscaledDeltaTime);
            Perf.Lap("GuestEffects");
            SoulstoneCoop.Enemies.StatueSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("StatueSync");
            SoulstoneCoop.Enemies.EnemyHealthBonus.Tick(Time.unscaledDeltaTime);
            Perf.Lap("EnemyHealthBonus");
            SoulstoneCoop.Enemies.SpecialsDebug.Tick(Time.unscaledDeltaTime);
            Perf.Lap("SpecialsDebug");
            SoulstoneCoop.Enemies.ObjectiveSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("ObjectiveSync");
            SoulstoneCoop.Enemies.EnemyScaling.Tick(Time.unscaledDeltaTime);
            Perf.Lap("EnemyScaling");
            SoulstoneCoop.Enemies.BossVisualSync.Tick(Time.unscaledDeltaTime);
            Perf.Lap("BossVisualSync");
            // Has its own one-second timer, so most frames it returns at once.
            RebuildGhostIfModelInactive();
            Perf.Lap("RebuildGhostIfModelInactive");
            HandleDebugHotkeys();
            Perf.Lap("HandleDebugHotkeys");
            TestBridge.Tick(Time.unscaledDeltaTime);
            Perf.Lap("TestBridge");
            LogSyncStats();
            // No lap follows LogSyncStats; its time falls into the frame total passed to Perf.End.
            Perf.End(Time.unscaledDeltaTime);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop] Exception in Update(): {e}");
        }
    }

    /// <summary>
    /// Once a second, rebuilds a ghost (bounded attempts) when the remote player's identity
    /// differs from the one the ghost was built for, or when the ghost's cloned Animator is
    /// inactive while the local player's is active.
    /// </summary>
    private void RebuildGhostIfModelInactive()
    {
        // At 60 fps about 60 frames pass between checks; the timer is set to zero, not reduced by
        // one, so any leftover fraction is dropped.
        _ghostCheckTimer += Time.unscaledDeltaTime;
        if (_ghostCheckTimer < 1f)
        {
            return;
        }
        _ghostCheckTimer = 0f;

        Entity? local = GameState.LocalPlayerEntity;
        if (local == null)
        {
            return;
        }

        foreach (RemotePlayer r in CoopSession.Remotes)
        {
            GameObject? ghost = r.Ghost;
            if (ghost == null)
            {
                continue;
            }

            string wanted = VisualGhostFactory.KeyFor(r.Info);
            // Rebuilds when the known identity key differs from the one the ghost was built for,
            // at most three times per ghost; UpdateGhostLifecycle resets the count for each new
            // ghost.
            if (r.Info.Known && wanted != r.GhostKey && r.IdentityRebuilds < 3)
            {
                r.IdentityRebuilds++;
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop] Slot {r.Slot} identity is now {wanted} (ghost built for {r.GhostKey}) - rebuilding the ghost (#{r.IdentityRebuilds}).");
                RebuildGhost(r, ghost, local);
                // The old ghost was replaced, so the Animator check waits for the next pass.
                continue;
            }

            // Animator-based rebuilds have their own cap of three, separate from identity
            // rebuilds.
            if (r.GhostRebuilds >= 3)
            {
                continue;
            }

            // Uses the cached Animator when present, or else the first one in the ghost, inactive
            // children included.
            Animator? ga = r.ModelAnimator;
            if (ga == null)
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Animator> found =
                    ghost.GetComponentsInChildren<Animator>(true);
                if (found.Length == 0)
                {
                    continue;
                }
                ga = found[0];
            }

            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Animator> la =
                local!.gameObject.GetComponentsInChildren<Animator>(true);
            // Rebuilds only when the local player's first Animator is active but the ghost's is
            // not; a local player with no Animator is skipped.
            if (la.Length == 0 || ga.gameObject.activeInHierarchy || !la[0].gameObject.activeInHierarchy)
            {
                continue;
            }

            r.GhostRebuilds++;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop] Ghost {r.Slot} model '{ga.gameObject.name}' was cloned inactive - rebuilding the ghost (#{r.GhostRebuilds}).");
            RebuildGhost(r, ghost, local);
        }
    }

    /// <summary>
    /// The new ghost keeps the old one's position and rotation, so it doesn't jump back beside the
    /// local player.
    /// </summary>
    private static void RebuildGhost(RemotePlayer r, UnityEngine.GameObject ghost, Entity local)
    {
        Transform gt = ghost.transform;
        Vector3 pos = gt.position;
        Quaternion rot = gt.rotation;
        UnityEngine.Object.Destroy(ghost);
        r.Ghost = VisualGhostFactory.Create(local, r, pos, rot, $"SoulstoneCoop_RemoteGhost{r.Slot}");
    }

    /// <summary>
    /// Logs every two seconds, and only while hosting or connected.
    /// </summary>
    private void LogSyncStats()
    {
        if (NetworkManager.Role == NetRole.None)
        {
            return;
        }

        _statsTimer += Time.unscaledDeltaTime;
        if (_statsTimer < 2f)
        {
            return;
        }
        _statsTimer = 0f;

        Entity? local = GameState.LocalPlayerEntity;
        string localPos = local != null ? local.gameObject.transform.position.ToString() : "-";
        List<string> others = new();
        foreach (RemotePlayer r in CoopSession.Remotes)
        {
            GameObject? ghost = r.Ghost;
            // Per remote: slot:place/ping/position/received count, plus "/inactive" when the ghost
            // exists but is inactive; "-" means no ghost.
            others.Add($"{r.Slot}:{r.Place}/ping={Net.NetworkManager.PingOf(r.Slot)}/{(ghost != null ? ghost.transform.position.ToString() : "-")}/recv={r.PositionsReceived}{(ghost != null && !ghost.activeInHierarchy ? "/inactive" : "")}");
        }
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][sync] role={NetworkManager.Role} slot={Players.MySlot} peers={NetworkManager.PeerSlots.Count} " +
            $"ping={NetworkManager.PingMs} silence={NetworkManager.SilenceSeconds:F1}s{(NetSim.Enabled ? " SIM" : "")} " +
            $"place={CoopSession.LocalPlace} sent={PlayerSync.SentCount} recv={PlayerSync.ReceivedCount} " +
            $"dashes={PlayerSync.DashesSent}/{PlayerSync.DashesReceived} trail={GhostDashTrail.ImagesShown} " +
            $"local={localPos} others=[{string.Join(" ", others)}] relayed={NetworkManager.RelayedPackets} ({NetworkManager.RelayedBytes} B) " +
            $"runInBg={Application.runInBackground} timeScale={Time.timeScale} focused={Application.isFocused}");
        // Relay counters reset after each log, so each line shows about two seconds of traffic.
        NetworkManager.RelayedPackets = NetworkManager.RelayedBytes = 0;
    }

    private void HandleDebugHotkeys()
    {
        // Keyboard.current is null when no keyboard device is present.
        if (Keyboard.current == null)
        {
            return;
        }

        // Ignore the hotkeys while the coop UI is taking text input.
        if (CoopUi.IsTyping)
        {
            return;
        }

        bool insert = Keyboard.current.insertKey.isPressed;
        // Fires only on the frame the key goes from up to down; holding it down doesn't repeat.
        if (insert && !_prevInsert)
        {
            Plugin.StaticLog.LogInfo("[SoulstoneCoop] Insert: starting host.");
            NetworkManager.StartHost();
        }
        _prevInsert = insert;

        bool delete = Keyboard.current.deleteKey.isPressed;
        if (delete && !_prevDelete)
        {
            Plugin.StaticLog.LogInfo("[SoulstoneCoop] Delete: connecting to 127.0.0.1.");
            // Loopback address, for a second game instance on the same machine.
            NetworkManager.StartClient("127.0.0.1");
        }
        _prevDelete = delete;

        bool pageDown = Keyboard.current.pageDownKey.isPressed;
        if (pageDown && !_prevPageDown)
        {
            DebugRespawnGhost();
        }
        _prevPageDown = pageDown;
    }

    /// <summary>
    /// Passing no remote player builds a ghost from the local player alone, two units to its right,
    /// replacing any earlier debug ghost.
    /// </summary>
    private static void DebugRespawnGhost()
    {
        Entity? local = GameState.LocalPlayerEntity;
        if (local == null)
        {
            Plugin.StaticLog.LogWarning("[SoulstoneCoop] PageDown: no local player entity captured yet.");
            return;
        }

        if (_debugGhost != null)
        {
            UnityEngine.Object.Destroy(_debugGhost);
        }
        Transform lt = local.gameObject.transform;
        Vector3 anchor = lt.position + lt.right * 2f;
        _debugGhost = VisualGhostFactory.Create(local, null, anchor, lt.rotation, "SoulstoneCoop_DebugGhost");
    }
}
