using System;
using BepInEx.Logging;
using ECM2;
using ECM2.Characters;
using Il2CppInterop.Runtime;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Life;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

// =======================================================================================
// RemoteProxy — gives every remote player a body the host's game can talk to.
//
// Depends on:  EntityRegistry, CoopSession, NetworkManager, Players, HostEnemySync, CoopLife
// =======================================================================================
//
// A proxy is a real Entity (a "Creeps/Dummy" instance) placed at a remote player's position
// on the host, so the unmodified host game can count, target and spawn around it.
//
//   * The proxy mirrors its client's health, armor, damage reduction, block chance and
//     life state; a dead proxy is hidden from entity searches and its collider is off.
//   * Seekers are re-pointed at the nearest living player (RetargetSeeker).
//   * Spawn points asked about around the host are rotated over the living clients
//     (MaybeRedirectSpawn).
//   * Entities near a living client are kept from being recycled by distance for the
//     duration of a recycler pass (BeforeRecycler/AfterRecycler).
//   * Hits on a proxy are forwarded to its client (ForwardDamage).
//   * Every proxy is pinned with CanBeRecycledByDistance = false and IgnoredByUnitLimit.

public static partial class RemoteProxy
{
    private sealed class Proxy
    {
        public byte Slot;
        public Entity Entity;
        public IntPtr Ptr;      // captured while alive — remove by this, never by Entity
        public ModifiedCharacter Character;
        public RemotePlayerState? State;
        public bool AppliedDead;
        public float RetryTimer;
        public int CreateFailures;

        // Telemetry.
        public int Hits;
        public double Damage;

        // A proxy that exists but is locally dead is invisible to every host query.
        public bool Targetable => Entity != null && State.HasValue && !State.Value.Dead;
    }

    public struct RemotePlayerState
    {
        public bool Dead;
        public bool Killed;
        public float Health;
        public float MaxHealth;
        public float Armor;
        public float DamageReduction;
        public float BlockChance;
        public bool HasDampening;
        public float StatusDampening;
        public float StatusDampeningFactor;
    }

    // ----------------------------------------------------------------------- configuration
    private const string ProxyPrefabPath = "Creeps/Dummy";
    /// <summary>
    /// The radius is 35 units, squared (35 * 35 = 1225), because it is compared with sqrMagnitude.
    /// </summary>
    private const float RecycleRadiusSqr = 1225f;
    private const float TelemetryInterval = 5f;

    private static readonly System.Collections.Generic.Dictionary<byte, Proxy> Proxies =
        new System.Collections.Generic.Dictionary<byte, Proxy>();
    private static readonly System.Collections.Generic.Dictionary<nint, Proxy> ByPtr =
        new System.Collections.Generic.Dictionary<nint, Proxy>();
    private static readonly System.Collections.Generic.List<Vector3> SpawnCandidates =
        new System.Collections.Generic.List<Vector3>();
    private static readonly System.Collections.Generic.List<Entity> RecyclerProtected =
        new System.Collections.Generic.List<Entity>();
    private static readonly System.Collections.Generic.List<Vector3> LivingClients =
        new System.Collections.Generic.List<Vector3>();

    private static Team _originalTeam;
    private static VfxReferences _originalVfxOnSetup;
    private static bool _matchStarted;
    private static bool _hooked;
    private static float _telemetryTimer;
    private static int _hostHits;
    private static int _spawnRedirects;
    private static int _spawnCalls;
    private static int _recyclerProtected;
    private static int _seekerRetargets;
    private static double _hostDamage;
    private static float _maxHit;
    private static string _maxHitBy = "-";
    private static bool _lootTeamSwapped;
    private static int _spawnRotation;
    internal static bool InSpawnRedirect;

