/*
 * Mirrors what a guest does to enemy puppets on its own client onto the matching host enemies:
 * status effects, stuns and knockback forces. Harmony postfixes catch these calls locally and hand
 * them to GuestEffects, which turns a puppet entity into its netId and writes packets tagged 124
 * with a kind byte. Status and stun packets go out at once through a shared per-second budget.
 * Forces are summed per puppet and mode and sent in batches from Tick. On the host, OnGuestEffect
 * reads each packet and calls the same game methods on the enemy with that netId.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using ECM2.Characters;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

// Guest abnormal-status / stun / knockback parity for enemies.
// Send side (client): capture patches on AbnormalStatusComponent.ApplyEffects,
// StunnableComponent.SetToRagdoll and ModifiedCharacter.AddForce forward what a guest does
// to one of its client-side puppets: the status counts (plus brittle's ExtraDamageToTake),
// the stun, and the summed forces per puppet and force mode.
// Host: applies them to the enemy with that netId; statuses are applied by the sender's
// RemoteProxy, else by the host's own player entity.
public static class GuestEffects
{
    /// <summary>
    /// Force totals waiting to be sent, keyed by (puppet netId, ForceMode as byte); FlushForces
    /// empties it after each send.
    /// </summary>
    static readonly Dictionary<(ushort, byte), Vector3> _forces = new();
    /// <summary>
    /// True only while OnGuestEffect is applying a received effect; the finally block clears it
    /// even if applying throws.
    /// </summary>
    internal static bool Applying;
    // Protocol: [124][byte kind] ...
    const byte KindAbnormal = 0; // [ushort netId][byte flags][byte n][(byte type,int count)*][float brittle extra if brittle]
    const byte KindStun = 1;     // [ushort netId][float dur][bool penetrate]
    const byte KindForces = 2;   // [byte n][(ushort netId,float,float,float,byte mode)*] — batched

    // Budget of 60 guest-effect packets per second; forces are batched on top.
    static int _budget = MaxPerSecond; const int MaxPerSecond = 60;
    const float ForceInterval = 0.05f; // 20 Hz
    static float _forceTimer, _budgetTimer, _telemetryTimer;
    static int _sentStatus, _sentStun, _sentForces, _recvStatus, _recvStun, _recvForces,
               _noEnemy, _throttled, _errors;

    /// <summary>
    /// Run once per frame with the frame time. It does nothing when there is no network role.
    /// Otherwise it refills the budget, lets client sides flush forces, and every 10 s logs and
    /// resets the counters.
    /// </summary>
    public static void Tick(float dt)
    {
        if (NetworkManager.Role == NetRole.None) return;
        _budgetTimer += dt;
        // Refills on accumulated time, not per packet: at dt 0.016 the budget comes back to 60 on
        // the 63rd tick (about 1.008 s), and the leftover fraction is dropped.
        if (_budgetTimer >= 1f) { _budgetTimer = 0f; _budget = MaxPerSecond; }
        if (CoopRole.IsClientSide) FlushForces(dt);
        _telemetryTimer += dt;
        if (_telemetryTimer >= 10f)
        {
            _telemetryTimer = 0f;
            // noEnemy and throttled are left out of this sum, so a window holding only those two
            // counts logs nothing, but both are still reset.
            if (_sentStatus + _sentStun + _sentForces + _recvStatus + _recvStun + _recvForces + _errors > 0)
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop][guestcc] {NetworkManager.Role}: sent status={_sentStatus} stun={_sentStun} forces={_sentForces} " +
                    $"recv status={_recvStatus} stun={_recvStun} forces={_recvForces} noEnemy={_noEnemy} throttled={_throttled} errors={_errors}");
            _sentStatus = _sentStun = _sentForces = _recvStatus = _recvStun = _recvForces = 0;
            _noEnemy = _throttled = _errors = 0;
        }
    }

    /// <summary>
    /// Succeeds only on a client side with a connected peer, and only when the component's entity
    /// is registered as a puppet. netId is 0 on every failure path.
    /// </summary>
    static bool PuppetId(Component c, out ushort netId)
    {
        netId = 0;
        if (!CoopRole.IsClientSide || !NetworkManager.HasPeer || c == null) return false;
        var e = c.GetComponent<Entity>();
        return e != null && ClientPuppets.TryGetNetId(e, out netId);
    }

    /// <summary>
    /// Each status or stun send uses one unit; a refusal only bumps the throttled counter, and the
    /// event is not queued for later.
    /// </summary>
    static bool TakeBudget()
    {
        if (_budget <= 0) { _throttled++; return false; }
        _budget--;
        return true;
    }

    internal static void OnClientAbnormal(AbnormalStatusComponent target, Entity applier,
        in AbnormalStatusApplyData d, bool ignoreWounds, bool ignoreSynergies)
    {
        // Applied by a puppet (an enemy of the host), or by the replica of another player's cast
        // (a remote caster: that player's PC sends its own) → skip.
        if (applier != null && (ClientPuppets.TryGetNetId(applier, out _) || Skills.RemoteCaster.IsCaster(applier))) return;
        // Only hits on a registered puppet are forwarded; effects on the player or on other local
        // objects stay local.
        if (!PuppetId(target, out ushort id)) return;
        var counts = ProxyStatusForward.CountStatuses(in d);
        if (counts.Count == 0 || !TakeBudget()) return; // no budget → dropped (counted as throttled)

        var w = new NetDataWriter();
        w.Put((byte)124);
        w.Put(KindAbnormal);
        w.Put(id);
        // Bit 1 carries ignoreWounds and bit 2 carries ignoreSynergies; the host decodes them with
        // the same masks.
        w.Put((byte)((ignoreWounds ? 1 : 0) | (ignoreSynergies ? 2 : 0)));
        w.Put((byte)counts.Count);
        var hasBrittle = false;
        foreach (var (type, count) in counts)
        {
            w.Put(type); w.Put(count);
            hasBrittle |= type == (byte)AbnormalStatusType.Brittle;
        }
        // The extra float is written only after the pair list, and only if a Brittle pair was
        // written, so the reader must see the same Brittle type before it reads it.
        if (hasBrittle) w.Put(d.BrittleApplyData.ExtraDamageToTake);
        NetworkManager.Send(w, DeliveryMethod.ReliableUnordered);
        _sentStatus++;
    }

    internal static void OnClientStun(StunnableComponent target, float duration, bool penetrate)
    {
        // Zero or negative durations are never sent, and the host rejects them as well.
        if (duration <= 0f || !PuppetId(target, out ushort id) || !TakeBudget()) return;
        var w = new NetDataWriter();
        w.Put((byte)124);
        w.Put(KindStun);
        w.Put(id);
        w.Put(duration);
        w.Put(penetrate);
        NetworkManager.Send(w, DeliveryMethod.ReliableUnordered);
        _sentStun++;
    }

    // Summed per puppet and force mode until the next flush.
    internal static void OnClientForce(ModifiedCharacter ch, Vector3 force, ForceMode mode)
    {
        if (!PuppetId(ch, out ushort id)) return;
        var k = (id, (byte)mode);
        // Repeated hits add up: two ForceMode.Impulse calls of (0,0,5) and (1,0,0) on puppet 7
        // leave a single entry (7,Impulse)=(1,0,5).
        _forces[k] = (_forces.TryGetValue(k, out var a) ? a : Vector3.zero) + force;
    }

    /// <summary>
    /// _forceTimer starts at 0, so the first forces go out on the next client tick. After a send it
    /// is reset to 0.05 and counts down on every tick, even when nothing is queued. At dt 0.016 it
    /// reads 0.034, 0.018, 0.002 and then -0.014, so the next batch goes out on the fourth tick.
    /// </summary>
    static void FlushForces(float dt)
    {
        _forceTimer -= dt;
        if (_forceTimer > 0f || _forces.Count == 0) return;
        _forceTimer = ForceInterval;
        var w = new NetDataWriter();
        w.Put((byte)124);
        w.Put(KindForces);
        // The count goes into a single byte, and this cap keeps it at 60 entries or fewer.
        var n = Mathf.Min(_forces.Count, MaxPerSecond);
        w.Put((byte)n);
        int i = 0;
        foreach (var kv in _forces)
        {
            if (i++ >= n) break;
            w.Put(kv.Key.Item1);
            w.Put(kv.Value.x); w.Put(kv.Value.y); w.Put(kv.Value.z);
            w.Put(kv.Key.Item2);
        }
        _forces.Clear();
        // Forces use unreliable delivery, while status and stun use ReliableUnordered.
        NetworkManager.Send(w, DeliveryMethod.Unreliable);
        _sentForces += n;
    }

    /// <summary>
    /// Runs on whichever side receives the packet, with the reader placed just after the 124 tag.
    /// Every field is read in the order it was written. Effects are applied only when this side is
    /// the host.
    /// </summary>
    public static void OnGuestEffect(NetDataReader r)
    {
        // PacketRouter.From is the sending slot, used later to find that guest's RemoteProxy as
        // the status applier.
        byte kind = r.GetByte(), fromSlot = PacketRouter.From;
        bool host = NetworkManager.Role == NetRole.Host;
        try
        {
        Applying = true;
        if (kind == KindForces)
        {
            byte n = r.GetByte();
            // All n entries are read even on a non-host or when a vector is not finite, so a bad
            // entry is skipped without misaligning the ones after it.
            for (int i = 0; i < n; i++)
            {
                ushort nid = r.GetUShort();
                var f = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                var mode = (ForceMode)r.GetByte();
                if (host && IsFinite(f))
                {
                    _recvForces++;
                    var e = HostEnemySync.EntityOf(nid);
                    if (e == null || e._character == null) _noEnemy++; else e._character.AddForce(f, mode);
                }
            }
            return;
        }
        ushort netId = r.GetUShort();
        if (kind == KindStun)
        {
            float dur = r.GetFloat();
            bool pen = r.GetBool();
            // Stun fields are read before this check; a non-host or a duration that is not finite
            // or not positive returns with nothing counted.
            if (!host || !float.IsFinite(dur) || dur <= 0f) return;
            _recvStun++;
            var e = HostEnemySync.EntityOf(netId);
            if (e == null || e._stunnable == null) { _noEnemy++; return; }
            e._stunnable.SetToRagdoll(dur, pen);
            return;
        }
        if (kind != KindAbnormal) return;
        byte flags = r.GetByte();
        byte n2 = r.GetByte();
        var d = new AbnormalStatusApplyData();
        bool brittle = false;
        for (int i = 0; i < n2; i++)
        {
            byte t = r.GetByte(); int cnt = r.GetInt();
            if (cnt < 0) continue;
            // Rebuilds the apply data from (type, count) pairs; pairs with negative counts are
            // skipped.
            ProxyStatusForward.SetStatus(ref d, t, cnt);
            brittle |= t == (byte)AbnormalStatusType.Brittle;
        }
        if (brittle)
        {
            float extra = r.GetFloat();
            // A brittle value that is not finite drops the whole status packet before anything is
            // counted or applied.
            if (!float.IsFinite(extra)) return;
            d.BrittleApplyData.ExtraDamageToTake = extra;
        }
        if (!host) return;
        _recvStatus++;
        var en = HostEnemySync.EntityOf(netId);
        var c = en != null ? en._abnormalStatus : null;
        if (en == null || c == null) { _noEnemy++; return; }
        // The sending guest's proxy is the applier; without one, the host's own player entity is
        // used.
        var applier = RemoteProxy.ProxyOf(fromSlot) ?? GameState.LocalPlayerEntity;
        if (applier == null) { _noEnemy++; return; }
        // One SkillModifiers instance is created on first use and shared by every received status
        // and by TestApply.
        _emptyModifiers ??= new SkillModifiers();
        c.ApplyEffects(applier, _emptyModifiers, 0f, 0f, 0, 0, 0, d,
            (flags & 1) != 0, (flags & 2) != 0, false);
        }
        catch (Exception ex) // must never throw into the receive loop
        {
            // Only the first five errors of each 10 s telemetry window are logged; the rest are
            // only counted.
            if (++_errors <= 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][guestcc] kind {kind} from slot {fromSlot}: {ex.Message}");
        }
        finally { Applying = false; }
    }

    static SkillModifiers _emptyModifiers;

    /// <summary>
    /// True only when all three components are finite; a force with NaN or infinity is skipped on
    /// the host.
    /// </summary>
    static bool IsFinite(Vector3 v) =>
        float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    // Live harness: apply a slow/fragility/stun/force burst to the nearest live puppet.
    internal static string TestApply(string[] args)
    {
        var player = GameState.LocalPlayerEntity;
        if (player == null) return "no local player";
        // Picks the registered puppet closest to the local player by squared distance; entities
        // without a puppet netId are ignored.
        Entity best = null; ushort bestId = 0; float bd = float.MaxValue;
        foreach (var e in UnityEngine.Object.FindObjectsOfType<Entity>())
        {
            if (e == null || !ClientPuppets.TryGetNetId(e, out var id)) continue;
            float d = (e.transform.position - player.transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = e; bestId = id; }
        }
        if (best == null) return "no puppet";
        var d2 = new AbnormalStatusApplyData();
        // status, stun and knockback all go through the capture patches
        ProxyStatusForward.SetStatus(ref d2, (byte)AbnormalStatusType.Slow, 5);
        ProxyStatusForward.SetStatus(ref d2, (byte)AbnormalStatusType.Fragility, 5);
        _emptyModifiers ??= new SkillModifiers();
        best._abnormalStatus?.ApplyEffects(player, _emptyModifiers, 0f, 0f, 0, 0, 0, d2, false, false, false);
        best._stunnable?.SetToRagdoll(1f, true);
        // Pushes the puppet 30 units away from the player along the horizontal and vertical
        // offset, with VelocityChange, so GuestForceCapturePatch queues it for the next batch.
        best._character?.AddForce((best.transform.position - player.transform.position).normalized * 30f, ForceMode.VelocityChange);
        return $"applied to #{bestId} {best.gameObject.name} (sent status={_sentStatus} stun={_sentStun})";
    }

    internal static string TestInspect(string[] args)
    {
        // Host-side check: expects a numeric netId in args[0] and reports the mirrored enemy's
        // slow and fragility counts and its stun state.
        if (args.Length == 0 || !ushort.TryParse(args[0], out ushort id)) return "usage: enemycc NETID";
        var e = HostEnemySync.EntityOf(id);
        if (e == null) return "no enemy #" + id;
        var c = e._abnormalStatus;
        return $"#{id} {e.gameObject.name} slow={c?.Slow?.Count} fragility={c?.Fragility?.Count} stunned={e._stunnable?.Stunned}";
    }
}

// Client-side capture patches: status, stun and force applications on puppets are
// forwarded to the host through GuestEffects.
[HarmonyPatch(typeof(AbnormalStatusComponent), nameof(AbnormalStatusComponent.ApplyEffects))]
public static class GuestStatusCapturePatch
{
    /// <summary>
    /// Runs after the game applied the status locally. Statuses being applied from network data
    /// (ApplyingNetworkStatus) are not captured, so they are not sent again. Exceptions are logged
    /// and never reach the game call.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(AbnormalStatusComponent __instance, Entity applyingEntity,
                               AbnormalStatusApplyData data, bool ignoreWounds, bool ignoreSynergies)
    {
        try
        {
            if (!CoopRole.IsClientSide || ProxyStatusForward.ApplyingNetworkStatus) return;
            GuestEffects.OnClientAbnormal(__instance, applyingEntity, in data, ignoreWounds, ignoreSynergies);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] GuestStatusCapturePatch: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(StunnableComponent), nameof(StunnableComponent.SetToRagdoll))]
public static class GuestStunCapturePatch
{
    /// <summary>
    /// Passes every completed local SetToRagdoll on a client side to OnClientStun, which keeps only
    /// puppet targets with a positive duration.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(StunnableComponent __instance, float duration, bool penetrateSoftImmunity)
    {
        try
        {
            if (!CoopRole.IsClientSide) return;
            GuestEffects.OnClientStun(__instance, duration, penetrateSoftImmunity);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] GuestStunCapturePatch: {e.Message}"); }
    }
}

/// <summary>
/// AddForce is patched by name string. Each local call on a client side is added to the force batch
/// once the original has run.
/// </summary>
[HarmonyPatch(typeof(ModifiedCharacter), "AddForce")]
public static class GuestForceCapturePatch
{
    [HarmonyPostfix]
    public static void Postfix(ModifiedCharacter __instance, Vector3 force, ForceMode forceMode)
    {
        try
        {
            if (!CoopRole.IsClientSide) return;
            GuestEffects.OnClientForce(__instance, force, forceMode);
        }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop] GuestForceCapturePatch: {e.Message}"); }
    }
}
