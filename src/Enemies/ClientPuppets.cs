using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

public static partial class ClientPuppets
{
    public sealed class Puppet
    {
        public ushort NetId;
        public Entity Entity;
        public string Key = "";
        public nint Ptr;
        public ECM2.Characters.ModifiedCharacter Character;
        public bool UsePathFollowing;
        public float HealthPercent = 1f;
        public float HostMaxHealth;
        public bool HealthDirty = true;
        public ushort LastSeq;
        public bool HasSample;
        public Vector3 PrevPos, LatestPos;
        /// <summary>
        /// Local unscaledTime stamps, in the same domain as Tick's now.
        /// </summary>
        public float PrevTime, LatestTime;
        /// <summary>
        /// Sender time in seconds, used only for the velocity interval when SenderClock is on.
        /// </summary>
        public double PrevHostT, LatestHostT;
        public float Yaw;
        public bool Dead;
        // true while we're recycling it ourselves, so OnEntityRecycle can tell our own teardown from a local recycle
        public bool Despawning;
        // boss puppets; BossRegistered while the puppet holds a boss health bar
        public bool IsBoss;
        public bool BossRegistered;
        public nint StatsPtr;
    }

    // Does this stats component belong to a puppet?
    internal static bool IsPuppetStats(StatsComponent s) =>
        s != null && ByStatsPtr.ContainsKey(s.Pointer);

    // Boss puppets that are alive right now.
    internal static int LiveBossCount
    {
        get
        {
            int n = 0;
            foreach (var p in ByNetId.Values)
                if (p.IsBoss && !p.Dead && p.Entity != null) n++;
            return n;
        }
    }

    internal static Puppet TryGetLive(ushort netId)
        => ByNetId.TryGetValue(netId, out var p) && !p.Dead && p.Entity != null ? p : null;

    public static int AliveCount
    {
        get
        {
            int n = 0;
            foreach (var p in ByNetId.Values)
                if (!p.Dead) n++;
            return n;
        }
    }

    /// <summary>
    /// This includes dead puppets; TryGetNetId below does not.
    /// </summary>
    internal static bool IsPuppet(Entity e) => ByPtr.ContainsKey(e.Pointer);

    internal static bool TryGetNetId(Entity e, out ushort netId)
    {
        netId = 0;
        if (e == null || !ByPtr.TryGetValue(e.Pointer, out var p) || p.Dead) return false;
        netId = p.NetId;
        return true;
    }

    private const int MaxCreatesPerFrame = 8;
    // Snap if the puppet is this far from the extrapolated point.
    private const float TeleportError = 3f;
    // Inside this radius of the target point the puppet counts as arrived.
    private const float ArriveDistance = 0.15f;
    // The puppet walks toward a point this far ahead of the latest snapshot along the reported velocity.
    private const float LeadSeconds = 0.1f;
    // Cap on how far past the latest snapshot the position is extrapolated.
    private const float MaxExtrapolation = 0.25f;
    // Error above this speeds the walk up.
    private const float CatchUpError = 0.5f;
    // Extra walk speed per unit of error above CatchUpError.
    private const float CatchUpRate = 3.5f;
    private const float TelemetryInterval = 5f;
    private const float SummonResolveWindow = 3f;
    private const float DamageFlushInterval = 1f / 15f;
    // entries per damage packet; larger batches are split across several packets
    private const int MaxDamageEntriesPerPacket = 200;

    private static bool _hooked;

    // set while a network death is being applied to a puppet
    internal static bool ApplyingNetworkDeath;
    private static readonly Dictionary<nint, Puppet> ByStatsPtr = new();
    private static readonly Dictionary<ushort, float> RetryUntil = new();

    private static readonly Dictionary<ushort, Puppet> ByNetId = new();
    private static readonly Dictionary<nint, Puppet> ByPtr = new();
    private static readonly System.Collections.Generic.List<EnemySpawnMsg> Pending = new();
    // enemy keys that could not be resolved: key -> count seen
    private static readonly Dictionary<string, int> Unresolved = new();
    // unrecognized keys, each logged once
    private static readonly HashSet<string> LoggedKeys = new();

    private static float _telemetryTimer;
    private static int _snapshotsRecv, _slicesRecv, _snapshotBytes, _unknownNetIds, _teleports, _localDeaths;
    private static int _clampedHits; // gauge: clamped hits reported through CountClampedHit
    private static double _errSum; private static int _errCount; private static float _errMax;
    private static ushort _lastSnapshotSeqSeen;
    private static float _damageFlushTimer;
    private static int _dmgHits, _dmgPackets, _dmgSkippedEnemyAttacker;
    private static double _dmgSum;
    private static readonly Dictionary<ushort, float> DamageOut = new();
    // puppets the host flagged as not targetable: they stay out of entity searches until cleared
    private static readonly HashSet<ushort> NoSearch = new();
    private static readonly RemoteClock SnapshotClock = new();
    internal static double DamageSentTotal;
    private static bool _matchStarted; // set once the match is up: puppets are not built before that
                                       // cumulative: max-health matches, boss bars registered and released, boss setup errors
    private static int _maxHealthMatched, _bossesCreated, _bossesReleased, _bossErrors;
    internal static void ResetMatchContext() { RetryUntil.Clear(); }
    // how many dead puppets the local player had hit (reset with each telemetry line)
    private static int _killCredits, _killCreditErrors;