    /// <summary>
    /// True only while at least one proxy body is registered. A slot that has state but no body
    /// does not count.
    /// </summary>
    public static bool Active => ByPtr.Count > 0;
    internal static bool IsAlive(byte slot) => Proxies.TryGetValue(slot, out var p) && p.Targetable;
    /// <summary>
    /// Covers both down and killed, since Dead is set for both.
    /// </summary>
    internal static bool IsDownOrDead(byte slot) => Proxies.TryGetValue(slot, out var p) && p.State.HasValue && p.State.Value.Dead;
    internal static bool IsKilled(byte slot) => Proxies.TryGetValue(slot, out var p) && p.State.HasValue && p.State.Value.Killed;
    internal static bool AnyAlive
    {
        get
        {
            foreach (var p in Proxies.Values)
            {
                if (p.Targetable)
                {
                    return true;
                }
            }
            return false;
        }
    }
    internal static System.Collections.Generic.IEnumerable<byte> KnownSlots
    {
        get
        {
            foreach (var p in Proxies.Values)
            {
                if (p.State.HasValue)
                {
                    yield return p.Slot;
                }
            }
        }
    }
    internal static bool HasState(byte slot) => Proxies.TryGetValue(slot, out var p) && p.State.HasValue;
    internal static bool IsProxy(Entity e) => e != null && ByPtr.ContainsKey(e.Pointer);
    internal static bool TryGetProxySlot(Entity e, out byte slot)
    {
        if (e != null && ByPtr.TryGetValue(e.Pointer, out var p))
        {
            slot = p.Slot;
            return true;
        }
        // 255 is the result when the entity is not a proxy.
        slot = 255;
        return false;
    }
    internal static Entity ProxyOf(byte slot) => Proxies.TryGetValue(slot, out var p) ? p.Entity : null;

    /// <summary>
    /// Creates the entry lazily, so state can be held before any body exists.
    /// </summary>
    private static Proxy ProxyFor(byte slot)
    {
        if (!Proxies.TryGetValue(slot, out var p))
        {
            Proxies[slot] = p = new Proxy { Slot = slot };
        }
        return p;
    }

