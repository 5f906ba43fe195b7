using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Online;

/// <summary>
/// Keeps the map tasks the same on the whole team.
///
/// The host sends every task it starts, and when it is activated, completed
/// or cancelled. A guest makes no tasks of its own during a match: it loads a
/// copy of each of the host's tasks at the host's place and follows what the
/// host's task does.
/// </summary>
internal static class NetTasks
{
    internal const byte MsgTask = 37;

    private const byte KindStart = 0, KindTriggered = 1,
        KindDone = 2, KindCancel = 3;

    private static readonly Dictionary<nint, ushort> _hostIds = new Dictionary<nint, ushort>();

    internal const byte KindProgress = 4;

    private static int _missLogged;
    private static ushort _next;
    private static bool _applying;
    private static int _queuedCount;
    private static int _appliedCount;
    private static string _loadingAddress;

    internal static bool TryHostId(MapTask t, out ushort id)
    {
        id = 0;
        if (t == null)
            return false;

        if (_hostIds.TryGetValue(t.Pointer, out id))
            return true;
        // A task not known by its object is looked up by its place among the
        // active ones, ignoring height.
        try
        {
            Vector3 at = t.transform.position;
            foreach (KeyValuePair<ushort, byte[]> other in _active)
            {
                byte[] b = other.Value;
                Vector3 where = new Vector3(BitConverter.ToSingle(b, 4),
                    BitConverter.ToSingle(b, 8), BitConverter.ToSingle(b, 12));
                Vector3 d = where - at;
                d.y = 0;
                // Only x and z are compared. A task within 2 units, a squared distance of 4,
                // counts as the same one.
                if (d.sqrMagnitude <= 2f * 2f)
                {
                    id = other.Key;
                    // The match is stored by pointer, so later events for this task find it at
                    // once.
                    _hostIds[t.Pointer] = id;   // and do not compare again
                    Plugin.Log.LogInfo($"[Tasks] task '{t.name}' at {at.x:0},{at.z:0} " +
                        $"was not known by its object ({_hostIds.Count - 1} known): it is task " +
                        $"#{id} by its place.");
                    return true;
                }
            }
            // Only the first few misses of a map go to the log.
            if (_missLogged++ < 5)
                Plugin.Log.LogInfo($"[Tasks] task '{t.name}' at {at.x:0},{at.z:0} not known by " +
                    $"its object or place ({_hostIds.Count} known, {_active.Count} active): " +
                    "nothing sent for it.");
        }
        catch
        {
        }
        return false;
    }

    /// <summary>Throws away what was learned about the last map's tasks, the
    /// first time one is handled on a map that is not the one it was learned
    /// from.</summary>
    private static void Stamp()
    {
        // Scene handles tell apart two loads of the same scene, which names do not.
        int now = SceneManager.GetActiveScene().handle;
        if (now == _scene)
            return;
        _scene = now;
        _hostIds.Clear();
        _next = 0;
        _sentActive.Clear();
        _pending.Clear();
        _copies.Clear();
        _active.Clear();
        _requested.Clear();
    }

    // ===================================================== map load

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void NewMatch()
    {
        // A match on the same map keeps the tasks already known.
        int now = SceneManager.GetActiveScene().handle;
        if (now == _scene)
        {
            Plugin.Log.LogInfo($"[Tasks] match start on the same map: {_hostIds.Count + _copies.Count} task(s) kept.");
            return;
        }

        // Unlike Stamp, this also drops pending loads and queued messages, and resets the miss
        // counter.
        _scene = now;
        _hostIds.Clear();
        _next = 0;
        _sentActive.Clear();
        _missLogged = 0;            // per map: its first misses are worth seeing
        _pending.Clear();
        _copies.Clear();
        _active.Clear();
        _requested.Clear();
        _loading.Clear();
        _waiting.Clear();
        if (_queued.Count > 0)
            Plugin.Log.LogInfo($"[Tasks] {_queued.Count} queued task message(s) of the last map " +
                "dropped: the host resends this map's.");
        _queued.Clear();
    }

