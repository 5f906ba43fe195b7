/*
 * Turns the local player's lethal hits in a networked match into a "downed" state, and decides
 * together with the other players when a run ends. TryArm and Disarm bracket a health change. When
 * that change would kill, Disarm marks the player downed, and the next Tick ragdolls the player
 * and points the camera at an ally. On the host, HostTick gathers every participant each frame,
 * fills revive progress for downed players who have a living ally near them, and broadcasts a life
 * packet. It ends the run once everyone has stayed down through a short grace period. Run-end
 * packets (Defeat, Victory, Surrender, PortalHome) flow from the host to the clients, and clients
 * send requests back. If the host disappears, a timed path on the client surrenders its run.
 */
using System;
using BepInEx.Logging;
using Il2CppSystem.Collections;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using Time = UnityEngine.Time;
using KeyCode = UnityEngine.KeyCode;

namespace SoulstoneCoop.Life;

/// <summary>Cooperative life & death: downed instead of dead, revivable allies, end-of-run consensus.</summary>
public static partial class CoopLife
{
    /// <summary>
    /// Distance from a living ally, measured on the ground plane, within which a downed player's
    /// revive bar fills. It is compared squared, as 6.25.
    /// </summary>
    private const float ReviveRadius = 2.5f;
    /// <summary>
    /// Seconds of continuous presence that take revive progress from 0 to 1.
    /// </summary>
    private const float ReviveTime = 3f;
    /// <summary>
    /// Used both as ReviveDelay while armed and as invulnerability while downed, so a down has no
    /// practical time limit.
    /// </summary>
    private const float DownedInvulnerability = 1000000f;
    private const float ReviveInvulnerability = 2f;
    private const float ReviveHealthFraction = 0.5f;
    /// <summary>
    /// Seconds that every participant must stay down before the host declares Defeat.
    /// </summary>
    private const float DefeatGrace = 0.5f;
    /// <summary>
    /// Minimum spacing of repeated life packets while someone is down. A change in who is down is
    /// sent at once.
    /// </summary>
    private const float LifePacketInterval = 0.2f;
    /// <summary>
    /// Seconds a client waits after losing the host before it surrenders its own run.
    /// </summary>
    private const float HostLostDelay = 4f;

    /// <summary>An end-of-run flag agreed on by the people involved.</summary>
    public enum EndKind : byte { None, Defeat, Victory, Surrender, PortalHome }

    /// <summary>
    /// One entry per player for the current host tick. Slot 0 is the local player, and positions
    /// are used only when HasPos is set.
    /// </summary>
    private struct Participant
    {
        public byte Slot;
        public bool Down;
        public bool Revivable;
        public bool HasPos;
        public Vector3 Pos;
    }

    /// <summary>
    /// True from a down caught by Disarm until ReviveLocal, FinalDeathLocal or a run-end path
    /// clears it.
    /// </summary>
    internal static bool LocalDowned;
    /// <summary>
    /// Set by Disarm and consumed by the next Tick, so the downed visuals are applied outside the
    /// health change.
    /// </summary>
    private static bool _enterPending;
    /// <summary>
    /// Once set, no more arming, host ticking or feedback happens until Reset runs at the next
    /// match start.
    /// </summary>
    internal static bool RunEnding;

    internal static bool LeftAlone;

    /// <summary>
    /// Client-side copy of the host's down flags, indexed by slot and written only by OnLife.
    /// </summary>
    private static readonly bool[] _downFromHost = new bool[8];
    /// <summary>
    /// Revive progress per slot in [0,1]. The host computes it and clients receive it in life
    /// packets.
    /// </summary>
    private static readonly float[] _progress = new float[8];
    /// <summary>
    /// Seconds, per slot, during which the host treats a remote it just revived as standing while
    /// its proxy still reports it down.
    /// </summary>
    private static readonly float[] _revivePendingTimer = new float[8];
    /// <summary>
    /// Reused every host tick. CollectParticipants clears and refills it, so its contents are only
    /// valid right after that call.
    /// </summary>
    private static readonly System.Collections.Generic.List<Participant> Run = new System.Collections.Generic.List<Participant>();
    /// <summary>
    /// Bit i set means slot i was down in the last life packet sent. The value -1 makes the first
    /// packet always count as a change.
    /// </summary>
    private static int _lastSentDownMask = -1;
    private static bool _matchStarted;
    private static bool _hooked;
    private static float _allDownTimer;
    private static float _lifeTimer;

    /// <summary>
    /// Our own GameObject that the camera follows while the local player is downed. It is created
    /// lazily and destroyed by RestoreCamera or Reset.
    /// </summary>
    private static GameObject? _anchor;
    private static Transform? _savedTarget;
    private static bool _cameraSwapped;

    /// <summary>
    /// Slot of the ally being spectated. The value 255 means none.
    /// </summary>
    private static byte _spectated = 255;
    /// <summary>
    /// Countdown in unscaled seconds until the spectated ghost is chosen again.
    /// </summary>
    private static float _spectateCheck;

    private static int _camRetargets;

    /// <summary>
    /// Counters from here to _portalQueued feed the five-second telemetry log line. Some of them
    /// are zeroed after each log.
    /// </summary>
    private static float _telemetryTimer;
    private static int _downs;
    private static int _revives;
    private static int _armed;
    private static int _finalDeaths;
    private static int _portalQueued;

    /// <summary>
    /// True only while RunMirrored runs its action.
    /// </summary>
    internal static bool FromNetwork;
    /// <summary>
    /// Seconds left to keep retrying the home portal while this side has no portal objective yet.
    /// </summary>
    private static float _pendingPortalTimer;

    /// <summary>
    /// Nesting count of TryArm calls that have not yet been matched by Disarm.
    /// </summary>
    private static int _armDepth;
    private static bool _origReviveOnDeath;
    private static float _origReviveDelay;

    /// <summary>
    /// While true, HostLostTick counts toward surrendering the client's run.
    /// </summary>
    private static bool _hostLost;
    private static float _hostLostTimer;
    private static bool _hostLostWaitingLogged;

    /// <summary>
    /// Subscribes the disconnect and slot-leave handlers once. Later calls do nothing, so handlers
    /// are never added twice.
    /// </summary>
    public static void EnsureHooked()
    {
        if (_hooked) return;
        _hooked = true;

        NetworkManager.PeerDisconnected += _ => OnPeerDisconnected();
        Players.Left += ForgetSlot;
    }

    /// <summary>
    /// Clears every per-slot record for a player who left, so a newcomer taking the slot starts
    /// with no down or revive state. Slots 8 and above are ignored.
    /// </summary>
    private static void ForgetSlot(byte slot)
    {
        if (slot >= 8) return;
        _downFromHost[slot] = false;
        _progress[slot] = 0f;
        _revivePendingTimer[slot] = 0f;
        _wasRemoteDown[slot] = false;
    }

    public static void OnMatchStarted()
    {
        // Reset runs before the flag is set, because Reset leaves _matchStarted untouched and the
        // order keeps a fresh start from being logged as a leftover state.
        Reset("match started");
        _matchStarted = true;
    }

