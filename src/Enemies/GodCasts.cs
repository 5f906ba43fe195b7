using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using SoulstoneCoop.Skills;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// Replicates God-Entity casts (the meteor): the host captures each cast; clients play their own copy of the
/// same skill at the host's coordinates.
/// </summary>
public static partial class GodCasts
{
    private const string MeteorSkillId = "Meteor";
    private const float RefreshInterval = 1f;
    private const float TelemetryInterval = 5f;

    private static nint _godPtr;
    private static nint _meteorPtr;
    private static Skill? _meteor;

    /// <summary>
    /// Host: sends a God-Entity cast to the clients - the skill's asset key plus whichever of source, ground,
    /// front and direction the activation parameters carry. Called from HostGodCastCapturePatch.
    /// </summary>
    internal static void OnHostCast(Skill skill, SkillActivationParameters p)
    {
        if (p == null) return;

        var w = new NetDataWriter();
        w.Put((byte)PacketType.GodCast);
        w.Put(KeyOf(skill));                                // asset name = lookup key on the client
        byte flags = 0;
        bool src = ActivationParamsRaw.TryGetVector(p, 0, out Vector3 source);
        bool gro = ActivationParamsRaw.TryGetVector(p, 16, out Vector3 ground);
        bool fro = ActivationParamsRaw.TryGetVector(p, 32, out Vector3 front);
        bool dir = ActivationParamsRaw.TryGetVector(p, 48, out Vector3 direction);
        // Bit 1 is source, 2 ground, 4 front and 8 direction; only the present vectors follow, in
        // this order, and OnGodCast reads them back the same way.
        if (src) flags |= 1; if (gro) flags |= 2; if (fro) flags |= 4; if (dir) flags |= 8;
        w.Put(flags);
        if (src) PutV3(w, source);
        if (gro) PutV3(w, ground);
        if (fro) PutV3(w, front);
        if (dir) PutV3(w, direction);
        // Reliable so no cast is lost; unordered, as each message carries everything needed to
        // play it.
        NetworkManager.Send(w, DeliveryMethod.ReliableUnordered);

        _sent++; _bytes += w.Length;
        if (!_loggedFirst) { _loggedFirst = true; Plugin.StaticLog.LogInfo($"[SoulstoneCoop][godcasts] Host: first meteor sent (flags={flags}, ground={(gro ? ground.ToString() : "-")})."); }
    }

    // God-Entity skills by key (asset name without the clone suffix)
    private static readonly Dictionary<string, Skill> GodSkillsByKey = new();
    private static readonly Dictionary<string, float> MissedAt = new();

    // telemetry counters, logged every TelemetryInterval
    private static float _refreshTimer;
    private static float _telemetryTimer;
    private static bool _loggedMissing;
    private static bool _loggedFirst;
    private static int _lookups;
    private const int MaxLookupsPerGod = 10;
    private static int _sent, _bytes, _captureErrors, _recv, _played, _paused, _noMeteor, _failed, _errors;

    // ---- host: capture ------------------------------------------------------
    /// <summary>
    /// Bumps the host-side capture-error counter. Called by HostGodCastCapturePatch.Postfix when OnHostCast
    /// throws, so a broken capture surfaces in the periodic telemetry instead of silently looking like nothing
    /// happens; never rethrows (must not break the real cast).
    /// </summary>
    internal static void CountCaptureError() => _captureErrors++;

    /// <summary>
    /// Host and client instances can differ by the clone suffix, so both sides key skills by the
    /// stripped asset name.
    /// </summary>
    private static string KeyOf(Skill skill) => EnemyPrefabKeys.StripClone(skill.gameObject.name);