    /// <summary>Puts the host's active tasks back in front of a guest that has
    /// just joined a match already under way, so that tasks started before it
    /// came exist on its machine too.</summary>
    internal static void ResendTo(ulong guest)
    {
        if (!OnlineSession.IsHost || _active.Count == 0)
            return;
        foreach (byte[] b in _active.Values)
            OnlineSession.SendTo(guest, b, true);
        NetTaskGoals.ResendScoresTo(guest);
        Plugin.Log.LogInfo($"[Tasks] resent {_active.Count} active task(s) to {OnlineSession.Name(guest)}.");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerMapTaskSpawnerComponent), "Setup")]
    private static void SpawnerReady()
    {
        Flush();
    }

    private static void Flush()
    {
        if (!OnlineSession.IsGuest || _queued.Count == 0 || !CoopInput.InMatch())
            return;
        if (UnityEngine.Object.FindObjectOfType<GameManagerMapTaskSpawnerComponent>() == null)
            return;
        // Apply may put a message back in _queued when the spawner is missing, so the list is
        // copied and cleared first; looping over _queued itself would change it mid-loop.
        List<byte[]> from = new List<byte[]>(_queued);
        _queued.Clear();
        int before = _appliedCount;
        foreach (byte[] b in from)
            Apply(b);
        Plugin.Log.LogInfo($"[Tasks] queued {_queuedCount}, " +
            $"applied {_appliedCount} so far ({_appliedCount - before} now).");
    }

    /// <summary>
    /// A lobby with only one member counts as offline, so nothing is sent or blocked.
    /// </summary>
    private static bool Online => OnlineSession.InLobby &&
        OnlineSession.Members.Count >= 2 && CoopInput.InMatch();

    // On a guest in an online match the spawner makes no tasks of its own:
    // they all come from the host.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameManagerMapTaskSpawnerComponent), nameof(GameManagerMapTaskSpawnerComponent.GetNewTask))]
    private static bool NoOwnTasksOnGuest() => !(OnlineSession.IsGuest && Online);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MapTask), nameof(MapTask.StartTaskAtPosition))]
    private static void AtHostPlace(MapTask __instance, ref Vector3 position, ref Quaternion rotation)
    {
        if (!OnlineSession.IsGuest || _pending.Count == 0)
            return;
        // When _pending has entries, the next task started here takes the oldest entry's place,
        // yaw and host id.
        var (id, pos, y) = _pending.Dequeue();
        position = pos;
        rotation = Quaternion.Euler(0, y, 0);
        _copies[id] = __instance;
        Plugin.Log.LogInfo($"[Tasks] host's task #{id} '{__instance.name}' made here at " +
            $"{pos.x:0},{pos.z:0}.");
    }

    // The address of the task the game's own loader is working on, kept while
    // its step runs so that a task started there can be sent with it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameManagerMapTaskSpawnerComponent._SpawnTask_d__17), nameof(GameManagerMapTaskSpawnerComponent._SpawnTask_d__17.MoveNext))]
    private static void LoadingTask(GameManagerMapTaskSpawnerComponent._SpawnTask_d__17 __instance)
    {
        // Only valid while this step runs. A task started from inside MoveNext sees it in Started;
        // one started anywhere else finds null.
        try { _loadingAddress = __instance.taskAddress; }
        catch { _loadingAddress = null; }
    }

    /// <summary>
    /// A finalizer runs even when MoveNext throws, so the address never leaks into a later task.
    /// Returning the exception unchanged lets it propagate as before.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(GameManagerMapTaskSpawnerComponent._SpawnTask_d__17), nameof(GameManagerMapTaskSpawnerComponent._SpawnTask_d__17.MoveNext))]
    private static Exception LoadedTask(Exception __exception)
    {
        _loadingAddress = null;
        return __exception;
    }

    /// <summary>Logs, on a guest, whether a task just started carries a
    /// trigger object, whether it is active, and where.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MapTask), nameof(MapTask.StartTaskAtPosition))]
    private static void GuestAltarState(MapTask __instance)
    {
        if (!OnlineSession.IsGuest || !Online || __instance == null)
            return;
        try
        {
            InteractableTriggerObject tr = __instance._taskTriggerObjectInstance;
            Plugin.Log.LogInfo($"[Tasks] altar here for '{__instance.name}': " +
                (tr == null ? "none" : $"'{tr.name}' on {tr.gameObject.activeInHierarchy} at {tr.transform.position.x:0},{tr.transform.position.z:0}") + ".");
        }
        catch { }
    }

    // ===================================================== task events

    // Started tasks carry their address, the one the game's own loader read
    // it from, and a guest loads it back from Resources.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MapTask), nameof(MapTask.StartTaskAtPosition))]
    private static void Started(MapTask __instance, Vector3 position, Quaternion rotation)
    {
        try
        {
            if (!OnlineSession.IsHost || !Online || __instance == null)
                return;
            string address = _loadingAddress;
            if (string.IsNullOrEmpty(address))
            {
                Plugin.Log.LogInfo($"[Tasks] task '{__instance.name}' started outside the task loader: not sent.");
                return;
            }
            // Stamp comes before the id is drawn, so on a new map ids restart at 1. _next is a
            // ushort: after 65535 it wraps to 0.
            Stamp();
            ushort id = ++_next;
            _hostIds[__instance.Pointer] = id;
            byte[] name = System.Text.Encoding.UTF8.GetBytes(address);
            // Message layout: byte 0 the message type, byte 1 the kind, bytes 2-3 the id, 4-15 the
            // position x, y, z as floats, 16-19 the yaw in degrees, then the address in UTF-8. A
            // 10-byte address gives a 30-byte message.
            byte[] m = new byte[20 + name.Length];
            m[0] = MsgTask; m[1] = KindStart;
            BitConverter.TryWriteBytes(new Span<byte>(m, 2, 2), id);
            BitConverter.TryWriteBytes(new Span<byte>(m, 4, 4), position.x);
            BitConverter.TryWriteBytes(new Span<byte>(m, 8, 4), position.y);
            BitConverter.TryWriteBytes(new Span<byte>(m, 12, 4), position.z);
            BitConverter.TryWriteBytes(new Span<byte>(m, 16, 4), rotation.eulerAngles.y);
            Array.Copy(name, 0, m, 20, name.Length);
            // The whole start message is kept so ResendTo can send exactly the same bytes to a
            // guest who joins late.
            _active[id] = m;
            OnlineSession.SendGuests(m, true);
            Plugin.Log.LogInfo($"[Tasks] task #{id} '{address}' at {position.x:0},{position.z:0}: sent to the guests.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Tasks] " + e.Message);
        }
    }

    private static void SendKind(MapTask t, byte kind, string what)
    {
        try
        {
            if (!OnlineSession.IsHost || !Online || t == null ||
                !TryHostId(t, out ushort id))
                return;
            // A task that has been told the end is not held any longer:
            // whatever the host does with it after that must not start it
            // again on a guest's machine.
            if (kind != KindTriggered)
            {
                _hostIds.Remove(t.Pointer);
                _active.Remove(id);
                _sentActive.Remove(id);
            }
            else if (!_sentActive.Add(id))
            {
                // _sentActive holds ids whose activation was sent. It is cleared when the task
                // ends or the map changes.
                return;   // activation is sent once per task
            }
            byte[] m = new byte[] { MsgTask, kind, 0, 0 };
            BitConverter.TryWriteBytes(new Span<byte>(m, 2, 2), id);
            OnlineSession.SendGuests(m, true);
            Plugin.Log.LogInfo($"[Tasks] task #{id} {what}: sent to the guests.");
        }
        catch { }
    }

    // Lets other code report that one of the host's tasks was activated.
    internal static void HostActivated(MapTask t) => SendKind(t, KindTriggered, "activated (its barrier is up)");

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MapTask), nameof(MapTask.OnTriggerInteracted))]
    private static bool Interacted(MapTask __instance)
    {
        // While Apply drives a copy, _applying lets the game's own trigger handling run. SendKind
        // then does nothing, because this side is not the host.
        if (OnlineSession.IsGuest && Online && !_applying)
            return false;   // the guest's own triggers never speak for it
        SendKind(__instance, KindTriggered, "activated");
        return true;        // the host's task carries on as if nothing happened
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MapTask), nameof(MapTask.CompleteTask))]
    private static void Completed(MapTask __instance) => SendKind(__instance, KindDone, "completed");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MapTask), nameof(MapTask.CancelTask))]
    private static void Cancelled(MapTask __instance) => SendKind(__instance, KindCancel, "cancelled");

    // ===================================================== applying, on a guest

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), "Update")]
    private static void MakeLoaded()
    {
        if (_loading.Count == 0)
            return;
        // RemoveAt with i-- keeps the loop from skipping the next entry. A null request counts as
        // done.
        for (int i = 0; i < _loading.Count; i++)
        {
            var (id, pos, y, address, r) = _loading[i];
            if (r != null && !r.isDone)
                continue;
            _loading.RemoveAt(i--);
            List<byte[]> later = _waiting.FindAll(w => BitConverter.ToUInt16(w, 2) == id);
            _waiting.RemoveAll(w => BitConverter.ToUInt16(w, 2) == id);
            try
            {
                // The entry is already removed, so a load that finishes outside a match is
                // dropped. Its id stays in _requested.
                if (!CoopInput.InMatch())
                    continue;
                GameObject prefab = r?.asset?.TryCast<GameObject>();
                if (prefab == null)
                {
                    // Not in Resources here: this map's own task loader makes it from the same
                    // address, and AtHostPlace puts it at the host's place.
                    var spawner = UnityEngine.Object.FindObjectOfType<GameManagerMapTaskSpawnerComponent>();
                    if (spawner == null)
                    {
                        Plugin.Log.LogInfo($"[Tasks] host's task #{id}: '{address}' not found here.");
                        continue;
                    }
                    _pending.Enqueue((id, pos, y));
                    spawner.StartCoroutine(spawner.SpawnTask(address));
                    Plugin.Log.LogInfo($"[Tasks] host's task #{id}: '{address}' not in Resources here: this map's task loader makes it.");
                    continue;
                }
                GameObject go = UnityEngine.Object.Instantiate(prefab);
                MapTask copy = go.GetComponent<MapTask>() ??
                    go.GetComponentInChildren<MapTask>(true);
                if (copy == null)
                {
                    UnityEngine.Object.Destroy(go);
                    Plugin.Log.LogInfo($"[Tasks] host's task #{id}: '{address}' has no task here.");
                    continue;
                }
                // The copy is stored before it is started, so progress or end messages handled
                // during its start can find it.
                _copies[id] = copy;
                copy.Setup();
                copy.StartTaskAtPosition(pos, Quaternion.Euler(0, y, 0));
                Plugin.Log.LogInfo($"[Tasks] host's task #{id} '{copy.name}' made here at " +
                    $"{pos.x:0},{pos.z:0}.");
                NetTaskGoals.TaskMade(id, copy);
                foreach (byte[] w in later)
                    Apply(w);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Tasks] host's task #{id}: {e.Message}");
            }
        }
    }

    internal static void Receive(byte[] b)
    {
        // Four bytes are the least any kind needs: the type, the kind and the id.
        if (!OnlineSession.IsGuest || b.Length < 4)
            return;
        ushort id = BitConverter.ToUInt16(b, 2);
        if (!CoopInput.InMatch() ||
            UnityEngine.Object.FindObjectOfType<GameManagerMapTaskSpawnerComponent>() == null)
        {
            // Not in a match yet, or this map has not set its task spawner up
            // yet: started tasks are kept until the spawner is ready.
            if (b[1] == KindStart)
            {
                _queued.Add(b);
                _queuedCount++;
                Plugin.Log.LogInfo($"[Tasks] host's task #{id} kept until this map's " +
                    $"task spawner is ready (queued {_queuedCount}).");
            }
            else if (b[1] == KindDone || b[1] == KindCancel)
            {
                // Told the end before its turn came round on this machine:
                // being read later would start it here again, after the host
                // has already finished it there.
                _queued.RemoveAll(q => q.Length >= 4 && BitConverter.ToUInt16(q, 2) == id);
            }
            else if (b[1] == KindProgress)
            {
                NetTaskGoals.KeepScore(id, b);
            }
            else if (b[1] == KindTriggered)
            {
                NetTaskGoals.KeepActivation(id);
            }
            return;
        }
        Apply(b);
    }

    private static void Apply(byte[] b)
    {
        ushort id = BitConverter.ToUInt16(b, 2);
        try
        {
            if (b[1] == KindStart && b.Length > 20)
            {
                Stamp();
                // A repeated start for the same id, for example from ResendTo, makes no second
                // copy.
                if (!_requested.Add(id))
                    return;   // a copy already made here, or one being loaded
                Vector3 pos = new Vector3(BitConverter.ToSingle(b, 4),
                    BitConverter.ToSingle(b, 8), BitConverter.ToSingle(b, 12));
                string address = System.Text.Encoding.UTF8.GetString(b, 20, b.Length - 20);
                if (UnityEngine.Object.FindObjectOfType<GameManagerMapTaskSpawnerComponent>() == null)
                {
                    // This map's tasks are not set up yet: keep it for later.
                    _requested.Remove(id);
                    _queued.Add(b);
                    return;
                }
                float y = BitConverter.ToSingle(b, 16);
                ResourceRequest ar = Resources.LoadAsync<GameObject>(address);
                _loading.Add((id, pos, y, address, ar));
                // _appliedCount counts load requests, not copies made. A load can still fail in
                // MakeLoaded.
                _appliedCount++;
                return;
            }
            // WasCollected means the managed wrapper's game object is gone.
            if (!_copies.TryGetValue(id, out MapTask copy) || copy == null ||
                copy.WasCollected)
            {
                if ((b[1] == KindDone || b[1] == KindCancel) && _loading.Exists(l => l.id == id))
                {
                    _waiting.Add(b);   // its copy is still loading: applied once made
                    return;
                }
                if (b[1] == KindProgress)
                    NetTaskGoals.KeepScore(id, b);   // gone: let the copy be kept
                else if (b[1] == KindTriggered)
                    NetTaskGoals.KeepActivation(id);   // the copy is still loading: applied once made
                return;    // the guest reset or left this map since
            }
            // Set so that Interacted lets game calls made from here through on a guest. It is
            // reset in the finally block even when they throw.
            _applying = true;
            try
            {
                if (b[1] == KindDone)
                {
                    // The copy is removed before the game call, so a repeated end message, or a
                    // game call that throws, does not act on it twice.
                    _copies.Remove(id);
                    NetTaskGoals.GuestEnded(id, completed: true);
                    copy.CompleteTask();
                    Plugin.Log.LogInfo($"[Tasks] host's task #{id} completed: completed here.");
                }
                else if (b[1] == KindCancel)
                {
                    _copies.Remove(id);
                    NetTaskGoals.GuestEnded(id, completed: false);
                    copy.CancelTask();
                    Plugin.Log.LogInfo($"[Tasks] host's task #{id} cancelled: cancelled here.");
                }
                else if (b[1] == KindProgress)
                {
                    NetTaskGoals.GuestProgress(id, copy, b);
                }
                else
                {
                    Plugin.Log.LogInfo($"[Tasks] host's task #{id} activated on the host.");
                    NetTaskGoals.GuestActivated(id, copy);
                }
            }
            finally
            {
                _applying = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Tasks] host's task #{id}: {e.Message}");
        }
    }

    // The copies made on a guest, by the host's task id.
    private static readonly Dictionary<ushort, MapTask> _copies = new Dictionary<ushort, MapTask>();
    /// <summary>
    /// -1 so the first map seen is treated as a change of map.
    /// </summary>
    private static int _scene = -1;
    private static readonly Queue<(ushort id, Vector3 pos, float y)> _pending
        = new Queue<(ushort id, Vector3 pos, float y)>();
    private static readonly Dictionary<ushort, byte[]> _active = new Dictionary<ushort, byte[]>();
    private static readonly List<byte[]> _queued = new List<byte[]>();
    private static readonly HashSet<ushort> _sentActive = new HashSet<ushort>();
    /// <summary>
    /// An id is added when its load is requested, not when the copy exists.
    /// </summary>
    private static readonly HashSet<ushort> _requested = new HashSet<ushort>();  // made or being loaded here
    private static readonly List<(ushort id, Vector3 pos, float y, string address, ResourceRequest req)> _loading
        = new List<(ushort id, Vector3 pos, float y, string address, ResourceRequest req)>();
    // Messages for copies still loading, applied once the copy is made.
    private static readonly List<byte[]> _waiting = new List<byte[]>();

}