    /// <summary>
    /// Returns all life state to "alive, nothing pending" and drops the spectator anchor. It logs
    /// only when something was actually active. Telemetry counters, _matchStarted and the host-lost
    /// timer are left as they are.
    /// </summary>
    private static void Reset(string why)
    {
        if (LocalDowned || RunEnding || _cameraSwapped)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Reset ({why}).");

        LocalDowned = false;
        _enterPending = false;
        RunEnding = false;
        LeftAlone = false;
        Array.Clear(_downFromHost);
        Array.Clear(_progress);
        Array.Clear(_revivePendingTimer);
        Array.Clear(_wasRemoteDown);
        _allDownTimer = 0f;
        _lastSentDownMask = -1;
        _pendingPortalTimer = 0f;
        _hostLost = false;
        // Forgets any unmatched TryArm. The saved ReviveOnDeath settings are therefore not written
        // back here.
        _armDepth = 0;

        _cameraSwapped = false;
        _savedTarget = null;
        if (_anchor != null)
        {
            UnityEngine.Object.Destroy(_anchor);
            _anchor = null;
        }
    }

    private static bool Connected => NetworkManager.HasPeer;

    /// <summary>
    /// A match counts only after OnMatchStarted, while a game manager exists and the local player
    /// entity is present.
    /// </summary>
    private static bool InMatch =>
        _matchStarted && GameManagerUtil.HasGameManager && GameState.LocalPlayerEntity != null;

    /// <summary>True when the slot is down (any cause) and not yet revived.</summary>
    internal static bool IsRemoteDown(byte slot)
    {
        if (slot >= 8) return false;
        // The host reads its own proxies, which include dead players. A client can only know what
        // the host last told it in OnLife.
        return CoopRole.IsHostSide ? RemoteProxy.IsDownOrDead(slot) : _downFromHost[slot];
    }

    internal static float ProgressOf(byte slot) => slot < 8 ? _progress[slot] : 0f;

    /// <summary>
    /// True when the local player is out of the fight, either downed by this system or actually
    /// killed by the game.
    /// </summary>
    internal static bool LocalOut
    {
        get
        {
            var hc = GameState.LocalPlayerEntity != null ? GameState.LocalPlayerEntity._health : null;
            return LocalDowned || (hc != null && hc.HasBeenKilled);
        }
    }

    /// <summary>
    /// Arms one health change on the local player during a co-op match: the game's revive-on-death
    /// is forced on with a delay as long as a down lasts, so a lethal hit leaves DelayToRevive
    /// pending (which Disarm turns into the downed state) instead of killing. Only the outermost
    /// call saves the player's own settings; nested calls deepen the arm.
    /// </summary>
    internal static bool TryArm(Entity target)
    {
        // Arming is refused outside a connected match and once the run is ending. A refused call
        // must not be paired with a Disarm, because a Disarm at depth 0 does nothing.
        if (!Connected || !InMatch || RunEnding) return false;
        var entity = GameState.LocalPlayerEntity;
        // Only the local player's own entity is armed, compared by native pointer rather than by
        // wrapper identity.
        if (entity == null || target.Pointer != entity.Pointer) return false;
        var hc = entity._health;
        if (hc == null) return false;

        // The post-increment tests the old depth, so only the first of nested calls saves and
        // overrides the settings. For example, depths 0 to 1 save them, and 1 to 2 leaves them
        // alone.
        if (_armDepth++ == 0)
        {
            _origReviveOnDeath = hc.ReviveOnDeath;
            _origReviveDelay = hc.ReviveDelay;
            hc.ReviveOnDeath = true;
            hc.ReviveDelay = DownedInvulnerability;
        }
        return true;
    }

    /// <summary>
    /// Undoes one TryArm. When the outermost level closes, it restores the player's settings and
    /// checks whether the bracketed change would have killed. A call at depth 0 or below resets the
    /// depth and returns without touching health.
    /// </summary>
    internal static void Disarm()
    {
        if (_armDepth <= 0)
        {
            _armDepth = 0;
            return;
        }
        // Inner levels only unwind. The lethal check runs once, when the last level closes.
        if (--_armDepth > 0) return;

        var entity = GameState.LocalPlayerEntity;
        var hc = entity != null ? entity._health : null;
        if (hc == null) return;

        // A lethal hit with revive-on-death forced on leaves DelayToRevive pending without
        // HasBeenKilled. That combination, on a player not already downed, is treated as a new
        // down.
        bool wasAlive = !LocalDowned && hc.DelayToRevive > 0f && !hc.HasBeenKilled;

        // Restored before the downed state is set, so the player's own revive rules apply again to
        // later, unarmed damage.
        hc.ReviveOnDeath = _origReviveOnDeath;
        hc.ReviveDelay = _origReviveDelay;
        _armed++;

        if (!wasAlive) return;
        LocalDowned = true;
        _enterPending = true;
        // Keeps further hits from landing while the player lies downed. ReviveLocal or
        // FinalDeathLocal replace this value.
        hc.InvulnerabilityTime = DownedInvulnerability;
        _downs++;
    }

    /// <summary>
    /// Per-frame driver. Game-manager loss resets state, then pending downed visuals, spectator
    /// camera, host logic, portal retry, host-lost timing, floating feedback and hotkeys run in
    /// that order. Any exception is logged so that telemetry still runs.
    /// </summary>
    public static void Tick(float dt)
    {
        try
        {
            // Losing the game manager means the match is gone, so everything is reset once and
            // host logic stops until OnMatchStarted.
            if (!GameManagerUtil.HasGameManager)
            {
                if (_matchStarted) Reset("no game manager");
                _matchStarted = false;
            }

            if (_enterPending)
            {
                _enterPending = false;
                EnterDownedVisuals();
            }

            if (LocalDowned) UpdateSpectator();

            if (CoopRole.IsHostSide && Connected && InMatch) HostTick(dt);

            if (_pendingPortalTimer > 0f) RetryPendingPortal(dt);

            HostLostTick(dt);

            FeedbackTick(dt);

            HandleHotkeys();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] Tick: {e}");
        }

