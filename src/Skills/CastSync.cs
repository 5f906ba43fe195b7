/*
 * Mirrors skill casts between the two co-op peers. A Harmony postfix on
 * SkillCasterComponent.CastSkill passes each successful cast by the local player's caster to
 * OnLocalCast. OnLocalCast packs a CastMessage with the skill key, type, level, counts, scale,
 * activation vectors and a target reference, sends it reliably, and keeps casts that expose a
 * channeling delegate in LocalChannels. Tick refreshes the cached local pointers, polls open
 * channels to stream aim updates and channel-end messages, re-announces the rotating shield, and
 * every five seconds logs and resets the counters. The receive handlers pass incoming casts, aims
 * and channel ends to RemoteCaster along with the sender.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Skills;

// Mirrors every locally cast skill to the other peer and reconstructs it there as a
// fake cast by that player.
public static partial class CastSync
{
    /// <summary>
    /// Keys whose first local cast has been logged; it gains one entry per distinct key and is
    /// never cleared.
    /// </summary>
    private static readonly HashSet<string> LoggedKeys = new HashSet<string>();
    private static float _telemetryTimer;
    private static int _sent, _recv, _played;
    /// <summary>
    /// These four are summed as failures in the telemetry line.
    /// </summary>
    private static int _noCaster, _noSkill, _rejected, _errors, _skippedSummon;
    private static int _captureErrors, _channelEndsSent, _channelEndsRecv;
    private static int _blockedEffects, _blockedDamage;
    private static int _bytesSent, _culledFar;
    /// <summary>
    /// Both are zero when there is no local entity, so IsLocalCaster then matches only a caster
    /// whose pointer is zero.
    /// </summary>
    private static nint _localCasterPtr;
    private static nint _localPlayerPtr;
    private const float TelemetryInterval = 5f;
    private const float AimInterval = 0.1f;

    /// <summary>
    /// Whether the caster is the local player's own, by the pointer the last Tick cached.
    /// </summary>
    internal static bool IsLocalCaster(SkillCasterComponent caster) => caster.Pointer == _localCasterPtr;

    /// <summary>
    /// Feed counters that Tick reports and then zeroes each telemetry interval.
    /// </summary>
    internal static void CountBlockedEffects() => _blockedEffects++;
    internal static void CountBlockedDamage() => _blockedDamage++;

    public static void Tick(float unscaledDeltaTime)
    {
        // Without a role nothing runs, not even RemoteCaster.Tick or telemetry.
        if (NetworkManager.Role == NetRole.None) return;
        // An exception here is logged, and RemoteCaster.Tick and the telemetry below still run.
        try
        {
            // Cache the local player's caster/entity pointers once per Tick.
            var localEntity = GameState.LocalPlayerEntity;
            var localCaster = localEntity != null ? localEntity._skillCaster : null;
            _localCasterPtr = localCaster != null ? localCaster.Pointer : IntPtr.Zero;
            _localPlayerPtr = localEntity != null ? localEntity.Pointer : IntPtr.Zero;

            // Runs after the pointers are cached, because AnnounceAuras calls OnLocalCast, which
            // tags targets by _localPlayerPtr.
            PollChannels(unscaledDeltaTime);
            AnnounceAuras(unscaledDeltaTime);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] CastSync.Tick: {e}");
        }
        RemoteCaster.Tick(unscaledDeltaTime);

        _telemetryTimer += unscaledDeltaTime;
        // Accumulates unscaled time, so at 60 frames per second a report comes roughly every 300
        // frames.
        if (_telemetryTimer < TelemetryInterval) return;
        _telemetryTimer = 0f;
        int failures = _noCaster + _noSkill + _rejected + _errors;
        int numbersHidden = ReplicaCombatText.TakeHidden();
        // Played, culled, skipped-summon and channel-end counts are not in this sum, so a window
        // holding only skipped summons or sent channel ends logs nothing but is still reset.
        if (_sent + _recv + failures + _blockedEffects + _blockedDamage + _captureErrors
            + numbersHidden > 0)
        {
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][casts] {NetworkManager.Role}: sent={_sent} ({_bytesSent} B) recv={_recv} played={_played} failed={failures} " +
                $"(noCaster={_noCaster} noSkill={_noSkill} rejected={_rejected} error={_errors}) skippedSummon={_skippedSummon} " +
                $"captureErrors={_captureErrors} channelEnds={_channelEndsSent}/{_channelEndsRecv} openChannels={RemoteCaster.OpenChannels}/{LocalChannels.Count} " +
                $"blockedEffects={_blockedEffects} blockedDamage={_blockedDamage} numbersHidden={numbersHidden} " +
                $"culledFar={_culledFar} caster={RemoteCaster.Active} copies={RemoteCaster.CopyCount} " +
                $"ghostAnim={RemoteCaster.GhostAnimPlayed}/{RemoteCaster.GhostAnimPlayed + RemoteCaster.GhostAnimMissing}");
            // The ghost animation counts reset only when a line was logged, so they keep
            // accumulating across quiet windows.
            RemoteCaster.GhostAnimPlayed = RemoteCaster.GhostAnimMissing = 0;
        }
        // Every other counter is zeroed each interval, whether or not it was logged.
        _captureErrors = _skippedSummon = _errors = _rejected = _noSkill = _noCaster = _played =
            _recv = _sent = 0;
        _culledFar = _bytesSent = _blockedDamage = _blockedEffects = _channelEndsRecv = _channelEndsSent = 0;
    }

    /// <summary>
    /// Cuts at the first "(Clone)" and trims, so "Bolt (Clone)" becomes "Bolt". The same key names
    /// the entry in LocalChannels and travels in cast, aim and channel-end messages.
    /// </summary>
    private static string KeyOf(Skill skill)
    {
        // "(Clone)" suffix and surrounding whitespace stripped so clones of a prefab key
        // identically; casing preserved to mirror prefab names on the other side.
        string name = skill.gameObject.name;
        int cloneAt = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cloneAt >= 0 ? name.Substring(0, cloneAt) : name).Trim();
    }

    /// <summary>
    /// Starts at 2 so the first announcement comes two seconds into the session, then every
    /// AuraInterval.
    /// </summary>
    private static float _auraTimer = 2f;
    private const float AuraInterval = 10f;
    private static int _aurasAnnounced;

    // Announce the local player's active persistent shield toggle every interval so the
    // far side keeps its remote copy of it.
    private static void AnnounceAuras(float dt)
    {
        _auraTimer -= dt;
        if (_auraTimer > 0f) return;
        // The timer is reset before the checks below, so a missing entity or peer, or a player not
        // in a run, skips the whole ten-second window.
        _auraTimer = AuraInterval;
        var entity = GameState.LocalPlayerEntity;
        if (entity == null || !NetworkManager.HasPeer || !Lobby.CoopSession.LocalInRun) return;
        // The false argument leaves out inactive children.
        foreach (var skill in entity.GetComponentsInChildren<Skill>(false))
        {
            if (skill == null || !skill.isActiveAndEnabled) continue;
            // Only the rotating shield toggle is announced.
            if (skill.TryCast<RotatingShieldSkill>() == null) continue;
            // Uses default-constructed activation parameters and goes through the full cast path,
            // including the sent counters and first-cast logging.
            OnLocalCast(skill, new SkillActivationParameters());
            _aurasAnnounced++;
        }
    }
    internal static string TestAuras(string[] args) => $"announced={_aurasAnnounced}";
    private static readonly Dictionary<string, OpenChannel> LocalChannels = new Dictionary<string, OpenChannel>();

    // IsBeingChanneled delegates are kept locally and polled; a cast counts as released
    // when the delegate reports false.
    internal static void OnLocalCast(Skill skill, SkillActivationParameters p)
    {
        if (!NetworkManager.HasPeer || skill == null || p == null) return;
        var entity = GameState.LocalPlayerEntity;
        if (entity == null) return;

        string key = KeyOf(skill);
        SkillType type = skill.SkillType;
        // Summon (0x2000000) skills are not mirrored.
        if (((int)type & 0x2000000) != 0)
        {
            _skippedSummon++;
            return;
        }

        var msg = new CastMessage();
        msg.Key = key;
        msg.SkillType = (int)type;
        // Levels above 255 are sent as 255.
        msg.Level = (byte)Mathf.Clamp(skill.SkillLevel, 0, 255);
        msg.Yaw = entity.transform.eulerAngles.y;

        // Skill-shape counts travel typed.
        var projectile = skill.TryCast<ProjectileSkill>();
        // These checks run in order and later ones overwrite CountA. A skill that is both
        // projectile and area sends its area count, and a multi-projectile skill sends its minimum
        // in CountA and its maximum in CountB.
        if (projectile != null) msg.CountA = ClampByte(projectile.ProjectilesToFire);
        var area = skill.TryCast<AreaSkill>();
        if (area != null) msg.CountA = ClampByte(area.AreasToSpawn);
        var multi = skill.TryCast<MultiProjectileSkill>();
        if (multi != null) { msg.CountA = ClampByte(multi.MinProjectilesQuantity); msg.CountB = ClampByte(multi.MaxProjectilesQuantity); }

        var stats = entity._stats;
        if (stats != null) msg.Scale = UnitUtil.GetAdjustedScale(skill.Modifiers, stats);

        // Bits 1, 2, 4 and 8 record which of Source, Ground, Front and Direction were read, so an
        // unset vector is distinct from a zero one. For example, Flags = 5 means only Source and
        // Front are present.
        if (ActivationParamsRaw.TryGetVector(p, 0, out msg.Source))
        { msg.Flags |= 1; }
        if (ActivationParamsRaw.TryGetVector(p, 16, out msg.Ground))
        { msg.Flags |= 2; }
        if (ActivationParamsRaw.TryGetVector(p, 32, out msg.Front))
        { msg.Flags |= 4; }
        if (ActivationParamsRaw.TryGetVector(p, 48, out msg.Direction))
        { msg.Flags |= 8; }
        // The delegate is read only when the reference is present, and bit 16 marks it. Bits 32
        // and 64 below later decide whether the front and ground samplers are kept for aim
        // streaming.
        var isBeingChanneledF = ActivationParamsRaw.HasReference(p, 80)
            ? p.IsBeingChanneled : null;
        if (isBeingChanneledF != null) msg.Flags |= 16;
        if (ActivationParamsRaw.HasReference(p, 88)) msg.Flags |= 32;
        if (ActivationParamsRaw.HasReference(p, 96)) msg.Flags |= 64;

        // Target tags: 1 means the local player, 3 a host-side proxy slot (checked before net
        // ids), and 2 an enemy net id from the host or client table. Any other target leaves
        // TargetKind at its initial value.
        var target = p.TargetEntity;
        if (target != null)
        {
            if (target.Pointer == _localPlayerPtr) msg.TargetKind = 1;
            else if (CoopRole.IsHostSide
                     && Enemies.RemoteProxy.TryGetProxySlot(target, out msg.TargetSlot))
            { msg.TargetKind = 3; }
            else if (CoopRole.IsHostSide
                     ? Enemies.HostEnemySync.TryGetNetId(target, out msg.TargetNetId)
                     : Enemies.ClientPuppets.TryGetNetId(target, out msg.TargetNetId))
            { msg.TargetKind = 2; }
        }

        var writer = new NetDataWriter();
        // A leading type byte is written before the message body.
        writer.Put((byte)14);
        msg.Write(writer);
        NetworkManager.Send(writer, DeliveryMethod.ReliableOrdered);
        _sent++;
        _bytesSent += writer.Length;

        // Only the first open channel per key is stored. A re-cast while it is open does not
        // replace it, so its Age and SeenTrue carry over.
        if (isBeingChanneledF != null
            && !LocalChannels.ContainsKey(key))
        {
            LocalChannels[key] = new OpenChannel
            {
                Key = key, Func = isBeingChanneledF, Skill = skill.TryCast<ChannelingSkill>(),
                Owner = skill,
                FrontFunc = (msg.Flags & 32) != 0 ? p.GetTargetFrontPosition : null,
                GroundFunc = (msg.Flags & 64) != 0 ? p.GetTargetFrontPositionGround : null,
                LastFront = msg.Front
            };
        }

        // HashSet.Add returns false for a known key, so each key is logged once per process.
        if (LoggedKeys.Add(key))
            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][casts] First local cast of '{key}' ({skill.GetIl2CppType().Name}, type={type}, level={msg.Level}, " +
                $"counts={msg.CountA}/{msg.CountB}, scale={msg.Scale:F2}, flags={msg.Flags}, target={msg.TargetKind}).");
    }

    /// <summary>
    /// Released keys are gathered in a lazily created list and removed after the loop, because the
    /// dictionary cannot change while it is being enumerated.
    /// </summary>
    private static void PollChannels(float dt)
    {
        if (LocalChannels.Count == 0) return;
        List<string> released = null;
        foreach (var ch in LocalChannels.Values)
        {
            ch.Age += dt;
            bool being;
            try
            {
                being = ch.Func.Invoke();
                if (ch.Skill != null)
                {
                    // For a ChannelingSkill, its own flag overrides the delegate. Once the flag
                    // has been seen true, a later false ends the channel. If it is never true, the
                    // channel ends after one second, so a delegate still reporting true at Age 1.2
                    // is released.
                    if (ch.Skill.LastBeingChanneled) ch.SeenTrue = true;
                    else if (ch.SeenTrue || ch.Age > 1f) being = false;
                }
            }
            catch { being = false; }
            // A throwing delegate counts as released.
            if (being) SendAim(ch, dt);
            else ( released ?? (released = new List<string>()) ).Add(ch.Key);
        }
        if (released == null) return;
        foreach (string k in released)
        {
            LocalChannels.Remove(k);
            // The channel is dropped locally even with no peer; only the end message needs one.
            if (!NetworkManager.HasPeer) continue;
            var w = new NetDataWriter();
            w.Put((byte)15);
            w.Put(k);
            NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
            _channelEndsSent++;
        }
    }

    private static void SendAim(OpenChannel ch, float dt)
    {
        // A channel with no samplers never sends aims.
        if (ch.FrontFunc == null && ch.GroundFunc == null) return;
        ch.AimTimer -= dt;
        // Throttled to one sample per channel every AimInterval (0.1 s).
        if (ch.AimTimer > 0f || !NetworkManager.HasPeer || ch.Owner == null) return;
        ch.AimTimer = AimInterval;
        try
        {
            Vector3 front = ch.FrontFunc != null ? ch.FrontFunc.Invoke(ch.Owner) : ch.LastFront;
            // Ground falls back to front when no ground sampler is kept.
            Vector3 ground = ch.GroundFunc != null ? ch.GroundFunc.Invoke(ch.Owner) : front;
            // 0.04 is 0.2 squared, so moves under 0.2 units are skipped; a 0.15-unit shift sends
            // nothing and is checked again in 0.1 s.
            if ((front - ch.LastFront).sqrMagnitude < 0.04f) return; // unchanged: nothing moved
            ch.LastFront = front;
            var w = new NetDataWriter();
            w.Put((byte)123);
            w.Put(ch.Key);
            w.Put(front.x); w.Put(front.y); w.Put(front.z);
            w.Put(ground.x); w.Put(ground.y); w.Put(ground.z);
            // Sequenced delivery lets a newer aim supersede older ones.
            NetworkManager.Send(w, DeliveryMethod.Sequenced);
            _aimSent++;
        }
        catch { ch.FrontFunc = ch.GroundFunc = null; } // owner died mid-channel: stop sampling
    }

    /// <summary>
    /// Per-key state for a local channeled cast, polled by PollChannels and sampled by SendAim.
    /// </summary>
    private sealed class OpenChannel
    {
        public string Key = "";
        public Il2CppSystem.Func<bool> Func;
        public ChannelingSkill Skill;
        /// <summary>
        /// SeenTrue and Age drive the one-second release rule in PollChannels.
        /// </summary>
        public bool SeenTrue;
        public float Age;
        public Skill Owner;
        public Il2CppSystem.Func<Skill, Vector3> FrontFunc, GroundFunc;
        public float AimTimer;
        public Vector3 LastFront;
    }

    /// <summary>
    /// Never reset by telemetry; they are cumulative and reported by TestAims.
    /// </summary>
    private static int _aimSent, _aimRecv;

    // We are the recipient: enqueue the point into the matching live remote cast.
    public static void OnSkillChannelAim(NetDataReader reader)
    {
        // The read order must match SendAim: key, then front x/y/z, then ground x/y/z.
        string key = reader.GetString();
        var front = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        var ground = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        _aimRecv++;
        RemoteCaster.OnChannelAim(PacketRouter.From, key, front, ground);
    }

    internal static string TestAims(string[] args) =>
        $"aimSent={_aimSent} aimRecv={_aimRecv} openLocal={LocalChannels.Count}";

    private static byte ClampByte(int v) => (byte)Mathf.Clamp(v, 0, 255);

    public static void OnSkillCast(NetDataReader reader)
    {
        // CastMessage.Read must consume fields in the same order msg.Write produced them.
        var msg = CastMessage.Read(reader);
        _recv++;
        // Any result not listed here is counted as an error.
        switch (RemoteCaster.Play(PacketRouter.From, msg))
        {
            case RemoteCaster.PlayResult.Played: _played++; break;
            case RemoteCaster.PlayResult.NoCaster: _noCaster++; break;
            case RemoteCaster.PlayResult.NoSkill: _noSkill++; break;
            case RemoteCaster.PlayResult.Rejected: _rejected++; break;
            case RemoteCaster.PlayResult.Culled: _culledFar++; break;
            default: _errors++; break;
        }
    }

    public static void OnSkillChannelEnd(NetDataReader reader)
    {
        string key = reader.GetString();
        _channelEndsRecv++;
        RemoteCaster.OnChannelEnd(PacketRouter.From, key);
    }

    internal static void CountCaptureError() => _captureErrors++;
}

// Capture point: every clientside cast funnels through SkillCasterComponent.CastSkill.
// Postfix on success only.
[HarmonyLib.HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkill))]
public static class LocalCastCapturePatch
{
    /// <summary>
    /// Runs after CastSkill, and __result holds its return value.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(SkillCasterComponent __instance, Skill skill, SkillActivationParameters parameters, bool __result)
    {
        try
        {
            // Only successful casts whose caster pointer matches the local player's are mirrored.
            if (!__result || __instance == null
                || !CastSync.IsLocalCaster(__instance)) return;
            CastSync.OnLocalCast(skill, parameters);
        }
        catch (Exception e)
        {
            // The exception is counted and logged, and never propagates into the game's CastSkill.
            CastSync.CountCaptureError();
            Plugin.StaticLog.LogError($"[SoulstoneCoop] LocalCastCapturePatch: {e}");
        }
    }
}
