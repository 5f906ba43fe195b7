/*
 * Mirrors the local player's summoned entities, companions and panther to co-op partners, and
 * shows each partner's ones as visual-only copies. On the owning side, OnSummonSetup and
 * half-second polling register Owned records keyed by native pointer. TickOwn then sends a spawn
 * packet (51) when a record first becomes visible and again every RefreshInterval, batched states
 * (53) about twelve times a second, and a despawn (52) when a visible record is forgotten. On the
 * receiving side, OnSpawn, OnStates and OnDespawn fill Mirror records keyed by sender slot and id,
 * and TickRemote builds a stripped copy from a resolved template and places it InterpDelay behind
 * the newest samples. Everything is static shared state, so Tick must run once per frame and
 * EnsureHooked once so disconnects and leaving players clear it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ECM2.Examples.Animation.UnityCharacterAnimatorExample;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Life;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.AI;

namespace SoulstoneCoop.Summons
{
    public static class SummonSync
    {
        /// <summary>
        /// About 0.083 s between state batches. The timer is reset to zero rather than reduced, so
        /// leftover time is dropped and the real rate is slightly under twelve per second.
        /// </summary>
        private const float StateInterval = 1f / 12f;
        /// <summary>
        /// Every 3 s each live, visible record resends its full spawn packet, so a partner that
        /// dropped or never built its mirror gets it again.
        /// </summary>
        private const float RefreshInterval = 3f;
        /// <summary>
        /// Companions and the panther are looked for every half second, not every frame.
        /// </summary>
        private const float PollInterval = 0.5f;
        /// <summary>
        /// Caps the summons and companions taken into Own. Further ones are simply not mirrored;
        /// PollPanther does not check this cap.
        /// </summary>
        private const int MaxTracked = 32;

        /// <summary>
        /// Makes EnsureHooked idempotent so the event handlers are subscribed once.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Telemetry counters, logged and reset every 5 s by Tick; _prefabFailures and _buildErrors
        /// are never reset and keep accumulating.
        /// </summary>
        private static float _telemetryTimer;
        private static int _sentSpawns;
        private static int _sentStates;
        private static int _sentDespawns;
        private static int _recvSpawns;
        private static int _recvStates;
        private static int _recvDespawns;
        private static int _prefabFailures;
        private static int _buildErrors;
        /// <summary>
        /// _stateTimer counts up, while the refresh and poll timers count down from zero, so both
        /// fire on the first tick.
        /// </summary>
        private static float _stateTimer;
        private static float _refreshTimer;
        private static float _pollTimer;

        /// <summary>
        /// Keyed by native pointer. That is the entity pointer for summons and companions and the
        /// NaturesGuardianComponent pointer for the panther.
        /// </summary>
        private static readonly Dictionary<IntPtr, Owned> Own      = new Dictionary<IntPtr, Owned>();
        /// <summary>
        /// Wire ids start at 1; NextId never hands out 0.
        /// </summary>
        private static ushort _nextId = 1;
        /// <summary>
        /// Per prefab pointer, the result of FindSkillKey, including empty results, so each
        /// prefab's component scan runs once until ClearOwn.
        /// </summary>
        private static readonly Dictionary<IntPtr, string> SkillKeyByPrefab = new Dictionary<IntPtr, string>();
        private static readonly HashSet<IntPtr> SeenCompanions = new HashSet<IntPtr>();

        /// <summary>
        /// Sent as a byte. It selects the animator parameters Animate drives: Forward only, Forward
        /// plus Turn and OnGround, or those plus the two strafing axes.
        /// </summary>
        public enum AnimKind : byte { None = 0, Character = 1, CharacterStrafing = 2, ForwardOnly = 3 }
        /// <summary>
        /// Sent as a byte. It decides how IsAlive and TransformOf reach the object and which search
        /// ResolveTemplate uses.
        /// </summary>
        public enum Kind : byte { EntitySummon = 0, Companion = 1, Panther = 2 }

        /// <summary>
        /// One locally owned object. Entity is set for summons and companions and Guardian for the
        /// panther. Visible is set when a spawn is sent; it decides whether SendStates includes the
        /// record and whether Forget sends a despawn.
        /// </summary>
        private sealed class Owned
        {
            public ushort Id;
            public Kind Kind;
            public Entity Entity;             // summon / companion
            public NaturesGuardianComponent Guardian; // panther
            public IntPtr Ptr;                // reference identity across frames/scenes
            public bool Visible;
            public string SkillKey = "";
            public string PrefabName = "";
            public string ResPath = "";
            public AnimKind Anim;
        }

        // ── AUTHORITATIVE side ────────────────────────────────────────
        public static void EnsureHooked()
        {
            // Repeated calls return here, so handlers are never doubled.
            if (_hooked) return;
            _hooked = true;
            // Only when the last peer is gone are both sides dropped. A single leaving player is
            // handled per slot by ClearRemoteSlot.
            NetworkManager.PeerDisconnected += _ =>
            {
                if (!NetworkManager.HasPeer)
                {
                    ClearOwn();
                    ClearRemote("everyone disconnected");
                }
            };
            Players.Left += ClearRemoteSlot;
        }

        public static void OnLocalSceneGone()
        {
            // Own is cleared without sending despawns, and every partner mirror's GameObject is
            // destroyed.
            ClearOwn();
            ClearRemote("local scene gone");
        }

        /// <summary>
        /// Registers a summon only when it was cast by the local player or by the owned panther,
        /// and only while a session is connected.
        /// </summary>
        internal static void OnSummonSetup(Entity caster, Entity summoned, Entity prefab)
        {
            Entity host = GameState.LocalPlayerEntity;
            if (host == null || caster == null || !CoopSession.Connected) return;
            // Pointer comparison, so it is the same native object, not merely an equal-looking
            // one.
            bool mine = caster.Pointer == host.Pointer
                || IsOwnPanther(caster);
            if (!mine) return;

            // A pooled instance set up again keeps its pointer. The old record is forgotten, with
            // a despawn if it was visible, and a new id is issued, so the partner rebuilds rather
            // than reusing an outdated mirror.
            if (Own.TryGetValue(summoned.Pointer, out Owned stale)) Forget(stale, "pooled instance set up again");

            // Checked after the stale record is removed, so a reused instance can take back its
            // own slot.
            if (Own.Count >= MaxTracked) return;
            // The prefab name is preferred over the instance name because the receiver resolves
            // templates by prefab name.
            string pName = EnemyPrefabKeys.StripClone(prefab != null ? prefab.name : summoned.gameObject.name);
            Owned o = new Owned { Id = NextId(), Kind = Kind.EntitySummon, Entity = summoned,
                                  Ptr = summoned.Pointer, PrefabName = pName,
                                  SkillKey = prefab != null ? FindSkillKey(host, prefab) : "",
                                  Anim = AnimOf(summoned) };
            Own[o.Ptr] = o;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][summons] Own summon #{o.Id} '{pName}' (skill '{o.SkillKey}', anim {o.Anim}).");
        }

        /// <summary>
        /// The caster counts as the panther when either transform lies in the other's hierarchy, in
        /// whichever direction.
        /// </summary>
        static bool IsOwnPanther(Entity caster)
        {
            foreach (Owned x in Own.Values)
            {
                if (x.Kind != Kind.Panther || x.Guardian == null) continue;
                NavMeshAgent a = x.Guardian.PantherInstance;
                if (a == null) continue;
                if (a.transform.IsChildOf(caster.transform) || caster.transform.IsChildOf(a.transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for a summon effect under the local player, including inactive objects, whose
        /// PossiblePrefabs holds this exact prefab pointer. The key is the name of that effect's
        /// nearest Skill parent, passed through StripClone, and it is sent so the receiver can load
        /// the same skill asset.
        /// </summary>
        static string FindSkillKey(Entity local, Entity prefab)
        {
            if (SkillKeyByPrefab.TryGetValue(prefab.Pointer, out string known)) return known;
            string key = "";
            try
            {
                foreach (Component c in local.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    // TryCast yields null for a non-matching type, so the ?? chain tries each of
                    // the three effect types in turn.
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Entity> pool =
                        c.TryCast<SummonEntityEffect>()?.PossiblePrefabs
                        ?? c.TryCast<SummonEntityPositionalEffect>()?.PossiblePrefabs
                        ?? c.TryCast<SummonEntityAndForgetPositionalEffect>()?.PossiblePrefabs;
                    if (pool == null) continue;
                    bool match = false;
                    for (int i = 0; i < pool.Length && !match; i++)
                        match = pool[i] != null && pool[i].Pointer == prefab.Pointer;
                    if (!match) continue;
                    Skill sk = c.GetComponentInParent<Skill>(true);
                    // The first matching effect with a Skill parent wins; a match with no Skill
                    // parent keeps the search going.
                    if (sk != null) { key = EnemyPrefabKeys.StripClone(sk.gameObject.name); break; }
                }
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][summons] Finding the skill of '{prefab.name}': {e.Message}");
            }
            // Stored even when empty or after an exception, so a prefab that cannot be matched is
            // not scanned again.
            SkillKeyByPrefab[prefab.Pointer] = key;
            return key;
        }

        /// <summary>
        /// Any CharacterAnimator in the hierarchy, active or not, selects Character or
        /// CharacterStrafing. Otherwise, or on exception, no animation is driven remotely.
        /// </summary>
        static AnimKind AnimOf(Component root)
        {
            try
            {
                CharacterAnimator ca = root.GetComponentInChildren<CharacterAnimator>(true);
                if (ca != null) return ca.HasStrafingMovement ? AnimKind.CharacterStrafing : AnimKind.Character;
            }
            catch { }
            return AnimKind.None;
        }

        static void Forget(Owned o, string why)
        {
            // A despawn is sent only for records the partner was told about; SendDespawn also
            // skips it when disconnected.
            Own.Remove(o.Ptr);
            if (o.Visible) SendDespawn(o.Id);
        }

        // ── AUTHORITATIVE side — per frame ──────────────────────────
        public static void Tick(float dt)
        {
            // Own and remote work are wrapped separately, so an exception in one does not stop the
            // other in the same frame.
            try { TickOwn(dt); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][summons] Own: {e.Message}"); }
            try { TickRemote(dt); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][summons] Remote: {e.Message}"); }

            _telemetryTimer += dt;
            if (_telemetryTimer < 5f) return;
            _telemetryTimer = 0f;
            // Skips the log line when nothing is tracked and nothing happened in the last 5 s.
            if (Own.Count + Remote.Count + _sentSpawns + _recvSpawns + _prefabFailures == 0) return;
            int visible = 0;
            // A mirror counts as visible only once Build has given it a GameObject.
            foreach (Mirror m in Remote.Values) if (m.Go != null) visible++;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][summons] own={Own.Count} sentSpawns={_sentSpawns} sentStates={_sentStates} sentDespawns={_sentDespawns} | "
                + $"partner known={Remote.Count} visible={visible} recvSpawns={_recvSpawns} recvStates={_recvStates} recvDespawns={_recvDespawns} "
                + $"prefabFailures={_prefabFailures}{(FailedNames.Count > 0 ? " (" + string.Join(", ", FailedNames) + ")" : "")} buildErrors={_buildErrors}");
            _sentSpawns = _sentStates = _sentDespawns = _recvSpawns = _recvStates = _recvDespawns = 0;
        }

        /// <summary>
        /// A ushort increment wraps to 0, so 0 is skipped. For example, 65535 is returned, _nextId
        /// becomes 0 and is set to 1, so ids may repeat after 65535 registrations.
        /// </summary>
        static ushort NextId()
        {
            ushort id = _nextId++;
            if (_nextId == 0) _nextId = 1;
            return id;
        }

        /// <summary>
        /// Parameter hashes are computed once and reused by Animate for every animator every frame.
        /// </summary>
        static readonly int ForwardHash = Animator.StringToHash("Forward");
        static readonly int TurnHash = Animator.StringToHash("Turn");
        static readonly int OnGroundHash = Animator.StringToHash("OnGround");
        static readonly int ForwardMovementHash = Animator.StringToHash("ForwardMovement");
        static readonly int SidewaysMovementHash = Animator.StringToHash("SidewaysMovement");

        /// <summary>
        /// No despawns are sent here; callers rely on the partner clearing its mirrors by its own
        /// checks.
        /// </summary>
        static void ClearOwn()
        {
            Own.Clear();
            SkillKeyByPrefab.Clear();
        }

        static void TickOwn(float dt)
        {
            Entity local = GameState.LocalPlayerEntity;
            // Leaving the session or run drops every record. The remote side of this class
            // destroys mirrors of a slot CoopSession.InRun reports out of the run.
            if (!CoopSession.Connected || !CoopSession.LocalInRun || local == null)
            {
                if (Own.Count > 0) ClearOwn();
                return;
            }

            _pollTimer -= dt;
            if (_pollTimer <= 0f)
            {
                _pollTimer = PollInterval;
                PollCompanions(local);
                PollPanther(local);
            }

            // Spawns and states are sent only while at least one partner is in the run.
            bool anyone = CoopSession.AnyRemoteInRun;
            _refreshTimer -= dt;
            // Computed once per tick, so every record resends its spawn in the same tick.
            bool refresh = _refreshTimer <= 0f;
            if (refresh) _refreshTimer = RefreshInterval;

            List<Owned> dead = null;
            foreach (Owned o in Own.Values)
            {
                if (!IsAlive(o))
                {
                    // A panther that is hidden keeps its record and id. When it is alive again,
                    // the !Visible check below resends its spawn with the same id.
                    if (o.Kind == Kind.Panther) // a panther is hidden, not destroyed
                    {
                        if (o.Visible) { o.Visible = false; if (anyone) SendDespawn(o.Id); }
                    }
                    else
                    {
                        // Removal is deferred until after the loop, because changing Own while
                        // enumerating it would throw.
                        dead ??= new List<Owned>();
                        dead.Add(o);
                    }
                    continue;
                }
                if (anyone && (!o.Visible || refresh))
                {
                    SendSpawn(o);
                    o.Visible = true;
                }
            }

            if (dead != null)
                foreach (Owned o in dead) Forget(o, "died / recycled");

            // With no partner in the run, every record is marked unsent, so the next partner
            // entering gets a fresh spawn for each.
            if (!anyone)
            {
                foreach (Owned o in Own.Values) o.Visible = false;
                return;
            }

            // The state timer only advances while a partner is present, and SendStates sends
            // nothing when no record is visible.
            _stateTimer += dt;
            if (_stateTimer < StateInterval) return;
            _stateTimer = 0f;
            SendStates();
        }

        static bool IsAlive(Owned o)
        {
            // A panther counts as alive only while it has an agent, is in the game, is not being
            // ridden and is active in the hierarchy.
            if (o.Kind == Kind.Panther)
            {
                NaturesGuardianComponent g = o.Guardian;
                if (g == null) return false;
                NavMeshAgent a = g.PantherInstance;
                return a != null && g.IsPantherInGame && !g.IsRiding && a.gameObject.activeInHierarchy;
            }
            Entity e = o.Entity;
            if (e == null || !e.gameObject.activeInHierarchy) return false;
            HealthComponent h = e._health;
            // A summon without a health component counts as alive as long as its object is active.
            return h == null || !h.HasBeenKilled;
        }

        static Transform TransformOf(Owned o)
        {
            if (o.Kind == Kind.Panther)
            {
                NavMeshAgent a = o.Guardian != null ? o.Guardian.PantherInstance : null;
                return a != null ? a.transform : null;
            }
            return o.Entity != null ? o.Entity.transform : null;
        }

        /// <summary>
        /// Walks every CompanionInfo and registers active instances not yet in Own. Inactive ones
        /// are skipped now and looked at again on the next poll; ones that later die are removed by
        /// TickOwn.
        /// </summary>
        static void PollCompanions(Entity local)
        {
            CompanionComponent cc = null;
            try { cc = local.GetComponent<CompanionComponent>(); } catch { }
            if (cc == null || cc.CompanionInfo == null) return;

            for (int i = 0; i < cc.CompanionInfo.Count; i++)
            {
                CompanionInfo info = cc.CompanionInfo[i];
                if (info == null || info.CompanionInstances == null) continue;
                for (int j = 0; j < info.CompanionInstances.Count; j++)
                {
                    Entity e = null;
                    // Reading an instance may throw; that case is treated as no entity.
                    try { e = info.CompanionInstances[j].Entity; } catch { }
                    if (e == null || Own.ContainsKey(e.Pointer)) continue;
                    if (!e.gameObject.activeInHierarchy) continue;
                    if (Own.Count >= MaxTracked) continue;
                    Entity pr = info.CompanionPrefab;
                    string pName = EnemyPrefabKeys.StripClone(
                        pr != null ? pr.name : e.gameObject.name);
                    Owned o = new Owned { Id = NextId(), Kind = Kind.Companion, Entity = e,
                                          Ptr = e.Pointer, PrefabName = pName,
                                          ResPath = CompanionPath(pr, pName), Anim = AnimOf(e) };
                    Own[o.Ptr] = o;
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][summons] Own companion #{o.Id} '{pName}' (res '{o.ResPath}', anim {o.Anim}).");
                }
            }
        }

        /// <summary>
        /// An asset path is accepted only if loading it returns the very prefab object, checked by
        /// pointer. Otherwise the empty path makes the receiver fall back to its other searches.
        /// </summary>
        static string CompanionPath(Entity prefab, string name)
        {
            if (prefab == null) return "";
            string[] candidates = { "Companions/" + name, "Companions/SkillTree/" + name };
            foreach (string c in candidates)
            {
                try
                {
                    Entity e = ResourcesUtil.Load<Entity>(c);
                    if (e != null && e.Pointer == prefab.Pointer) return c;
                }
                catch { }
            }
            return "";
        }

        static void PollPanther(Entity local)
        {
            // Only one panther record exists. It is keyed by the guardian component, so it
            // outlives the panther instance being hidden and shown.
            foreach (Owned x in Own.Values) if (x.Kind == Kind.Panther) return; // one is enough

            NaturesGuardianComponent g = null;
            try { g = local.GetComponentInChildren<NaturesGuardianComponent>(true); } catch { }
            // Registered as soon as an instance exists; TickOwn sends nothing until IsAlive holds.
            if (g == null || g.PantherInstance == null) return;

            Owned o = new Owned { Id = NextId(), Kind = Kind.Panther, Guardian = g,
                                  Ptr = g.Pointer, Anim = AnimKind.ForwardOnly,
                                  PrefabName = EnemyPrefabKeys.StripClone(g.PantherInstance.gameObject.name) };
            Own[o.Ptr] = o;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][summons] Own panther #{o.Id} '{o.PrefabName}'.");
        }

        /// <summary>
        /// Layout after the type byte: id, kind, anim, skill key, prefab name, resource path,
        /// scale, position and yaw. OnSpawn reads the same fields in the same order starting at the
        /// id.
        /// </summary>
        static void SendSpawn(Owned o)
        {
            Transform t = TransformOf(o);
            if (t == null) return;
            NetDataWriter w = new NetDataWriter();
            w.Put((byte)51);
            w.Put(o.Id);
            w.Put((byte)o.Kind);
            w.Put((byte)o.Anim);
            w.Put(o.SkillKey);
            w.Put(o.PrefabName);
            w.Put(o.ResPath);
            // Only the x scale is sent; the receiver applies it to all three axes.
            w.Put(t.localScale.x);
            Vector3 p = t.position;
            w.Put(p.x); w.Put(p.y); w.Put(p.z);
            w.Put(t.eulerAngles.y);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _sentSpawns++;
        }

        static void SendDespawn(ushort id)
        {
            if (!CoopSession.Connected) return;
            NetDataWriter w = new NetDataWriter();
            w.Put((byte)52);
            w.Put(id);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _sentDespawns++;
        }

        /// <summary>
        /// The entry count is written before the entries, so it is counted first and capped at 255.
        /// Each entry is an id plus four floats, 18 bytes; three visible records give 1 + 1 + 54 =
        /// 56 bytes. With Sequenced delivery a late, older batch is dropped instead of applied.
        /// </summary>
        static void SendStates()
        {
            int n = 0;
            foreach (Owned o in Own.Values) if (o.Visible) n++;
            if (n == 0) return;
            NetDataWriter w = new NetDataWriter();
            w.Put((byte)53);
            w.Put((byte)Math.Min(n, 255));
            int sent = 0;
            foreach (Owned o in Own.Values)
            {
                if (!o.Visible) continue;
                if (sent == 255) break;
                Transform t = TransformOf(o);
                Vector3 p = t != null ? t.position : Vector3.zero;
                w.Put(o.Id);
                w.Put(p.x); w.Put(p.y); w.Put(p.z);
                w.Put(t != null ? t.eulerAngles.y : 0f);
                sent++;
            }
            NetworkManager.Send(w, DeliveryMethod.Sequenced);
            _sentStates++;
        }

        // ── REMOTE side ──────────────────────────────────
        private sealed class Mirror
        {
            /// <summary>
            /// One record per partner-owned object, stored in Remote under KeyOf. Go stays null
            /// until Build succeeds, and Failed stops further Build attempts for this record.
            /// </summary>
            public byte Slot;
            public ushort Id;
            public Kind Kind;
            public AnimKind Anim;
            public string SkillKey = "";
            public string PrefabName = "";
            public string ResPath = "";
            /// <summary>
            /// OnSpawn replaces scales of 0.01 or less with 1.
            /// </summary>
            public float Scale = 1f;
            public GameObject Go;
            public Animator[] Animators;
            public bool Failed;
            public readonly List<Sample> Buffer = new List<Sample>();
            public Vector3 LastPos;
            public bool HasLast;
            /// <summary>
            /// Starts at 4 and never drops below 4 in Animate, so slow movers don't get a full
            /// Forward value.
            /// </summary>
            public float MaxSpeedSeen = 4f;
        }
        /// <summary>
        /// T is the local receive time from Time.unscaledTime, not a sender timestamp, so network
        /// jitter shows up in the timing.
        /// </summary>
        private struct Sample { public float T; public Vector3 Pos; public float Yaw; }

        private static readonly Dictionary<int, Mirror> Remote = new Dictionary<int, Mirror>();
        /// <summary>
        /// A reused scratch list; keys are removed after enumeration ends.
        /// </summary>
        private static readonly List<int> GoneMirrors = new List<int>();
        private static readonly Dictionary<string, GameObject> TemplateCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// At most 8 names are kept for the telemetry line.
        /// </summary>
        private static readonly HashSet<string> FailedNames = new HashSet<string>();

        /// <summary>
        /// At about 12 batches a second, 0.12 s behind usually leaves the target between two
        /// received samples.
        /// </summary>
        private const float InterpDelay = 0.12f;

        /// <summary>
        /// All fields are read before any check. A mirror is created only here, and a repeated
        /// spawn updates its fields without rebuilding an existing copy.
        /// </summary>
        public static void OnSpawn(NetDataReader r)
        {
            ushort id = r.GetUShort();
            Kind kind = (Kind)r.GetByte();
            AnimKind anim = (AnimKind)r.GetByte();
            string skill = r.GetString();
            string name = r.GetString();
            string res = r.GetString();
            float scale = r.GetFloat();
            Vector3 pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
            float yaw = r.GetFloat();

            _recvSpawns++;
            byte slot = PacketRouter.From;
            // Packets from a slot not in Players are dropped after being read.
            if (!Players.IsPresent(slot)) return;
            int key = KeyOf(slot, id);
            if (!Remote.TryGetValue(key, out Mirror m))
            {
                m = new Mirror { Slot = slot, Id = id };
                Remote[key] = m;
            }
            m.Kind = kind; m.Anim = anim; m.SkillKey = skill; m.PrefabName = name;
            m.ResPath = res; m.Scale = scale > 0.01f ? scale : 1f;
            AddSample(m, pos, yaw);
        }

        /// <summary>
        /// After removal, later states for this id are ignored until a new spawn arrives.
        /// </summary>
        public static void OnDespawn(NetDataReader r)
        {
            ushort id = r.GetUShort();
            _recvDespawns++;
            if (!Remote.TryGetValue(KeyOf(PacketRouter.From, id), out Mirror m)) return;
            DestroyVisual(m);
            Remote.Remove(KeyOf(PacketRouter.From, id));
        }

        /// <summary>
        /// Every entry is read in full even for unknown ids, so the following entries stay aligned
        /// in the reader.
        /// </summary>
        public static void OnStates(NetDataReader r)
        {
            byte n = r.GetByte();
            _recvStates++;
            for (int i = 0; i < n; i++)
            {
                ushort id = r.GetUShort();
                Vector3 pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                float yaw = r.GetFloat();
                if (!Remote.TryGetValue(KeyOf(PacketRouter.From, id), out Mirror m)) continue;
                AddSample(m, pos, yaw);
            }
        }

        /// <summary>
        /// The slot goes in the high bits and the id in the low 16. For example, slot 2 with id 5
        /// gives 131072 + 5 = 131077.
        /// </summary>
        static int KeyOf(byte slot, ushort id) { return (slot << 16) | id; }

        /// <summary>
        /// A jump of more than 8 units (squared distance 64) clears the buffer and HasLast, so
        /// Place doesn't sweep across a teleport and Animate doesn't see a huge speed. Samples
        /// older than one second are trimmed, but at least two are always kept.
        /// </summary>
        static void AddSample(Mirror m, Vector3 pos, float yaw)
        {
            float now = Time.unscaledTime;
            if (m.Buffer.Count > 0)
            {
                Vector3 prev = m.Buffer[m.Buffer.Count - 1].Pos;
                if ((prev - pos).sqrMagnitude > 64f) { m.Buffer.Clear(); m.HasLast = false; }
            }
            m.Buffer.Add(new Sample { T = now, Pos = pos, Yaw = yaw });
            while (m.Buffer.Count > 2 && m.Buffer[0].T < now - 1f) m.Buffer.RemoveAt(0);
        }

        /// <summary>
        /// Out of the run, every mirror is cleared. A slot that left the run loses its mirrors. A
        /// slot that is down keeps its records, but the copies are destroyed and rebuilt once it is
        /// up, because DestroyVisual leaves Failed untouched.
        /// </summary>
        static void TickRemote(float dt)
        {
            if (!CoopSession.LocalInRun)
            {
                ClearRemote("we are out of the run");
                return;
            }
            GoneMirrors.Clear();
            foreach (KeyValuePair<int, Mirror> kv in Remote)
            {
                Mirror m = kv.Value;
                bool partnerInRun = CoopSession.InRun(m.Slot);
                if (!partnerInRun)
                {
                    DestroyVisual(m);
                    GoneMirrors.Add(kv.Key);
                    continue;
                }
                if (CoopLife.IsRemoteDown(m.Slot))
                {
                    if (m.Go != null) DestroyVisual(m);
                    continue;
                }
                // Build is tried every frame only while there is no copy and it hasn't failed
                // before.
                if (m.Go == null && !m.Failed) Build(m);
                if (m.Go != null) Place(m, dt);
            }
            foreach (int k in GoneMirrors) Remote.Remove(k);
        }

        static void ClearRemoteSlot(byte slot)
        {
            GoneMirrors.Clear();
            foreach (KeyValuePair<int, Mirror> kv in Remote)
                if (kv.Value.Slot == slot) { DestroyVisual(kv.Value); GoneMirrors.Add(kv.Key); }
            foreach (int k in GoneMirrors) Remote.Remove(k);
        }

        static void ClearRemote(string why)
        {
            if (Remote.Count == 0) return;
            foreach (Mirror m in Remote.Values) DestroyVisual(m);
            Remote.Clear();
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][summons] Partner's summons cleared ({why}).");
        }

        /// <summary>
        /// The buffer is cleared too, so a rebuilt copy doesn't interpolate from old positions. The
        /// record stays in Remote unless the caller removes it.
        /// </summary>
        static void DestroyVisual(Mirror m)
        {
            if (m.Go != null) UnityEngine.Object.Destroy(m.Go);
            m.Go = null; m.Animators = null; m.Buffer.Clear(); m.HasLast = false;
        }

        // shown InterpDelay behind the newest samples, interpolated between the two around that moment
        static void Place(Mirror m, float dt)
        {
            // Example: samples at 10.000 and 10.083 with now 10.150 give target 10.030 and f =
            // 0.030 / 0.083, about 0.36. Before the first sample the first is held; after the last
            // the last is held, with no extrapolation.
            if (m.Buffer.Count == 0 || m.Go == null) return;
            float now = Time.unscaledTime;
            float target = now - InterpDelay;
            Vector3 pos; float yaw;
            Sample first = m.Buffer[0];
            Sample last = m.Buffer[m.Buffer.Count - 1];
            if (m.Buffer.Count == 1 || target <= first.T)
            {
                pos = (m.Buffer.Count == 1 ? last : first).Pos;
                yaw = (m.Buffer.Count == 1 ? last : first).Yaw;
            }
            else if (target >= last.T)
            {
                pos = last.Pos; yaw = last.Yaw;
            }
            else
            {
                // Steps back from the second-to-last sample until it finds the sample a at or
                // before the target.
                int i = m.Buffer.Count - 2;
                while (i > 0 && m.Buffer[i].T > target) i--;
                Sample a = m.Buffer[i], b = m.Buffer[i + 1];
                float f = Mathf.Clamp01((target - a.T) / Mathf.Max(0.001f, b.T - a.T));
                pos = Vector3.Lerp(a.Pos, b.Pos, f);
                // LerpAngle takes the short way round, so 350 to 10 passes through 0 rather than
                // 180.
                yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, f);
            }
            Transform tr = m.Go.transform;
            tr.position = pos;
            // Only yaw is applied; pitch and roll are zeroed.
            tr.eulerAngles = new Vector3(0f, yaw, 0f);
            Animate(m, pos, dt);
        }

        // the derivation of the position comes directly from the sent trajectories, this is not about inventing anything client side
        static void Animate(Mirror m, Vector3 pos, float dt)
        {
            // Velocity comes from the displayed position's change since the previous frame. With
            // no animators, no anim kind or a zero dt, only the last position is recorded.
            if (m.Anim == AnimKind.None || m.Animators == null || dt <= 0f)
            {
                m.LastPos = pos; m.HasLast = true;
                return;
            }
            // The first frame after a build or teleport has no previous position and gets zero
            // speed, and so does a paused game with timeScale 0.
            Vector3 v = m.HasLast && Time.timeScale > 0f ? (pos - m.LastPos) / dt : Vector3.zero;
            m.LastPos = pos; m.HasLast = true;
            v.y = 0f;
            float speed = v.magnitude;
            // the top speed is learned as the sequence progresses, the progression will regulate this one only.
            m.MaxSpeedSeen = Mathf.Max(m.MaxSpeedSeen * 0.999f, speed, 4f);
            Vector3 local = m.Go.transform.InverseTransformDirection(v) / m.MaxSpeedSeen;
            float forward = Mathf.Clamp01(speed / m.MaxSpeedSeen);
            // Animator damping uses Time.deltaTime, falling back to the caller's dt when that is
            // zero.
            float dtv = Time.deltaTime > 0f ? Time.deltaTime : dt;

            foreach (Animator a in m.Animators)
            {
                try
                {
                    if (a == null || !a.isActiveAndEnabled) continue;
                    a.SetFloat(ForwardHash, forward, 0.1f, dtv);
                    if (m.Anim == AnimKind.ForwardOnly) continue;
                    a.SetFloat(TurnHash, 0f, 0.1f, dtv);
                    a.SetBool(OnGroundHash, true);
                    if (m.Anim == AnimKind.CharacterStrafing)
                    {
                        a.SetFloat(ForwardMovementHash, Mathf.Clamp(local.z, -1f, 1f), 0.1f, dtv);
                        a.SetFloat(SidewaysMovementHash, Mathf.Clamp(local.x, -1f, 1f), 0.1f, dtv);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Resolves a template and copies it under an inactive holder, strips it to visuals, then
        /// detaches, scales, positions and activates it. Any failure sets Failed, so the mirror
        /// stays invisible instead of retrying every frame.
        /// </summary>
        static void Build(Mirror m)
        {
            GameObject template = ResolveTemplate(m);
            if (template == null)
            {
                m.Failed = true;
                _prefabFailures++;
                if (FailedNames.Count < 8) FailedNames.Add(m.PrefabName);
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][summons] No prefab for the partner's {m.Kind} '{m.PrefabName}' (skill '{m.SkillKey}', res '{m.ResPath}') - it stays invisible.");
                return;
            }
            GameObject holder = null;
            try
            {
                // Clone under an inactive holder so nothing on the copy runs before it is stripped.
                holder = new GameObject("SoulstoneCoop_SummonBuild");
                holder.SetActive(false);
                GameObject inst = UnityEngine.Object.Instantiate(template, holder.transform);
                inst.name = $"SoulstoneCoop_PartnerSummon_{m.Id}_{m.PrefabName}";
                VisualGhostFactory.StripToVisualOnly(inst);
                // worldPositionStays false keeps the copied local values when the copy moves to
                // the scene root.
                inst.transform.SetParent(null, false);
                inst.transform.localScale = Vector3.one * m.Scale;
                // The copy starts at the newest sample; Place moves it again in the same frame.
                if (m.Buffer.Count > 0) inst.transform.position = m.Buffer[m.Buffer.Count - 1].Pos;
                inst.SetActive(true);

                Animator[] anims = inst.GetComponentsInChildren<Animator>(true);
                foreach (Animator a in anims)
                {
                    // Root motion is turned off so animations don't move the transform Place sets,
                    // and AlwaysAnimate keeps copies animating when off screen.
                    try { a.applyRootMotion = false; a.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
                    catch { }
                }
                // HasLast false makes the first Animate call report zero speed instead of a jump
                // from an old position.
                m.Go = inst; m.Animators = anims; m.HasLast = false;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][summons] Partner's {m.Kind} #{m.Id} '{m.PrefabName}' shown (visual only, {anims.Length} animator(s), anim {m.Anim}).");
            }
            catch (Exception e)
            {
                m.Failed = true;
                _buildErrors++;
                Plugin.StaticLog.LogError($"[SoulstoneCoop][summons] Building '{m.PrefabName}': {e.Message}");
            }
            finally { if (holder != null) UnityEngine.Object.Destroy(holder); }
        }

        static GameObject ResolveTemplate(Mirror m)
        {
            // Every field that can change the search result is in the key. A cached entry is
            // reused only while it still refers to a live object, so a null or destroyed template
            // leads to a new search.
            string cacheKey = $"{(byte)m.Kind}|{m.SkillKey}|{m.ResPath}|{m.PrefabName}";
            if (TemplateCache.TryGetValue(cacheKey, out GameObject cached) && cached != null) return cached;

            GameObject go = null;
            try
            {
                if (m.Kind == Kind.Panther)
                {
                    // Panthers are matched from any SkillTreeNaturesGuardianSO, and the sent names
                    // are ignored.
                    go = FindPantherPrefab();
                }
                else
                {
                    // 1) the exact asset path the owner resolved (CompanionPath)
                    if (m.ResPath.Length > 0) go = ResourcesUtil.Load<Entity>(m.ResPath)?.gameObject;
                    // 2) the owner's skill asset (sent by name): the pool giving "PossiblePrefabs" works from those ones
                    if (go == null && m.SkillKey.Length > 0) go = FindInSkillPrefab(m.SkillKey, m.PrefabName);
                    // 3) entity assets that are already loaded
                    if (go == null) go = FindLoadedEntityAsset(m.PrefabName);
                    // 4) companions folder by full name
                    if (go == null && m.Kind == Kind.Companion) go = ResourcesUtil.Load<Entity>("Companions/" + m.PrefabName)?.gameObject;
                    // 5) creeps folder (assumption: a creep summon prefab would be there under the same name)
                    if (go == null) go = TryLoad("Creeps/" + m.PrefabName);
                    if (go == null && m.Kind == Kind.Companion)
                    {
                        // The companion name is "<Family>-<TypeName>": the path is "Companions/<TypeName>/<name>"
                        int dash = m.PrefabName.LastIndexOf('-');
                        // For example, "Fox-Spirit" gives "Companions/Spirit/Fox-Spirit". A name
                        // with no dash, or one ending in a dash, skips this step.
                        if (dash >= 0 && dash < m.PrefabName.Length - 1)
                            go = TryLoad("Companions/" + m.PrefabName.Substring(dash + 1) + "/" + m.PrefabName);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][summons] Resolving '{m.PrefabName}': {e.Message}");
            }
            // Stored even when null, after each try.
            TemplateCache[cacheKey] = go;
            return go;
        }

        static GameObject TryLoad(string path)
        {
            try { return ResourcesUtil.Load<Entity>(path)?.gameObject; }
            catch { return null; }
        }

        /// <summary>
        /// Matches by StripClone name rather than pointer, because native pointers sent by the
        /// owner mean nothing in this process.
        /// </summary>
        static GameObject FindInSkillPrefab(string skillKey, string name)
        {
            Skill sk = ResourcesUtil.Load<Skill>("Skill-Prefabs/" + skillKey);
            if (sk == null) return null;
            foreach (Component c in sk.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Entity> pool =
                    c.TryCast<SummonEntityEffect>()?.PossiblePrefabs
                    ?? c.TryCast<SummonEntityPositionalEffect>()?.PossiblePrefabs
                    ?? c.TryCast<SummonEntityAndForgetPositionalEffect>()?.PossiblePrefabs;
                if (pool == null) continue;
                for (int i = 0; i < pool.Length; i++)
                    if (pool[i] != null && EnemyPrefabKeys.StripClone(pool[i].name) == name)
                        return pool[i].gameObject;
            }
            return null;
        }

        /// <summary>
        /// Needs an exact name match with no StripClone, and only objects outside any valid scene,
        /// so live instances are skipped. The first match wins.
        /// </summary>
        static GameObject FindLoadedEntityAsset(string name)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> all =
                Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Entity>());
            for (int i = 0; i < all.Length; i++)
            {
                Entity e = all[i]?.TryCast<Entity>();
                if (e == null) continue;
                if (e.gameObject.scene.IsValid()) continue; // a scene instance, not an asset
                if (e.name == name) return e.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Returns the panther prefab of the first loaded SkillTreeNaturesGuardianSO that has one.
        /// </summary>
        static GameObject FindPantherPrefab()
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> all =
                Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<SkillTreeNaturesGuardianSO>());
            for (int i = 0; i < all.Length; i++)
            {
                SkillTreeNaturesGuardianSO so = all[i]?.TryCast<SkillTreeNaturesGuardianSO>();
                if (so != null && so.PantherPrefab != null) return so.PantherPrefab.gameObject;
            }
            return null;
        }
    }
}