    /// <summary>
    /// Client: replays a God-Entity cast sent by the host with the local copy of the same skill, at the host's
    /// coordinates. No-op outside the client side and while the game is paused.
    /// </summary>
    public static void OnGodCast(NetDataReader r)
    {
        // The whole payload is read before any early return, which leaves the reader past this
        // message on every path.
        string key = r.GetString();
        byte flags = r.GetByte();
        var msg = new CastMessage { Flags = (byte)(flags & 0x0F) };
        if (msg.Has(1)) msg.Source = GetV3(r);
        if (msg.Has(2)) msg.Ground = GetV3(r);
        if (msg.Has(4)) msg.Front = GetV3(r);
        if (msg.Has(8)) msg.Direction = GetV3(r);

        if (!CoopRole.IsClientSide) return;
        _recv++;

        // Every error is counted, but only the first five in each telemetry window are logged,
        // since Tick resets the counter.
        try
        {
            // while paused the client sim does not advance, so neither must this visual-only clone
            if (Time.timeScale < 0.0001f) { _paused++; return; }

            // The cached meteor is used as a fallback only when its own key matches the one sent.
            Skill? local = FindLocalGodSkill(key) ?? (key == (_meteor != null ? KeyOf(_meteor) : null) ? _meteor : null);
            if (local == null) { _noMeteor++; return; }

            msg.Key = "god:" + key;
            msg.SkillType = (int)local.SkillType;
            msg.TargetKind = CastMessage.TargetNone;  // replicate at the host's coordinates, wherever we are
            var ge = RemoteCaster.CasterOf(SkillCasters.MeteorSlot);
            msg.Yaw = ge != null ? ge.transform.eulerAngles.y : 0f;

            var result = RemoteCaster.Play(SkillCasters.MeteorSlot, msg, local);
            if (result == RemoteCaster.PlayResult.Played) _played++;
            else _failed++;
            if (!_loggedFirst) { _loggedFirst = true; Plugin.StaticLog.LogInfo($"[SoulstoneCoop][godcasts] Client: first meteor '{key}' (local '{KeyOf(local)}') -> {result}."); }
        }
        catch (System.Exception e) { _errors++; if (_errors <= 5) Plugin.StaticLog.LogError($"[SoulstoneCoop][godcasts] Playing '{key}': {e}"); }
    }

