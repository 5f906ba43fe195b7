using System;
using System.Collections.Generic;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Enemies;

/// <summary>
/// What the boss looks like: which of its child objects and renderers are on, and the animator's bool/int parameters and current state.
/// The host reads them from the live boss and sends them; the client applies them to its puppet of that boss. Cloned children are skipped.
/// </summary>
public static partial class BossVisualSync
{
    // Wire kinds.
    private const byte KindObjects = 0; // activeSelf per part path (+ renderer.enabled where the renderer sits elsewhere than the root)
    /// <summary>
    /// Any kind other than KindObjects is read as KindAnim on receipt.
    /// </summary>
    private const byte KindAnim = 1;    // animator parameters (bool/int) + current state

    private const float Interval = 0.25f;
    /// <summary>
    /// Larger lists are split: 250 entries go as 120, 120 and 10.
    /// </summary>
    private const int PerPacket = 120;  // parts per packet

    private static float _timer;

    // Counters for the test dump.
    private static int _sentParts, _sentParams, _applied, _missing;
    private static float _pendingTimer;

    /// <summary>What is shown on the host: the puppet mirrors it from the live state.</summary>
    private sealed class HostBoss
    {
        public Entity Entity;
        public Animator Animator;
        public readonly List<(Transform part, string path, bool last)> Parts = new();
        public readonly List<(Renderer renderer, string path, bool last)> Renderers = new();
        /// <summary>Last values read from the animator, by parameter hash.</summary>
        public readonly Dictionary<int, (bool isInt, int value)> Params = new();
        public int StateHash;
    }

    private static readonly Dictionary<ushort, HostBoss> Hosted = new();

    /// <summary>
    /// Client side: the puppet may be spawned a few frames later than the first packet - what arrived earlier waits here
    /// and is retried once a second.
    /// </summary>
    private static readonly Dictionary<ushort, List<(string path, bool last)>> PendingObjects = new();
    private static readonly Dictionary<ushort, List<(int hash, bool isInt, int value)>> PendingAnim = new();

    public static void Tick(float dt)
    {
        try
        {
            if (NetworkManager.Role == NetRole.Host)
            {
                HostTick(dt);
            }
            else if (NetworkManager.Role == NetRole.Client)
            {
                ClientTick(dt);
            }
            else if (Hosted.Count + PendingObjects.Count + PendingAnim.Count > 0)
            {
                // Neither host nor client: state of a past session is dropped once.
                Reset();
            }
        }
        catch (Exception ex) { Plugin.StaticLog.LogError($"[SoulstoneCoop][bossvis] {ex}"); _timer = Interval * 8; /* back off after a failure, without a storm */ }
    }

    /// <summary>Drops all host and client state.</summary>
    internal static void Reset()
    {
        Hosted.Clear();
        PendingObjects.Clear();
        PendingAnim.Clear();
    }

    // ========================================================== Host side ==========================================================

    /// <summary>
    /// Every Interval while a peer is connected: watches each tracked live boss, sends a newly watched one in full and
    /// afterwards only the parts, renderers, animator params and state that changed; bosses that are gone are dropped.
    /// </summary>
    private static void HostTick(float dt)
    {
        _timer -= dt;
        if (_timer > 0f) return;
        _timer = Interval;
        if (!NetworkManager.HasPeer) return;

        // Dropped first, so a net id handed to another entity is watched afresh below.
        List<ushort> gone = null;
        foreach (var kv in Hosted)
        {
            Entity live = HostEnemySync.EntityOf(kv.Key);
            if (live == null || kv.Value.Entity == null || live.Pointer != kv.Value.Entity.Pointer) (gone ??= new List<ushort>()).Add(kv.Key);
        }
        if (gone != null) foreach (ushort id in gone) Hosted.Remove(id);

        foreach (HostEnemySync.Tracked t in HostEnemySync.AllTracked)
        {
            if (!t.IsBoss || t.DiedSent || HostEnemySync.EntityOf(t.NetId) == null) continue;
            if (!Hosted.TryGetValue(t.NetId, out HostBoss b))
            {
                Hosted[t.NetId] = b = Build(t.Entity);
                // The client's puppet starts from the prefab's look, so a new boss goes out whole. Its StateHash is
                // still 0, so its current state follows below.
                SendAll(t.NetId, b, 255);
            }

            List<(string path, bool last)> changed = new();
            for (int i = 0; i < b.Parts.Count; i++)
            {
                var p = b.Parts[i];
                if (p.part == null) continue;
                bool on = p.part.gameObject.activeSelf;
                if (on == p.last) continue;
                b.Parts[i] = (p.part, p.path, on);
                changed.Add((p.path, on));
            }
            for (int i = 0; i < b.Renderers.Count; i++)
            {
                var r = b.Renderers[i];
                if (r.renderer == null) continue;
                bool on = r.renderer.enabled;
                if (on == r.last) continue;
                b.Renderers[i] = (r.renderer, r.path, on);
                changed.Add((r.path, on));
            }
            if (changed.Count > 0) SendObjects(t.NetId, changed, 255);

            var ps = ReadParams(b, true);
            int state = StateOf(b);
            if (state != 0 && state != b.StateHash) ps.Add((StateKey, true, state));
            b.StateHash = state;
            if (ps.Count > 0) SendAnim(t.NetId, ps, 255);
        }
    }

