/*
 * Mirrors the host's enemy entities to co-op clients. Setup and recycle hooks feed OnEntitySetup
 * and OnEntityRecycle, which keep three matching indexes of Tracked records (by entity pointer, by
 * NetId and as a list) and send spawn and despawn packets. Tick runs each host frame: it
 * broadcasts deaths, drops records whose entity vanished, sends position and health snapshots at
 * 15 Hz, rechecks targetability flags every half second and logs telemetry every five seconds. A
 * newly connected peer receives every live record again, and damage that clients report is applied
 * here to the entity named by its NetId.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using LiteNetLib;
using LiteNetLib.Utils;
using BepInEx.Logging;
using UnityEngine;
using SoulstoneCoop.Net;

namespace SoulstoneCoop.Enemies
{
    public static class HostEnemySync
    {
        /// <summary>
        /// Host-side record for one mirrored entity. Ptr is kept apart from Entity so the pointer
        /// indexes can still be cleaned up after the Entity reference is gone.
        /// </summary>
        public sealed class Tracked
        {
            /// <summary>
            /// Network id that clients use to address this entity. It comes from AllocNetId and is
            /// never 0.
            /// </summary>
            public ushort NetId;
            public Entity Entity;
            public nint Ptr;
            public string Key = "";
            /// <summary>
            /// Stays -1 when no spawn context was active at setup.
            /// </summary>
            public sbyte Tier = -1;
            public bool IsElite;
            /// <summary>
            /// Set once the EnemyDied packet has gone out (or would have, with no peer). Such
            /// records are left out of snapshots, resyncs and flag checks until the entity is
            /// recycled or deactivated.
            /// </summary>
            public bool DiedSent;
            public bool IsBoss;
            public bool ReplayCasts;
            public sbyte BossTier = -1;
            public sbyte BossSkillsTier = -1;
            public sbyte BossLootTier = -1;
            public float BossMultMaxHealth;
            public sbyte HostPendingBosses;
            public bool HostHasPendingBosses;
            public bool HasPrefabType;
            public int PrefabType;
            public bool DataIsElite;
            public bool DataIsEndless;
            public bool NoSearch;
            /// <summary>
            /// Boss max health last sent to clients. 0 until the first flag check seeds it.
            /// </summary>
            public float SentMax;
        }

        /// <summary>
        /// Filled by code that sets up summoned entities and keyed by the new entity's pointer.
        /// Each entry is removed the first time OnEntitySetup reads it.
        /// </summary>
        internal static readonly Dictionary<nint, (Entity summoner, Entity prefab)> SummonCtx = new();
        /// <summary>
        /// Boss mob, skills and loot tiers keyed by entity pointer. FillPhase4D reads and removes
        /// an entry only for entities that turn out to be bosses.
        /// </summary>
        internal static readonly Dictionary<nint, (int mob, int skills, int loot)> BossTierCtx = new();

        /// <summary>
        /// 15 snapshots per second, measured in unscaled time.
        /// </summary>
        const float SnapshotInterval = 1f / 15f;
        const float TelemetryInterval = 5f;
        /// <summary>
        /// Snapshots are split into slices of at most this many entries, so the entry count always
        /// fits in the header byte.
        /// </summary>
        const int MaxSnapshotEntries = 89;

        /// <summary>
        /// ByPtr, All and ByNetId must hold the same records; OnEntitySetup adds to all three and
        /// Untrack removes from all three.
        /// </summary>
        static readonly Dictionary<nint, Tracked> ByPtr = new();
        static readonly List<Tracked> All = new();
        static readonly Dictionary<ushort, Tracked> ByNetId = new();
        /// <summary>
        /// Next candidate id. It wraps back to 1, skipping 0.
        /// </summary>
        static ushort _nextNetId = 1;
        static ushort _snapshotSeq;
        static float _snapshotTimer;
        static float _telemetryTimer;
        /// <summary>
        /// Guards against subscribing to PeerConnected more than once.
        /// </summary>
        static bool _hooked;

        // current spawn context, consumed by the next OnEntitySetup
        internal static bool CtxActive;
        /// <summary>
        /// Context fields are read only when CtxActive is set, and OnEntitySetup clears CtxActive
        /// after reading, so a context applies to one setup at most.
        /// </summary>
        internal static Entity CtxPrefab;
        internal static sbyte CtxTier = -1;
        internal static bool CtxElite;
        internal static bool CtxHasType;
        internal static int CtxType;
        internal static bool CtxDataElite;
        internal static bool CtxDataEndless;

        /// <summary>
        /// Each stripped entity name is logged only once, however many times such entities are set
        /// up.
        /// </summary>
        static readonly HashSet<string> LoggedUntracked = new();
        static readonly HashSet<string> LoggedSpecialKeys = new();
        static int _snapshotsSent, _slicesSent, _snapshotBytes, _spawnsSent, _diedSent, _despawnsSent, _maxTracked;
        static float _flagsTimer;
        /// <summary>
        /// Reused list holding the live records for the current snapshot, to avoid allocating a
        /// list every frame.
        /// </summary>
        static readonly List<Tracked> SnapshotScratch = new();

        // client-reported damage counters
        static int _clientDmgPackets, _clientDmgEntries, _clientDmgApplied, _clientKills, _clientDmgDropped, _clientDmgImmune;
        static double _clientDmgSum;
        /// <summary>
        /// Running total that, unlike the per-window counters, Tick never resets.
        /// </summary>
        internal static double ClientDamageTotal;

        // Per-match host state must not outlive a match - call when a co-op match ends so a stale
        // entry can never be summoned into the next match.
        internal static void ResetMatchContext()
        {
            SummonCtx.Clear();
            BossTierCtx.Clear();
        }

        /// <summary>
        /// The live list itself, not a copy, so it changes as entities are tracked and untracked.
        /// </summary>
        internal static IReadOnlyList<Tracked> AllTracked => All;

        public static int TrackedCount => All.Count;

        /// <summary>
        /// Safe to call repeatedly: only the first call subscribes OnPeerConnected.
        /// </summary>
        public static void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            NetworkManager.PeerConnected += OnPeerConnected;
        }

        /// <summary>
        /// Admits non-player entities on the enemy team, excluding the god entity, whether matched
        /// by name or as the game data's god entity.
        /// </summary>
        internal static bool IsTrackable(Entity e)
        {
            if (e == null || e.IsPlayer()) return false;
            if (!ClientSpawnBlock.IsEnemyTeam(e)) return false;
            if (e.EntityName == "EntityNameGod" || e == GameManagerUtil.GameData?.GodEntity) return false;
            return true;
        }

        // Non-enemy-team entities that are still tracked: minerals, pillars, events and quest objects,
        // identified by their host key. Players and the god entity are never admitted.
        private static bool IsNeutralSpecial(Entity e)
        {
            if (e == null || e.IsPlayer()) return false;
            var team = e._team;
            // A team with either of the two low bits set rules the entity out as a neutral.
            if (team != null && ((int)team.Team & 3) != 0) return false;
            if (e.EntityName == "EntityNameGod" || e == GameManagerUtil.GameData?.GodEntity) return false;
            var key = EnemyPrefabKeys.HostKeyFor(e, null, 0);
            bool special = key.StartsWith("res:Minerals/", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("res:Pillars/", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("res:Events/", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("qst:", StringComparison.Ordinal);
            string uname = EnemyPrefabKeys.StripClone(e.gameObject.name);
            if (LoggedUntracked.Add(uname))
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: non-enemy-team entity '{uname}' team={(team != null ? team.Team.ToString() : "none")} key={key} -> {(special ? "tracked" : "not tracked")}");
            return special;
        }

        /// <summary>
        /// Registers a newly set-up entity. It consumes any pending spawn and summon context,
        /// builds a Tracked record with a fresh NetId and broadcasts its spawn if a peer is
        /// connected. Entities that are neither trackable nor neutral specials are ignored, but
        /// they still end up with CtxActive cleared only if a context was read, which happens after
        /// the filter.
        /// </summary>
        internal static void OnEntitySetup(Entity e, bool realSetup = true)
        {
            if (ByPtr.TryGetValue(e.Pointer, out var stale))
            {
                // A pooled entity set up again with no Recycle in between. Keeping the old record would
                // serve a dangling NetId - the client keeps its replica under the old id and the newly
                // spawned entity is never announced.
                if (!realSetup) { CtxActive = false; return; }
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][enemies] Host: #{stale.NetId} ({stale.Key}) set up again without Recycle - respawning.");
                Untrack(stale, sendDespawn: true);
            }
            // When this filter returns early, the spawn context is left untouched for the next
            // setup.
            if (!IsTrackable(e) && !IsNeutralSpecial(e)) return;

            Entity prefab = null;
            sbyte tier = -1;
            bool elite = false, hasType = false;
            if (CtxActive)
            {
                prefab = CtxPrefab; tier = CtxTier; elite = CtxElite; hasType = CtxHasType;
                CtxActive = false;
            }

            ushort parentNetId = 0;
            // A summoned entity's prefab is used only if no spawn context supplied one.
            // parentNetId stays 0 unless the summoner is itself tracked, and it is passed into the
            // key.
            if (SummonCtx.TryGetValue(e.Pointer, out var sum))
            {
                SummonCtx.Remove(e.Pointer);
                if (prefab == null) prefab = sum.prefab;
                if (sum.summoner != null && ByPtr.TryGetValue(sum.summoner.Pointer, out var sp))
                    parentNetId = sp.NetId;
            }

            var t = new Tracked
            {
                NetId = AllocNetId(),
                Entity = e,
                Ptr = e.Pointer,
                Key = EnemyPrefabKeys.HostKeyFor(e, prefab, parentNetId),
                Tier = tier,
                IsElite = elite,
                HasPrefabType = hasType,
                PrefabType = hasType ? CtxType : 0,
                DataIsElite = hasType && CtxDataElite,
                DataIsEndless = hasType && CtxDataEndless
            };
            // Must run after Key is set, because the replay and special checks read the key.
            FillPhase4D(t);
            ByPtr[t.Ptr] = t;
            ByNetId[t.NetId] = t;
            All.Add(t);
            if (All.Count > _maxTracked) _maxTracked = All.Count;

            // With no peer, the record is still kept so OnPeerConnected can send it later.
            if (NetworkManager.HasPeer) SendSpawn(t);
        }

        // Per-entity facts read on the host: boss status, the cast replay flag (bosses, elites,
        // champions and keys that are not plain prefab paths), the boss tier triple, the boss
        // max-health multiplier and the pending boss state.
        static void FillPhase4D(Tracked t)
        {
            // Any exception leaves the remaining fields at their defaults and is logged as a
            // warning, so registration still completes.
            try
            {
                var e = t.Entity;
                var type = e._health != null ? e._health.GameStatsHealthType : GameStatsHealthType.None;
                t.IsBoss = type == GameStatsHealthType.Boss;
                // A key is special when it has no '/', or when it starts with "res:" or "sum:".
                // For example, "sum:..." is special, while "Enemies/Foo" is not.
                bool special = !t.Key.Contains('/') || t.Key.StartsWith("res:", StringComparison.Ordinal) || t.Key.StartsWith("sum:", StringComparison.Ordinal);
                t.ReplayCasts = t.IsBoss || t.IsElite || type == GameStatsHealthType.Champion || special;
                if (t.IsBoss)
                {
                    if (BossTierCtx.TryGetValue(e.Pointer, out var bt))
                    {
                        BossTierCtx.Remove(e.Pointer);
                        // Tiers are clamped to -1..127 to fit an sbyte; for example, 300 becomes
                        // 127.
                        t.BossTier = (sbyte)Mathf.Clamp(bt.mob, -1, 127);
                        t.BossSkillsTier = (sbyte)Mathf.Clamp(bt.skills, -1, 127);
                        t.BossLootTier = (sbyte)Mathf.Clamp(bt.loot, -1, 127);
                    }
                    var ms = e._stats != null ? e._stats.MultiplicativeStats : null;
                    t.BossMultMaxHealth = ms != null ? ms.MaxHealth : 0f;
                    var spawn = GameManagerUtil.GameData?.BossSpawnDetails;
                    if (spawn != null)
                    {
                        // Clamped to -100..100 for the sbyte field.
                        t.HostPendingBosses = (sbyte)Mathf.Clamp(spawn._pendingBosses, -100, 100);
                        t.HostHasPendingBosses = spawn._hasPendingBosses;
                    }
                }
                if (t.IsBoss || special)
                    if (LoggedSpecialKeys.Add(t.Key))
                        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: special '{t.Key}' ({e.gameObject.name}) boss={t.IsBoss} type={type} " +
                            $"tiers={t.BossTier}/{t.BossSkillsTier}/{t.BossLootTier} multHP={t.BossMultMaxHealth:F2} pending={t.HostPendingBosses}/{t.HostHasPendingBosses}");
            }
            catch (Exception ex) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][enemies] Host: phase 4D info for #{t.NetId}: {ex.Message}"); }
        }

        /// <summary>
        /// Does nothing for entities that were never tracked.
        /// </summary>
        internal static void OnEntityRecycle(Entity e)
        {
            if (!ByPtr.TryGetValue(e.Pointer, out var t)) return;
            Untrack(t, sendDespawn: true);
        }

        /// <summary>
        /// Removes the record from all three indexes and, when asked and a peer exists, sends a
        /// reliable EnemyDespawn packet made of the type byte and the NetId.
        /// </summary>
        static void Untrack(Tracked t, bool sendDespawn)
        {
            ByPtr.Remove(t.Ptr);
            // The NetId entry is removed only while it still points at this record, so a reused id
            // belonging to a newer record is not dropped.
            if (ByNetId.TryGetValue(t.NetId, out var cur) && cur == t) ByNetId.Remove(t.NetId);
            All.Remove(t);
            if (!sendDespawn || !NetworkManager.HasPeer) return;
            var w = new NetDataWriter();
            w.Put((byte)PacketType.EnemyDespawn);
            w.Put(t.NetId);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _despawnsSent++;
        }

        /// <summary>
        /// Hands out the next id not in use. For example, with _nextNetId at 65535 it returns 65535
        /// and the counter wraps to 0, then to 1. The loop makes at most 65536 attempts, and if
        /// every one fails it falls back to 1.
        /// </summary>
        static ushort AllocNetId()
        {
            // wraps at 64K; skip ids still present in ByNetId
            for (int attempt = 0; attempt < 65536; attempt++)
            {
                var id = _nextNetId++;
                if (_nextNetId == 0) _nextNetId = 1; // 0 is NoParent
                if (id != 0 && !ByNetId.ContainsKey(id)) return id;
            }
            return 1;
        }

        /// <summary>
        /// Builds and sends a reliable EnemySpawnMsg. A `to` of 255 broadcasts; any other value
        /// sends only to that peer slot. Health percent defaults to 1 when there is no health
        /// component or max health is 0.
        /// </summary>
        static void SendSpawn(Tracked t, byte to = 255)
        {
            var e = t.Entity;
            var h = e._health;
            float maxHp = e._stats != null ? e._stats.GetMaxHealth() : 0f;
            float pct = h != null && maxHp > 0 ? h.CurrentHealth / maxHp : 1f;
            var tr = e.transform;
            var msg = new EnemySpawnMsg
            {
                NetId = t.NetId,
                Key = t.Key,
                Tier = t.Tier,
                IsElite = t.IsElite,
                Position = tr.position,
                Yaw = tr.eulerAngles.y,
                MaxHealth = maxHp,
                HealthPercent = pct,
                HasBoss = t.IsBoss,
                BossTier = t.BossTier,
                BossSkillsTier = t.BossSkillsTier,
                BossLootTier = t.BossLootTier,
                BossMultMaxHealth = t.BossMultMaxHealth,
                HostPendingBosses = t.HostPendingBosses,
                HostHasPendingBosses = t.HostHasPendingBosses,
                HasPrefabType = t.HasPrefabType,
                PrefabType = t.PrefabType,
                DataIsElite = t.DataIsElite,
                DataIsEndless = t.DataIsEndless
            };
            var w = new NetDataWriter();
            msg.Write(w);
            if (to != 255)
            {
                NetworkManager.SendTo(to, w, DeliveryMethod.ReliableOrdered);
                _spawnsSent++;
                // A pending not-targetable state is sent right after the spawn, so a late joiner
                // doesn't miss it.
                if (t.NoSearch) SendFlags(t, to);
                return;
            }
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _spawnsSent++;
            if (t.NoSearch) SendFlags(t, to);
        }

        /// <summary>
        /// The EnemyFlags packet is the type byte, the NetId, the NoSearch bool and SentMax, in
        /// that order.
        /// </summary>
        static void SendFlags(Tracked t, byte to = 255)
        {
            var w = new NetDataWriter();
            w.Put((byte)PacketType.EnemyFlags);
            w.Put(t.NetId);
            w.Put(t.NoSearch);
            w.Put(t.SentMax);
            if (to != 255) NetworkManager.SendTo(to, w, DeliveryMethod.ReliableOrdered);
            else NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
        }

        // Flag sync: watch IgnoredByEntitySearchQueries and, for bosses, the max health, and send
        // an update whenever either changes.
        static void CheckFlags(float dt)
        {
            // Throttled to once every 0.5 s of unscaled time.
            _flagsTimer -= dt;
            if (_flagsTimer > 0f) return;
            _flagsTimer = 0.5f;
            for (int i = 0; i < All.Count; i++)
            {
                var t = All[i];
                if (t.DiedSent || t.Entity == null) continue;
                bool ignored = t.Entity.IgnoredByEntitySearchQueries;
                float max = 0f;
                // The first reading only seeds SentMax. After that, a change larger than 1%
                // triggers a send. For example, with SentMax at 1000, a reading of 1005 is
                // ignored, while 1020 sends and becomes the new SentMax.
                if (t.IsBoss && t.Entity._stats != null)
                {
                    float m = t.Entity._stats.GetMaxHealth();
                    if (t.SentMax <= 0f) t.SentMax = m;
                    else if (m > 0f && Mathf.Abs(m - t.SentMax) > t.SentMax * 0.01f) max = m;
                }
                if (ignored == t.NoSearch && max <= 0f) continue;
                // Local state is updated even with no peer, so later checks compare against the
                // latest values.
                t.NoSearch = ignored;
                if (max > 0f) t.SentMax = max;
                if (NetworkManager.HasPeer)
                {
                    SendFlags(t);
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: #{t.NetId} '{t.Key}' {(ignored ? "not targetable" : "targetable")}, max health {t.SentMax:0}.");
                }
            }
        }

        /// <summary>
        /// Re-sends all entity state to one slot as if it had just connected, then re-sends the
        /// boss visuals.
        /// </summary>
        internal static void ResyncToPeer(byte slot, string why)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: resync to slot {slot} ({why}).");
            OnPeerConnected(slot);
            BossVisualSync.ResendTo(slot);
        }

        static void OnPeerConnected(byte slot)
        {
            try
            {
                // Only the host side answers connections. Clients return without sending anything.
                if (!CoopRole.IsHostSide) return;
                int sent = 0;
                foreach (var t in All)
                {
                    if (t.DiedSent) continue;
                    // Existing live records go to the new slot only; records with DiedSent set are
                    // skipped.
                    SendSpawn(t, slot);
                    sent++;
                }
                // Picks up registry entities that were never tracked, such as those that existed
                // before the hook.
                var list = EntityRegistry.AllEntities;
                int adopted = 0;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        var e = list[i];
                        if (e == null || ByPtr.ContainsKey(e.Pointer)) continue;
                        // Only enemy-team entities are adopted here; neutral specials that were
                        // never tracked are not picked up.
                        if (!IsTrackable(e)) continue;
                        if (e._health != null && e._health.HasBeenKilled) continue;
                        // Clears any pending spawn context so it cannot be applied to an entity
                        // being adopted.
                        CtxActive = false;
                        // OnEntitySetup broadcasts each adopted entity's spawn to every peer, not
                        // just this slot.
                        OnEntitySetup(e);
                        adopted++;
                    }
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: peer connected - resync sent {sent} spawns, adopted {adopted} untracked.");
            }
            catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop] HostEnemySync.OnPeerConnected: {ex}"); }
        }

        // ---------------------------------------------------------------- lookups used by other files
        public static bool TryGet(ushort netId, out Entity entity)
        {
            entity = null;
            if (!ByNetId.TryGetValue(netId, out var t) || t.Entity == null) return false;
            entity = t.Entity;
            return true;
        }

        internal static bool TryGetTracked(nint entityPtr, out Tracked t) => ByPtr.TryGetValue(entityPtr, out t);

        internal static bool TryGetNetId(Entity e, out ushort netId)
        {
            netId = 0;
            if (e == null || !ByPtr.TryGetValue(e.Pointer, out var t)) return false;
            netId = t.NetId;
            return true;
        }

        /// <summary>
        /// Finds a killed entity whose death has not been announced yet, standing within 0.01 units
        /// of pos (squared distance below 0.0001). Returns 0 when there is none.
        /// </summary>
        internal static ushort FindKilledAt(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++)
            {
                var t = All[i];
                var e = t.Entity;
                if (e == null || t.DiedSent || e._health == null || !e._health.HasBeenKilled) continue;
                if ((e.transform.position - pos).sqrMagnitude < 0.0001f) return t.NetId;
            }
            return 0;
        }

        // NetId -> live entity, or null when dead, gone or inactive.
        internal static Entity EntityOf(ushort netId)
        {
            return ByNetId.TryGetValue(netId, out var t) && !t.DiedSent && t.Entity != null && t.Entity.gameObject.activeInHierarchy
                ? t.Entity : null;
        }

        // ---------------------------------------------------------------- client -> host damage
        public static void OnClientDamage(NetDataReader reader)
        {
            // The count byte is read before the host check, so a non-host reads only that byte and
            // returns.
            int n = reader.GetByte();
            if (!CoopRole.IsHostSide) return;
            _clientDmgPackets++;
            for (int i = 0; i < n; i++)
            {
                ushort netId = reader.GetUShort();
                // Both fields are read before any skip or exception, so the reader stays aligned
                // with the next entry.
                float amount = reader.GetFloat();
                _clientDmgEntries++;
                _clientDmgSum += amount;
                ClientDamageTotal += amount;
                // Zero, negative and NaN amounts are skipped without counting as dropped, though
                // they were already added to the sums.
                if (amount <= 0f || float.IsNaN(amount)) continue;
                // Each entry has its own try, so one failure doesn't discard the rest of the
                // packet.
                try
                {
                    if (!ByNetId.TryGetValue(netId, out var t) || t.DiedSent || t.Entity == null)
                    {
                        _clientDmgDropped++;
                        continue; // entity already gone - message for a dead id, drop it
                    }
                    var entity = t.Entity;
                    var health = entity._health;
                    if (health == null || health.HasBeenKilled || !entity.gameObject.activeInHierarchy)
                    {
                        _clientDmgDropped++;
                        continue;
                    }
                    // Applies the damage as a negative health change with no source entity. The
                    // immune flag decides which counter is incremented.
                    UnitUtil.ChangeEntityHealth(null, entity, -amount, true, out _, out _, out bool immune);
                    if (immune) _clientDmgImmune++; else _clientDmgApplied++;
                    if (health.HasBeenKilled) _clientKills++;
                }
                catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][damage] Host: applying {amount:F1} to #{netId}: {e.Message}"); }
            }
        }

        // ---------------------------------------------------------------- per-frame (unscaled dt)
        public static void Tick(float unscaledDeltaTime)
        {
            // All sync work runs only on the host side.
            if (!CoopRole.IsHostSide) return;

            // 1) death + cleanup
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var t = All[i];
                var e = t.Entity;
                if (e == null || !e.gameObject.activeInHierarchy)
                {
                    // gone without Recycle - untrack and despawn
                    Untrack(t, sendDespawn: true);
                    continue;
                }
                if (!t.DiedSent && e._health != null && e._health.HasBeenKilled)
                {
                    // Set even with no peer, so a later resync skips the dead entity instead of
                    // spawning it.
                    t.DiedSent = true;
                    if (NetworkManager.HasPeer)
                    {
                        var w = new NetDataWriter();
                        w.Put((byte)PacketType.EnemyDied);
                        w.Put(t.NetId);
                        NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                        _diedSent++;
                    }
                }
            }

            // 2) positions/health at 15 Hz (unreliable unordered)
            _snapshotTimer += unscaledDeltaTime;
            if (_snapshotTimer >= SnapshotInterval)
            {
                // The timer is reset to 0 rather than reduced, so at most one snapshot is sent per
                // frame.
                _snapshotTimer = 0f;
                if (NetworkManager.HasPeer) SendSnapshot();
            }

            CheckFlags(unscaledDeltaTime);

            // 3) telemetry
            _telemetryTimer += unscaledDeltaTime;
            if (_telemetryTimer >= TelemetryInterval)
            {
                // Rates are divided by the actual elapsed window, which is at least 5 s.
                float dt = _telemetryTimer;
                _telemetryTimer = 0f;
                if (NetworkManager.HasPeer || All.Count > 0)
                {
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemies] Host: tracked={All.Count} peak={_maxTracked} snapshots={_snapshotsSent / dt:F1}/s " +
                        $"bytesPerSnapshot={(_snapshotsSent > 0 ? _snapshotBytes / _snapshotsSent : 0)} slicesPerSnapshot={(_snapshotsSent > 0 ? (float)_slicesSent / _snapshotsSent : 0f):F2} " +
                        $"kbps={_snapshotBytes / dt / 1024f:F1} spawns={_spawnsSent} died={_diedSent} despawns={_despawnsSent}");
                    if (_clientDmgPackets > 0)
                        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][damage] Host: from client packets={_clientDmgPackets} entries={_clientDmgEntries} damage={_clientDmgSum:F0} " +
                            $"applied={_clientDmgApplied} kills={_clientKills} unknownOrDead={_clientDmgDropped} immune={_clientDmgImmune}");
                }
                // Counters reset every window, even when nothing was logged.
                _snapshotsSent = _slicesSent = _snapshotBytes = 0;
                _spawnsSent = _diedSent = _despawnsSent = 0;
                _clientDmgPackets = _clientDmgEntries = _clientDmgApplied = _clientKills = _clientDmgDropped = _clientDmgImmune = 0;
                _clientDmgSum = 0;
            }
        }

        /// <summary>
        /// Sends one snapshot of every live record, split into unreliable slices. All slices share
        /// the same sequence number, timestamp and origin; the origin is the local player's
        /// position, or zero without one. For example, 200 entries go out as slices of 89, 89 and
        /// 22.
        /// </summary>
        static void SendSnapshot()
        {
            // everything alive except dead-broadcast entities
            SnapshotScratch.Clear();
            for (int i = 0; i < All.Count; i++) if (!All[i].DiedSent) SnapshotScratch.Add(All[i]);
            // With nothing to send, the sequence number is not advanced.
            if (SnapshotScratch.Count == 0) return;

            var local = GameState.LocalPlayerEntity;
            Vector3 origin = local != null ? local.transform.position : Vector3.zero;
            var seq = ++_snapshotSeq;
            uint ms = RemoteClock.NowMs();
            int bytes = 0;
            for (int off = 0; off < SnapshotScratch.Count; off += MaxSnapshotEntries)
            {
                int count = Math.Min(MaxSnapshotEntries, SnapshotScratch.Count - off);
                var w = new NetDataWriter();
                EnemySnapshotFormat.WriteHeader(w, seq, ms, origin, (byte)count);
                for (int i = 0; i < count; i++)
                {
                    var t = SnapshotScratch[off + i];
                    var e = t.Entity;
                    var tr = e.transform;
                    float maxHp = e._stats != null ? e._stats.GetMaxHealth() : 0f;
                    // As in SendSpawn, health percent defaults to 1 when there is no health
                    // component or max health is 0.
                    float pct = e._health != null && maxHp > 0 ? e._health.CurrentHealth / maxHp : 1f;
                    EnemySnapshotFormat.WriteEntry(w, t.NetId, tr.position, origin, tr.eulerAngles.y, pct);
                }
                NetworkManager.Send(w, DeliveryMethod.Unreliable);
                bytes += w.Length;
                _slicesSent++;
            }
            // _snapshotsSent counts each whole snapshot once, while _slicesSent and the byte total
            // cover every slice.
            _snapshotsSent++;
            _snapshotBytes += bytes;
        }
    }
}
