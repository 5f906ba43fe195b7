/*
 * Mirrors statues from the host to clients. Once per ScanInterval, the host's Tick finds active
 * StatueComponents and gives each new one an id keyed by its native pointer. For each new one it
 * sends a spawn message with the asset name (without the clone suffix), position and yaw, and it
 * sends a gone message for keys no longer found. On a client, OnStatueSync instantiates the
 * matching non-scene asset, keeps it in _copies by id, and destroys it when the gone message
 * arrives. Both sides drop their state when the session or game manager goes away.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// The host scans for active statues and announces each one once, plus the
/// removal of those that are gone. Every client instantiates its local copy of
/// the matching statue asset at the announced position.
/// </summary>
public static class StatueSync
{
    private const byte KindSpawn = 0;
    private const byte KindGone = 1;
    private const float ScanInterval = 1.0f;
    /// <summary>
    /// Lifetime of a client copy in seconds; copies are not timed out in Boss mode.
    /// </summary>
    private const float MaxSeconds = 12f;

    /// <summary>
    /// Host side: statue native pointer mapped to its announced id.
    /// </summary>
    private static readonly Dictionary<nint, ushort> _hostIds = new();
    private static float _scanTimer;
    /// <summary>
    /// Ids start at 1 and rise by one per new statue. Clear does not reset this counter.
    /// </summary>
    private static ushort _nextId = 1;
    private static int _sent, _shown, _missing;

    /// <summary>
    /// Client side: announced id mapped to the local copy.
    /// </summary>
    private static readonly Dictionary<ushort, GameObject> _copies = new();

    /// <summary>
    /// Listen host only. Finds activated statues and announces new ones, plus
    /// the removal of destroyed ones.
    /// </summary>
    public static void Tick(float dt)
    {
        if (NetworkManager.Role == NetRole.None || !GameManagerUtil.HasGameManager)
        {
            // Leaving the session or the game clears both maps and destroys any copies still
            // shown.
            if (_hostIds.Count + _copies.Count > 0) Clear();
            return;
        }
        if (NetworkManager.Role != NetRole.Host) return;
        // The timer starts at 0, so the first host Tick scans at once.
        _scanTimer -= dt;
        if (_scanTimer > 0f) return;
        _scanTimer = ScanInterval;
        try
        {
            var live = new HashSet<nint>();
            var arr = UnityEngine.Object.FindObjectsOfType<StatueComponent>();
            foreach (StatueComponent sc in arr)
            {
                if (sc == null || !sc.gameObject.activeInHierarchy) continue;
                nint key = sc.Pointer;
                live.Add(key);
                // A statue is announced only once, for as long as it stays active.
                if (_hostIds.ContainsKey(key)) continue;
                ushort id = _nextId++;
                _hostIds[key] = id;
                Transform t = sc.transform;
                NetDataWriter w = new NetDataWriter();
                // Message layout: 125, kind, id, name, x, y, z, yaw. OnStatueSync reads it from
                // kind onward.
                w.Put((byte)125);
                w.Put(KindSpawn);
                w.Put(id);
                w.Put(EnemyPrefabKeys.StripClone(sc.gameObject.name));
                w.Put(t.position.x); w.Put(t.position.y); w.Put(t.position.z);
                // Only yaw is sent; the client rebuilds the rotation as Euler(0, yaw, 0).
                w.Put(t.eulerAngles.y);
                // Reliable ordered delivery keeps a gone message from overtaking the spawn message
                // with the same id.
                NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                _sent++;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][statues] Host: '{sc.gameObject.name}' #{id} at {t.position}.");
            }
            // Statues that disappeared: tell clients so copies do not linger.
            List<nint> gone = null;
            // Keys are collected first and removed afterwards, because removing from a dictionary
            // while enumerating it throws.
            foreach (var kv in _hostIds)
                if (!live.Contains(kv.Key)) (gone ??= new List<nint>()).Add(kv.Key);
            if (gone == null) return;
            foreach (nint key in gone)
            {
                NetDataWriter w = new NetDataWriter();
                w.Put((byte)125);
                w.Put(KindGone);
                w.Put(_hostIds[key]);
                NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
                _hostIds.Remove(key);
            }
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][statues] Host scan: {ex.Message}");
        }
    }

    private static void Clear()
    {
        _hostIds.Clear();
        foreach (var kv in _copies)
            if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
        _copies.Clear();
    }

    public static void OnStatueSync(NetDataReader r)
    {
        // A gone message carries only kind and id.
        byte kind = r.GetByte();
        ushort id = r.GetUShort();
        if (kind == KindGone)
        {
            // The id is removed even when the copy has already been destroyed, for example by the
            // 12-second timer.
            if (_copies.TryGetValue(id, out GameObject gone) && gone != null)
                UnityEngine.Object.Destroy(gone);
            _copies.Remove(id);
            return;
        }
        // All fields are read before the role check, so the whole message is consumed even when it
        // is ignored.
        string name = r.GetString();
        Vector3 pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        float yaw = r.GetFloat();
        if (NetworkManager.Role != NetRole.Client || !GameManagerUtil.HasGameManager) return;
        // A repeated id is ignored while its copy is still tracked.
        if (_copies.ContainsKey(id)) return;
        try
        {
            // Inactive asset copies are listed by resource search on every client.
            StatueComponent source = null;
            foreach (StatueComponent sc in Resources.FindObjectsOfTypeAll<StatueComponent>())
            {
                if (sc == null) continue;
                UnityEngine.SceneManagement.Scene s = sc.gameObject.scene;
                // Objects in a valid scene are placed instances; only assets, whose scene is
                // invalid, serve as sources.
                if (s.IsValid()) continue;
                // The name must match exactly, and the host has already stripped the clone suffix.
                if (sc.gameObject.name == name) { source = sc; break; }
            }
            if (source == null)
            {
                _missing++;
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][statues] Client: no statue asset '{name}'.");
                return;
            }
            var obj = UnityEngine.Object.Instantiate(source.gameObject, pos, Quaternion.Euler(0f, yaw, 0f));
            obj.name = $"SoulstoneCoop_{name}_{id}";
            obj.SetActive(true);
            if (Global.SelectedGameMode != GameModes.Boss)
                UnityEngine.Object.Destroy(obj, MaxSeconds);
            _copies[id] = obj;
            _shown++;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][statues] Client: '{name}' #{id} shown at {pos}.");
        }
        catch (Exception ex)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][statues] Client '{name}': {ex.Message}");
        }
    }

    /// <summary>
    /// The args parameter is not used.
    /// </summary>
    internal static string TestInfo(string[] args) =>
        $"hostLive={_hostIds.Count} copies={_copies.Count} sent={_sent} shown={_shown} missing={_missing}";
}
