using System;
using System.Collections.Generic;
using BepInEx.Logging;
using LiteNetLib.Utils;
using UnityEngine;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;

namespace SoulstoneCoop.Enemies
{
    /// <summary>
    /// One enemy's skill cast seen by the host, replayed by the client on that enemy's puppet.
    /// </summary>
    public static class EnemyCasts
    {
        // Host side: last send time per enemy net id, for throttling. The first cast or replay of a (monster, skill) pair is logged,
        // the rest are silent, and a skill that throws on a puppet is marked broken and not replayed again.
        private static readonly Dictionary<ushort, float> LastSent = new Dictionary<ushort, float>();
        private static readonly Dictionary<nint, Dictionary<string, Skill>> SkillsByPuppet = new Dictionary<nint, Dictionary<string, Skill>>();
        private static readonly Dictionary<nint, bool> SummonSkill = new Dictionary<nint, bool>();
        private static readonly HashSet<string> LoggedKeys = new HashSet<string>();
        private static readonly HashSet<string> BrokenKeys = new HashSet<string>();
        private static readonly HashSet<string> WokenKeys = new HashSet<string>();
        /// <summary>
        /// These are wire values shared by OnHostCast and OnEnemyCast.
        /// </summary>
        private const byte TargetNone = 0, TargetSelf = 1, TargetEnemy = 2, TargetPlayer = 3;
        private const float MinIntervalPerEnemy = 0.1f;
        private const float ChannelMaxSeconds = 20f;
        private const float ShortChannelSeconds = 1.5f;
        private const float TelemetryInterval = 5f;
        private static float _telemetryTimer;
        private static int _sent, _bytes, _throttled, _hostSkippedSummon, _captureErrors;
        private static int _recv, _played, _noPuppet, _noSkill, _inactive, _rejected, _errors, _skippedSummon;
        // Channels the host has open, keyed by puppet net id and skill key, polled every Tick until the skill reports they ended.
        private sealed class HostChannel { public ushort NetId; public string Key = ""; public Il2CppSystem.Func<bool>? Func; public ChannelingSkill? Skill; public Entity? Entity; public bool SeenTrue; public float Age; }
        private static readonly Dictionary<(ushort, string), HostChannel> HostChannels = new Dictionary<(ushort, string), HostChannel>();
        // Client side: open replays of host channels, closed when the host reports the end.
        private sealed class Replay { public float Started; public bool Ended; }
        private static readonly Dictionary<(ushort, string), Replay> Replays = new Dictionary<(ushort, string), Replay>();
        private static int _blockedDamage, _blockedStatus, _blockedPush, _blockedGodProxy;
        // Regular casts go to every peer, so the volume is capped by the distance to the nearest client and by a per-second budget spent evenly.
        private const float RegularMinInterval = 0.4f;
        private const float RegularRange = 45f;
        private const float RegularBudgetPerSecond = 40f;
        private static float _regularBudgetTime;
        private static float _regularBudget = RegularBudgetPerSecond;
        private static int _regularSent, _regularFar, _regularOverBudget;
        private static int _channelEndsSent, _channelEndsRecv;

        internal static void CountBlockedDamage() => _blockedDamage++;
        internal static void CountBlockedStatus() => _blockedStatus++;
        internal static void CountBlockedPush() => _blockedPush++;
        internal static void CountBlockedGodProxy() => _blockedGodProxy++;
        internal static void CountCaptureError() => _captureErrors++;
        internal static void ForgetPuppet(nint puppetPtr) { SkillsByPuppet.Remove(puppetPtr); }

        // Drops the per-puppet skill lookups and summon answers. Cheap to rebuild: one skill scan per puppet on its next cast.
        internal static void ForgetAll()
        {
            SkillsByPuppet.Clear(); SummonSkill.Clear();
        }