    public static void OnClientState(NetDataReader r)
    {
        byte flags = r.GetByte();
        // The dampening floats are extra bytes only, so a client that does not send them keeps working.
        var state = new RemotePlayerState
        {
            Dead = flags != 0,
            Killed = flags == 2,
            Health = r.GetFloat(),
            MaxHealth = r.GetFloat(),
            Armor = r.GetFloat(),
            DamageReduction = r.GetFloat(),
            BlockChance = r.GetFloat()
        };
        // Two floats are 8 bytes. The whole packet is read before the role check below, so nothing
        // is left unread when it is dropped.
        if (r.AvailableBytes >= 8)
        {
            state.HasDampening = true;
            state.StatusDampening = r.GetFloat();
            state.StatusDampeningFactor = r.GetFloat();
        }

        if (!CoopRole.IsHostSide || !Players.IsPresent(PacketRouter.From))
        {
            return;
        }

        var p = ProxyFor(PacketRouter.From);
        // The first state for a slot always counts as a life change and is logged.
        bool lifeChanged = !p.State.HasValue || p.State.Value.Dead != state.Dead;
        p.State = state;
        if (lifeChanged)
        {
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][proxy] Client {p.Slot} player is now {(state.Dead ? "DEAD" : "alive")} " +
                $"(hp={state.Health:F0}/{state.MaxHealth:F0}).");
        }
        try
        {
            // State is stored even when no body exists yet. CreateProxy applies it once the body
            // is made.
            if (p.Entity != null)
            {
                ApplyRemoteState(p);
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][proxy] ApplyRemoteState({p.Slot}): {e}");
        }
    }

    // Mirror the player's real survivability onto the dummy body (host-side only): armor, damage
    // reduction and block chance are written into the dummy's Stats, the status dampening values
    // are copied when present, and the max health is scaled to the client's value.
    private static void ApplyRemoteState(Proxy p)
    {
        var e = p.Entity;
        if (e == null || !p.State.HasValue)
        {
            return;
        }
        var state = p.State.Value;

        var stats = e._stats;
        // A state with MaxHealth of zero or less changes none of the stats.
        if (stats != null && stats.Stats != null && state.MaxHealth > 0f)
        {
            stats.Stats.ArmorModifier = state.Armor;
            stats.Stats.DamageReduction = state.DamageReduction;
            stats.Stats.BlockChance = state.BlockChance;
            // Status dampening mirrored from the client, skipped when either value is NaN.
            if (state.HasDampening && !float.IsNaN(state.StatusDampening) &&
                !float.IsNaN(state.StatusDampeningFactor))
            {
                stats.AbnormalStatusDampening = state.StatusDampening;
                stats.AbnormalStatusDampeningFactor = state.StatusDampeningFactor;
            }

            // Scale Stats.MaxHealth so that GetMaxHealth() lands on the client's max health.
            float natural = stats.GetMaxHealth();
            if (natural > 0f && Mathf.Abs(natural - state.MaxHealth) > 0.5f)
            {
                // Scales proportionally. For example, natural 200 and client 300 multiply
                // Stats.MaxHealth by 1.5. The 0.5 tolerance keeps float drift from rescaling on
                // every packet, and natural > 0 avoids a division by zero.
                stats.Stats.MaxHealth *= state.MaxHealth / natural;
            }
        }

        var health = e._health;
        if (health != null && !health.HasBeenKilled)
        {
            // Mirror player's hp, never below 1.
            health.CurrentHealth = Mathf.Max(1f, state.Health);
        }

        // Search visibility, collider and target release change only when the life state flips.
        // Health and stats above are refreshed on every packet.
        if (state.Dead == p.AppliedDead)
        {
            return;
        }
        p.AppliedDead = state.Dead;

        e.IgnoredByEntitySearchQueries = state.Dead;
        var collider = e._physical != null ? e._physical.Collider : null;
        if (collider != null)
        {
            collider.enabled = !state.Dead;
        }
        if (state.Dead)
        {
            DropAsTarget(p);
        }
    }


    // Bracket every loot roll: the proxies are moved to the other team for the roll and
    // moved back afterwards. ONE swap around the whole batch.
    internal static void BeforeLoot()
    {
        // The flag makes repeated BeforeLoot calls before AfterLoot perform a single swap.
        if (_lootTeamSwapped || ByPtr.Count == 0)
        {
            return;
        }
        foreach (var p in Proxies.Values)
        {
            var team = p.Entity != null ? p.Entity._team : null;
            if (team != null)
            {
                team.Team = Team.Team2;
            }
        }
        _lootTeamSwapped = true;
    }

    internal static void AfterLoot()
    {
        if (!_lootTeamSwapped)
        {
            return;
        }
        // The flag is cleared before the loop, so a throw while restoring cannot cause a second
        // restore.
        _lootTeamSwapped = false;
        foreach (var p in Proxies.Values)
        {
            var team = p.Entity != null ? p.Entity._team : null;
            if (team != null)
            {
                // Proxies go back to Team1, the team CreateProxy gives them, rather than to
                // _originalTeam.
                team.Team = Team.Team1;
            }
        }
    }

    public static void EnsureHooked()
    {
        if (_hooked)
        {
            return;
        }
        // The flag is set before subscribing, so the Left handler is attached once per process.
        _hooked = true;

        // RemoveProxy finds the body through Proxies, so the entry must still be there when it
        // runs. Removing it first would leave the body alive and still indexed in ByPtr.
        Players.Left += slot =>
        {
            if (!CoopRole.IsHostSide)
            {
                return;
            }
            RemoveProxy(slot, "player left");
            Proxies.Remove(slot);
        };
    }

    // At match start the proxy tables are cleared on the host.
    public static void OnMatchStarted()
    {
        if (!CoopRole.IsHostSide)
        {
            return;
        }
        // Stored client states are dropped along with the bodies' index. Proxies are rebuilt from
        // new client packets.
        Proxies.Clear();
        ByPtr.Clear();
        _matchStarted = true;
        _lootTeamSwapped = false;
    }

    /// <summary>
    /// Seconds between attempts to build a proxy, and the failed attempts after which a slot gets
    /// none for the rest of the match.
    /// </summary>
    private const float CreateRetryDelay = 2f;
    private const int MaxCreateFailures = 3;

    // Host: a proxy body for every remote player in the run with us, kept at that player's
    // position; removed when they leave the run or the match ends. Telemetry every 5 s.
    public static void Tick(float unscaledDeltaTime)
    {
        if (!CoopRole.IsHostSide)
        {
            return;
        }
        try
        {
            // A body destroyed under us (its scene went away) leaves its pointer in ByPtr, which
            // RemoveProxy only clears for a live body.
            foreach (var p in Proxies.Values)
            {
                if (p.Entity == null && p.Ptr != IntPtr.Zero)
                {
                    ByPtr.Remove(p.Ptr);
                    Forget(p);
                }
            }
            // The match scene left: its proxies go with it.
            if (!GameManagerUtil.HasGameManager)
            {
                if (_matchStarted)
                {
                    foreach (var slot in new System.Collections.Generic.List<byte>(Proxies.Keys))
                    {
                        RemoveProxy(slot, "match ended");
                    }
                }
                _matchStarted = false;
            }
            bool inRun = _matchStarted && GameState.LocalPlayerEntity != null && CoopSession.LocalInRun;

            foreach (var remote in CoopSession.Remotes)
            {
                byte slot = remote.Slot;
                if (!inRun || !remote.InRun)
                {
                    if (Proxies.TryGetValue(slot, out var gone) && gone.Entity != null)
                    {
                        RemoveProxy(slot, "left the run");
                    }
                    continue;
                }
                if (!TryGetPosition(slot, out var pos, out var rot))
                {
                    continue;
                }
                var p = ProxyFor(slot);
                if (p.Entity == null)
                {
                    if (p.CreateFailures >= MaxCreateFailures)
                    {
                        continue;
                    }
                    p.RetryTimer -= unscaledDeltaTime;
                    if (p.RetryTimer > 0f)
                    {
                        continue;
                    }
                    CreateProxy(p, pos, rot);
                    p.RetryTimer = p.Entity == null ? CreateRetryDelay : 0f;
                }
                else
                {
                    MoveProxy(p, pos, rot);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][proxy] Tick: {e}");
        }

        _telemetryTimer += unscaledDeltaTime;
        if (_telemetryTimer < TelemetryInterval)
        {
            return;
        }
        _telemetryTimer = 0f;
        // Quiet windows log nothing; the counters cover one window either way.
        if (ByPtr.Count > 0 || _hostHits > 0 || _spawnCalls > 0)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var p in Proxies.Values)
            {
                parts.Add($"{p.Slot}:{(p.Entity != null ? (p.Targetable ? "alive" : "down") : "none")}/hits={p.Hits}/dmg={p.Damage:F0}");
                p.Hits = 0;
                p.Damage = 0;
            }
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][proxy] Host: proxies={ByPtr.Count} [{string.Join(" ", parts)}] hostHits={_hostHits} hostDamage={_hostDamage:F0} " +
                $"maxHit={_maxHit:F0} (by {_maxHitBy}) spawnRedirects={_spawnRedirects}/{_spawnCalls} recyclerPasses={_recyclerProtected} seekerRetargets={_seekerRetargets}");
        }
        _hostHits = _spawnRedirects = _spawnCalls = _recyclerProtected = _seekerRetargets = 0;
        _hostDamage = 0;
        _maxHit = 0f;
        _maxHitBy = "-";
    }

    // A slot without a session entry, or no connected peer, has no position.
    internal static bool TryGetPosition(byte slot, out Vector3 pos, out Quaternion rot)
    {
        var remote = CoopSession.Get(slot);
        if (remote == null || !NetworkManager.HasPeer)
        {
            pos = default;
            rot = default;
            return false;
        }
        return remote.TryGetPosition(out pos, out rot);
    }

    private static void Forget(Proxy p)
    {
        // Slot, State and telemetry counters are left as they are.
        p.Entity = null;                  // the Il2Cpp wrapper: release our own reference
        p.Ptr = IntPtr.Zero;
        p.Character = null;
        p.AppliedDead = false;
    }

    // GetPrefabInstance spawns the dummy; it is then moved to the player team, pinned, kept out of
    // the unit limit, stripped of spawn sound, setup VFX, health bar, minimap tracking and AI, and
    // its renderers are hidden. RemoveProxy hands it back to the pool.
    private static void CreateProxy(Proxy p, Vector3 pos, Quaternion rot)
    {
        Entity e = null;
        try
        {
            var dummy = ResourcesUtil.Load<Entity>(ProxyPrefabPath);
            if (dummy == null)
            {
                throw new Exception($"ResourcesUtil.Load<Entity>(\"{ProxyPrefabPath}\") returned null");
            }
            ResourcesUtil.GetPrefabInstance(dummy, pos, rot, out e);
            if (e == null)
            {
                throw new Exception("GetPrefabInstance returned null");
            }

            var team = e._team ?? e.GetComponent<TeamComponent>();
            if (team == null)
            {
                throw new Exception("Dummy has no TeamComponent");
            }
            // One value is shared by every proxy and overwritten at each creation. RestoreForPool
            // puts this value back on any body it returns.
            _originalTeam = team.Team;
            team.Team = Team.Team1;

            e.CacheReferences();

            var dummyStats = e._stats;
            if (dummyStats != null && dummyStats.Stats != null)
            {
                dummyStats.Stats.CopyStats(dummyStats.Stats);
            }
            // Reset the multiplicative stats so the mirrored values are used as they are.
            if (dummyStats != null && dummyStats.MultiplicativeStats != null)
            {
                dummyStats.MultiplicativeStats.SetToOne();
            }

            e.CanBeRecycledByDistance = false; // pinned for the proxy's whole life
            // Keeps the proxy out of the unit limit and the host's activity count.
            e.IgnoredByUnitLimit = true;
            e.IgnoredByEntitySearchQueries = false;

            e.HasSpawnSound = false;
            // Also shared by all proxies. RestoreForPool writes it back only when it is not null.
            _originalVfxOnSetup = e.VfxOnSetup;
            e.VfxOnSetup = null;

            var health = e._health;
            if (health != null)
            {
                health.AvoidCreatingHealthBar = true;
                health.IgnoreMinimapTracking = true;
            }

            e.Setup();

            var ai = e.GetComponent<BasicAIComponent>();
            if (ai != null)
            {
                // Target refresh is stopped before the component is disabled.
                ai.StopRefreshingTarget();
                ai.enabled = false;                    // and nothing can re-acquire one
            }
            var staticAi = e.GetComponent<StaticAIComponent>();
            if (staticAi != null)
            {
                staticAi.enabled = false;
            }

            int hidden = 0;
            // Passing true includes inactive children, so renderers on them are hidden too and
            // re-enabled by RestoreForPool.
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
                hidden++;
            }

            p.Entity = e;
            p.Ptr = e.Pointer;
            p.Character = e._character;
            // Only a fully set-up body is indexed. Active and the host-side hooks key off ByPtr.
            ByPtr[p.Ptr] = p;

            var stats = dummyStats != null ? dummyStats.Stats : null;
            string dummyStatLine = stats != null
                ? $"maxHP={dummyStats.GetMaxHealth():F0} armor={stats.ArmorModifier} dr={stats.DamageReduction} block={stats.BlockChance}"
                : "no stats";

            // AppliedDead is cleared so that a Dead state which arrived before the body existed
            // still hides it on this first apply.
            p.AppliedDead = false;
            ApplyRemoteState(p);

            var comps = e.GetComponents<UnityEngine.Component>();
            var names = new System.Collections.Generic.List<string>();
            foreach (var c in comps)
            {
                if (c != null)
                {
                    names.Add(c.GetIl2CppType().Name);
                }
            }

            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][proxy] Created proxy {p.Slot} '{e.gameObject.name}' at {pos}: " +
                $"team {_originalTeam}->{team.Team} isPlayer={e.IsPlayer()} " +
                $"character={(p.Character != null)} collider={(e._physical != null && e._physical.Collider != null)} " +
                $"ai={(ai != null)} staticAi={(staticAi != null)} renderersOff={hidden} " +
                $"dummy[{dummyStatLine}] " +
                $"now[maxHP={(dummyStats != null ? dummyStats.GetMaxHealth() : -1f):F0} hp={(health != null ? health.CurrentHealth : -1f):F0} " +
                $"clientState={p.State.HasValue}] " +
                $"components=[{string.Join(",", names)}]");
        }
        catch (Exception ex)
        {
            p.CreateFailures++;
            Plugin.StaticLog.LogError($"[SoulstoneCoop][proxy] CreateProxy {p.Slot} failed (#{p.CreateFailures}): {ex}");
            // Cleanup happens only when a body was spawned but never registered. Once p.Entity is
            // set, a later throw leaves the body in place as a working proxy.
            if (e != null && p.Entity == null)
            {
                try
                {
                    RestoreForPool(e);
                    e.Recycle();
                }
                catch
                {
                }
            }
        }
    }

    // Move through the character when there is one, otherwise through the transform.
    private static void MoveProxy(Proxy p, Vector3 pos, Quaternion rot)
    {
        // The caller must ensure Entity is not null. Rotation always goes through the transform.
        var t = p.Entity.transform;
        if (p.Character != null)
        {
            p.Character.SetPosition(pos);
        }
        else
        {
            t.position = pos;
        }
        t.rotation = rot;
    }

    private static void RemoveProxy(byte slot, string reason)
    {
        if (!Proxies.TryGetValue(slot, out var p))
        {
            return;
        }
        var e = p.Entity;
        if (e != null)
        {
            // ReleaseTargets runs while the entity is still referenced, before Forget drops the
            // wrapper.
            ByPtr.Remove(p.Ptr);          // before Recycle(), while the pointer is still its index
            try
            {
                ReleaseTargets(e);
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][proxy] Releasing proxy {slot}'s chasers: {ex.Message}");
            }
        }
        // The Proxies entry is kept with its Slot. Clearing State removes it from KnownSlots,
        // HasState and the life queries until the client sends again.
        Forget(p);
        p.State = null;

        if (e == null)
        {
            return;
        }
        try
        {
            RestoreForPool(e);
            e.Recycle();
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][proxy] Proxy {slot} recycled ({reason}).");
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][proxy] RemoveProxy {slot}: {ex.Message}");
        }
    }

    // The local player entity, or null when it is missing, downed or killed.
    private static Entity LivingHost()
    {
        var local = GameState.LocalPlayerEntity;
        if (local == null || CoopLife.LocalDowned)
        {
            return null;
        }
        var h = local._health;
        return h != null && h.HasBeenKilled ? null : local;
    }

    private static Entity NearestLivingPlayer(Vector3 from, nint except)
    {
        Entity best = null;
        float bestDist = float.MaxValue;

        // The host gets first pick, and the strict < below hands ties to the host.
        var host = LivingHost();
        if (host != null)
        {
            best = host;
            bestDist = (host.transform.position - from).sqrMagnitude;
        }
        foreach (var p in Proxies.Values)
        {
            if (!p.Targetable || p.Ptr == except)
            {
                continue;
            }
            float d = (p.Entity.transform.position - from).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = p.Entity;
            }
        }
        // When nobody is alive, this falls back to the local player even if that player is downed
        // or killed.
        return best ?? GameState.LocalPlayerEntity;
    }

    // Point a seeker's follow fields at the given entity.
    private static void Follow(PlayerSeekerAIComponent ai, Entity want)
    {
        ai._entityToFollow = want;
        ai._hasEntityToFollow = true;
        ai._transformToFollow = want.transform;
        ai._hasTransformToFollow = true;
        var physical = want._physical;
        // An entity without a physical component is followed with radius 0.
        ai._entityToFollowRadius = physical != null ? physical.ColliderRadius : 0f;
    }

    // Give the pooled body back its original team, setup VFX and renderers.
    private static void RestoreForPool(Entity e)
    {
        var team = e._team ?? e.GetComponent<TeamComponent>();
        if (team != null)
        {
            team.Team = _originalTeam;
        }
        if (_originalVfxOnSetup != null)
        {
            e.VfxOnSetup = _originalVfxOnSetup;
        }
        foreach (var r in e.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
        }
    }

    // Host -> client: every damaging hit on a proxy is sent to its client, with the
    // attacker's net id when it has one (0 otherwise).
    internal static void ForwardDamage(byte slot, Entity attacker, float healthChange)
    {
        // Only damage is forwarded. Heals and zero changes are dropped, as is everything when no
        // peer is connected.
        if (healthChange >= 0f || !NetworkManager.HasPeer)
        {
            return;
        }
        ushort attacker_id = 0;
        if (attacker != null)
        {
            // TryGetNetId, NOT EnsureNetId: never mint an id here.
            HostEnemySync.TryGetNetId(attacker, out attacker_id);
        }
        var w = new NetDataWriter();
        w.Put((byte)PacketType.DamageToClient);
        // Sent as the negative change. The telemetry below accumulates it as positive damage.
        w.Put(healthChange); // the exact value the host applied
        w.Put(attacker_id);
        // ReliableOrdered makes the client receive every hit, in the order the host applied them.
        NetworkManager.SendTo(slot, w, DeliveryMethod.ReliableOrdered);
        if (Proxies.TryGetValue(slot, out var p))
        {
            p.Hits++;
            p.Damage -= healthChange;
        }
        if (-healthChange > _maxHit)
        {
            _maxHit = -healthChange;
            _maxHitBy = attacker != null ? attacker.gameObject.name : "null";
        }
    }

    // Telemetry: counts damaging hits on the host's own player.
    internal static void CountHostHit(float healthChange)
    {
        if (healthChange >= 0f)
        {
            return;
        }
        _hostHits++;
        _hostDamage -= healthChange;
    }

    // ------------------------------------------------------ spawn redirection

    // A spawn point asked about around the host is handed in turn to each living client
    // (and the host, when alive).
    internal static void MaybeRedirectSpawn(
        Vector3 referencePoint, float extraDistanceMultiplier, ref Vector3 result)
    {
        // The redirect does nothing while no proxy body is registered, or while a redirect is
        // already running.
        if (InSpawnRedirect || ByPtr.Count == 0)
        {
            return;
        }
        var local = GameState.LocalPlayerEntity;
        if (local == null)
        {
            return;
        }
        // Only queries made within 2 units of the local player (4 = 2 squared) are taken as
        // "around the host". Points asked about elsewhere are left alone.
        if ((referencePoint - local.transform.position).sqrMagnitude > 4f)
        {
            return;
        }

        SpawnCandidates.Clear();
        bool add_host = LivingHost() != null;
        foreach (var p in Proxies.Values)
        {
            if (p.Targetable && TryGetPosition(p.Slot, out var pos, out _))
            {
                SpawnCandidates.Add(pos);
            }
        }
        // Returns before the call is counted or the turn advanced, so a living host alone never
        // consumes a turn.
        if (SpawnCandidates.Count == 0)
        {
            return;
        }
        _spawnCalls++;
        int room = SpawnCandidates.Count + (add_host ? 1 : 0);
        // The turn counter cycles over room = living clients + 1 when the host is alive. With two
        // clients and a living host, room is 3 and successive calls give 1, 2, 0: client 0, client
        // 1, then the host, whose turn leaves result untouched. The counter also advances on the
        // host's turn.
        int slot = ++_spawnRotation % room;
        if (add_host && slot == 0)
        {
            return; // the host's turn
        }
        var from = SpawnCandidates[add_host ? slot - 1 : slot];

        // Re-entrancy guard: GetRandomSpawnPointOutsideOfView may end up back in this method.
        InSpawnRedirect = true;
        try
        {
            result = GameManagerUtil.GetRandomSpawnPointOutsideOfView(from, extraDistanceMultiplier);
        }
        finally
        {
            InSpawnRedirect = false;
        }
        _spawnRedirects++;
    }

    // ---------------------------------------------------------------- recycler protection

    internal static void BeforeRecycler()
    {
        // Undo any protection left over from a previous pass first.
        AfterRecycler();
        if (ByPtr.Count == 0)
        {
            return;
        }
        LivingClients.Clear();
        foreach (var p in Proxies.Values)
        {
            if (p.Targetable && TryGetPosition(p.Slot, out var pos, out _))
            {
                LivingClients.Add(pos);
            }
        }
        if (LivingClients.Count == 0)
        {
            return;
        }

        var all = EntityRegistry.AllEntities;
        if (all == null)
        {
            return;
        }
        for (int i = 0; i < all.Count; i++)
        {
            var e = all[i];
            // Entities that are already pinned are skipped, proxies included. AfterRecycler
            // therefore re-enables only what this pass turned off and never unpins a proxy.
            if (e == null || !e.CanBeRecycledByDistance)
            {
                continue;
            }
            var pos = e.transform.position;
            bool near = false;
            foreach (var c in LivingClients)
            {
                if ((pos - c).sqrMagnitude < RecycleRadiusSqr)
                {
                    near = true; // a client, not a proxy body
                    break;
                }
            }
            if (near)
            {
                e.CanBeRecycledByDistance = false;
                RecyclerProtected.Add(e);
            }
        }
        // Counts the passes that protected anything, not the number of entities.
        _recyclerProtected += RecyclerProtected.Count > 0 ? 1 : 0;
    }

    internal static void AfterRecycler()
    {
        if (RecyclerProtected.Count == 0)
        {
            return;
        }
        foreach (var e in RecyclerProtected)
        {
            if (e != null)
            {
                e.CanBeRecycledByDistance = true;
            }
        }
        RecyclerProtected.Clear();
    }

    // A proxy whose player went down stops being chased.
    private static void DropAsTarget(Proxy p)
    {
        if (p.Entity != null)
        {
            ReleaseTargets(p.Entity);
        }
    }

    // Every seeker following this body turns to the living player nearest to it, never the body
    // itself. Seekers left with nobody else keep what they had. Also used by CoopLife when the
    // host's own player goes down.
    internal static void ReleaseTargets(Entity body)
    {
        foreach (var ai in UnityEngine.Object.FindObjectsOfType<PlayerSeekerAIComponent>())
        {
            var cur = ai != null ? ai._entityToFollow : null;
            if (cur == null || cur.Pointer != body.Pointer)
            {
                continue;
            }
            var from = ai._transform != null ? ai._transform.position : body.transform.position;
            var want = NearestLivingPlayer(from, body.Pointer);
            if (want == null || want.Pointer == body.Pointer)
            {
                continue;
            }
            Follow(ai, want);
            _seekerRetargets++;
        }
    }

    // --- Seeker retargeting: follow the nearest living player.
    internal static void RetargetSeeker(PlayerSeekerAIComponent ai)
    {
        if (ByPtr.Count == 0)
        {
            return;
        }
        var self = ai._transform;
        if (self == null)
        {
            return;
        }
        var cur = ai._entityToFollow;
        // IntPtr.Zero excludes no proxy, because a targetable proxy always has the pointer
        // captured with its entity.
        var want = NearestLivingPlayer(self.position, IntPtr.Zero);
        if (want == null)
        {
            return;
        }
        // Comparing native pointers makes two wrappers of the same object count as the same
        // target, so no retarget happens.
        if (cur != null && cur.Pointer == want.Pointer)
        {
            return;
        }
        Follow(ai, want);
        _seekerRetargets++;
    }
}