    private static HostBoss Build(Entity e)
    {
        HostBoss h = new() { Entity = e };
        Transform root = e.transform;
        // Objects: every child transform except clones (skipped by name).
        foreach (Transform t in e.GetComponentsInChildren<Transform>(true))
        {
            // The root is not a part; its renderer is still covered below with an empty path.
            if (t == null || t == root || t.name.Contains("(Clone)")) continue;
            string p = PathOf(t, root);
            if (p == null) continue;
            h.Parts.Add((t, p, t.gameObject.activeSelf));
        }
        foreach (Renderer r in e.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r.transform.name.Contains("(Clone)")) continue;
            string owner = r.transform == root ? "" : PathOf(r.transform, root);
            if (owner == null) continue;
            // The "r:" prefix keeps renderer entries apart from part paths, which hold only digits
            // and slashes, in one list.
            h.Renderers.Add((r, "r:" + owner, r.enabled));
        }
        h.Animator = e.GetComponentInChildren<Animator>(true);
        // Seeds Params with every value; if the animator cannot be read, it is left unsynced for
        // this boss.
        try { ReadParams(h, false); }
        catch (Exception ex) { h.Animator = null; Plugin.StaticLog.LogWarning($"[SoulstoneCoop][bossvis] Host: animator of '{e.gameObject.name}': {ex.Message}"); }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][bossvis] Host: watching '{e.gameObject.name}' ({h.Parts.Count} parts, {h.Renderers.Count} renderers, {h.Params.Count} animator params).");
        return h;
    }

    /// <summary>
    /// Sibling indices from the root down, e.g. "0/3/1" for
    /// root.GetChild(0).GetChild(3).GetChild(1). Host and puppet need the same child order. Null
    /// when any ancestor below the root is a clone; empty for the root itself.
    /// </summary>
    private static string PathOf(Transform tr, Transform root)
    {
        List<int> idx = new();
        for (Transform t = tr; t != null && t != root; t = t.parent)
        {
            if (t.name.Contains("(Clone)")) return null;
            idx.Add(t.GetSiblingIndex());
        }
        // Collected leaf first; reversed to root first.
        idx.Reverse();
        return string.Join("/", idx);
    }

    private static int StateOf(HostBoss b)
    {
        Animator a = b.Animator;
        if (a == null || !a.isActiveAndEnabled || a.runtimeAnimatorController == null) return 0;
        // Only layer 0 is mirrored; 0 stands for no readable state.
        try { AnimatorStateInfo info = a.GetCurrentAnimatorStateInfo(0); return info.fullPathHash; }
        catch { return 0; }
    }

    private static List<(int hash, bool isInt, int value)> ReadParams(HostBoss b, bool onlyChanged)
    {
        List<(int, bool, int)> list = new();
        Animator a = b.Animator;
        if (a == null || !a.isActiveAndEnabled || a.runtimeAnimatorController == null) return list;
        for (int i = 0; i < a.parameterCount; i++)
        {
            AnimatorControllerParameter p = a.GetParameter(i);
            bool isInt; int value;
            if (p.type == AnimatorControllerParameterType.Bool) { isInt = false; value = a.GetBool(p.nameHash) ? 1 : 0; }
            else if (p.type == AnimatorControllerParameterType.Int) { isInt = true; value = a.GetInteger(p.nameHash); }
            else continue; // triggers and floats are not synced
            // Params is updated on every read, so the next comparison runs against the latest
            // value.
            if (onlyChanged && b.Params.TryGetValue(p.nameHash, out var old) && old.value == value) continue;
            b.Params[p.nameHash] = (isInt, value);
            list.Add((p.nameHash, isInt, value));
        }
        return list;
    }

    /// <summary>Sends the full state of every watched boss to one client.</summary>
    internal static void ResendTo(byte slot)
    {
        if (NetworkManager.Role != NetRole.Host) return;
        foreach (var kv in Hosted) SendAll(kv.Key, kv.Value, slot);
    }

    private static void SendAll(ushort netId, HostBoss b, byte to)
    {
        List<(string path, bool last)> objs = new();
        // Live values, not the ones captured in Build; destroyed parts are left out.
        foreach (var p in b.Parts) if (p.part != null) objs.Add((p.path, p.part.gameObject.activeSelf));
        foreach (var p in b.Renderers) if (p.renderer != null) objs.Add((p.path, p.renderer.enabled));
        SendObjects(netId, objs, to);
        List<(int, bool, int)> ps = new(b.Params.Count);
        // From the cache of the last read; the animator is not read again here.
        foreach (var kv in b.Params) ps.Add((kv.Key, kv.Value.isInt, kv.Value.value));
        if (ps.Count > 0) SendAnim(netId, ps, to);
    }

    private static void SendObjects(ushort netId, List<(string path, bool last)> parts, byte to)
    {
        for (int off = 0; off < parts.Count; off += PerPacket)
        {
            int n = Math.Min(PerPacket, parts.Count - off);
            NetDataWriter w = Header(netId, KindObjects, n);
            for (int i = 0; i < n; i++) { w.Put(parts[off + i].path); w.Put(parts[off + i].last); }
            Send(w, to);
        }
        // Counts entries, not packets.
        _sentParts += parts.Count;
    }

    private static void SendAnim(ushort netId, List<(int hash, bool isInt, int value)> ps, byte to)
    {
        NetDataWriter w = Header(netId, KindAnim, ps.Count);
        foreach (var (hash, isInt, value) in ps) { w.Put(hash); w.Put(isInt ? (byte)1 : (byte)0); w.Put(value); }
        Send(w, to);
        _sentParams += ps.Count;
    }

    /// <summary>Parameter hash whose value is the current state hash instead of a parameter.</summary>
    private const int StateKey = int.MinValue;

    private static NetDataWriter Header(ushort netId, byte kind, int n)
    {
        NetDataWriter w = new();
        w.Put((byte)138);
        w.Put(netId);
        w.Put(kind);
        w.Put((ushort)n);
        return w;
    }

    private static void Send(NetDataWriter w, byte to)
    {
        // 255 means every peer.
        if (to != 255) NetworkManager.SendTo(to, w, DeliveryMethod.ReliableOrdered);
        else NetworkManager.Send(w, DeliveryMethod.ReliableOrdered);
    }

    // ========================================================== Client side ==========================================================

    public static void OnBossVisual(NetDataReader r)
    {
        ushort netId = r.GetUShort();
        byte kind = r.GetByte();
        int n = r.GetUShort();
        if (kind == KindObjects)
        {
            List<(string path, bool last)> list = new(n);
            for (int i = 0; i < n; i++) list.Add((r.GetString(), r.GetBool()));
            // The entries are read before the role check, so the whole payload is consumed either
            // way.
            if (!CoopRole.IsClientSide) return;
            // False only when the puppet does not exist yet.
            if (!ApplyObjects(netId, list))
            {
                if (!PendingObjects.TryGetValue(netId, out var acc)) PendingObjects[netId] = acc = new List<(string, bool)>();
                acc.AddRange(list); // overrides per path, in wire order
            }
        }
        else
        {
            List<(int hash, bool isInt, int value)> list = new(n);
            for (int i = 0; i < n; i++) list.Add((r.GetInt(), r.GetByte() != 0, r.GetInt()));
            if (!CoopRole.IsClientSide) return;
            if (!ApplyAnim(netId, list))
            {
                if (!PendingAnim.TryGetValue(netId, out var acc)) PendingAnim[netId] = acc = new List<(int, bool, int)>();
                // Appended in wire order, so a later value for the same hash is set last and wins.
                acc.AddRange(list);
            }
        }
    }

    private static void ClientTick(float dt)
    {
        if (PendingObjects.Count + PendingAnim.Count == 0) return;
        _pendingTimer -= dt;
        if (_pendingTimer > 0f) return;
        // Retried at most once a second; the countdown runs only while something waits.
        _pendingTimer = 1f;
        // Keys are copied because entries are removed while looping.
        foreach (ushort id in new List<ushort>(PendingObjects.Keys))
            if (ApplyObjects(id, PendingObjects[id])) PendingObjects.Remove(id);
        foreach (ushort id in new List<ushort>(PendingAnim.Keys))
            if (ApplyAnim(id, PendingAnim[id])) PendingAnim.Remove(id);
    }

    private static bool ApplyObjects(ushort netId, List<(string path, bool last)> list)
    {
        Entity e = ClientPuppets.TryGetPuppetEntity(netId);
        if (e == null) return false;
        Transform root = e.transform;
        int changedN = 0, missing = 0;
        foreach (var (path, last) in list)
        {
            bool isRenderer = path.StartsWith("r:");
            Transform t = Resolve(root, isRenderer ? path.Substring(2) : path);
            // A missing part is counted and skipped; the list still counts as applied and is not
            // retried.
            if (t == null) { missing++; continue; }
            if (isRenderer)
            {
                // Only the renderer's own switch is touched - never its GameObject.
                Renderer r = t.GetComponent<Renderer>();
                if (r == null) { missing++; continue; }
                if (r.enabled != last) { r.enabled = last; changedN++; }
            }
            else if (t.gameObject.activeSelf != last) { t.gameObject.SetActive(last); changedN++; }
        }
        _applied += changedN; _missing += missing;
        if (changedN > 0 || missing > 0)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][bossvis] Client: '{e.gameObject.name}' #{netId}: {changedN} part(s) switched, {missing} not found ({list.Count} sent).");
        return true;
    }

    /// <summary>Down a path of sibling indices the way the host wrote it; an empty path is the root itself.</summary>
    private static Transform Resolve(Transform root, string path)
    {
        Transform cur = root;
        if (path.Length == 0) return cur;
        foreach (string part in path.Split('/'))
        {
            // A non-numeric or out-of-range index resolves to nothing, which the caller counts as
            // missing.
            if (!int.TryParse(part, out int idx) || idx < 0 || idx >= cur.childCount) return null;
            cur = cur.GetChild(idx);
        }
        return cur;
    }

    private static bool ApplyAnim(ushort netId, List<(int hash, bool isInt, int value)> list)
    {
        Entity e = ClientPuppets.TryGetPuppetEntity(netId);
        if (e == null) return false;
        Animator a = e.GetComponentInChildren<Animator>(true);
        if (a == null || a.runtimeAnimatorController == null) return true; // nothing to set, but no retrying either
        foreach (var (hash, isInt, value) in list)
        {
            if (hash == StateKey)
            {
                // Cross-fades over 0.1 s only when the state differs and exists on layer 0; an
                // inactive animator keeps its state.
                if (a.isActiveAndEnabled && a.GetCurrentAnimatorStateInfo(0).fullPathHash != value && a.HasState(0, value))
                    a.CrossFade(value, 0.1f, 0);
                continue;
            }
            // Bools travel as 0 or 1.
            if (isInt) a.SetInteger(hash, value); else a.SetBool(hash, value != 0);
        }
        return true;
    }

    internal static string TestInfo() =>
        $"hosted={Hosted.Count} ({string.Join(",", System.Linq.Enumerable.Select(Hosted, kv => $"#{kv.Key}:{kv.Value.Parts.Count}p/{kv.Value.Params.Count}a"))}) sentParts={_sentParts} sentParams={_sentParams} applied={_applied} missing={_missing} pending={PendingObjects.Count}/{PendingAnim.Count}";
}