    public static void Tick(float unscaledDeltaTime)
    {
        if (NetworkManager.Role == NetRole.None) return;
        try
        {
            // Unscaled time keeps refresh and telemetry running while the game is paused.
            _refreshTimer -= unscaledDeltaTime;
            if (_refreshTimer <= 0f) { _refreshTimer = RefreshInterval; Refresh(); }
        }
        catch (System.Exception e) { _errors++; if (_errors <= 3) Plugin.StaticLog.LogError($"[SoulstoneCoop][godcasts] Tick: {e}"); }

        _telemetryTimer += unscaledDeltaTime;
        if (_telemetryTimer < TelemetryInterval) return;
        _telemetryTimer = 0f;
        // The counters cover one TelemetryInterval; windows with no activity log nothing.
        if (_sent + _recv + _captureErrors + _errors > 0)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][godcasts] {NetworkManager.Role}: sent={_sent} ({_bytes} B) captureErrors={_captureErrors} recv={_recv} " +
                                     $"played={_played} paused={_paused} noMeteor={_noMeteor} failed={_failed} errors={_errors} meteor={_meteor != null}");
        _sent = _bytes = _captureErrors = _recv = _played = _paused = _noMeteor = _failed = _errors = 0;
    }

    /// <summary>The God-Entity's meteor skill instance, by pointer.</summary>
    internal static bool IsMeteor(Skill skill) => _meteorPtr != 0 && skill.Pointer == _meteorPtr;

    /// <summary>Whether the caster belongs to the God-Entity.</summary>
    internal static bool IsGodCaster(SkillCasterComponent caster) =>
        _godPtr != 0 && caster.Entity != null && caster.Entity.Pointer == _godPtr;

    /// <summary>
    /// Keeps the God-Entity and its meteor skill current: a new (or vanished) God-Entity resets the lookup, and the
    /// meteor is searched among its skills at most MaxLookupsPerGod times per God-Entity; the miss is logged once.
    /// </summary>
    private static void Refresh()
    {
        Entity? god = GameManagerUtil.HasGameManager ? GameManagerUtil.GameData?.GodEntity : null;
        nint godPtr = god != null ? god.Pointer : 0;
        if (godPtr != _godPtr)
        {
            _godPtr = godPtr;
            _meteor = null;
            _meteorPtr = 0;
            _lookups = 0;
            _loggedMissing = false;
        }
        if (god == null) return;

        // A destroyed skill compares equal to null, so it is looked up again.
        if (_meteor != null) return;
        _meteorPtr = 0;
        if (_lookups >= MaxLookupsPerGod) return;
        _lookups++;

        foreach (Skill s in god.GetComponentsInChildren<Skill>(true))
            if (s != null && KeyOf(s).StartsWith(MeteorSkillId, System.StringComparison.Ordinal))
            {
                _meteor = s;
                _meteorPtr = s.Pointer;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][godcasts] {NetworkManager.Role}: God-Entity meteor found ('{KeyOf(s)}').");
                return;
            }

        if (_lookups >= MaxLookupsPerGod && !_loggedMissing)
        {
            _loggedMissing = true;
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][godcasts] {NetworkManager.Role}: no '{MeteorSkillId}' skill on the God-Entity after {MaxLookupsPerGod} lookups.");
        }
    }

    /// <summary>
    /// Finds the client's own copy of a God-Entity skill by its key (asset name); null when not found or when a
    /// lookup for the same key failed less than two seconds ago.
    /// </summary>
    private static Skill? FindLocalGodSkill(string key)
    {
        // A destroyed Unity object compares equal to null, so a stale cache entry falls through to
        // a fresh search.
        if (GodSkillsByKey.TryGetValue(key, out Skill? cached) && cached != null) return cached;
        // A miss is remembered for two seconds, so repeated casts of an unknown key do not rerun
        // the scene-wide search each time.
        if (MissedAt.TryGetValue(key, out float t) && Time.unscaledTime - t < 2f) return null;

        Entity? god = GameManagerUtil.HasGameManager ? GameManagerUtil.GameData?.GodEntity : null;
        Skill? found = null;
        if (god != null)
            foreach (Skill s in god.GetComponentsInChildren<Skill>(true))
                if (s != null && KeyOf(s) == key) { found = s; break; }

        // fall back to every loaded skill in a valid scene
        if (found == null)
            foreach (Skill s in Resources.FindObjectsOfTypeAll<Skill>())
                if (s != null && s.gameObject.scene.IsValid() && KeyOf(s) == key) { found = s; break; }

        // Clearing the miss time lets a later miss for this key be logged again.
        if (found != null) { GodSkillsByKey[key] = found; MissedAt.Remove(key); return found; }

        // Only the first miss in a row is logged; repeats just refresh the timestamp.
        if (!MissedAt.ContainsKey(key)) Plugin.StaticLog.LogInfo($"[SoulstoneCoop][godcasts] Client: no God-Entity skill '{key}' here (yet).");
        MissedAt[key] = Time.unscaledTime;
        return null;
    }

    private static void PutV3(NetDataWriter w, Vector3 v) { w.Put(v.x); w.Put(v.y); w.Put(v.z); }
    /// <summary>
    /// C# evaluates arguments left to right, so x, y and z come off in the order PutV3 wrote them,
    /// twelve bytes per vector.
    /// </summary>
    private static Vector3 GetV3(NetDataReader r) => new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
}

/// <summary>
/// Host: after a successful SkillCasterComponent.CastSkill of the meteor or by the God-Entity caster, hands the
/// cast to GodCasts.OnHostCast while a peer is connected.
/// </summary>
[HarmonyPatch(typeof(SkillCasterComponent), nameof(SkillCasterComponent.CastSkill))]
public static class HostGodCastCapturePatch
{
    [HarmonyPostfix]
    public static void Postfix(SkillCasterComponent __instance, Skill skill, SkillActivationParameters parameters, bool __result)
    {
        // Exceptions are counted and logged here and never reach the game's CastSkill.
        try
        {
            // Only successful casts are forwarded: the meteor skill from any caster, or any skill
            // from the God-Entity caster.
            if (!__result || skill == null || (!GodCasts.IsMeteor(skill) && !GodCasts.IsGodCaster(__instance))) return;
            if (!CoopRole.IsHostSide || !NetworkManager.HasPeer) return;
            GodCasts.OnHostCast(skill, parameters);
        }
        catch (System.Exception e) { GodCasts.CountCaptureError(); Plugin.StaticLog.LogError($"[SoulstoneCoop] HostGodCastCapturePatch: {e}"); }
    }
}