        #region Wake-on-cast
        // A puppet's skill can sit on a switched-off object or be disabled itself, and then CastSkill cannot run it. Turning on the
        // chain up to the puppet and the component itself lets the host's cast play. Each skill key is logged once.
        /// <summary>Turns on every ancestor of the skill that the net-id lookup left off, walking up only to the puppet, and
        /// enables the skill component itself. False: the component's chain cannot run even then.</summary>
        private static bool Wake(Entity e, Skill skill, string key)
        {
            var puppetTransform = e.transform;
            // The walk includes the puppet itself and then stops. Ancestors above the puppet are
            // not touched.
            for (var t = skill.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                if (t == puppetTransform) break;
            }
            if (!skill.enabled) skill.enabled = true;
            // Still false if something above the puppet, or the skill's own chain, keeps the
            // component from running.
            if (!skill.isActiveAndEnabled) return false;
            Woken++;
            if (WokenKeys.Add(key))
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemycasts] Client: '{key}' was off on puppet '{e.gameObject.name}' - turned on for the host's cast.");
            return true;
        }
        internal static int Woken;
        #endregion

        // Keys are the skill object's name, suffix-stripped exactly like puppet keys. Collisions are harmless, because lookups search the puppet's children.
        private static string KeyOf(Skill skill) => EnemyPrefabKeys.StripClone(skill.gameObject.name);

        // Host side: a client that is farther than the regular range from an enemy gets none of its regular casts.
        private static bool NearAnyClient(Vector3 pos)
        {
            foreach (var remote in CoopSession.Remotes)
            {
                var g = remote.Ghost;
                // Squared distance is compared with 45² = 2025. Ghost-less remotes are skipped,
                // and with no remotes no regular cast is sent.
                if (g != null && (g.transform.position - pos).sqrMagnitude <= RegularRange * RegularRange) return true;
            }
            return false;
        }