    /// <summary>Builds queued puppets (once the match is up and the local player exists), drives movement,
    /// applies health, and flushes the damage batch.</summary>
    public static void Tick(float unscaledDeltaTime)
    {
        if (!CoopRole.IsClientSide) return;

        ProcessPending();

        _damageFlushTimer += unscaledDeltaTime;
        // The timer is reset rather than reduced, so flushes happen at most 15 times a second, and
        // slower with uneven frames.
        if (_damageFlushTimer >= DamageFlushInterval)
        {
            _damageFlushTimer = 0f;
            FlushDamage();
        }

        // While the game is paused (timeScale 0) the puppets are not moved.
        bool paused = Time.timeScale < 0.0001f;
        float now = Time.unscaledTime; // snapshots are stamped with unscaledTime, so keep interpolation in that domain
        // This loops over a copy because puppets may be untracked during the loop.
        foreach (var p in ByNetId.Values.ToArray())
        {
            try
            {
                var e = p.Entity;
                // A destroyed or deactivated entity has its bar released and its tracking dropped.
                if (e == null || !e.gameObject.activeInHierarchy)
                {
                    ReleaseBoss(p); RemoveTracking(p); continue;
                }
                if (p.Dead) continue; // corpse: no health or movement updates
                ApplyHealth(p);
                if (!p.HasSample || paused) continue;
                DriveMovement(p, now);
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogError($"[SoulstoneCoop][puppets] Tick puppet #{p.NetId} ({p.Key}): {ex.Message}");
                // A puppet that throws is dropped, so it does not fail and log on every frame.
                RemoveTracking(p);
            }
        }

        _telemetryTimer += unscaledDeltaTime;
        if (_telemetryTimer >= 5f)
        {
            // Rates divide by the actual elapsed time, which is 5 s or a little more.
            float window = _telemetryTimer;
            _telemetryTimer = 0f;
            if (ByNetId.Count > 0 || Pending.Count > 0 || _slicesRecv > 0)
            {
                string unresolved = Unresolved.Count == 0 ? "-"
                    : string.Join(",", Unresolved.Select(kv => $"{kv.Key}x{kv.Value}"));
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][puppets] alive={AliveCount} dying={ByNetId.Count - AliveCount} pending={Pending.Count} " +
                    $"snapshots={_snapshotsRecv / window:F1}/s bytesPerSnapshot={(_snapshotsRecv > 0 ? _snapshotBytes / _snapshotsRecv : 0)} " +
                    $"avgErr={(_errCount > 0 ? _errSum / _errCount : 0):F2}u maxErr={_errMax:F2}u teleports={_teleports} " +
                    $"unknownNetIds={_unknownNetIds} clampedHits={_clampedHits} localDeaths={_localDeaths} killCredits={_killCredits} unresolved={unresolved} " +
                    $"outsideLists={EnemyPrefabKeys.OutsideListsResolved}");
                if (_bossesCreated + _bossesReleased + _bossErrors + _maxHealthMatched > 0 || RetryUntil.Count > 0)
                    Plugin.StaticLog.LogInfo(
                        $"[SoulstoneCoop][puppets] bosses created={_bossesCreated} released={_bossesReleased} errors={_bossErrors} " +
                        $"bossBars={GameManagerUtil.BossEntities?.Count ?? -1} summonRetries={RetryUntil.Count} maxHealthMatched={_maxHealthMatched}");
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][damage] Client: hits={_dmgHits} damage={_dmgSum:F0} packets={_dmgPackets} skippedEnemyAttacker={_dmgSkippedEnemyAttacker}");
            }
            // localDeaths and killCreditErrors are not reset here. They stay cumulative, while the
            // rest cover one telemetry window.
            unchecked { _snapshotsRecv = _slicesRecv = _snapshotBytes = _unknownNetIds = _teleports = _killCredits = _clampedHits = 0; _errSum = 0; _errCount = 0; _errMax = 0; _dmgHits = _dmgPackets = _dmgSkippedEnemyAttacker = 0; _dmgSum = 0; }
        }
    }

    // Push the host's health percentage onto the puppet, matching the health threshold it falls into.
    private static void ApplyHealth(Puppet p)
    {
        if (!p.HealthDirty) return;
        var health = p.Entity._health;
        var stats = p.Entity._stats;
        if (health == null || stats == null || health.HasBeenKilled) return;
        float max = stats.GetMaxHealth();
        // Health is floored at 1, so a 0% snapshot never kills the puppet locally. Death only
        // comes through OnDied and KillPuppet.
        float target = Math.Max(1f, p.HealthPercent * max);
        MatchThreshold(p, health, target);
        // The threshold index is brought in line before the new health is written, so both are set
        // in the same call.
        health.CurrentHealth = target;
        p.HealthDirty = false;
    }

    private static void MatchThreshold(Puppet p, HealthComponent health, float target)
    {
        var thresholds = health.HealthThresholds;
        if (thresholds == null || thresholds.Count == 0) return;
        for (int i = 0; i < thresholds.Count; i++)
        {
            var t = thresholds[i];
            // Min and Max are accepted in either order. The first range containing the target
            // wins, so a value on a shared boundary takes the lower index.
            float lo = Math.Min(t.Min, t.Max), hi = Math.Max(t.Min, t.Max);
            if (target < lo || target > hi) continue;
            if (health.CurrentThresholdIndex != i)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] #{p.NetId} ({p.Key}) health threshold {health.CurrentThresholdIndex} -> {i} ({lo:0}-{hi:0}, host at {target:0}).");
                health.CurrentThresholdIndex = i;
            }
            return;
        }
    }

    // Estimates the velocity from the last two snapshots, extrapolates the latest position, and drives the ECM2
    // character toward a point slightly ahead of it. Far off the extrapolated point the puppet teleports; path
    // following puppets get a walk speed that grows with the error so they catch up.
    private static void DriveMovement(Puppet p, float now)
    {
        var t = p.Entity.transform;
        var pos = t.position;
        // With SenderClock the interval comes from the host's own timestamps, so network jitter in
        // arrival times does not distort the velocity. Without it, local receive times are used.
        float interval = Plugin.SenderClock.Value ? (float)(p.LatestHostT - p.PrevHostT) : p.LatestTime - p.PrevTime;
        // An interval of 0 (the first sample, whose Prev equals Latest) or 0.5 s and over gives
        // zero velocity rather than a guess across a gap.
        Vector3 velocity = (interval > 0.001f && interval < 0.5f)
            ? (p.LatestPos - p.PrevPos) / interval
            : Vector3.zero;
        float lead = Mathf.Clamp(now - p.LatestTime, 0f, MaxExtrapolation);
        Vector3 extrapolated = p.LatestPos + velocity * lead;
        // The walk target runs LeadSeconds past the extrapolated point and is capped at 0.35 s
        // past the snapshot. For example, at 4 u/s and 0.05 s since the snapshot, extrapolated is
        // 0.2 u ahead and origin is 0.6 u ahead.
        Vector3 origin = p.LatestPos + velocity * Mathf.Clamp(lead + LeadSeconds, 0f, 0.35f);

        float err = Horizontal(pos - extrapolated);
        _errSum += err; _errCount++; if (err > _errMax) _errMax = err;

        ECM2.Characters.ModifiedCharacter c = p.Character;
        // Without an ECM2 character the transform is placed directly, with no walking or heading.
        if (c == null) { t.position = extrapolated; return; }

        if (err > TeleportError)
        {
            // too far off: snap to the extrapolated point
            c.Teleport(extrapolated);
            _teleports++;
            return;
        }

        if (Horizontal(origin - pos) > ArriveDistance)
        {
            if (p.UsePathFollowing)
            {
                // This treats GetMaxSpeed as the base speed scaled by (1 - ExternalSpeedModifier)
                // and divides that factor back out. The divisor is floored at 0.1 so a modifier
                // near 1 cannot blow the result up.
                float maxSpeed = c.GetMaxSpeed() / Mathf.Max(LeadSeconds, 1f - c.ExternalSpeedModifier);
                float catchUp = Horizontal(velocity) + Mathf.Max(0f, err - 0.5f) * CatchUpRate;
                // Skipped when the base speed is near zero; dividing by it would give a wild
                // modifier.
                if (maxSpeed > LeadSeconds)
                    c.ExternalSpeedModifier = Mathf.Clamp(1f - catchUp / maxSpeed, -2f, 0.7f);
                c.MoveToLocation(origin);
            }
            else c.SetPosition(Vector3.MoveTowards(pos, origin, Mathf.Max(velocity.magnitude, 1f) * Time.deltaTime * 1.5f));
        }
        else if (p.UsePathFollowing) c.StopMovement(); // arrived

        // Heading: the host's yaw.
        float yaw = p.Yaw * Mathf.Deg2Rad;
        // Yaw 0 faces +z and 90 faces +x.
        c.RotateTowards(new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)), true, true);
    }

    private static float Horizontal(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    // --- lifecycle ---

    public static void EnsureHooked()
    {
        if (_hooked) return;
        // The disconnect handler is added only once, however often this is called.
        _hooked = true;
        NetworkManager.PeerDisconnected += _ => { if (CoopRole.IsClientSide) DespawnAll("peer disconnected"); };
    }

    internal static bool MatchStarted => _matchStarted;

    // The puppet's entity by net id, alive or dead; null for id 0 or an unknown id.
    internal static Entity TryGetPuppetEntity(ushort netId)
        => netId != 0 && ByNetId.TryGetValue(netId, out var p) && p.Entity != null ? p.Entity : null;

    // Host flags for a puppet: whether entity searches should ignore it, and (optionally) the host's max health.
    public static void OnEnemyFlags(NetDataReader r)
    {
        ushort id = r.GetUShort();
        bool noSearch = r.GetBool();
        // The max-health float is optional: it is read only when 4 bytes remain, and is 0
        // otherwise.
        float maxHealth = r.AvailableBytes >= 4 ? r.GetFloat() : 0f;
        // The message is read in full before the role check, so the reader moves past it either
        // way.
        if (!CoopRole.IsClientSide) return;
        if (noSearch) NoSearch.Add(id); else NoSearch.Remove(id);
        var puppet = TryGetPuppetEntity(id);
        if (puppet != null) puppet.IgnoredByEntitySearchQueries = noSearch;
        // When the host's max health differs from the puppet's by more than 1%, scale the puppet's multiplicative
        // max health to match and re-apply the health percentage.
        if (puppet != null && maxHealth > 0 && ByNetId.TryGetValue(id, out var mhp))
        {
            var stats = puppet._stats;
            var multi = stats != null ? stats.MultiplicativeStats : null;
            float maxMax = stats != null ? stats.GetMaxHealth() : 0f;
            // A gap of 1% or less is left alone. For example, with host 1000 and local 1005 the
            // gap is 5, which is within 10; with local 1200 the multiplier is scaled by 1000/1200.
            if (multi != null && maxMax > 0f && Mathf.Abs(maxMax - maxHealth) > maxHealth * 0.01f)
            {
                multi.MaxHealth *= maxHealth / maxMax;
                mhp.HostMaxHealth = maxHealth;
                mhp.HealthDirty = true;
                ApplyHealth(mhp);
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] #{id} max health {maxMax:0} -> {puppet._stats.GetMaxHealth():0} (host).");
            }
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] #{id} {(noSearch ? "not targetable" : "targetable")} (host){(puppet == null ? " - puppet not built yet" : "")}.");
    }

    // The puppet's entity by net id, only while it is alive.
    internal static Entity TryGetLivePuppet(ushort netId)
        => ByNetId.TryGetValue(netId, out var p) && !p.Dead && p.Entity != null ? p.Entity : null;

    public static void OnMatchStarted(string mapId)
    {
        if (!CoopRole.IsClientSide) return;
        _matchStarted = true;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] StartMatch({mapId}): creating puppets now ({Pending.Count} pending, {ByNetId.Count} live).");
    }

    // A run is ending or has just restarted: nothing of the old match survives into the next run.
    internal static void ResetForNewRun()
    {
        DespawnAll("new run");
        NoSearch.Clear();
        _matchStarted = false;
        Unresolved.Clear();
    }

    // The match scene left: puppets are members of the match level, which is about to disappear.
    internal static void OnLocalSceneGone() { _matchStarted = false; }

    // The host left its scene: its puppets belong to the old map. `newMatchUp` keeps the puppet build armed when the
    // new match is already up.
    internal static void DropStaleFromHostScene(bool newMatchUp)
    {
        DespawnAll("host left its scene");
        Unresolved.Clear();
        if (!newMatchUp) _matchStarted = false;
    }

    private static void DespawnAll(string reason)
    {
        // The clock mapping is reset, so the next host's timestamps are not mapped with the old
        // offset.
        SnapshotClock.Reset();
        EnemyCasts.ForgetAll();
        int count = 0;
        foreach (var p in ByNetId.Values.ToArray())
        {
            // Corpses are not recycled here, but they drop out of every map below all the same.
            if (p.Dead) continue; // corpses are left alone
            DespawnPuppet(p);
            count++;
        }
        ByNetId.Clear(); ByPtr.Clear(); ByStatsPtr.Clear(); Pending.Clear(); RetryUntil.Clear(); DamageOut.Clear();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] Despawned {count} puppets ({reason}).");
    }

    public static void OnSpawn(NetDataReader reader)
    {
        EnemySpawnMsg msg = EnemySpawnMsg.Read(reader);
        if (!CoopRole.IsClientSide) return;

        if (ByNetId.TryGetValue(msg.NetId, out var existing))
        {
            // Same id, same key and still alive: nothing to rebuild. A different key, or a dead
            // one, is torn down and queued afresh.
            if (existing.Key == msg.Key && !existing.Dead) return; // duplicate (reliable retransmit)
            RemoveTracking(existing);
            if (!existing.Dead) DespawnPuppet(existing);
        }
        // Only the newest spawn per id stays queued.
        Pending.RemoveAll(m => m.NetId == msg.NetId);
        Pending.Add(msg);
    }

    public static void OnDied(NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        if (!CoopRole.IsClientSide) return;
        // a death that arrived before its puppet was built: drop the queued spawn instead
        if (Pending.RemoveAll(m => m.NetId == netId) > 0) return;
        if (!ByNetId.TryGetValue(netId, out var p) || p.Dead) return;
        KillPuppet(p);
    }

    public static void OnDespawn(NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        if (!CoopRole.IsClientSide) return;
        // As with deaths, a despawn for a puppet not yet built just cancels the queued spawn.
        if (Pending.RemoveAll(m => m.NetId == netId) > 0) return;
        if (!ByNetId.TryGetValue(netId, out var p)) return;
        RemoveTracking(p);
        if (!p.Dead) DespawnPuppet(p);
    }

    // --- snapshots ---

    public static void OnSnapshot(NetDataReader reader, int packetBytes)
    {
        ushort seq = reader.GetUShort();
        uint senderTimeMs = reader.GetUInt();
        float anchorX = reader.GetFloat(), anchorY = reader.GetFloat(), anchorZ = reader.GetFloat();
        int count = reader.GetByte();
        if (!CoopRole.IsClientSide) return;

        _slicesRecv++;
        _snapshotBytes += packetBytes;
        // A snapshot can arrive as several slices sharing one seq. It counts once per seq change,
        // while the bytes count every slice.
        if (seq != _lastSnapshotSeqSeen) { _snapshotsRecv++; _lastSnapshotSeqSeen = seq; }

        float now = Time.unscaledTime; // stamps are kept in unscaledTime; with SenderClock the sender's time is mapped onto it
        // Without SenderClock the stamp is the arrival time.
        float stamp = Plugin.SenderClock.Value ? (float)SnapshotClock.ToLocal(senderTimeMs, now) : now;
        double hostT = senderTimeMs / 1000.0;
        for (int i = 0; i < count; i++)
        {
            ushort netId;
            Vector3 pos;
            float yaw, health;
            EnemySnapshotFormat.ReadEntry(reader, new Vector3(anchorX, anchorY, anchorZ), out netId, out pos, out yaw, out health);

            if (!ByNetId.TryGetValue(netId, out var p))
            {
                // spawn not built or not queued yet: count it so the telemetry shows it
                bool queued = false;
                for (int q = 0; q < Pending.Count; q++) if (Pending[q].NetId == netId) { queued = true; break; }
                if (!queued) _unknownNetIds++;
                continue;
            }
            // Sequence numbers wrap at ushort; a stale packet is one far behind, not numerically lower.
            if (p.HasSample && !SeqNewer(seq, p.LastSeq)) continue;

            p.LastSeq = seq;
            // The first sample copies itself into Prev, so velocity stays zero until a second
            // snapshot arrives.
            if (p.HasSample) { p.PrevPos = p.LatestPos; p.PrevTime = p.LatestTime; p.PrevHostT = p.LatestHostT; }
            else { p.PrevPos = pos; p.PrevTime = stamp; p.PrevHostT = hostT; p.HasSample = true; }
            p.LatestPos = pos;
            p.LatestTime = stamp;
            p.LatestHostT = hostT;
            p.Yaw = yaw;
            if (Mathf.Abs(health - p.HealthPercent) > 0.0001f)
            {
                p.HealthPercent = health;
                p.HealthDirty = true;
            }
        }
    }

    /// <summary>
    /// Wrap-aware compare: the difference is read as a signed 16-bit value, so a counts as newer
    /// when it is 1 to 32767 steps ahead of b. For example, a = 2 and b = 65534 gives 4, which is
    /// newer; a = 65534 and b = 2 gives -4, which is stale.
    /// </summary>
    private static bool SeqNewer(ushort a, ushort b) => (short)(a - b) > 0;

    // --- creation ---

    private static void ProcessPending()
    {
        // Without a game manager the match is treated as gone, so the build must wait for
        // OnMatchStarted again.
        if (!GameManagerUtil.HasGameManager) { _matchStarted = false; return; }  // the match scene left under us
        if (Pending.Count == 0) return;
        // wait for the match, the local player entity and the global key lists
        if (!_matchStarted || GameState.LocalPlayerEntity == null || !EnemyPrefabKeys.ListsReady()) return;
        int created = 0;
        // Each frame tries at most as many entries as were queued at its start and builds at most
        // MaxCreatesPerFrame of them.
        int budget = Pending.Count; // one waiting puppet must not starve the rest
        while (Pending.Count > 0 && created < MaxCreatesPerFrame && budget-- > 0)
        {
            var msg = Pending[0];
            Pending.RemoveAt(0);
            if (TryCreatePuppet(msg)) created++;
        }
    }

    // Builds the local copy of a host enemy: the key is resolved to a local prefab, which is instanced and set up with
    // the host's boss tiers and max health, its AI frozen and its health bar requested. False when nothing was built
    // (unresolved key, or a summon put back in the queue until its owner's puppet exists).
    private static bool TryCreatePuppet(EnemySpawnMsg msg)
    {
        // A summon resolves through its owner's puppet: while that is not built yet, the spawn waits for it, at most
        // SummonResolveWindow, and then falls back to resolving by name.
        if (msg.Key.StartsWith(EnemyPrefabKeys.SumPrefix, StringComparison.Ordinal) && !SummonOwnerBuilt(msg.Key))
        {
            float now = Time.unscaledTime;
            if (!RetryUntil.TryGetValue(msg.NetId, out float until)) RetryUntil[msg.NetId] = until = now + SummonResolveWindow;
            if (now < until) { Pending.Add(msg); return false; }
        }
        RetryUntil.Remove(msg.NetId);

        EnemyPrefabKeys.Resolved resolved = null;
        // A lookup that throws counts as unresolved, so one bad key cannot stop the queue.
        try { resolved = EnemyPrefabKeys.ClientResolve(msg.Key, in msg); }
        catch (Exception ex) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Resolving '{msg.Key}': {ex.Message}"); }
        if (resolved == null || resolved.Prefab == null)
        {
            Unresolved.TryGetValue(msg.Key, out int seen);
            Unresolved[msg.Key] = seen + 1;
            if (LoggedKeys.Add(msg.Key))
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] #{msg.NetId}: no local prefab for '{msg.Key}' - not shown.");
            return false;
        }

        Entity inst = null;
        Puppet p = null;
        try
        {
            ResourcesUtil.GetPrefabInstance(resolved.Prefab, msg.Position, Quaternion.Euler(0f, msg.Yaw, 0f), out inst);
            if (inst == null) throw new Exception("GetPrefabInstance returned null");
            inst.CacheReferences();
            if (msg.HasBoss) SetupBossBeforeSetup(inst, msg);
            MatchHostMaxHealth(inst, msg);
            // The leak check on Entity.Setup lets this setup through: it is the host's spawn, not a local one.
            ClientSpawnBlock.NetworkSpawnInProgress = true;
            try { inst.Setup(); }
            finally { ClientSpawnBlock.NetworkSpawnInProgress = false; }
            // Read before the brain is frozen: an enemy with an AI walks its paths, anything else is placed.
            bool walks = inst.GetComponent<BasicAIComponent>() != null;
            DisableAI(inst);
            RequestHealthBar(inst, msg.IsElite);

            p = new Puppet
            {
                NetId = msg.NetId,
                Entity = inst,
                Key = msg.Key,
                Ptr = inst.Pointer,
                StatsPtr = inst._stats != null ? inst._stats.Pointer : IntPtr.Zero,
                Character = inst._character,
                UsePathFollowing = walks && inst._character != null,
                HealthPercent = msg.HealthPercent,
                HostMaxHealth = msg.MaxHealth,
                Yaw = msg.Yaw,
                IsBoss = msg.HasBoss
            };
            ByNetId[p.NetId] = p;
            ByPtr[p.Ptr] = p;
            if (p.StatsPtr != IntPtr.Zero) ByStatsPtr[p.StatsPtr] = p;
            // Host flags that arrived before the puppet was built.
            if (NoSearch.Contains(p.NetId)) inst.IgnoredByEntitySearchQueries = true;
            if (p.IsBoss)
            {
                SetupBossAfterSetup(p, msg);
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] Boss puppet #{p.NetId} '{p.Key}' built (bar={p.BossRegistered}).");
            }
            return true;
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][puppets] Building #{msg.NetId} '{msg.Key}': {ex.Message}");
            // A half-built instance goes back to the pool rather than standing in the world untracked.
            if (p != null) RemoveTracking(p);
            if (inst != null)
                try { inst.Recycle(); } catch { }
            return false;
        }
    }

    // A "sum:<owner>:<name>" key: is the owner's puppet built already?
    private static bool SummonOwnerBuilt(string key)
    {
        string rest = key.Substring(EnemyPrefabKeys.SumPrefix.Length);
        int colon = rest.IndexOf(':');
        return colon > 0 && ushort.TryParse(rest.Substring(0, colon), out ushort owner) && TryGetPuppetEntity(owner) != null;
    }

    // Drops a puppet from every index, and EnemyCasts' skill lookup for it. The entity itself is left as it is.
    private static void RemoveTracking(Puppet p)
    {
        // Each map loses the entry only while it still points at this record: a pooled entity or a reused net id may
        // already belong to a newer puppet.
        if (ByNetId.TryGetValue(p.NetId, out var byId) && byId == p) ByNetId.Remove(p.NetId);
        if (ByPtr.TryGetValue(p.Ptr, out var byPtr) && byPtr == p) ByPtr.Remove(p.Ptr);
        if (ByStatsPtr.TryGetValue(p.StatsPtr, out var byStats) && byStats == p) ByStatsPtr.Remove(p.StatsPtr);
        EnemyCasts.ForgetPuppet(p.Ptr);
    }

    private static void MatchHostMaxHealth(Entity inst, EnemySpawnMsg msg)
    {
        try
        {
            var stats = inst._stats;
            var multi = stats != null ? stats.MultiplicativeStats : null;
            if (multi == null || msg.MaxHealth <= 0f) return;
            float computed = stats.GetMaxHealth();
            if (computed <= 0f || Mathf.Abs(computed - msg.MaxHealth) <= msg.MaxHealth * 0.01f) return;
            multi.MaxHealth *= msg.MaxHealth / computed;
            _maxHealthMatched++;
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Matching max health of #{msg.NetId}: {ex.Message}");
        }
    }

    private static void SetupBossBeforeSetup(Entity inst, EnemySpawnMsg msg)
    {
        try
        {
            if (msg.BossTier >= 0)
            {
                var ai = inst._basicAI;
                var plague = ai != null ? ai.TryCast<PlaguebringerComponent>() : null;
                var mastery = ai != null ? ai.TryCast<MasteryBossComponent>() : null;
                if (plague != null) plague.SetupWithTier(inst, (int)msg.BossTier, (int)msg.BossSkillsTier, (int)msg.BossLootTier);
                else if (mastery != null) mastery.SetupWithTier(inst, (int)msg.BossTier, (int)msg.BossSkillsTier, (int)msg.BossLootTier);
            }
            var stats = inst._stats != null ? inst._stats.MultiplicativeStats : null;
            // This overwrites the multiplier with the host's value rather than scaling it.
            if (stats != null && msg.BossMultMaxHealth > 0f) stats.MaxHealth = msg.BossMultMaxHealth;
        }
        catch (Exception ex)
        {
            _bossErrors++;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Boss setup before Setup (#{msg.NetId} '{msg.Key}'): {ex.Message}");
        }
    }

    private static void SetupBossAfterSetup(Puppet p, EnemySpawnMsg msg)
    {
        var inst = p.Entity;
        try
        {
            var bosses = GameManagerUtil.BossEntities;
            // Mastery bosses in Mastery mode are not registered as boss entities here
            if (!(Global.SelectedGameMode == GameModes.Mastery && inst._basicAI?.TryCast<MasteryBossComponent>() != null)
                && bosses != null && !bosses.Contains(inst))
                GameManagerUtil.RegisterBossEntity(inst);
            bosses = GameManagerUtil.BossEntities;
            // This reads registration state back rather than assuming it, because the Mastery case
            // skips registering.
            p.BossRegistered = bosses != null && bosses.Contains(inst);
            _bossesCreated++;
            // carry over the host's pending-boss state
            var processor = GameManagerUtil.GameData?.BossSpawnDetails;
            if (processor != null && msg.HasBoss)
            {
                // The larger value is kept, so a host count never lowers a local one.
                processor._pendingBosses = Math.Max(processor._pendingBosses, (int)msg.HostPendingBosses);
                if (msg.HostHasPendingBosses) processor._hasPendingBosses = true;
            }
            // an elimination objective for this boss
            var sgm = processor?.SurvivorsGameManager;
            var eliminations = sgm != null ? sgm.EliminationObjectives : null;
            if (eliminations != null)
            {
                var objective = new EliminateSpecificEntitiesObjective("Eliminate" + inst.EntityName + "Objective", 1);
                objective.EntitiesToEliminate?.Add(inst);
                eliminations.Add(objective);
            }
        }
        catch (Exception ex)
        {
            _bossErrors++;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Boss setup after Setup (#{p.NetId} '{p.Key}'): {ex.Message}");
        }
    }

    // Bring the boss bars of live boss puppets in line with the host's list: bars shown at the host are shown here,
    // the others are hidden.
    internal static void ReconcileBossBars(HashSet<ushort> hostBars)
    {
        var bosses = GameManagerUtil.BossEntities;
        if (bosses == null) return;
        foreach (var p in ByNetId.Values)
        {
            if (p.Dead || !p.IsBoss || p.Entity == null) continue;
            bool wanted = hostBars.Contains(p.NetId);
            bool shown = bosses.Contains(p.Entity);
            if (wanted && !shown)
            {
                GameManagerUtil.RegisterBossEntity(p.Entity);
                p.BossRegistered = true;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] Boss bar of #{p.NetId} '{p.Key}' shown (host's boss woke up).");
            }
            else if (!wanted && shown)
            {
                GameManagerUtil.DeregisterBossEntity(p.Entity);
                p.BossRegistered = false;
            }
        }
    }

    // A puppet that is gone for good must not keep holding a bar on the client.
    private static void ReleaseBoss(Puppet p)
    {
        // The flag is cleared before the try, so a release that throws is not retried on every
        // later call.
        if (!p.IsBoss || !p.BossRegistered) return;
        p.BossRegistered = false;
        try
        {
            var e = p.Entity;
            if (e == null) return;
            var ai = e._basicAI;
            var plague = ai != null ? ai.TryCast<PlaguebringerComponent>() : null;
            if (plague != null) plague.HealthBarRegistered = false;
            var mastery = ai != null ? ai.TryCast<MasteryBossComponent>() : null;
            if (mastery != null) mastery.BossRegistered = false;
            var bosses = GameManagerUtil.BossEntities;
            if (bosses != null && bosses.Contains(e)) GameManagerUtil.DeregisterBossEntity(e);
            _bossesReleased++;
        }
        catch (Exception ex)
        {
            _bossErrors++;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Releasing boss #{p.NetId}: {ex.Message}");
        }
    }

    // Freeze the enemy's brain; the movement comes from the host.
    private static void DisableAI(Entity e)
    {
        var basicAI = e.GetComponent<BasicAIComponent>();
        if (basicAI != null) { basicAI.StopRefreshingTarget(); basicAI.enabled = false; }
        var staticAI = e.GetComponent<StaticAIComponent>();
        if (staticAI != null) staticAI.enabled = false;
    }

    private static void RequestHealthBar(Entity e, bool isElite)
    {
        try
        {
            // An entity with no team component gets a neutral bar.
            var team = e._team != null ? e._team.Team : Team.Neutral;
            OverheadHealthBarPanelManager.RequestHealthBar(
                UnitUtil.GetTargetTransform(e, PlaceholderType.RootTransform), Vector3.zero,
                e.Health, e.AbnormalStatus, e.BuffStatus, e.Ragdoll, e.Stunnable, team, isElite);
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] RequestHealthBar failed: {ex.Message}");
        }
    }

    // --- kill ---

    // The host killed this enemy: run the game's own death through a lethal health change while ApplyingNetworkDeath
    // is set. A Mastery boss that survives it is forced into its dead state; a puppet that still survives is recycled.
    private static void KillPuppet(Puppet p)
    {
        // Dead is set before the lethal change, so Tick skips the puppet from here on. If that
        // change reaches RecordDamage, it is ignored there and never sent to the host.
        p.Dead = true; // corpse now: no more health or movement updates
        var e = p.Entity;
        var health = e != null ? e._health : null;
        if (health == null) { RemoveTracking(p); return; }
        // count the kill when the local player is among the attackers
        if (HasLocalAttacker(health)) _killCredits++;
        try
        {
            // With invulnerability cleared, the lethal change cannot be swallowed. Subtracting
            // CurrentHealth + 1 leaves health at -1.
            health.InvulnerabilityTime = 0f;
            ApplyingNetworkDeath = true;
            UnitUtil.ChangeEntityHealth(null, e, -(health.CurrentHealth + 1f), true, out _, out _, out _);
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][puppets] KillPuppet #{p.NetId}: {ex.Message}");
        }
        finally { ApplyingNetworkDeath = false; }

        ReleaseBoss(p);

        // Only when the normal lethal change left it alive, for example a boss with another phase
        // to go.
        if (!health.HasBeenKilled && ForceMasteryBossDeath(e, health))
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][puppets] #{p.NetId} Mastery boss: phases skipped, died with the host's.");

        if (!health.HasBeenKilled)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] #{p.NetId} survived the network death - recycling instead.");
            // Untracked first, then recycled, so the maps never hold an entity that has been
            // recycled.
            RemoveTracking(p); DespawnPuppet(p);
        }
    }

    // Put a Mastery boss straight into its fully dead phase, without revive, and deal an overwhelming health change.
    // Returns whether the entity ended up killed.
    internal static bool ForceMasteryBossDeath(Entity e, HealthComponent health)
    {
        var mastery = e._basicAI != null ? e._basicAI.TryCast<MasteryBossComponent>() : null;
        if (mastery == null) return false;
        try
        {
            health.ReviveOnDeath = false;
            mastery.CurrentState = Phases.FullyDead;
            health.InvulnerabilityTime = 0f;
            ApplyingNetworkDeath = true;
            // The huge amount is meant to exceed any remaining phase health. Revive and phase are
            // set first so the change ends the boss outright.
            UnitUtil.ChangeEntityHealth(null, e, -(health.CurrentHealth + 1_000_000_000f), true, out _, out _, out _);
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Forcing the Mastery boss's death: {ex.Message}");
        }
        finally { ApplyingNetworkDeath = false; }
        return health.HasBeenKilled;
    }

    // Is the local player among this entity's attackers?
    private static bool HasLocalAttacker(HealthComponent health)
    {
        try
        {
            var attackers = health.AttackerList;
            var player = GameState.LocalPlayerEntity;
            if (attackers == null || player == null) return false;
            for (int i = 0; i < attackers.Count; i++)
            {
                var a = attackers[i].Entity;
                // This compares native pointers, since two wrappers can refer to the same entity.
                if (a != null && a.Pointer == player.Pointer) return true;
            }
        }
        catch (Exception ex)
        {
            // logged once; later errors are only counted
            if (_killCreditErrors++ == 0)
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] Reading AttackerList: {ex.Message}");
        }
        return false;
    }

    private static void DespawnPuppet(Puppet p)
    {
        var e = p.Entity;
        if (e == null) return;
        ReleaseBoss(p);
        try
        {
            // Set before Recycle so OnEntityRecycle, if reached from it, does not count this as a
            // local death.
            p.Despawning = true;
            e.Recycle();
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][puppets] Despawn #{p.NetId}: {ex.Message}");
        }
    }

    // A puppet recycled without the host saying so is counted as a local death.
    internal static void OnEntityRecycle(Entity e)
    {
        if (!ByPtr.TryGetValue(e.Pointer, out var p)) return;
        if (!p.Dead && !p.Despawning)
        {
            _localDeaths++;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][puppets] #{p.NetId} ({p.Key}) recycled locally without the host saying so.");
        }
        ReleaseBoss(p);
        RemoveTracking(p);
    }

    internal static void CountClampedHit() => _clampedHits++;

    // One line of state for one puppet, by net id.
    internal static string TestPuppet(ushort id)
    {
        if (!ByNetId.TryGetValue(id, out var p)) return "no puppet #" + id;
        var e = p.Entity;
        var health = e != null ? e._health : null;
        return $"#{id} {p.Key} pct={p.HealthPercent:0.000} dirty={p.HealthDirty} dead={p.Dead} seq={p.LastSeq} sample={p.HasSample} latest={p.LatestPos} " +
               $"hp={(health != null ? health.CurrentHealth : -1):0} killed={health != null && health.HasBeenKilled} max={(e?._stats != null ? e._stats.GetMaxHealth() : -1):0} active={e != null && e.gameObject.activeInHierarchy} " +
               $"thresholds={(health?.HealthThresholds == null ? "-" : string.Join(",", health.HealthThresholds.ToArray().Select(t => $"{t.Min:0.###}-{t.Max:0.###}")))} idx={health?.CurrentThresholdIndex ?? -1} changed={health != null && health.ThresholdChanged}";
    }

    // Collects damage dealt to live puppets for the next batch to the host; damage from enemy-team attackers is skipped.
    internal static void RecordDamage(Entity attacker, Entity target, float healthChange)
    {
        // Heals and zero changes are ignored, as are untracked and dead puppets.
        if (healthChange >= 0f || !ByPtr.TryGetValue(target.Pointer, out var p) || p.Dead) return;
        if (attacker != null && ClientSpawnBlock.IsEnemyTeam(attacker)) { _dmgSkippedEnemyAttacker++; return; }
        DamageOut.TryGetValue(p.NetId, out float acc);
        // Hits on one puppet within a batch are summed into a single entry.
        DamageOut[p.NetId] = acc - healthChange; // healthChange is negative; batch the positive amount
        _dmgHits++;
        _dmgSum -= healthChange;
        DamageSentTotal -= healthChange;
    }

    private static void FlushDamage()
    {
        if (DamageOut.Count == 0) return;
        // With no peer the batch is dropped rather than held for later.
        if (!NetworkManager.HasPeer) { DamageOut.Clear(); return; }
        // The batch is copied, then cleared, so damage recorded during sending goes into the next
        // batch.
        var entries = DamageOut.ToArray();
        DamageOut.Clear();
        for (int start = 0; start < entries.Length; start += MaxDamageEntriesPerPacket)
        {
            // For example, 450 entries are sent as 200, 200 and 50. The count fits in a byte
            // because it is at most 200.
            int count = Math.Min(MaxDamageEntriesPerPacket, entries.Length - start);
            var writer = new NetDataWriter();
            writer.Put((byte)11); // puppet damage message
            writer.Put((byte)count);
            for (int i = 0; i < count; i++)
            {
                // Each entry is a ushort id and a float amount, 6 bytes. A full packet is 2 + 1200
                // bytes.
                writer.Put(entries[start + i].Key);
                writer.Put(entries[start + i].Value);
            }
            // Each packet is a self-contained batch, so arrival order does not matter.
            NetworkManager.Send(writer, DeliveryMethod.ReliableUnordered);
            _dmgPackets++;
        }
    }
}