        // Telemetry runs outside the try. Every five seconds it logs a status line during a
        // connected match and zeroes the per-interval counters. The down, revive and final-death
        // totals keep accumulating.
        _telemetryTimer += dt;
        if (_telemetryTimer >= 5f)
        {
            _telemetryTimer = 0f;
            if (Connected && InMatch)
            {
                var hc = GameState.LocalPlayerEntity._health;
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][life] localDowned={LocalDowned} down=[{DescribeDown()}] " +
                    $"hp={(hc != null ? hc.CurrentHealth : -1):F0} killed={hc != null && hc.HasBeenKilled} delayToRevive={(hc != null ? hc.DelayToRevive : -1):F0} " +
                    $"downs={_downs} revives={_revives} texts={_texts} textErrors={_feedbackErrors} vfx={_vfx} camRetargets={_camRetargets} " +
                    $"armedCalls={_armed} finalDeaths={_finalDeaths} runEnding={RunEnding} portalQueued={_portalQueued}");
            }
            _armed = 0;
            _texts = 0;
            _vfx = 0;
            _camRetargets = 0;
        }
    }

    /// <summary>
    /// Applies the look and feel of a down to the local player: ragdoll, no movement and no
    /// auto-cast. Each step is wrapped separately, so one failure does not skip the others. On the
    /// host it also releases the chasing enemies and sends an immediate life packet.
    /// </summary>
    private static void EnterDownedVisuals()
    {
        var entity = GameState.LocalPlayerEntity;
        if (entity == null) return;
        bool ragdolled = false;
        try
        {
            var rag = entity._ragdoll;
            if (rag != null && !rag.ImmuneToRagdollEffect)
            {
                // A duration of -1 with the second argument true is the call made here to ragdoll
                // with no set end. The result is read back, because immune bodies or a refused
                // call leave Ragdolled false.
                rag.SetToRagdoll(-1f, true);
                ragdolled = rag.Ragdolled;
            }
        }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] SetToRagdoll: {e.Message}"); }

        try
        {
            if (entity._character != null)
                entity._character.SetMovementMode(ECM2.Characters.MovementMode.None);
        }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] SetMovementMode(None): {e.Message}"); }

        try
        {
            if (entity._playerSkillAutoCast != null)
                entity._playerSkillAutoCast.ForceStopAutoCasting = true;
        }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] ForceStopAutoCasting: {e.Message}"); }

        if (CoopRole.IsHostSide) DropEnemiesTargeting(entity);

        // Checked only for the log, to show whether the downed entity is still found under its own
        // Id in the entity registry.
        bool registered = EntityRegistry.TryGetEntity(entity.Id, out var atId)
                          && atId != null && atId.Pointer == entity.Pointer;

        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Local player DOWNED (hp={entity._health.CurrentHealth:F0}, ragdoll={ragdolled}, stillRegistered={registered}).");

        // Forced so that clients learn of the host's down at once instead of waiting for the next
        // rate-limited packet.
        if (CoopRole.IsHostSide) SendLife(true);
    }

    /// <summary>
    /// Brings the local player back from a down. Health is set to half of max with a short
    /// invulnerability, the entity is re-registered if needed, movement, auto-cast and camera are
    /// restored, and the host reports the change. Flags are cleared before the null check, so a
    /// missing entity still leaves the player marked as standing.
    /// </summary>
    internal static void ReviveLocal(string why)
    {
        if (!LocalDowned) return;
        var entity = GameState.LocalPlayerEntity;
        LocalDowned = false;
        _enterPending = false;
        if (entity == null) return;

        var hc = entity._health;
        try
        {
            if (hc != null)
            {
                hc.DelayToRevive = 0f;
                // Clears the game's own pending-revive state, so the forced revive armed by TryArm
                // does not fire later.
                hc.TriggeredRevive = false;
                float maxHp = entity._stats != null ? entity._stats.GetMaxHealth() : hc.CurrentHealth;
                // For example, max health 250 gives 125. With max health 1, Mathf.Round(0.5) gives
                // 0, and the floor of 1 keeps the player alive.
                hc.CurrentHealth = Mathf.Max(1f, Mathf.Round(maxHp * ReviveHealthFraction));
                hc.InvulnerabilityTime = ReviveInvulnerability;
                // Drops the attackers recorded during the down.
                hc.AttackerList?.Clear();
            }

            // The entity is registered again if the registry no longer has it under its Id, or has
            // a different object there.
            if (!EntityRegistry.TryGetEntity(entity.Id, out var back)
                || back == null || back.Pointer != entity.Pointer)
                EntityRegistry.RegisterEntity(entity);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][life] Revive (health/registry): {e}"); }

        try
        {
            var rag = entity._ragdoll;
            // Leaving the ragdoll hands control back to the animator. Otherwise the movement mode
            // set to None on the down is undone directly.
            if (rag != null && rag.Ragdolled) rag.SetToAnimator();
            else if (entity._character != null)
                entity._character.SetMovementMode(ECM2.Characters.MovementMode.Walking);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] Revive (ragdoll): {e}");
            // If leaving the ragdoll throws, walking mode is still attempted, so the player is not
            // left unable to move.
            try
            {
                if (entity._character != null)
                    entity._character.SetMovementMode(ECM2.Characters.MovementMode.Walking);
            }
            catch { /* nothing else to do */ }
        }

        try
        {
            if (entity._playerSkillAutoCast != null)
                entity._playerSkillAutoCast.ForceStopAutoCasting = false;
        }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] ForceStopAutoCasting off: {e.Message}"); }

        RestoreCamera();

        // The revive effect and text are skipped for the "victory" and "portal" reasons, where the
        // run is leaving anyway.
        if (why != "victory" && why != "portal") OnLocalRevivedEffect();

        _revives++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Local player REVIVED ({why}): hp={(hc != null ? hc.CurrentHealth : -1):F0}.");

        if (CoopRole.IsHostSide) SendLife(true);
    }

    /// <summary>
    /// Ends the local player for good. It marks the run as ending, leaves any down, and applies
    /// damage that the game's revive cannot catch. When the entity is missing or already killed,
    /// only the flags and camera are updated.
    /// </summary>
    internal static void FinalDeathLocal(string why)
    {
        RunEnding = true;
        var entity = GameState.LocalPlayerEntity;
        var hc = entity != null ? entity._health : null;
        bool wasDowned = LocalDowned;

        LocalDowned = false;
        _enterPending = false;
        RestoreCamera();

        if (entity == null || hc == null || hc.HasBeenKilled) return;

        try
        {
            // Clearing invulnerability, the pending revive and revive-on-death first means the
            // huge hit below cannot be absorbed or turned into another revive.
            hc.InvulnerabilityTime = 0f;
            hc.DelayToRevive = 0f;
            hc.ReviveOnDeath = false;

            UnitUtil.ChangeEntityHealth(null, entity, -(hc.CurrentHealth + 1e9f),
                false, out _, out _, out _);

            // If the game's damage path did not register the kill, the killed state is set
            // directly.
            if (!hc.HasBeenKilled)
            {
                hc.CurrentHealth = 0f;
                hc.HasBeenKilled = true;
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] FinalDeath: {e}");
            // Even when the damage call throws, the player ends up marked as killed, so the run
            // cannot continue with a downed ghost.
            hc.HasBeenKilled = true;
        }

        _finalDeaths++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Local player DEAD for real ({why}, wasDowned={wasDowned}).");
    }

    /// <summary>
    /// Picks the ally ghost to spectate. The current one is kept while it exists and less than a
    /// second of unscaled time has passed. Otherwise the nearest ghost of an ally who is not down
    /// is chosen, measured from the anchor. A downed ghost is used when nobody else has one, and
    /// null is returned when no ghost exists.
    /// </summary>
    private static GameObject? SpectatedGhost()
    {
        var cached = CoopSession.Get(_spectated);
        _spectateCheck -= Time.unscaledDeltaTime;
        if (cached != null && cached.Ghost != null && _spectateCheck > 0f) return cached.Ghost;
        _spectateCheck = 1f;

        var mine = GameState.LocalPlayerEntity;
        var from = _anchor != null ? _anchor.transform.position
                 : mine != null ? mine.transform.position : Vector3.zero;

        RemotePlayer? best = null;
        RemotePlayer? anyGhost = null;
        float bestSq = float.MaxValue;
        foreach (var r in CoopSession.Remotes)
        {
            if (r.Ghost == null) continue;
            anyGhost ??= r;
            if (IsRemoteDown(r.Slot)) continue;
            float sq = (r.Ghost.transform.position - from).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = r; }
        }
        // Falls back to the first ghost seen even if that ally is down, so the camera still
        // follows someone.
        best ??= anyGhost;

        byte slot = best != null ? best.Slot : (byte)255;
        if (slot != _spectated && best != null)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Spectating slot {slot} ({best.Name}).");

        _spectated = slot;
        return best?.Ghost;
    }

    /// <summary>
    /// While downed, the camera follows an anchor of ours that is kept on the spectated ally's
    /// ghost, or on the downed player while no ghost is there. A ghost destroyed mid-spectate so
    /// never leaves the camera on a dead transform. The game's own target is saved once per down,
    /// for RestoreCamera.
    /// </summary>
    private static void UpdateSpectator()
    {
        // Both the camera and the local entity are needed. Without either, the camera is left as
        // the game set it.
        var camera = GameManagerUtil.PlayerCamera;
        var mine = GameState.LocalPlayerEntity;
        if (camera == null || mine == null) return;

        // Created where the player went down, so the first pick of a ghost starts from there.
        if (_anchor == null)
        {
            _anchor = new GameObject("SoulstoneCoop_SpectatorAnchor");
            _anchor.transform.position = mine.transform.position;
        }
        var ghost = SpectatedGhost();
        // With no ghost available, the anchor sits on the downed player.
        _anchor.transform.position = ghost != null ? ghost.transform.position : mine.transform.position;

        // The game's target is saved only on the first frame of a down. Later frames would
        // otherwise save the anchor itself.
        if (!_cameraSwapped)
        {
            _savedTarget = camera.Target;
            _cameraSwapped = true;
        }
        var anchor = _anchor.transform;
        // Counted each time the camera had to be pointed at the anchor again (the game may set its
        // own target meanwhile).
        if (camera.Target != anchor)
        {
            camera.Target = anchor;
            _camRetargets++;
        }
    }

    /// <summary>
    /// Host: the enemies chasing the downed host's player turn to the nearest living ally.
    /// </summary>
    private static void DropEnemiesTargeting(Entity entity)
    {
        try
        {
            RemoteProxy.ReleaseTargets(entity);
        }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] Releasing the downed player's chasers: {e.Message}"); }
    }

    /// <summary>
    /// Gives the camera back its saved target, or the local player's transform when nothing was
    /// saved, then drops the anchor. The flags are cleared even if restoring throws.
    /// </summary>
    private static void RestoreCamera()
    {
        try
        {
            if (_cameraSwapped)
            {
                var camera = GameManagerUtil.PlayerCamera;
                var entity = GameState.LocalPlayerEntity;
                var target = _savedTarget != null ? _savedTarget : (entity != null ? entity.transform : null);
                if (camera != null && target != null) camera.Target = target;
            }
        }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] RestoreCamera: {e.Message}"); }

        _cameraSwapped = false;
        _savedTarget = null;
        if (_anchor != null)
        {
            UnityEngine.Object.Destroy(_anchor);
            _anchor = null;
        }
    }

    /// <summary>
    /// Rebuilds Run for the host: the local player first, as slot 0, then each remote with proxy
    /// state, then remotes in the run with no proxy state yet. The last group is added as standing,
    /// with no revive. The dt argument only counts down the post-revive grace timers.
    /// </summary>
    private static void CollectParticipants(float dt)
    {
        Run.Clear();

        var entity = GameState.LocalPlayerEntity;
        if (entity == null) return;

        bool localDown = LocalOut;
        Run.Add(new Participant
        {
            Slot = 0,
            Down = localDown,
            Revivable = localDown && LocalDowned && !LocalPlayerKilled(),
            HasPos = true,
            Pos = entity.transform.position
        });

        foreach (var slot in RemoteProxy.KnownSlots)
        {
            var remote = CoopSession.Get(slot);
            // Players who are not in this run are left out entirely, so they neither block Defeat
            // nor revive anyone.
            if (remote == null || !remote.InRun) continue;

            bool down = RemoteProxy.IsDownOrDead(slot);

            // For 3 seconds after SendRevive, a remote still reported down counts as standing, so
            // one late proxy update cannot restart its revive. Once the proxy shows it standing,
            // the timer stops.
            if (_revivePendingTimer[slot] > 0f)
            {
                _revivePendingTimer[slot] -= dt;
                if (!down) _revivePendingTimer[slot] = 0f;
                else down = false;
            }

            bool hasPos = RemoteProxy.TryGetPosition(slot, out var pos, out _);
            Run.Add(new Participant
            {
                Slot = slot,
                Down = down,
                Revivable = down && !RemoteProxy.IsKilled(slot),
                HasPos = hasPos,
                Pos = pos
            });
        }

        foreach (var r in CoopSession.Remotes)
        {
            // Remotes with proxy state were already added in the loop above.
            if (!r.InRun || RemoteProxy.HasState(r.Slot)) continue;
            bool hasPos = r.TryGetPosition(out var pos, out _);
            Run.Add(new Participant { Slot = r.Slot, HasPos = hasPos, Pos = pos });
        }
    }

    /// <summary>
    /// Host-only revive and defeat logic for one frame, ending in a life broadcast on every path.
    /// Run end and paused time skip the revive logic but keep the packets flowing.
    /// </summary>
    private static void HostTick(float dt)
    {
        // With time stopped, for example in a menu, nothing progresses. The existing Run is still
        // reported.
        if (Time.timeScale <= 0f) { SendLife(false); return; }

        CollectParticipants(dt);
        if (RunEnding) { SendLife(false); return; }

        // Despite its name, this flag ends up true when every entry in Run is down.
        bool anyParticipant = true;
        foreach (var p in Run) if (!p.Down) { anyParticipant = false; break; }

        if (anyParticipant)
        {
            Array.Clear(_progress);
            _allDownTimer += dt;
            if (_allDownTimer >= DefeatGrace) EndRun(EndKind.Defeat);
            SendLife(false);
            return;
        }
        _allDownTimer = 0f;

        var live = new System.Collections.Generic.HashSet<byte>();
        foreach (var p in Run)
        {
            if (!p.Down) continue;
            live.Add(p.Slot);

            // Downed players who cannot be revived, or whose position is unknown, keep zero
            // progress.
            if (!p.Revivable || !p.HasPos) { _progress[p.Slot] = 0f; continue; }

            bool near = false;
            foreach (var other in Run)
            {
                if (other.Down || !other.HasPos) continue;
                var a = other.Pos; var b = p.Pos;
                // Heights are flattened, so only horizontal distance decides whether an ally is
                // near.
                a.y = b.y = 0f;
                if ((a - b).sqrMagnitude <= ReviveRadius * ReviveRadius) { near = true; break; }
            }

            // Progress fills at 1/3 per second with an ally near and drains twice as fast
            // otherwise. For example, 0.5 reached after 1.5 s drains to 0 in 0.75 s alone, and a
            // full 3 s next to the player reaches 1.
            _progress[p.Slot] = Mathf.Clamp01(_progress[p.Slot] + (near ? dt : -2f * dt) / ReviveTime);
            if (_progress[p.Slot] < 1f) continue;

            _progress[p.Slot] = 0f;
            // Slot 0 in Run is the local player, who is revived directly. Remotes get a revive
            // packet.
            if (p.Slot == 0) ReviveLocal("an ally stood by");
            else SendRevive(p.Slot);
        }

        // Progress is zeroed for slots that are not down this tick, so a bar never carries over to
        // a later down.
        for (int s = 0; s < 8; s++) if (!live.Contains((byte)s)) _progress[s] = 0f;

        SendLife(false);
    }

    private static bool LocalPlayerKilled()
    {
        var hc = GameState.LocalPlayerEntity != null ? GameState.LocalPlayerEntity._health : null;
        return hc != null && hc.HasBeenKilled;
    }

    /// <summary>
    /// Sends the revive packet (kind 5 followed by the slot) to all peers, and starts the 3-second
    /// grace in which CollectParticipants treats the slot as standing.
    /// </summary>
    private static void SendRevive(byte slot)
    {
        var w = new NetDataWriter();
        w.Put((byte)5);
        w.Put(slot);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        _revivePendingTimer[slot] = 3f;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Host: slot {slot} revived (Revive sent).");
    }

    /// <summary>
    /// Revives every other player who is down but not actually killed. OnHostVictory and the F11
    /// hotkey use it.
    /// </summary>
    private static void ReviveDownedClients()
    {
        foreach (var slot in Players.Others)
            if (RemoteProxy.IsDownOrDead(slot) && !RemoteProxy.IsKilled(slot)) SendRevive(slot);
    }

    /// <summary>
    /// Broadcasts the life packet: kind 18, the entry count, then slot, down flag and progress per
    /// entry of Run. A packet goes out when forced, when the set of downed slots changed, or while
    /// someone is down and at least 0.2 s have passed since the last one. Nobody down and nothing
    /// changed sends nothing.
    /// </summary>
    private static void SendLife(bool force)
    {
        if (!Connected) return;
        // Fills Run when this is called outside HostTick. A dt of zero leaves the revive grace
        // timers untouched.
        if (Run.Count == 0) CollectParticipants(0f);

        int mask = 0;
        // For example, slots 0 and 2 down give the mask 0b101, which is 5.
        foreach (var p in Run) if (p.Down) mask |= 1 << p.Slot;

        // Unscaled time is used, so packets keep their spacing even when game time is slowed.
        _lifeTimer += Time.unscaledDeltaTime;
        bool changed = mask != _lastSentDownMask;
        if (!force && !changed && (mask == 0 || _lifeTimer < LifePacketInterval)) return;

        _lifeTimer = 0f;
        _lastSentDownMask = mask;

        var w = new NetDataWriter();
        w.Put((byte)18);
        w.Put((byte)Run.Count);
        foreach (var p in Run)
        {
            w.Put(p.Slot);
            w.Put(p.Down);
            w.Put(_progress[p.Slot]);
        }
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Builds the "down" part of the telemetry line, listing the local player and each downed
    /// remote with its revive progress.
    /// </summary>
    private static string DescribeDown()
    {
        var parts = new System.Collections.Generic.List<string>();
        if (LocalDowned) parts.Add($"me({Players.MySlot})");
        foreach (var r in CoopSession.Remotes)
            if (IsRemoteDown(r.Slot)) parts.Add($"{r.Slot}:{ProgressOf(r.Slot):F2}");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Ends the run everywhere the caller can reach. The host broadcasts kind 19 with the end kind,
    /// and either side then applies it locally.
    /// </summary>
    internal static void EndRun(EndKind kind)
    {
        if (CoopRole.IsHostSide)
        {
            var w = new NetDataWriter();
            w.Put((byte)19);
            w.Put((byte)kind);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Run end: {kind} ({(CoopRole.IsHostSide ? "host" : "client")}).");
        ApplyEnd(kind);
    }

    /// <summary>
    /// Carries out an end on this machine. Defeat kills the player for good, Surrender leaves any
    /// down and surrenders through the game, Victory revives the player and completes the objective
    /// on clients, and PortalHome revives the player and enters the home portal.
    /// </summary>
    private static void ApplyEnd(EndKind kind)
    {
        switch (kind)
        {
            case EndKind.Defeat:
                FinalDeathLocal("all players down");
                break;

            case EndKind.Surrender:
                RunEnding = true;
                // The down is left without a revive, so no revive effect plays before the
                // surrender.
                if (LocalDowned) { LocalDowned = false; RestoreCamera(); }
                RunMirrored(() => GameManagerUtil.Surrender());
                break;

            case EndKind.Victory:
                ReviveLocal("victory");
                if (CoopRole.IsClientSide) ForceLocalVictory();
                break;

            case EndKind.PortalHome:
                ReviveLocal("portal");
                TryEnterPortalLocally();
                break;
        }
    }

    /// <summary>
    /// Runs a game action with FromNetwork raised. The flag is lowered in finally, even when the
    /// action throws, and a throw is logged instead of propagated.
    /// </summary>
    private static void RunMirrored(Action action)
    {
        try
        {
            FromNetwork = true;
            action();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] Mirrored action: {e}");
        }
        finally
        {
            FromNetwork = false;
        }
    }

    internal static bool InMatchNow => InMatch;

    /// <summary>
    /// Marks the run as ending and abandoned by this player, which makes OnRunEnd ignore later host
    /// end packets. Any down is left without a revive.
    /// </summary>
    internal static void PrepareToLeaveAlone()
    {
        RunEnding = true;
        LeftAlone = true;
        if (LocalDowned)
        {
            LocalDowned = false;
            _enterPending = false;
            RestoreCamera();
        }
    }

    /// <summary>
    /// Revives any down before the stage changes, then stops further life handling for this run.
    /// </summary>
    internal static void PrepareForStageTransition()
    {
        ReviveLocal("portal");
        RunEnding = true;
    }

    /// <summary>
    /// Completes victory on a client. Titan Hunt goes through its own sync and stops there. Without
    /// a main objective, a Mastery manager is tried first, then Boss Rush room progress when there
    /// is no survivors manager. Otherwise the main objective counter is set to its total.
    /// </summary>
    private static void ForceLocalVictory()
    {
        var data = GameManagerUtil.GameData;
        var sgm = data?.SurvivorsGameManager;
        var objective = sgm != null ? sgm.MainObjective : null;

        if (Global.SelectedGameMode == GameModes.Crusade)
        {
            if (!CrusadeSync.ClientVictory())
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][life] Victory (Titan Hunt): no map manager here.");
            return;
        }

        // When a Mastery manager is found, it handles the victory and the survivors objective is
        // not touched.
        if (objective == null && CompleteMasteryObjectives()) return;

        if (objective == null)
        {
            if (sgm == null && CompleteBossRoomProgress(data)) return;
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][life] Victory: no MainObjective on this side.");
            return;
        }

        objective.Current = objective.Total;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Victory: MainObjective {objective.Current}/{objective.Total}.");
    }

    /// <summary>
    /// Completes a Mastery run: the first manager found has its boss-elimination objective filled,
    /// creating one if missing, its boss forced dead if still alive and active, and its main
    /// objective filled. It returns false only when no manager exists.
    /// </summary>
    private static bool CompleteMasteryObjectives()
    {
        MasteryGameManager? manager = null;
        foreach (var found in UnityEngine.Object.FindObjectsOfType<MasteryGameManager>())
        {
            if (found == null) continue;
            manager = found;
            break;
        }
        if (manager == null) return false;

        int done = 0;

        var bossObjective = manager._eliminateMainBossObjective;
        if (bossObjective == null)
        {
            bossObjective = new EliminateSpecificEntitiesObjective("EliminateMainBossObjective", 1);
            manager._eliminateMainBossObjective = bossObjective;
        }
        // Math.Max keeps the count at least 1, so an objective with a total of 0 still reads as
        // done.
        bossObjective.Current = Math.Max(bossObjective.Total, 1);
        done++;

        var boss = manager._mainBossEntity;
        if (boss != null && boss._health != null && !boss._health.HasBeenKilled && boss.gameObject.activeInHierarchy)
            ClientPuppets.ForceMasteryBossDeath(boss, boss._health);

        var mainObjective = manager.MainObjective;
        if (mainObjective != null)
        {
            mainObjective.Current = Math.Max(mainObjective.Total, 1);
            done++;
        }

        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][life] Victory (Mastery): {done} objective(s) completed (main boss objective {(bossObjective != null ? "found" : "missing")}).");
        return done > 0;
    }

    /// <summary>
    /// Marks the whole Boss Rush room progression as completed. It returns false when there is no
    /// progression or its total is not positive.
    /// </summary>
    private static bool CompleteBossRoomProgress(GameData? data)
    {
        var progress = data?.Progression;
        if (progress == null || progress.TotalObjectiveProgression <= 0f) return false;

        progress.CompletedObjectiveProgression = progress.TotalObjectiveProgression;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Victory (BossRush room): progression " +
            $"{progress.CompletedObjectiveProgression}/{progress.TotalObjectiveProgression}.");
        return true;
    }

    /// <summary>
    /// Enters the home portal on this side. Titan Hunt's path is tried first. Without a portal
    /// objective yet, a 30-second retry window is opened. An already completed objective is left
    /// alone, so the portal is not entered twice.
    /// </summary>
    private static void TryEnterPortalLocally()
    {
        var data = GameManagerUtil.GameData;
        if (data == null) return;

        if (CrusadeSync.EnterHomePortalFromHost())
        {
            _pendingPortalTimer = 0f;
            return;
        }

        var objective = data.EnterPortalObjective;
        if (objective == null)
        {
            // The queued counter rises only when the window opens, not each time it is extended.
            if (_pendingPortalTimer <= 0f) _portalQueued++;
            _pendingPortalTimer = 30f;
            return;
        }
        _pendingPortalTimer = 0f;

        if (objective.Completed) return;
        RunMirrored(() => PortalSync.EnterHomePortal());
    }

    /// <summary>
    /// Counts the retry window down. The portal is tried again as soon as a portal objective
    /// appears, and Tick stops calling this once the window is used up.
    /// </summary>
    private static void RetryPendingPortal(float dt)
    {
        _pendingPortalTimer -= dt;
        var data = GameManagerUtil.GameData;
        if (data != null && data.EnterPortalObjective != null) TryEnterPortalLocally();
    }

    /// <summary>
    /// Spreads a local home-portal entry. The host announces it as a run end to everyone, and a
    /// client asks the host, which fans it out in OnRunEndRequest. Nothing is sent when offline.
    /// </summary>
    internal static void OnLocalPortalEntered()
    {
        if (!Connected) return;

        if (CoopRole.IsHostSide)
        {
            var w = new NetDataWriter();
            w.Put((byte)19);
            w.Put((byte)EndKind.PortalHome);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        }
        else
        {
            SendRequest(EndKind.PortalHome);
        }
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][life] Local player entered the Home portal: mirroring.");
    }

    /// <summary>
    /// Sends a client's end request to the host as kind 20 followed by the end kind.
    /// </summary>
    internal static void SendRequest(EndKind kind)
    {
        var w = new NetDataWriter();
        w.Put((byte)20);
        w.Put((byte)kind);
        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Host hook for a won run. In Titan Hunt only the final boss map ends the run. Downed clients
    /// are revived before the Victory end, so they receive the win standing.
    /// </summary>
    internal static void OnHostVictory()
    {
        if (!Connected || !InMatch || RunEnding) return;
        if (Global.SelectedGameMode == GameModes.Crusade && !Global.CrusadeIsFinalBossMap) return;

        ReviveDownedClients();
        EndRun(EndKind.Victory);
    }

    /// <summary>
    /// Handles a revive packet. Only the client whose slot it names acts on it. The slot byte is
    /// read on every side.
    /// </summary>
    public static void OnRevive(NetDataReader r)
    {
        byte slot = r.GetByte();
        if (!CoopRole.IsClientSide || slot != Players.MySlot) return;
        ReviveLocal("host says so");
    }

    /// <summary>
    /// Handles a life packet. Entries for slots 8 and above are read and skipped. On a client, each
    /// listed slot's down flag and progress are stored, and every unlisted slot is cleared. The
    /// host reads the packet but keeps nothing.
    /// </summary>
    public static void OnLife(NetDataReader r)
    {
        int n = r.GetByte();
        Span<bool> seen = stackalloc bool[8];
        for (int i = 0; i < n; i++)
        {
            byte slot = r.GetByte();
            bool down = r.GetBool();
            float prog = r.GetFloat();
            if (slot >= 8) continue;
            seen[slot] = true;
            if (CoopRole.IsClientSide)
            {
                _downFromHost[slot] = down;
                _progress[slot] = prog;
            }
        }
        if (!CoopRole.IsClientSide) return;
        for (int s = 0; s < 8; s++) if (!seen[s]) { _downFromHost[s] = false; _progress[s] = 0f; }
    }

    /// <summary>
    /// Handles the host's run-end packet on a client. It is dropped outside a match and after this
    /// player has already left or died, which keeps a late end from affecting a later run or a
    /// finished one.
    /// </summary>
    public static void OnRunEnd(NetDataReader r)
    {
        var kind = (EndKind)r.GetByte();
        if (!CoopRole.IsClientSide) return;
        if (!InMatch)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] RunEnd {kind} ignored: not in a match (phase 6: late packet after the run).");
            return;
        }
        if (LeftAlone || LocalPlayerKilled())
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] RunEnd {kind} ignored: we already left this run (surrendered / dead).");
            return;
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] RunEnd from host: {kind}.");
        try
        {
            ApplyEnd(kind);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] ApplyEnd({kind}): {e}");
        }
    }

    /// <summary>
    /// Host side of a client's end request. A surrender is only logged, and the rest of the run
    /// continues. PortalHome is relayed to every peer except the sender, then the host revives and
    /// enters the portal itself.
    /// </summary>
    public static void OnRunEndRequest(NetDataReader r)
    {
        var kind = (EndKind)r.GetByte();
        if (!CoopRole.IsHostSide) return;

        byte sender = PacketRouter.From;
        if (!InMatch)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] RunEndRequest {kind} from slot {sender} ignored: not in a match.");
            return;
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] RunEndRequest from slot {sender}: {kind}.");

        try
        {
            if (kind == EndKind.Surrender)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Slot {sender} surrendered: it leaves the run, the others go on.");
            }
            else if (kind == EndKind.PortalHome)
            {
                var fan = new NetDataWriter();
                fan.Put((byte)19);
                fan.Put((byte)EndKind.PortalHome);
                NetworkManager.SendExcept(sender, fan, DeliveryMethod.ReliableOrdered);
                ReviveLocal("an ally took the portal");
                TryEnterPortalLocally();
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] Request {kind}: {e}");
        }
    }

    /// <summary>
    /// Reacts to a peer leaving. A downed local player with nobody left dies for good, since no one
    /// can revive them. A client mid-run tries to reconnect and, failing that, starts the host-lost
    /// path.
    /// </summary>
    private static void OnPeerDisconnected()
    {
        try
        {
            if (LocalDowned && InMatch && !NetworkManager.HasPeer)
                FinalDeathLocal("everyone else disconnected");

            if (CoopRole.IsClientSide && InMatch && !RunEnding)
                if (!Reconnect.TryBegin())
                    BeginHostLost();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][life] OnPeerDisconnected: {e}");
        }
    }

    /// <summary>
    /// Starts the host-lost path directly, on the same client-in-a-running-match conditions as a
    /// disconnect.
    /// </summary>
    internal static void HostLostNow()
    {
        if (CoopRole.IsClientSide && InMatch && !RunEnding) BeginHostLost();
    }

    /// <summary>
    /// Starts the host-lost countdown and tells the player what will happen. The countdown stays
    /// active only when victory is not yet reached and the auto-end setting is on. In the other
    /// cases the notice is all that happens.
    /// </summary>
    private static void BeginHostLost()
    {
        _hostLost = true;
        _hostLostTimer = 0f;
        _hostLostWaitingLogged = false;

        bool portalReached = VictoryReached();
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] Host lost mid-run (victory reached={portalReached}, auto end={Plugin.EndRunWhenHostLeaves.Value}).");

        if (portalReached)
            CoopSession.Notice(Ui.Loc.Msg("nt.host_left_portal"));
        else if (Plugin.EndRunWhenHostLeaves.Value)
            CoopSession.Notice(Ui.Loc.Msg("nt.host_left_ending"));
        else
            CoopSession.Notice(Ui.Loc.Msg("nt.host_left_surrender"));

        if (portalReached || !Plugin.EndRunWhenHostLeaves.Value) _hostLost = false;
    }

    /// <summary>
    /// Reports whether this side already counts as having won. That is the case when a portal
    /// objective exists, when Boss Rush progression (completed plus current) reaches its total, or
    /// when the main objective is full. Any exception counts as not reached.
    /// </summary>
    internal static bool VictoryReached()
    {
        try
        {
            var data = GameManagerUtil.GameData;
            if (data == null) return false;
            if (data.EnterPortalObjective != null) return true;
            var objective = data.SurvivorsGameManager != null ? data.SurvivorsGameManager.MainObjective : null;
            if (objective == null && data.SurvivorsGameManager == null)
            {
                var progress = data.Progression;
                return progress != null && progress.TotalObjectiveProgression > 0f &&
                       progress.CompletedObjectiveProgression + progress.CurrentObjectiveProgression >= progress.TotalObjectiveProgression;
            }
            return objective != null && objective.Total > 0 && objective.Current >= objective.Total;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs the host-lost countdown. It cancels itself when the match ends, the run ends, a peer
    /// returns, the player is dead, or victory is reached. After 4 s it waits for any pause or pick
    /// screen to close, notifying once, then surrenders the client's run.
    /// </summary>
    private static void HostLostTick(float dt)
    {
        if (!_hostLost) return;
        if (!InMatch || RunEnding || NetworkManager.HasPeer || LocalPlayerKilled()) { _hostLost = false; return; }

        if (VictoryReached())
        {
            _hostLost = false;
            CoopSession.Notice(Ui.Loc.Msg("nt.host_left_portal"));
            return;
        }

        _hostLostTimer += dt;
        if (_hostLostTimer < HostLostDelay) return;

        if (PauseSync.LocalReason != PauseReason.None)
        {
            if (!_hostLostWaitingLogged)
            {
                _hostLostWaitingLogged = true;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] Host lost: waiting for the local {PauseSync.LocalReason} screen to close before ending.");
                var screen = PauseSync.LocalReason;
                // Soulstone and Map screens get the "pick" notice. Every other pause reason gets
                // the general pause notice.
                CoopSession.Notice(Ui.Loc.Msg(screen == PauseReason.Soulstone || screen == PauseReason.Map ? "nt.host_left_pick" : "nt.host_left_pause"));
            }
            return;
        }

        _hostLost = false;
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][life] Host lost: ending the client's run (Surrender).");
        RunEnding = true;
        if (LocalDowned) { LocalDowned = false; RestoreCamera(); }
        RunMirrored(() => GameManagerUtil.Surrender());
    }

    /// <summary>
    /// Debug hotkeys that fire once per press, on the frame a key goes down. F9 hits the local
    /// player, while F10 victory and F11 revive-all work only on the host.
    /// </summary>
    private static void HandleHotkeys()
    {
        var kb = Keyboard.current;
        if (kb == null) return;

        bool f9 = kb.f9Key.isPressed, f10 = kb.f10Key.isPressed, f11 = kb.f11Key.isPressed;

        if (f9 && !_prevF9) DebugLethalHit();
        if (f10 && !_prevF10 && CoopRole.IsHostSide) DebugVictory();
        if (f11 && !_prevF11 && CoopRole.IsHostSide) DebugReviveAll();

        _prevF9 = f9; _prevF10 = f10; _prevF11 = f11;
    }

    /// <summary>
    /// Console helper. Any argument other than "status", or no argument, first deals the lethal
    /// debug hit. It then reports the local down flag and every slot with a down flag or revive
    /// progress.
    /// </summary>
    internal static string TestDown(string[] args)
    {
        if (args.Length == 0 || args[0] != "status") DebugLethalHit();
        var parts = new System.Collections.Generic.List<string> { $"localDowned={LocalDowned}" };
        for (byte s = 0; s < 8; s++)
            if (_downFromHost[s] || _progress[s] > 0f)
                parts.Add($"slot{s}:down={_downFromHost[s]}:revive={_progress[s]:0.00}");
        return string.Join(" ", parts);
    }

    private static void DebugLethalHit()
    {
        var entity = GameState.LocalPlayerEntity;
        var hc = entity != null ? entity._health : null;
        if (entity == null || hc == null || !InMatch) return;

        Plugin.StaticLog.LogInfo("[SoulstoneCoop][life] F9: lethal hit on the local player.");
        hc.InvulnerabilityTime = 0f;

        // The hit exceeds any health by 1e9, and invulnerability was cleared first so it lands.
        UnitUtil.ChangeEntityHealth(null, entity, -(hc.CurrentHealth + 1e9f),
            false, out _, out _, out _);
    }

    /// <summary>
    /// Fills the main objective, or the Boss Rush room progression when there is no survivors
    /// manager. When neither exists, it only logs.
    /// </summary>
    internal static void DebugVictory()
    {
        var data = GameManagerUtil.GameData;
        var objective = data != null && data.SurvivorsGameManager != null ? data.SurvivorsGameManager.MainObjective : null;
        if (objective == null && data != null && data.SurvivorsGameManager == null && CompleteBossRoomProgress(data))
            return;

        if (objective == null)
        {
            Plugin.StaticLog.LogWarning("[SoulstoneCoop][life] F10: no MainObjective yet.");
            return;
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][life] F10: forcing the boss objective ({objective.Current}/{objective.Total}).");
        objective.Current = objective.Total;
    }

    /// <summary>
    /// Revives the local player and, when connected, every downed client.
    /// </summary>
    private static void DebugReviveAll()
    {
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][life] F11: revive everyone.");
        ReviveLocal("F11");
        if (Connected) ReviveDownedClients();
    }

    /// <summary>
    /// Down state per slot from the previous FeedbackTick, used to spot the frame an ally gets back
    /// up.
    /// </summary>
    private static readonly bool[] _wasRemoteDown = new bool[8];
    private const float MarkerInterval = 0.9f;
    private const float ProgressInterval = 0.45f;
    private static float _markerTimer;
    private static float _progressTimer;
    private static int _texts;
    private static int _vfx;
    private static int _feedbackErrors;

    /// <summary>
    /// Character cap used when the text panel reports no limit or a larger one.
    /// </summary>
    private const int MaxCombatTextFallback = 16;

    /// <summary>
    /// Draws down and revive feedback while connected in a running match. It plays the revived
    /// effect on an ally's ghost the frame that ally stops being down. While anyone is down, "down"
    /// markers show every 0.9 s and revive percentages every 0.45 s, above the local player and
    /// over downed allies' ghosts.
    /// </summary>
    private static void FeedbackTick(float dt)
    {
        if (!Connected || !InMatch || RunEnding)
        {
            // Outside a running match the history is cleared, so the next match does not play
            // revive effects for downs that ended here.
            Array.Clear(_wasRemoteDown);
            return;
        }

        bool anyDown = LocalDowned;
        foreach (var r in CoopSession.Remotes)
        {
            bool down = IsRemoteDown(r.Slot);
            if (_wasRemoteDown[r.Slot] && !down) OnAllyRevivedEffect(r);
            _wasRemoteDown[r.Slot] = down;
            // A downed remote without a ghost does not count, because there is nothing to draw its
            // feedback on.
            anyDown |= down && r.Ghost != null;
        }
        // Both timers reset, so the first down after a quiet period shows its marker and progress
        // at once.
        if (!anyDown) { _markerTimer = _progressTimer = 0f; return; }

        var mine = LocalDowned ? GameState.LocalPlayerEntity : null;

        _markerTimer -= dt;
        bool tickMarker = _markerTimer <= 0f;
        if (tickMarker) _markerTimer = MarkerInterval;
        _progressTimer -= dt;
        bool tickProgress = _progressTimer <= 0f;
        if (tickProgress) _progressTimer = ProgressInterval;

        if (LocalDowned && mine != null)
        {
            if (tickMarker) FloatText(CombatTextType.Down, mine.transform, "float.down");
            float prog = ProgressOf(Players.MySlot);
            // Progress is shown as a whole percent, for example 0.47 shows as 47, and only once it
            // passes 1%.
            if (tickProgress && prog > 0.01f) FloatText(CombatTextType.Positive, mine.transform, "float.revive", Mathf.RoundToInt(prog * 100f));
        }
        foreach (var r in CoopSession.Remotes)
        {
            if (r.Ghost == null || !IsRemoteDown(r.Slot)) continue;
            if (tickMarker) FloatText(CombatTextType.Down, r.Ghost.transform, "float.down");
            float prog = ProgressOf(r.Slot);
            if (tickProgress && prog > 0.01f) FloatText(CombatTextType.Positive, r.Ghost.transform, "float.revive", Mathf.RoundToInt(prog * 100f));
        }
    }

    /// <summary>
    /// Shows a localized overhead text, cut to the panel's character limit or to 16 characters when
    /// that limit is unknown or larger. Failures are counted, and only the first three are logged.
    /// </summary>
    private static void FloatText(CombatTextType type, Transform? t, string key, int pct = 0)
    {
        try
        {
            int cap = MaxCombatTextChars();
            if (cap <= 0 || cap > MaxCombatTextFallback) cap = MaxCombatTextFallback;
            string text = Ui.Loc.Float(key, cap, ("pct", pct));
            if (text.Length > cap) text = text.Substring(0, cap);
            OverheadCombatTextPanelManager.RequestCombatTextWithString(type, t, text, false);
            _texts++;
        }
        catch (Exception e)
        {
            if (_feedbackErrors++ < 3) Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] Floating text: {e.Message}");
        }
    }

    private static int MaxCombatTextChars()
    {
        try
        {
            var gui = GameManagerUtil.GameplayUIManager;
            var panel = gui != null ? gui.GPUIndirectWorldSpaceOverheadCombatTextPanel : null;
            // Zero means no panel was found, and FloatText then uses its fallback.
            return panel != null ? panel.MaxCharacterCountPerText : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Plays the local player's death-guard effect for one second, either on the local player or at
    /// the given transform's position and rotation. Nothing plays when the player has no such
    /// effect or no job runner exists. Errors share the three-log limit with the floating text.
    /// </summary>
    private static void PlayReviveVfx(Transform? where, bool onLocalPlayer)
    {
        try
        {
            var entity = GameState.LocalPlayerEntity;
            var vfx = entity != null && entity._inventory != null ? entity._inventory.DeathGuardVfx : null;
            var runner = JobRunner.Instance;
            if (vfx == null || runner == null) return;

            Il2CppSystem.Collections.IEnumerator? e = onLocalPlayer
                ? SkillUtil.RunVfx(vfx, 1f, new SkillTimedVfxTraitData())
                : SkillUtil.RunVfx(vfx, where!.position, where.rotation, 1f, null, new SkillTimedVfxTraitData());
            if (e != null) { runner.StartCoroutine(e); _vfx++; }
        }
        catch (Exception e)
        {
            if (_feedbackErrors++ < 3) Plugin.StaticLog.LogWarning($"[SoulstoneCoop][life] Revive VFX: {e.Message}");
        }
    }

    /// <summary>
    /// Revive feedback for the local player: the effect on the player plus a "revived" text above
    /// them.
    /// </summary>
    private static void OnLocalRevivedEffect()
    {
        var mine = GameState.LocalPlayerEntity;
        if (mine == null) return;
        PlayReviveVfx(mine.transform, true);
        FloatText(CombatTextType.Positive, mine.transform, "float.revived");
    }

    /// <summary>
    /// The same feedback placed on an ally's ghost. Nothing happens when the ghost is gone.
    /// </summary>
    private static void OnAllyRevivedEffect(RemotePlayer r)
    {
        var ghost = r.Ghost;
        if (ghost == null) return;
        PlayReviveVfx(ghost.transform, false);
        FloatText(CombatTextType.Positive, ghost.transform, "float.revived");
    }

    /// <summary>
    /// Key states from the previous HandleHotkeys call, used to detect new presses.
    /// </summary>
    private static bool _prevF9, _prevF10, _prevF11;
}