        /// <summary>Host: sends an enemy's cast to the clients.</summary>
        internal static void OnHostCast(HostEnemySync.Tracked t, Skill skill, SkillActivationParameters p)
        {
            if (!NetworkManager.HasPeer || skill == null || p == null) return;
            // Summons are not replayed.
            if ((skill.SkillType & SkillType.SummonEntity) != 0) { _hostSkippedSummon++; return; }
            var now = Time.unscaledTime;
            // Replayed enemies get the short per-enemy throttle. Regular casts get a longer one, plus the range check and the shared budget.
            var channel = t.ReplayCasts;
            var minInterval = channel ? MinIntervalPerEnemy : RegularMinInterval;
            if (LastSent.TryGetValue(t.NetId, out var previous) && now - previous < minInterval)
            {
                _throttled++;
                return;
            }
            if (!channel)
            {
                // The range check comes before the budget, so enemies that no client can see never
                // spend tokens.
                if (!NearAnyClient(t.Entity.transform.position)) { _regularFar++; return; }
                // This is a token bucket refilled at 40 per second and capped at 40. For example,
                // 0.05 s after the last regular cast it adds 2 tokens, so after a drained burst
                // casts get through about once every 25 ms. The first call starts from a full
                // budget.
                _regularBudget = Mathf.Min(RegularBudgetPerSecond, _regularBudget + (now - _regularBudgetTime) * RegularBudgetPerSecond);
                _regularBudgetTime = now;
                if (_regularBudget < 1f) { _regularOverBudget++; return; }
                _regularBudget -= 1f;
                _regularSent++;
            }
            // The throttle clock is stamped only after the range and budget checks pass. A cast
            // dropped for range or budget does not push back the enemy's next send.
            LastSent[t.NetId] = now;

            var e = t.Entity;
            var w = new NetDataWriter();
            w.Put((byte)21);
            w.Put(t.NetId);
            var key = KeyOf(skill);
            w.Put(key);
            // Only the puppet's yaw is sent.
            w.Put(e.transform.eulerAngles.y);

            // Raw parameter offsets: the vectors sit at 0/16/32/48 and the delegate references at 80/88/96.
            byte flags = 0;
            var hasVSpawn = ActivationParamsRaw.TryGetVector(p, 0, out var vSpawn);
            var hasVGround = ActivationParamsRaw.TryGetVector(p, 16, out var vGround);
            var hasVFront = ActivationParamsRaw.TryGetVector(p, 32, out var vFront);
            var hasVTip = ActivationParamsRaw.TryGetVector(p, 48, out var vTip);
            if (hasVSpawn) flags |= 1;
            if (hasVGround) flags |= 2;
            if (hasVFront) flags |= 4;
            if (hasVTip) flags |= 8;
            if (ActivationParamsRaw.HasReference(p, 80)) flags |= 16;
            if (ActivationParamsRaw.HasReference(p, 88)) flags |= 32;
            if (ActivationParamsRaw.HasReference(p, 96)) flags |= 64;
            w.Put(flags);
            if (hasVSpawn) PutV3(w, vSpawn);
            if (hasVGround) PutV3(w, vGround);
            if (hasVFront) PutV3(w, vFront);
            if (hasVTip) PutV3(w, vTip);

            // A puppet target is sent as its net id, the host's player as slot 0, a remote player's proxy as its slot, and the caster
            // itself as "self". Anything else ships no target and keeps the position vectors.
            byte targetKind = TargetNone;
            ushort targetNetId = 0;
            byte targetPlayer = 255;
            var te = p.TargetEntity;
            if (te != null)
            {
                // Order matters: the caster itself first, then the host's player, then a remote
                // proxy, and only then a puppet net id.
                if (te.Pointer == e.Pointer) targetKind = TargetSelf;
                else if (GameState.LocalPlayerEntity != null && te.Pointer == GameState.LocalPlayerEntity.Pointer)
                { targetKind = TargetPlayer; targetPlayer = 0; }
                else if (RemoteProxy.TryGetProxySlot(te, out targetPlayer)) targetKind = TargetPlayer;
                else if (HostEnemySync.TryGetNetId(te, out targetNetId)) targetKind = TargetEnemy;
            }
            w.Put(targetKind);
            if (targetKind == TargetEnemy) w.Put(targetNetId);
            else if (targetKind == TargetPlayer) w.Put(targetPlayer);

            // Casts go unordered and channel ends go ordered, so an end can arrive before its
            // cast. OpenReplay and OnEnemyChannelEnd handle that case.
            NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableUnordered);
            _sent++;
            _bytes += w.Length;
            // Channelled skills: the client's replay ends when the host's own cast ends.
            var host = (flags & 16) != 0 ? skill.TryCast<ChannelingSkill>() : null;
            if (host != null) HostChannels[(t.NetId, key)] = new HostChannel { NetId = t.NetId, Key = key, Func = p.IsBeingChanneled, Skill = host, Entity = e };
            if (LoggedKeys.Add($"{t.Key}|{key}"))
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemycasts] Host: first cast of '{key}' by '{t.Key}' (#{t.NetId}, flags={flags}, target={targetKind}, {skill.GetIl2CppType().Name}).");
        }
        #region Client side: replay and telemetry

        /// <summary>Client: plays the host's cast on the enemy's puppet. <see cref="CoopRole.IsClientSide"/> gate applies.</summary>
        public static void OnEnemyCast(NetDataReader r)
        {
            var netId = r.GetUShort();
            var key = r.GetString();
            var yaw = r.GetFloat();
            var flags = r.GetByte();
            Vector3 vSpawn = default, vGround = default, vFront = default, vTip = default;
            if ((flags & 1) != 0) vSpawn = GetV3(r);
            if ((flags & 2) != 0) vGround = GetV3(r);
            if ((flags & 4) != 0) vFront = GetV3(r);
            if ((flags & 8) != 0) vTip = GetV3(r);
            var targetKind = r.GetByte();
            var targetNetId = targetKind == TargetEnemy ? r.GetUShort() : (ushort)0;
            var targetPlayer = targetKind == TargetPlayer ? r.GetByte() : (byte)255;
            // Every field is read before the client-side gate and in the same order OnHostCast
            // wrote it, from the net id onward. The gate only stops the replay and counters.
            if (!CoopRole.IsClientSide) return;
            _recv++;

            // brokenKey is the skill being replayed, for the broken-skill quarantine below.
            string? brokenKey = null;
            try
            {
                var puppet = ClientPuppets.TryGetLive(netId);
                // A paused game (time scale near 0) counts as no puppet.
                if (puppet == null || Time.timeScale < 0.0001f) { _noPuppet++; return; }
                var e = puppet.Entity;
                var caster = e._skillCaster;
                var skill = FindSkill(e, key);
                if (skill == null || caster == null) { _noSkill++; return; }
                if (IsSummonSkill(skill)) { _skippedSummon++; return; }
                // Turning on the puppet's skill chain and the skill's own enabled flag lets CastSkill run instead of silently
                // dropping. The Woken counter shows when this happens.
                if (!skill.isActiveAndEnabled && !Wake(e, skill, key)) { _inactive++; return; }
                // A skill's cast can throw on the puppet. That skill is then no longer replayed, instead of spamming the log, and the
                // rest of the kit goes through.
                if (BrokenKeys.Contains(key)) { _inactive++; return; }
                // Set only after the lookup and gates. A throw before this point logs an error but
                // does not quarantine the skill.
                brokenKey = key;

                // Yaw is applied before the parameters are built, because the fallback aim point
                // uses the puppet's forward.
                e.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

                var p = new SkillActivationParameters();
                if ((flags & 1) != 0) ActivationParamsRaw.SetVector(p, 0, vSpawn);
                if ((flags & 2) != 0) ActivationParamsRaw.SetVector(p, 16, vGround);
                if ((flags & 4) != 0) ActivationParamsRaw.SetVector(p, 32, vFront);
                if ((flags & 8) != 0) ActivationParamsRaw.SetVector(p, 48, vTip);
                var target = targetKind switch
                {
                    TargetSelf => e,
                    TargetEnemy => ClientPuppets.TryGetLivePuppet(targetNetId),
                    TargetPlayer => targetPlayer == Players.MySlot ? GameState.LocalPlayerEntity : RemoteCaster.CasterOf(targetPlayer),
                    _ => null,
                };
                if (target != null) { p.TargetEntity = target; p.TargetTransform = target.transform; }
                // The host's channel state does not travel. A channelling skill's replay runs until the host reports the end, for 20 s
                // at most. Any other channelled cast runs for 1.5 s.
                if ((flags & 0x10) != 0)
                {
                    if (skill.TryCast<ChannelingSkill>() != null)
                    {
                        var replay = OpenReplay(netId, key);
                        // The window closes on the host's end or 20 s after the replay opened,
                        // whichever comes first.
                        p.IsBeingChanneled = (System.Func<bool>)(() => !replay.Ended && Time.unscaledTime - replay.Started < ChannelMaxSeconds);
                    }
                    else
                    {
                        // This 1.5 s runs on scaled game time, unlike the 20 s limit, which runs
                        // on unscaled time.
                        var until = Time.time + ShortChannelSeconds;
                        p.IsBeingChanneled = (System.Func<bool>)(() => Time.time < until);
                    }
                }
                var draw1 = (flags & 32) != 0;
                var draw2 = (flags & 64) != 0;
                // A charging skill gets explicit front points even when the cast carried none.
                var charging = skill.ChargingTrait != null;
                // Aim fallbacks: front is the sent front vector, else the target's position, else
                // a point 5 units ahead of the puppet. Ground is the sent ground vector, else
                // front.
                var body = target != null ? target.transform.position : e.transform.position + e.transform.forward * 5f;
                var front = (flags & 4) != 0 ? vFront : body;
                var ground = (flags & 2) != 0 ? vGround : front;
                if (draw1 || charging) p.GetTargetFrontPosition = (System.Func<Skill, Vector3>)(_ => front);
                if (draw2 || charging) p.GetTargetFrontPositionGround = (System.Func<Skill, Vector3>)(_ => ground);
                // A charging skill without a sent front vector gets the fallback front written
                // into the raw slot too.
                if (charging && (flags & 4) == 0) ActivationParamsRaw.SetVector(p, 32, front);
                var ok = caster.CastSkill(skill, p, SkillActivationOptions.IgnoreAll);
                if (ok) _played++; else _rejected++;
                if (LoggedKeys.Add(puppet.Key + "|" + key))
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemycasts] Client: first replay of '{key}' on '{puppet.Key}' (#{netId}) ok={ok} charging={skill.ChargingTrait != null} target={targetKind}.");
            }
            catch (Exception ex)
            {
                _errors++;
                // The first throw of a key logs a warning. Later errors log in full only while
                // _errors is at most 5, and since the counter resets every telemetry interval,
                // that allows up to five per 5 s window.
                if (brokenKey != null && BrokenKeys.Add(brokenKey)) Plugin.StaticLog.LogWarning($"[SoulstoneCoop][enemycasts] '{brokenKey}' threw on a puppet - not replayed any more this session: {ex.Message}");
                else if (_errors <= 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][enemycasts] Replaying '{key}' on #{netId}: {ex}");
            }
        }

        private static Skill? FindSkill(Entity puppet, string key)
        {
            if (!SkillsByPuppet.TryGetValue(puppet.Pointer, out var byKey))
            {
                byKey = new Dictionary<string, Skill>();
                // Inactive children are included, because a skill switched off with its parent must still be found so that Wake can turn it on.
                foreach (var s in puppet.GetComponentsInChildren<Skill>(true))
                    if (s != null) { var k = KeyOf(s); if (!byKey.ContainsKey(k)) byKey[k] = s; }
                SkillsByPuppet[puppet.Pointer] = byKey;
            }
            return byKey.TryGetValue(key, out var skill) ? skill : null;
        }

        /// <summary>Summon skills are not replayed. The answer is cached per skill.</summary>
        private static bool IsSummonSkill(Skill s)
        {
            // Cached by skill pointer until ForgetAll or ClearMatchCaches, so each skill's
            // children are scanned once.
            if (SummonSkill.TryGetValue(s.Pointer, out var known)) return known;
            var v = (s.SkillType & SkillType.SummonEntity) != 0
                || s.GetComponentsInChildren<SummonEntityEffect>(true).Length > 0
                || s.GetComponentsInChildren<SummonEntityPositionalEffect>(true).Length > 0
                || s.GetComponentsInChildren<SummonEntityAndForgetPositionalEffect>(true).Length > 0;
            SummonSkill[s.Pointer] = v;
            return v;
        }
        /// <summary>Drops per-match caches: skill lookups, summon answers, throttle clocks and open channels. New monsters must not
        /// inherit a throttle clock.</summary>
        internal static void ClearMatchCaches()
        {
            SkillsByPuppet.Clear(); SummonSkill.Clear(); LastSent.Clear(); HostChannels.Clear(); Replays.Clear();
        }

        // Host side: finds when the host's own cast ends and tells clients, so they can close their activation window at that moment.
        private static void PollHostChannels(float dt)
        {
            if (HostChannels.Count == 0) return;
            List<(ushort, string)>? done = null;
            // Finished keys are collected and removed after the loop, because removing from the
            // dictionary while enumerating it throws.
            foreach (var kv in HostChannels)
            {
                var ch = kv.Value;
                ch.Age += dt;
                bool alive;
                try
                {
                    // The host also caps a channel at 20 s of age, matching the client's own
                    // limit.
                    alive = ch.Entity != null && ch.Entity._health != null && !ch.Entity._health.HasBeenKilled && ch.Age < ChannelMaxSeconds;
                    if (alive && ch.Func != null) alive = ch.Func.Invoke();
                    // The skill's own LastBeingChanneled is the end signal. Once it has been seen true, a false reading ends the channel,
                    // and a reading that is never true ends it after 1 s.
                    if (alive && ch.Skill != null)
                    {
                        if (ch.Skill.LastBeingChanneled) ch.SeenTrue = true;
                        else if (ch.SeenTrue || ch.Age > 1f) alive = false;
                    }
                }
                catch { alive = false; }
                if (!alive) { (done ??= new List<(ushort, string)>()).Add(kv.Key); }
            }
            if (done == null) return;
            foreach (var k in done)
            {
                HostChannels.Remove(k);
                // With no peer the channel is still dropped, but no end is sent.
                if (!NetworkManager.HasPeer) continue;
                var w = new NetDataWriter();
                w.Put((byte)130);
                w.Put(k.Item1);
                w.Put(k.Item2);
                NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
                _channelEndsSent++;
            }
        }

        // An end that the host reported less than 2 s before this cast arrived (the end overtook its cast) closes the new replay at
        // once. Otherwise a fresh replay is opened.
        private static Replay OpenReplay(ushort netId, string key)
        {
            // For example, an end recorded at t = 10.0 and a cast arriving at t = 11.5 yield a
            // replay that is already closed. If the cast arrives at t = 12.5, a new replay opens.
            if (Replays.TryGetValue((netId, key), out var old) && old.Ended && Time.unscaledTime - old.Started < 2f)
            { Replays.Remove((netId, key)); return new Replay { Started = Time.unscaledTime, Ended = true }; }
            var r = new Replay { Started = Time.unscaledTime };
            Replays[(netId, key)] = r;
            return r;
        }

        /// <summary>Client: host reported an enemy's channel ended: closes that enemy's replay window.</summary>
        public static void OnEnemyChannelEnd(NetDataReader r)
        {
            var netId = r.GetUShort();
            var key = r.GetString();
            if (!CoopRole.IsClientSide) return;
            _channelEndsRecv++;
            // When no replay is open, the end may have overtaken its cast, so it is recorded for OpenReplay to pick up.
            if (Replays.TryGetValue((netId, key), out var replay)) { replay.Ended = true; Replays.Remove((netId, key)); if (LoggedKeys.Add("end|" + key)) Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemycasts] Client: '{key}' (#{netId}) ended by the host after {Time.unscaledTime - replay.Started:F1}s."); }
            else Replays[(netId, key)] = new Replay { Started = Time.unscaledTime, Ended = true };
        }

        #endregion
        #region Tick + telemetry
        public static void Tick(float unscaledDeltaTime)
        {
            if (NetworkManager.Role == NetRole.None) return;
            GodCasts.Tick(unscaledDeltaTime);
            ProxyStatusForward.Tick(unscaledDeltaTime);
            // Match boundary: every key below names objects of the match that just ended, and stale net ids would throttle/attribute
            // casts to the wrong enemy. Instance refs die with the world anyway; keys must not outlive it.
            if (!GameManagerUtil.HasGameManager && (SkillsByPuppet.Count > 0 || LastSent.Count > 0 || HostChannels.Count > 0)) ClearMatchCaches();
            try { PollHostChannels(unscaledDeltaTime); }
            catch (Exception ex) { if (_errors++ < 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][enemycasts] Channel poll: {ex.Message}"); }
            _telemetryTimer += unscaledDeltaTime;
            if (_telemetryTimer < TelemetryInterval) return;
            _telemetryTimer = 0f;
            // Nothing is logged for an idle interval, but the counters are reset anyway.
            if (_sent + _recv + _regularFar + _captureErrors + _blockedDamage + _blockedStatus + _blockedPush + _blockedGodProxy > 0)
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][enemycasts] {NetworkManager.Role}: sent={_sent} ({_bytes} B) throttled={_throttled} hostSkippedSummon={_hostSkippedSummon} captureErrors={_captureErrors} recv={_recv} played={_played} noPuppet={_noPuppet} noSkill={_noSkill} inactive={_inactive} rejected={_rejected} errors={_errors} skippedSummon={_skippedSummon} blockedDamage={_blockedDamage} blockedStatus={_blockedStatus} blockedPush={_blockedPush} blockedGodProxy={_blockedGodProxy} regular={_regularSent} regularFar={_regularFar} regularOverBudget={_regularOverBudget} channelEnds={_channelEndsSent}/{_channelEndsRecv} openChannels={HostChannels.Count}/{Replays.Count}");
            // The channel-end counters and Woken are not reset, so the log shows running totals
            // for them.
            _sent = _bytes = _throttled = _hostSkippedSummon = _captureErrors = _recv = _played = _noPuppet = _noSkill = _inactive = _rejected = _errors = _skippedSummon = _blockedDamage = _blockedStatus = _blockedPush = _blockedGodProxy = _regularSent = _regularFar = _regularOverBudget = 0;
        }
        #endregion

        private static void PutV3(NetDataWriter w, Vector3 v) { w.Put(v.x); w.Put(v.y); w.Put(v.z); }
        private static Vector3 GetV3(NetDataReader r) => new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
    }
}
