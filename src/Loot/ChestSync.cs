/*
 * Keeps reward chests and interactive map-task nodes in step between a host and its clients over
 * LiteNetLib. Tick runs every frame, but only the host does work in it. It periodically scans the
 * scene, gives each new object a ushort id, and sends a spawn packet. Every 0.2 s it sends
 * progress or open state, and every 4 s it re-sends the spawns of objects still open. It also
 * makes remote players' proxies the interacting entity of any free trigger they stand in. Clients
 * act only on incoming packets: OnChestSpawn builds a stripped visual copy from a Resources prefab
 * found by name, OnChestState drives its progress bar or removes it, and OnTaskStage shows
 * notices. All state is static and is dropped by Clear when networking stops or no game manager
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Loot
{
    // Looted chests (InteractableRewardObject) and interactive map-task nodes
    // (MapTask), host-authoritative. The host tracks them, sends their spawn,
    // progress and open state, and lets remote players' proxies open chests.
    //
    // A client copy is visual: a Resources clone showing the node's progress
    // renderer, with the reward, trigger components and colliders removed.
    // The progress comes from the host.
    public static class ChestSync
    {
        /// <summary>
        /// Seconds between host scene scans for new chests and tasks.
        /// </summary>
        private const float ScanInterval = 1.5f;
        /// <summary>
        /// Seconds between host passes that send progress and open state.
        /// </summary>
        private const float StateInterval = 0.2f;
        /// <summary>
        /// Seconds between re-sends of spawn packets for everything still open.
        /// </summary>
        private const float ReannounceInterval = 4f;
        private const float AssistRadius = 2.6f;          // fallback trigger radius, proxy assist
        /// <summary>
        /// Kind values travel as a byte in the spawn packet, so host and client must agree on them.
        /// </summary>
        private const byte KindChest = 0;
        private const byte KindTask = 1;                  // MapTask start/end nodes
        /// <summary>
        /// Scan, state and announce timers count down to zero and then reload; the telemetry timer
        /// counts up to 10 s.
        /// </summary>
        private static float _scanTimer;
        private static float _stateTimer;
        private static float _announceTimer;
        private static float _telemetryTimer;
        // Host
        private static int _spawnSent;
        private static int _stateSent;
        // Client
        private static int _spawned;
        private static int _loadFailed;
        private static int _opened;
        private static int _assists;
        private static int _errors;

        /// <summary>
        /// Host-side record for one tracked chest or task; which fields are used depends on Kind.
        /// </summary>
        private sealed class HostChest
        {
            /// <summary>
            /// Allocated from _nextId only when the record is stored; clients use it to key their
            /// copies.
            /// </summary>
            public ushort Id;
            public byte Kind;                             // KindChest / KindTask
            public InteractableRewardObject Obj;          // chests
            public MapTask Task;                          // tasks
            public GameObject Root;
            public MapTaskCompletionStage LastStage;      // tasks
            /// <summary>
            /// Set once the open state has been sent; after that the assist, state and re-announce
            /// passes skip the record.
            /// </summary>
            public bool TriggerGone;
            public bool Opened;
            public float Radius;                          // proxy-assist trigger radius
            /// <summary>
            /// 255 lies outside 0..100, so the first reading always differs and the first 0% is
            /// sent.
            /// </summary>
            public byte LastPercent = 255;
            /// <summary>
            /// Prefab name without "(Clone)"; the client loads its copy by this name.
            /// </summary>
            public string Name = "";
        }

        /// <summary>
        /// Client-side record for one visual copy, keyed by the host's id.
        /// </summary>
        private sealed class ClientChest
        {
            public ushort Id;
            public GameObject Copy;
            public Renderer Bar;                          // the node's progress quad
            /// <summary>
            /// First bar property found on the bar's material; when null, SetBar only shows or
            /// hides the renderer.
            /// </summary>
            public string BarProperty;
            /// <summary>
            /// Last percent received; only TestInfo reads it.
            /// </summary>
            public byte Percent;
            public int IconId = -1;                       // minimap icon, tasks
        }

        /// <summary>
        /// Keyed by the object's Pointer value, so each scan can skip objects it already tracks.
        /// </summary>
        private static readonly Dictionary<nint, HostChest> _host = new Dictionary<nint, HostChest>();
        private static readonly Dictionary<ushort, ClientChest> _client = new Dictionary<ushort, ClientChest>();
        /// <summary>
        /// Starts at 1 and is not reset by Clear, so ids keep rising across levels.
        /// </summary>
        private static ushort _nextId = 1;
        // Copies are built under an inactive holder, so nothing on them wakes
        // up before the teardown in BuildCopy.
        private static GameObject _stash;
        /// <summary>
        /// Counts TaskStage packets received; only TestInfo reports it.
        /// </summary>
        private static int _taskStages;
        /// <summary>
        /// Last "who is interacting" string logged; one value is shared by all triggers.
        /// </summary>
        private static string _lastInteracting = "";
        /// <summary>
        /// Lazy name-to-prefab cache used when loading by path fails; it is built once and never
        /// refreshed.
        /// </summary>
        private static Dictionary<string, InteractableRewardObject> _rewardPrefabs;

        /// <summary>
        /// Per-frame entry point; it runs host logic inside a try block and always advances the
        /// telemetry timer, even on clients.
        /// </summary>
        public static void Tick(float dt)
        {
            // With networking off, every tracked record and client copy is dropped, so a new
            // session starts empty.
            if (NetworkManager.Role == NetRole.None)
            {
                if (_host.Count + _client.Count > 0) Clear();
                return;
            }
            try
            {
                // No game manager means no level; records from the previous level are cleared
                // rather than kept stale.
                if (!GameManagerUtil.HasGameManager)
                {
                    if (_host.Count + _client.Count > 0) Clear();
                    return;
                }
                // Clients have no per-frame work here; their copies change only through the packet
                // handlers.
                if (NetworkManager.Role == NetRole.Host) HostTick(dt);
            }
            catch (Exception e)
            {
                // Only the first five errors are logged, but the counter keeps rising for
                // telemetry.
                if (++_errors <= 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][chests] {e}");
            }

            _telemetryTimer += dt;
            // Logs every 10 s, and only once any counter is nonzero; the values are totals since
            // start, not per interval.
            if (_telemetryTimer >= 10f)
            {
                _telemetryTimer = 0f;
                if (_spawnSent + _stateSent + _spawned + _opened + _assists + _loadFailed + _errors > 0)
                    Plugin.StaticLog.LogInfo(
                        $"[SoulstoneCoop][chests] {NetworkManager.Role}: tracked={_host.Count} copies={_client.Count} " +
                        $"spawnSent={_spawnSent} stateSent={_stateSent} " +
                        $"spawned={_spawned} loadFailed={_loadFailed} opened={_opened} assists={_assists} errors={_errors}");
            }
        }

        // Whichever component a one-time trigger sits on: chest trigger objects
        // hang off the reward object, task trigger objects off the task.
        private static InteractableOneTimeTrigger Trig(HostChest c) =>
            c.Kind == KindTask
                ? (c.Task != null && c.Task._taskTriggerObjectInstance != null
                    ? c.Task._taskTriggerObjectInstance.OneTimeTrigger : null)
                : (c.Obj != null && c.Obj.TriggerObject != null
                    ? c.Obj.TriggerObject.OneTimeTrigger : null);

        /// <summary>
        /// Host records are forgotten without touching the game objects, while client copies and
        /// their minimap icons are destroyed.
        /// </summary>
        private static void Clear()
        {
            _host.Clear();
            foreach (var c in _client.Values) RemoveCopy(c);
            _client.Clear();
        }

        // -------- Host ----------------------------------------------------

        private static void HostTick(float dt)
        {
            _scanTimer -= dt;
            if (_scanTimer <= 0f)
            {
                _scanTimer = ScanInterval;
                // A full FindObjectsOfType pass runs once per scan interval, not every frame.
                foreach (var obj in UnityEngine.Object.FindObjectsOfType<InteractableRewardObject>())
                {
                    if (obj == null || _host.ContainsKey(obj.Pointer)) continue;
                    var trig = obj.TriggerObject != null ? obj.TriggerObject.OneTimeTrigger : null;
                    // Uses the one-time trigger's state when one exists and falls back to
                    // HasTriggered otherwise; chests that are already open are never tracked.
                    if (trig != null ? trig.State == InteractableTriggerState.TRIGGERED : obj.HasTriggered)
                        continue;                          // already opened
                    var c = new HostChest { Kind = KindChest, Obj = obj, Root = obj.gameObject,
                        Name = StripClone(obj.gameObject.name) };
                    // The check comes before an id is assigned, so an object not yet placed is
                    // retried on the next scan without using up an id.
                    if (!Placed(Anchor(c).position)) continue;
                    c.Id = _nextId++;
                    _host[obj.Pointer] = c;
                    // The spawn is sent at once; late joiners get it from the 4 s re-announce.
                    SendSpawn(c);
                    Plugin.StaticLog.LogInfo(
                        $"[SoulstoneCoop][chests] Host: chest #{c.Id} '{c.Name}' at {obj.transform.position}.");
                }
                // Interactive map-task nodes: only tasks waiting at the player
                // interaction stage with a live trigger object get a copy.
                foreach (var task in UnityEngine.Object.FindObjectsOfType<MapTask>())
                {
                    if (task == null || _host.ContainsKey(task.Pointer)) continue;
                    // Tasks in any other stage are passed over on this scan and may be picked up
                    // later once they reach this stage.
                    if (task.Stage != MapTaskCompletionStage.WAITING_PLAYER_INTERACTION) continue;
                    var trigObj = task._taskTriggerObjectInstance;
                    if (trigObj == null) continue;
                    // Unlike chests, tasks get their id without a Placed check, and their Root is
                    // the trigger object rather than the task itself.
                    var c = new HostChest { Id = _nextId++, Kind = KindTask, Task = task,
                        Root = trigObj.gameObject, Name = StripClone(task.gameObject.name),
                        LastStage = task.Stage };
                    _host[task.Pointer] = c;
                    SendSpawn(c);
                    Plugin.StaticLog.LogInfo(
                        $"[SoulstoneCoop][chests] Host: map task #{c.Id} '{c.Name}' at {trigObj.transform.position}.");
                }
            }

            // Runs every host frame, unthrottled, so a proxy stepping into a trigger is picked up
            // without delay.
            AssistProxies();

            _stateTimer -= dt;
            if (_stateTimer <= 0f)
            {
                _stateTimer = StateInterval;
                // Keys are collected and removed after the loop because a Dictionary cannot be
                // changed while it is enumerated.
                List<nint> dead = null;
                foreach (var kv in _host)
                {
                    var c = kv.Value;
                    // TaskTick returning true means the task ended; it is dropped here and its
                    // trigger is not examined.
                    if (c.Kind == KindTask && TaskTick(c))
                    {
                        (dead ?? (dead = new List<nint>())).Add(kv.Key);
                        continue;
                    }
                    if (c.TriggerGone) continue;
                    // ---- interaction % + open ----
                    bool rootLive = c.Root != null && c.Root.activeInHierarchy;
                    InteractableOneTimeTrigger trig = rootLive ? Trig(c) : null;
                    bool gone = !rootLive ||
                        (trig != null ? trig.State == InteractableTriggerState.TRIGGERED
                                      : c.Obj != null && c.Obj.HasTriggered);
                    byte pct = 0;
                    if (trig != null)
                    {
                        // GetInteractionPercent is scaled by 100, rounded and clamped, so 0.374
                        // becomes 37 and any overshoot is capped at 100.
                        pct = (byte)Mathf.Clamp(Mathf.RoundToInt(trig.GetInteractionPercent() * 100f), 0, 100);
                        LogInteracting(c, trig);
                    }
                    if (gone)
                    {
                        SendState(c.Id, 100, true);
                        c.TriggerGone = true;
                        // Only chests are dropped on open; tasks stay tracked so TaskTick can
                        // still report their final stage.
                        if (c.Kind == KindChest) (dead ?? (dead = new List<nint>())).Add(kv.Key);
                        _opened++;
                        Plugin.StaticLog.LogInfo(
                            $"[SoulstoneCoop][chests] Host: {(c.Kind == KindTask ? "task trigger" : "chest")} #{c.Id} opened.");
                    }
                    else if (pct != c.LastPercent)
                    {
                        // Small changes are held back: with LastPercent 40, a reading of 41 is not
                        // sent and LastPercent stays 40, while 42 is sent. Readings of 0 and 100
                        // always go out.
                        if (Mathf.Abs(pct - c.LastPercent) >= 2 || pct == 0 || pct == 100)
                        {
                            c.LastPercent = pct;
                            SendState(c.Id, pct, false);
                        }
                    }
                }
                // Removal happens after every record has been visited in this pass.
                if (dead != null) foreach (var k in dead) _host.Remove(k);
            }

            _announceTimer -= dt;
            if (_announceTimer <= 0f)
            {
                // Clients that already hold an id only reposition the copy, so re-sending is
                // harmless.
                _announceTimer = ReannounceInterval;
                // A client that joined after level start never saw the spawns.
                foreach (var c in _host.Values)
                    if (c.Root != null && !c.TriggerGone) SendSpawn(c);
            }
        }

        // Who is interacting with which trigger. Logged on change only.
        private static void LogInteracting(HostChest c, InteractableOneTimeTrigger trig)
        {
            // Labels the interacting entity as a proxy slot, the host player, or else the entity's
            // object name.
            if (trig == null) return;
            var e = trig.InteractingEntity;
            string who = e == null ? "-"
                : Enemies.RemoteProxy.TryGetProxySlot(e, out var proxySlot) ? $"proxy{proxySlot}"
                : e.IsPlayer() ? "host" : e.gameObject.name;
            string now = $"#{c.Id}:{who}:{trig.State}";
            // Because one string is shared by all triggers, two triggers that alternate will each
            // log on every pass.
            if (now == _lastInteracting) return;
            _lastInteracting = now;
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][chests] Host: chest {now} ({trig.GetInteractionPercent():P0}).");
        }

        // Remotes opening chests: a living proxy standing inside a free trigger
        // is assigned as its interacting entity, so the chest's own hold runs
        // for it and fires the reward as it does for the host.
        private static void AssistProxies()
        {
            // Proxies are never made to interact with records that are already opened.
            foreach (var c in _host.Values)
            {
                if (c.TriggerGone) continue;
                var trig = Trig(c);
                if (trig == null) continue;
                var pos = trig.transform.position;
                var interacting = trig.InteractingEntity;
                // A trigger that is already held is left alone unless a proxy holds it and has
                // moved away.
                if (interacting != null)
                {
                    // Releasing: the proxy walked off the node mid hold.
                    if (Enemies.RemoteProxy.TryGetProxySlot(interacting, out _) &&
                        !Near(interacting.transform.position, pos, c.Radius + 0.5f))
                    {
                        trig.InteractingEntity = null;
                        trig.InteractingEntityTargetTransform = null;
                        trig.State = InteractableTriggerState.IDLE;
                    }
                    continue;
                }
                // A trigger that already fired must not be reassigned.
                if (trig.State == InteractableTriggerState.TRIGGERED) continue;
                // The radius is measured once per record on first need; 0 marks it as not yet
                // measured.
                if (c.Radius <= 0f) c.Radius = TriggerRadius(trig);
                // Remotes are checked in order, and the first living proxy in range takes the
                // trigger.
                foreach (var rp in CoopSession.Remotes)
                {
                    if (!Enemies.RemoteProxy.IsAlive(rp.Slot)) continue;
                    var proxy = Enemies.RemoteProxy.ProxyOf(rp.Slot);
                    if (proxy == null) continue;
                    if (!Near(proxy.transform.position, pos, c.Radius)) continue;
                    trig.InteractingEntity = proxy;
                    trig.InteractingEntityTargetTransform = proxy.transform;
                    trig.State = InteractableTriggerState.ASSIGNED;
                    _assists++;
                    Plugin.StaticLog.LogInfo(
                        $"[SoulstoneCoop][chests] Host: slot {rp.Slot} ({rp.Name}) is opening chest #{c.Id}.");
                    break;                       // one room, one lid
                }
            }
        }

        /// <summary>
        /// Compares distance on the ground plane only, using squared values: a=(3,5,4) and
        /// b=(0,0,0) with radius 5 gives 9+16=25 ≤ 25, which is near.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b, float radius)
        {
            // a and b are copies, so zeroing their y does not touch the callers' vectors.
            a.y = b.y = 0f;
            return (a - b).sqrMagnitude <= radius * radius;
        }

        // The trigger's real volume, so proxy assist matches what the host sees.
        private static float TriggerRadius(InteractableOneTimeTrigger trig)
        {
            // Takes the first Collider under the holder, inactive ones included.
            var holder = trig.ColliderHolder;
            var col = holder != null ? holder.GetComponentInChildren<Collider>(true) : null;
            if (col == null) return AssistRadius;
            // For a sphere, the local radius is scaled by the larger horizontal lossyScale: radius
            // 1.5 with scale (2,1,1) gives 3.
            var sphere = col.TryCast<SphereCollider>();
            var s = col.transform.lossyScale;
            float r;
            if (sphere != null)
                r = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            else
            {
                // Other shapes use the larger horizontal half-extent of their world-space bounds.
                var b = col.bounds;
                r = Mathf.Max(b.extents.x, b.extents.z);
            }
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][chests] Trigger radius {r:0.0} ({col.GetIl2CppType().Name}).");
            // Measurements of 0.5 or less fall back to AssistRadius.
            return r > 0.5f ? r : AssistRadius;
        }

        /// <summary>
        /// The write order must match the read order in OnChestSpawn: type, id, kind, name, x, y,
        /// z, yaw, tier.
        /// </summary>
        private static void SendSpawn(HostChest c)
        {
            // The position comes from Anchor, so an unplaced root is replaced by the trigger's
            // transform.
            var pos = Anchor(c);
            var w = new NetDataWriter();
            w.Put((byte)PacketType.ChestSpawn);
            w.Put(c.Id);
            w.Put(c.Kind);
            w.Put(c.Name);
            w.Put(pos.position.x);
            w.Put(pos.position.y);
            w.Put(pos.position.z);
            w.Put(pos.eulerAngles.y);
            // Tasks send their difficulty as a byte; chests send 0.
            w.Put(c.Task != null ? (byte)c.Task.TaskMetadata.Difficulty : (byte)0);
            // Reliable ordered delivery keeps a spawn ahead of the state packets for the same id.
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _spawnSent++;
        }

        /// <summary>
        /// The write order must match OnChestState: type, id, percent byte, opened flag.
        /// </summary>
        private static void SendState(ushort id, byte percent, bool opened)
        {
            var w = new NetDataWriter();
            w.Put((byte)PacketType.ChestState);
            w.Put(id);
            w.Put(percent);
            w.Put(opened);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _stateSent++;
        }

        // Map tasks come and go: the node only exists while the task is live,
        // and its stage drives the party-side notices. Returns true once the
        // task ended and the holder can drop from tracking.
        private static bool TaskTick(HostChest c)
        {
            var task = c.Task;
            // An inactive task object is treated as ended.
            bool rootLive = task != null && task.gameObject.activeInHierarchy;
            // The stage is read only while the task is alive; a torn-down task counts as failed.
            var stage = rootLive ? task.Stage : MapTaskCompletionStage.MISSION_FAILED;
            // A packet goes out only when the stage changes; the first recorded stage came from
            // the scan, so it is not re-sent.
            if (stage != c.LastStage)
            {
                c.LastStage = stage;
                var w = new NetDataWriter();
                w.Put((byte)PacketType.TaskStage);
                w.Put(c.Id);
                w.Put((byte)stage);
                NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][chests] Host: map task #{c.Id} -> {stage}.");
            }
            // Done, failed and torn-down tasks all end tracking, after an open state has been sent
            // if one was not sent yet.
            if (stage == MapTaskCompletionStage.MISSION_DONE ||
                stage == MapTaskCompletionStage.MISSION_FAILED || !rootLive)
            {
                if (!c.TriggerGone) SendState(c.Id, 100, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the root when its position passes Placed, then the trigger's transform, and the
        /// root again if there is no trigger.
        /// </summary>
        private static Transform Anchor(HostChest c)
        {
            var t = c.Root.transform;
            if (Placed(t.position)) return t;
            var trig = Trig(c);
            return trig != null ? trig.transform : t;
        }

        /// <summary>
        /// Rejects positions whose x or z is NaN, infinite, or 100000 or more from the origin; y is
        /// not checked.
        /// </summary>
        private static bool Placed(Vector3 p) =>
            !float.IsInfinity(p.x) && !float.IsNaN(p.x) &&
            Mathf.Abs(p.x) < 100000f && Mathf.Abs(p.z) < 100000f;

        /// <summary>
        /// The 7 is the length of "(Clone)", so "Chest (Clone)" becomes "Chest".
        /// </summary>
        private static string StripClone(string n) =>
            n.EndsWith("(Clone)") ? n.Substring(0, n.Length - 7).Trim() : n;

        // -------- Client --------------------------------------------------

        public static void OnChestSpawn(NetDataReader r)
        {
            // Every field is read before the role check, so the reader is fully consumed whatever
            // happens next.
            var id = r.GetUShort();
            var kind = r.GetByte();
            var name = r.GetString();
            var pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
            float yaw = r.GetFloat();
            byte tier = r.GetByte();

            if (NetworkManager.Role != NetRole.Client || !GameManagerUtil.HasGameManager) return;
            try
            {
                // A repeated id, as sent by the re-announce, only moves the existing copy.
                if (_client.TryGetValue(id, out var existing))
                {
                    if (existing.Copy != null)
                        existing.Copy.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
                    return;
                }
                var c = new ClientChest { Id = id };
                // The entry is stored before the build, so a failed build still holds the id, and
                // later re-announces only hit the branch above without retrying.
                _client[id] = c;
                c.Copy = BuildCopy(kind, name, pos, yaw, c);
                if (c.Copy != null) _spawned++;
                if (c.Copy != null && kind == KindTask)
                {
                    // The tier is clamped to 0..4 and added to 50; tier 2 gives icon value 52.
                    var icon = (MinimapIconType)(50 + Mathf.Clamp(tier, 0, 4));
                    // If the icon request fails, IconId stays -1, which RemoveCopy treats as no
                    // icon.
                    try { c.IconId = MinimapManager.RequestIcon(icon, c.Copy.transform, pos); }
                    catch { c.IconId = -1; }
                }
            }
            catch (Exception e)
            {
                if (++_errors <= 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][chests] spawn #{id} '{name}': {e}");
            }
        }

        public static void OnChestState(NetDataReader r)
        {
            // All fields are read before the role check to keep the reader consumed.
            var id = r.GetUShort();
            byte pct = r.GetByte();
            bool opened = r.GetBool();
            if (NetworkManager.Role != NetRole.Client) return;
            // Ids with no copy entry are ignored.
            if (!_client.TryGetValue(id, out var c)) return;
            c.Percent = pct;
            if (opened)
            {
                RemoveCopy(c);
                _client.Remove(id);
                _opened++;
            }
            else SetBar(c, pct / 100f);
        }

        /// <summary>
        /// IconId is reset and Copy is nulled, so calling this twice is harmless; Destroy takes
        /// effect at the end of the frame.
        /// </summary>
        private static void RemoveCopy(ClientChest c)
        {
            if (c.IconId >= 0)
            {
                // Removal failures are swallowed, and no removal is attempted when the game
                // manager is gone.
                try { if (GameManagerUtil.HasGameManager) MinimapManager.RequestRemoveIcon(c.IconId); }
                catch { }
                c.IconId = -1;
            }
            if (c.Copy != null) UnityEngine.Object.Destroy(c.Copy);
            c.Copy = null;
        }

        // Task stage notices for clients; the copy goes once the task is done
        // or failed.
        public static void OnTaskStage(NetDataReader r)
        {
            var id = r.GetUShort();
            var stage = (MapTaskCompletionStage)r.GetByte();
            if (NetworkManager.Role != NetRole.Client) return;
            // Only failed, done and in-progress stages show a notice; other stages pass silently.
            var msg =
                stage == MapTaskCompletionStage.MISSION_FAILED ? "nt.task_failed" :
                stage == MapTaskCompletionStage.MISSION_DONE ? "nt.task_done" :
                stage == MapTaskCompletionStage.IN_PROGRESS ? "nt.task_started" : null;
            if (msg != null) CoopSession.Notice(Ui.Loc.Msg(msg), 5f);
            _taskStages++;
            // The host also sends an opened state when a task ends; whichever packet arrives first
            // removes the copy, and the second finds nothing to remove.
            if ((stage == MapTaskCompletionStage.MISSION_DONE ||
                 stage == MapTaskCompletionStage.MISSION_FAILED) &&
                _client.TryGetValue(id, out var c))
            {
                RemoveCopy(c);
                _client.Remove(id);
            }
        }

        /// <summary>
        /// Returns null when no prefab matches and counts that failure; otherwise it returns an
        /// active, stripped copy placed at pos.
        /// </summary>
        private static GameObject BuildCopy(byte kind, string name, Vector3 pos, float yaw, ClientChest c)
        {
            GameObject prefabObj = null;
            if (kind == KindTask)
            {
                // For tasks, the task asset is loaded by name and its trigger object prefab is
                // cloned, not the task itself.
                var task = Resources.Load<MapTask>("MapTasks/Tasks/" + name);
                var trigPrefab = task != null ? task.TaskTriggerObjectPrefab : null;
                prefabObj = trigPrefab != null ? trigPrefab.gameObject : null;
            }
            else
            {
                var prefab = Resources.Load<InteractableRewardObject>("Interactables/" + name);
                if (prefab == null)
                {
                    // Fall back to matching the loaded prefabs' names directly.
                    if (_rewardPrefabs == null)
                        _rewardPrefabs = Resources.LoadAll<InteractableRewardObject>("Interactables")
                            .Where(x => x != null)
                            .GroupBy(x => x.gameObject.name)
                            .ToDictionary(g => g.Key, g => g.First());
                    _rewardPrefabs.TryGetValue(name, out prefab);
                }
                prefabObj = prefab != null ? prefab.gameObject : null;
            }
            if (prefabObj == null)
            {
                _loadFailed++;
                Plugin.StaticLog.LogWarning(
                    $"[SoulstoneCoop][chests] Client: no prefab for '{name}' (kind {kind}).");
                return null;
            }
            if (_stash == null)
            {
                _stash = new GameObject("SoulstoneCoop_ChestStash");
                _stash.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_stash);
            }
            // Instantiating under the inactive stash keeps the clone's components from waking
            // before they are stripped.
            var go = UnityEngine.Object.Instantiate(prefabObj, _stash.transform);
            go.name = $"SoulstoneCoop_Chest{c.Id}";

            // The progress renderer survives the teardown below: the host's
            // percent drives its fill.
            var trigInChild = go.GetComponentInChildren<InteractableOneTimeTrigger>(true);
            // The bar renderer reference is taken before its trigger component is destroyed below.
            if (trigInChild != null) c.Bar = trigInChild.ProgressBarRenderer;
            // DestroyImmediate removes the components right away; a deferred Destroy would leave
            // them in place when the copy is activated.
            foreach (var o in go.GetComponentsInChildren<InteractableRewardObject>(true))
                UnityEngine.Object.DestroyImmediate(o);
            // Mesh, frame and the progress quad are the look; the reward, the
            // triggers and the colliders stay with the host.
            foreach (var o in go.GetComponentsInChildren<InteractableTriggerObject>(true))
                UnityEngine.Object.DestroyImmediate(o);
            foreach (var o in go.GetComponentsInChildren<InteractableOneTimeTrigger>(true))
                UnityEngine.Object.DestroyImmediate(o);
            // Colliders are disabled rather than removed, so the copy blocks and triggers nothing.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            // Passing false keeps the local transform values; the next line sets the world pose
            // anyway.
            go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            // Activation happens only after stripping, in the world root outside the stash.
            go.SetActive(true);

            FindBarProperty(c);
            // Starting at 0 hides the bar until the host reports progress.
            SetBar(c, 0f);
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][chests] Client: chest #{c.Id} '{name}' shown at {pos} " +
                $"(bar={(c.Bar != null ? c.Bar.name + "/" + (c.BarProperty ?? "-") : "-")}).");
            return go;
        }

        /// <summary>
        /// Tried in order, and the first property found on the material wins.
        /// </summary>
        private static readonly string[] BarProperties =
            { "_Progress", "_Fill", "_FillAmount", "_Percent", "_Value", "_Amount", "_Cutoff" };

        private static void FindBarProperty(ClientChest c)
        {
            // Renderer.material returns the renderer's own material instance, so setting the fill
            // does not change other objects sharing the asset.
            var mat = c.Bar != null ? c.Bar.material : null;
            if (mat == null) return;
            foreach (var p in BarProperties)
                if (mat.HasProperty(p)) { c.BarProperty = p; return; }
        }

        private static void SetBar(ClientChest c, float v)
        {
            if (c.Bar == null) return;
            // The renderer is hidden at or below 0.001, so 0% shows no bar, but the property is
            // still set.
            c.Bar.enabled = v > 0.001f;
            if (c.BarProperty != null) c.Bar.material.SetFloat(c.BarProperty, v);
        }

        // Manual tests: without arguments the level's spawner spawns a reward;
        // 'list' names the reward prefabs; a prefab name spawns that prefab
        // next to the local player (tier 1).
        internal static string TestSpawn(string[] args)
        {
            // The spawner is used only when no arguments are given; otherwise it is ignored.
            var spawner = UnityEngine.Object.FindObjectOfType<GameManagerInteractableGuardedRewardSpawnerComponent>();
            if (spawner != null && args.Length == 0)
            {
                spawner.StartCoroutine(spawner.SpawnReward(false));
                return "spawning through the spawner";
            }
            var local = GameState.LocalPlayerEntity;
            if (local == null) return "no local player";
            var sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (args.Length != 0 && args[0] == "list")
            {
                var names = new List<string>();
                foreach (var p in Resources.LoadAll<InteractableRewardObject>("Interactables"))
                    if (p != null) names.Add(p.gameObject.name);
                return names.Count > 0
                    ? string.Join(",", names)
                    : "no reward prefabs under Interactables";
            }
            // With no argument, the name is built from the scene name with "Survivors" removed, so
            // a scene "ForestSurvivors" gives "Interactables/Interactable-Guarded-Chest-Forest".
            string name = args.Length != 0 ? "Interactables/" + args[0]
                : "Interactables/Interactable-Guarded-Chest-" + sceneName.Replace("Survivors", "");
            var prefab = Resources.Load<InteractableRewardObject>(name);
            if (prefab == null) return "no prefab " + name;
            // The spawn point is 25 units along +x from the local player.
            var go = UnityEngine.Object.Instantiate(prefab.gameObject,
                local.transform.position + new Vector3(25f, 0f, 0f), Quaternion.identity);
            var guarded = go.GetComponent<InteractableGuardedRewardObject>();
            // Setup(1) is called on the guarded component if present, otherwise on the auto-reward
            // component if there is one.
            if (guarded != null) guarded.Setup(1);
            else go.GetComponent<InteractableAutoRewardObject>()?.Setup(1);
            return $"spawned {name} at {go.transform.position:0.0}";
        }

        // Manual tests: trigger state of the tracked chests.
        internal static string TestInfo(string[] args)
        {
            // Lists host records first, then client copies, each as a compact token.
            var parts = new List<string>();
            foreach (var c in _host.Values)
            {
                // Records whose trigger has already fired show blank trigger fields.
                var trig = c.TriggerGone ? null : Trig(c);
                parts.Add(
                    $"host#{c.Id}({(c.Kind == KindTask ? "task:" + c.LastStage : "chest")})@" +
                    $"{(c.Root != null ? Anchor(c).position.ToString("0.0") : "-")}:{trig?.State}:" +
                    $"{(trig != null ? trig.GetInteractionPercent() : -1f):0.00}:who=" +
                    $"{(trig?.InteractingEntity != null ? trig.InteractingEntity.gameObject.name : "-")}");
            }
            foreach (var c in _client.Values)
                parts.Add($"copy#{c.Id}@{(c.Copy != null ? c.Copy.transform.position.ToString("0.0") : "-")}:{c.Percent}%:icon={c.IconId}");
            // The task stage count is added only after at least one TaskStage packet has arrived.
            if (_taskStages > 0) parts.Add($"taskStages={_taskStages}");
            return parts.Count > 0 ? string.Join(" ", parts) : "none";
        }
    }
}
