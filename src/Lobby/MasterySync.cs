/*
 * Keeps a mastery-mode run in step between a host and its clients, using LiteNetLib messages that
 * begin with byte 127 and a kind byte. On the host, Tick calls HostTick each frame. HostTick
 * announces portal firings, including ones it fires for a partner's proxy standing in the portal,
 * sends a full state packet every second or at once on a new cycle, and after the finale sends
 * newly loaded scenes and active-flag changes of watched objects. AfterAdvanceCycle and
 * AfterFinale send the cycle and finale messages. On clients, OnMasteryEvent decodes each kind and
 * applies it locally, and Tick then finishes the host's scene loads and moves the player next to
 * the host. Both roles share the static fields, and the finale baselines and client copies are
 * dropped once no game manager exists.
 */
using System;
using ECM2.Characters;
using HarmonyLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Net;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace SoulstoneCoop.Lobby;

/// <summary>
/// Mastery mode, co-op version. The host announces its portal trigger,
/// cycle advances and the finale. It also sends the scenes it loads, the
/// scene objects it switches on or off, and its objectives, pillars and
/// bosses. Clients apply all of these locally.
/// </summary>
public static partial class MasterySync
{
    /// <summary>
    /// Message kinds written after the 127 prefix and read back by OnMasteryEvent. They form a
    /// separate set from the objective kinds further down, even though the values 0 to 3 overlap.
    /// </summary>
    private const byte KindTrigger = 0;
    private const byte KindState = 1;
    private const byte KindCycle = 2;
    private const byte KindFinale = 3;
    private const byte KindScene = 4;
    private const byte KindLoadScene = 5;
    /// <summary>
    /// Client: names of scenes LoadSceneFromHost has already requested, so a repeated announcement
    /// does not start a second load. ResetClient clears it, and TestLoadScene removes a single
    /// name.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _scenesLoading = new();

    /// <summary>
    /// Host: names of the scenes loaded when the finale started. SendNewScenes adds each new name
    /// as it announces it. Null means nothing is watched: before a finale, after an error, or out
    /// of a run.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>? _scenesBefore;
    /// <summary>
    /// Client: the scene FinishSceneLoad is waiting for, or null. FollowIntoArena also holds back
    /// while this is set and the scene is not yet in.
    /// </summary>
    private static string? _sceneAwaited;
    /// <summary>
    /// The loading-request count taken when the load was asked for; FinishSceneLoad pops screens
    /// only while the count is above it.
    /// </summary>
    private static int _loadingBefore;
    /// <summary>
    /// Unscaled time at which the awaited scene was first seen loaded; 0 means not yet.
    /// </summary>
    private static float _sceneInAt;
    private static readonly System.Collections.Generic.HashSet<string> _sceneSent = new();
    /// <summary>
    /// Host: each phase target with its path and the active flag last sent for it.
    /// </summary>
    private static readonly System.Collections.Generic.List<(UnityEngine.GameObject go, string path, bool active)> _phaseTargets = new();
    /// <summary>
    /// Host: the finale snapshot of active-scene objects with their last sent active flags, or null
    /// when not watching.
    /// </summary>
    private static System.Collections.Generic.List<(UnityEngine.GameObject go, string path, bool active)>? _sceneBefore;
    /// <summary>
    /// _sceneDiffTimer counts down to the next snapshot compare (one second). Once unscaled time
    /// passes _sceneDiffUntil, watching stops. ApplySceneDiff stamps _arenaReadyAt on each packet.
    /// </summary>
    private static float _sceneDiffTimer, _sceneDiffUntil, _arenaReadyAt;
    /// <summary>
    /// Countdown to the next phase-target poll, reset to 0.25 s after each poll.
    /// </summary>
    private static float _phaseTimer;
    /// <summary>
    /// Client cache of SceneObjects for the active scene, tagged with that scene's handle in
    /// _clientObjsScene; it is rebuilt when the handle changes and nulled by ResetClient.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, UnityEngine.GameObject>? _clientObjs;
    private static int _clientObjsScene;

    /// <summary>
    /// Collects the names of every loaded scene, the additive ones included. Scenes sharing a name
    /// collapse into one entry.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> LoadedScenes()
    {
        var s = new System.Collections.Generic.HashSet<string>();
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            s.Add(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name);
        return s;
    }
    /// <summary>
    /// Host: every scene name not yet in the baseline goes out as 127, KindLoadScene, name, path,
    /// sent reliably and in order.
    /// </summary>
    private static void SendNewScenes()
    {
        if (_scenesBefore == null) return;
        foreach (var name in LoadedScenes())
        {
            // HashSet.Add both tests and records the name, so each scene is announced once per
            // baseline.
            if (!_scenesBefore.Add(name)) continue;
            var w = new LiteNetLib.Utils.NetDataWriter();
            w.Put((byte)127); w.Put(KindLoadScene); w.Put(name);
            var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName(name);
            // The path is empty when the scene handle is invalid; the client then falls back to
            // its own guess.
            w.Put(sc.IsValid() ? sc.path ?? "" : "");
            NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Host: scene '{name}' loaded - clients load it too.");
        }
    }
    /// <summary>
    /// Client: loads a scene the host announced, additively, unless it is already loaded or already
    /// requested. The path is used only for the Addressables route.
    /// </summary>
    private static void LoadSceneFromHost(string name, string path = "")
    {
        if (LoadedScenes().Contains(name)) return;
        if (!_scenesLoading.Add(name)) return;
        // Taken before the load starts, so FinishSceneLoad later closes only the loading screens
        // raised after this point.
        _loadingBefore = LoadingScreenManager._loadingRequests;
        // True for scenes in the build settings, which the plain SceneManager can load by name.
        if (UnityEngine.Application.CanStreamedLevelBeLoaded(name))
        {
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                name, UnityEngine.SceneManagement.LoadSceneMode.Additive);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: scene '{name}' requested from the build list.");
        }
        else
        {
            // Not in the build list: load it through Addressables, by the
            // host's path or else under _Scenes/.
            var addr = string.IsNullOrEmpty(path) ? "_Scenes/" + name : path;
            UnityEngine.AddressableAssets.Addressables.LoadSceneAsync(
                addr, UnityEngine.SceneManagement.LoadSceneMode.Additive);
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: Addressables scene '{addr}' requested.");
        }
        // Only the last requested name is awaited; an earlier load still in flight stops being
        // tracked here.
        _sceneAwaited = name;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: loading the host's scene '{name}'.");
    }
    /// <summary>
    /// Client, each tick. It first waits until the awaited scene is valid and loaded, and stamps
    /// _sceneInAt. From then on it closes new loading screens for a little over three seconds, then
    /// clears the wait. Example: the scene comes in at t=10, screens are popped on every tick up to
    /// t=13, and the first tick after that ends the wait.
    /// </summary>
    private static void FinishSceneLoad()
    {
        if (_sceneAwaited == null) return;
        if (_sceneInAt <= 0f)
        {
            var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName(_sceneAwaited);
            if (!sc.IsValid() || !sc.isLoaded) return;
            _sceneInAt = UnityEngine.Time.unscaledTime;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: scene '{_sceneAwaited}' in.");
        }
        // At most five pops per tick. The loop stops as soon as the request count is back at the
        // baseline taken in LoadSceneFromHost.
        for (int i = 0; i < 5 && LoadingScreenManager._loadingRequests > _loadingBefore; i++)
        {
            // Close the loading screens raised since this load was requested.
            LoadingScreenManager.Pop();
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Client: loading screen closed.");
        }
        // The three-second window also catches screens the game raises shortly after the scene is
        // in.
        if (UnityEngine.Time.unscaledTime - _sceneInAt > 3f)
        {
            _sceneAwaited = null;
            _sceneInAt = 0f;
        }
    }
    /// <summary>
    /// Debug command. With no arguments it lists the loaded scenes. Otherwise it forgets the name
    /// in _scenesLoading so the request is not skipped, and loads it with an empty path, so the
    /// build list or _Scenes/name is used.
    /// </summary>
    internal static string TestLoadScene(string[] args)
    {
        if (args.Length == 0) return "scenes: " + string.Join(", ", LoadedScenes());
        _scenesLoading.Remove(args[0]);
        LoadSceneFromHost(args[0]);
        return "loading " + args[0];
    }

    /// <summary>All objects of the active scene by hierarchy path
    /// (name#sibling index). Clones and UI objects are optional. The mod's
    /// own objects are left out.</summary>
    private static System.Collections.Generic.Dictionary<string, UnityEngine.GameObject> SceneObjects(bool clones = false, bool ui = true)
    {
        // Only the active scene counts. Objects in additive scenes are skipped by the handle
        // comparison below.
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        var map = new System.Collections.Generic.Dictionary<string, UnityEngine.GameObject>();
        // FindObjectsOfTypeAll also returns inactive objects, which are needed because a
        // switched-off object must still be found by its path. Assets returned with an invalid
        // scene are filtered out just below.
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (t == null) continue;
            // With ui false, every object carrying a RectTransform is skipped.
            if (!ui && t.TryCast<RectTransform>() != null) continue;
            var go = t.gameObject;
            if (!go.scene.IsValid() || go.scene.handle != scene.handle) continue;
            var p = PathOf(t);
            // A path is dropped when any segment's name contains "(Clone)", that is the object or
            // any ancestor.
            if (!clones && p.Contains("(Clone)")) continue;
            if (p.Contains("SoulstoneCoop")) continue;
            // Sibling indices keep paths distinct within one scene; if two paths still match, the
            // last object found wins.
            map[p] = go;
        }
        return map;
    }
    /// <summary>
    /// Builds root-to-leaf segments of name#siblingIndex. Example: root "Arena" at index 2 with
    /// child "Gate" at index 0 gives "Arena#2/Gate#0". Host and client only match when the sibling
    /// order of their hierarchies is the same.
    /// </summary>
    private static string PathOf(Transform t)
    {
        var chain = new System.Collections.Generic.List<string>();
        for (var p = t; p != null; p = p.parent)
            chain.Add(p.name + "#" + p.GetSiblingIndex());
        chain.Reverse();
        return string.Join("/", chain);
    }
    /// <summary>
    /// Host: records the active flag of every non-clone, non-UI object in the active scene. The
    /// first compare runs a second later, and because _sceneDiffUntil is float.MaxValue, watching
    /// goes on until Tick clears _sceneBefore at the end of the run or an error drops it.
    /// </summary>
    private static void SnapshotScene()
    {
        _sceneBefore = new(); _sceneDiffTimer = 1f;
        _sceneDiffUntil = float.MaxValue;
        foreach (var kv in SceneObjects(false, false))
            _sceneBefore.Add((kv.Value, kv.Key, kv.Value.activeSelf));
        _sceneSent.Clear();
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Host: scene snapshot for the finale ({_sceneBefore.Count} objects).");
    }
    /// <summary>Host: the targets of every SetGameObjectStateAction. They
    /// can lie outside the active scene, so the scene snapshot may not
    /// see them.</summary>
    private static void CollectPhaseTargets()
    {
        // Rebuilt from scratch at each finale.
        _phaseTargets.Clear();
        // A target shared by several actions is listed once, deduplicated by its Pointer.
        var seen = new System.Collections.Generic.HashSet<IntPtr>();
        foreach (var a in Resources.FindObjectsOfTypeAll<SetGameObjectStateAction>())
        {
            if (a == null || a.TargetGameObject == null) continue;
            if (!seen.Add(a.TargetGameObject.Pointer)) continue;
            var go = a.TargetGameObject;
            // Prefab assets have no valid scene and are skipped.
            if (!go.scene.IsValid()) continue;
            // The baseline is the flag at collection time, so only later changes are sent.
            _phaseTargets.Add((go, PathOf(go.transform), go.activeSelf));
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Host: watching {_phaseTargets.Count} phase target(s): " +
            string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(_phaseTargets,
                t => t.go.name + "=" + t.active), 12)));
    }
    /// <summary>
    /// Host: polls the phase targets every 0.25 s; the first call polls at once because _phaseTimer
    /// starts at 0. Destroyed targets are skipped. The stored flag is updated so each change goes
    /// out once. A target switched off and on again between two polls is not reported.
    /// </summary>
    private static void SendPhaseTargets(float dt)
    {
        if (_phaseTargets.Count == 0) return;
        _phaseTimer -= dt;
        if (_phaseTimer > 0f) return;
        _phaseTimer = 0.25f;
        var changes = new System.Collections.Generic.List<(string path, bool active)>();
        for (int i = 0; i < _phaseTargets.Count; i++)
        {
            // last is the flag most recently sent for this target, or its baseline.
            var (go, path, last) = _phaseTargets[i];
            if (go == null) continue;
            if (go.activeSelf == last) continue;
            _phaseTargets[i] = (go, path, go.activeSelf);
            changes.Add((path, go.activeSelf));
        }
        if (changes.Count == 0) return;
        SendScene(changes);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Host: phase targets changed ({changes.Count}): " +
            string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(changes,
                c => System.Linq.Enumerable.Last(c.path.Split('/')) + "=" + c.active), 8)));
    }
    /// <summary>
    /// Splits changes into packets of at most 100: 127, KindScene, a ushort count, then a path
    /// string and a bool for each. Example: 250 changes go out as 100, 100 and 50.
    /// </summary>
    private static void SendScene(System.Collections.Generic.List<(string path, bool active)> changes)
    {
        for (int i = 0; i < changes.Count; i += 100)
        {
            var w = new LiteNetLib.Utils.NetDataWriter();
            w.Put((byte)127); w.Put(KindScene);
            var n = Mathf.Min(100, changes.Count - i);
            w.Put((ushort)n);
            for (int j = 0; j < n; j++)
            {
                w.Put(changes[i + j].path);
                w.Put(changes[i + j].active);
            }
            NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }
    }
    /// <summary>
    /// Host, from HostTick. New scenes and phase targets each run in their own try. A failure drops
    /// that watch (_scenesBefore set to null, or targets cleared), so the same error does not
    /// repeat every frame. Then the finale snapshot is compared once a second.
    /// </summary>
    private static void SendSceneDiff(float dt)
    {
        try { SendNewScenes(); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][mastery] Scenes: {e.Message}"); _scenesBefore = null; }
        try { SendPhaseTargets(dt); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][mastery] Phase targets: {e.Message}"); _phaseTargets.Clear(); }
        if (_sceneBefore == null) return;
        // Past the end time, the snapshot is dropped and watching stops.
        if (Time.unscaledTime > _sceneDiffUntil) { _sceneBefore = null; return; }
        _sceneDiffTimer -= dt;
        if (_sceneDiffTimer > 0f) return;
        _sceneDiffTimer = 1f;
        var changes = new System.Collections.Generic.List<(string path, bool active)>();
        for (int i = 0; i < _sceneBefore.Count; i++)
        {
            var (go, path, last) = _sceneBefore[i];
            if (go == null) continue;
            var now = go.activeSelf;
            if (now == last) continue;
            _sceneBefore[i] = (go, path, now);
            changes.Add((path, now));
        }
        if (changes.Count == 0) return;
        SendScene(changes);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Host: finale scene changes sent ({changes.Count}): " +
            string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(changes,
                c => System.Linq.Enumerable.Last(c.path.Split('/')) + "=" + c.active), 6)));
    }
    /// <summary>
    /// Client: reads the whole change list first, then looks each path up in the cached map of
    /// non-clone objects, UI included. On a miss, or when the cached object has been destroyed, a
    /// wider map that also holds clones is built, at most once per packet. SetActive runs only when
    /// the flag differs, and misses are counted and logged.
    /// </summary>
    private static void ApplySceneDiff(LiteNetLib.Utils.NetDataReader r)
    {
        int n = r.GetUShort();
        var changes = new System.Collections.Generic.List<(string path, bool active)>();
        for (int i = 0; i < n; i++) changes.Add((r.GetString(), r.GetBool()));
        if (NetworkManager.Role != NetRole.Client) return;
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        int h = scene.handle;
        // The cache follows the active scene: a new scene handle forces a rebuild.
        if (_clientObjs == null || _clientObjsScene != h)
        {
            _clientObjs = SceneObjects(false, true);
            _clientObjsScene = h;
        }
        var map = _clientObjs;
        System.Collections.Generic.Dictionary<string, UnityEngine.GameObject>? extended = null;
        int applied = 0, missing = 0;
        foreach (var (path, active) in changes)
        {
            if (!map.TryGetValue(path, out var go) || go == null)
            {
                if (extended == null) extended = SceneObjects(true, true);
                if (!extended.TryGetValue(path, out go))
                {
                    missing++;
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: no '{path}'.");
                    continue;
                }
            }
            // applied counts only real toggles, so packets repeating the current state report 0.
            if (go.activeSelf != active) { go.SetActive(active); applied++; }
        }
        _arenaReadyAt = Time.unscaledTime;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: finale scene changes applied {applied}/{changes.Count} (missing {missing}).");
    }
    /// <summary>The layer of the nearest solid collider below a point. The
    /// local player's own colliders are skipped.</summary>
    private static int _groundLayer = -1;
    /// <summary>
    /// The ray starts 3 units above the point and runs 20 units down, so it covers 3 above to 17
    /// below. Returns -1 when no solid hit remains after filtering.
    /// </summary>
    private static int GroundLayerUnder(Vector3 at)
    {
        var hits = Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down, 20f);
        float best = float.MaxValue; int layer = -1; string name = "-";
        foreach (var h in hits)
        {
            if (h.collider == null || h.collider.isTrigger) continue;
            // A smaller distance along the downward ray means a higher surface, so the top-most
            // ground wins.
            if (h.distance >= best) continue;
            var own = GameState.LocalPlayerEntity;
            if (own != null && h.collider.transform.IsChildOf(own.transform)) continue;
            best = h.distance; layer = h.collider.gameObject.layer; name = h.collider.gameObject.name;
        }
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: ground under {at}: '{name}' layer {layer}.");
        return layer;
    }
    /// <summary>A temporary floor at the host's height for a client that
    /// fell below the arena.</summary>
    private static UnityEngine.GameObject? _floor;
    /// <summary>
    /// Unscaled time of the last pull or floor rescue; 0 means none. It opens the 20-second rescue
    /// window in FollowIntoArena.
    /// </summary>
    private static float _pulledAt;
    private static bool _finaleFromHost;
    /// <summary>
    /// Nonzero while the client follows the host after a finale; set to the time the finale message
    /// arrived.
    /// </summary>
    private static float _finaleUntil;
    private static float _hostStillSince;
    /// <summary>
    /// _hostStill and _hostStillSince track where and since when the host has stood roughly still;
    /// _hostLast is the host position on the previous tick.
    /// </summary>
    private static UnityEngine.Vector3 _hostStill;
    private static UnityEngine.Vector3 _hostLast;
    /// <summary>
    /// Set when the host jumps more than 30 units in one tick; cleared when the pull is decided.
    /// </summary>
    private static bool _followPending;
    private static int _finales;
    /// <summary>
    /// The floor is built once as an invisible 70 by 1 by 70 box collider and only moved on later
    /// calls. Centred 0.5 below the host with half-height 0.5, its top face sits at the host's
    /// height. It takes the measured ground layer when one is known.
    /// </summary>
    private static void MakeFloor(Vector3 host)
    {
        if (_floor == null)
        {
            _floor = new UnityEngine.GameObject("SoulstoneCoop-ArenaFloor");
            var box = _floor.AddComponent<BoxCollider>();
            box.size = new Vector3(70f, 1f, 70f);
        }
        if (_groundLayer >= 0) _floor.layer = _groundLayer;
        _floor.transform.position = new Vector3(host.x, host.y - 0.5f, host.z);
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: fell below the arena - floor made at {_floor.transform.position} (layer {_floor.layer}).");
    }
    /// <summary>
    /// Destroys the floor and zeroes _pulledAt, which also closes the rescue window.
    /// </summary>
    internal static void DropFloor()
    {
        if (_floor != null) UnityEngine.Object.Destroy(_floor);
        _floor = null;
        _pulledAt = 0f;
    }
    /// <summary>
    /// The position of session slot 0's ghost. Vector3.zero stands for unknown, so callers treat a
    /// host at the exact origin as absent.
    /// </summary>
    private static UnityEngine.Vector3 HostPosition()
    {
        var h = CoopSession.Get(0);
        return h != null && h.Ghost != null ? h.Ghost.transform.position : UnityEngine.Vector3.zero;
    }
    /// <summary>Client: after a finale, wait for the host's ghost to jump
    /// far and then settle. If the local player is far from it, teleport
    /// them next to the host.</summary>
    private static void FollowIntoArena()
    {
        // Not following a finale.
        if (_finaleUntil <= 0f) return;
        // Out of a run, following ends and the floor goes.
        if (!GameManagerUtil.HasGameManager) { _finaleUntil = 0f; DropFloor(); return; }
        var host = HostPosition();
        var me = GameState.LocalPlayerEntity;
        if (me == null || host == UnityEngine.Vector3.zero) return;
        // Rescue: within 20 s of a pull, a player more than 4 units below the host gets a floor
        // and is put back beside the host. Each rescue restarts the 20 s window.
        if (_pulledAt > 0f && UnityEngine.Time.unscaledTime - _pulledAt < 20f
            && me.transform.position.y < host.y - 4f)
        {
            // Fell below the host's ground shortly after the pull: put a
            // floor there and stand the player next to the host again.
            MakeFloor(host);
            var drop = host + new UnityEngine.Vector3(1.5f, 0.5f, 0f);
            var dcm = me._character;
            if (dcm != null) dcm.Teleport(drop); else me.transform.position = drop;
            _pulledAt = UnityEngine.Time.unscaledTime;
            return;
        }
        // Horizontal step since the last tick. Example: the host moves from (0,0,0) to (40,0,10),
        // giving a squared step of 1700, above 900, so a follow is armed.
        var step = host - _hostLast;
        step.y = 0f;
        _hostLast = host;
        if (step.sqrMagnitude > 30f * 30f)
        {
            _followPending = true;
            _hostStill = host;
            _hostStillSince = UnityEngine.Time.unscaledTime;
            return;
        }
        // After a jump, wait until the host settles. Moving more than 0.3 units restarts the still
        // timer.
        if (!_followPending) return;
        var drift = host - _hostStill;
        if (drift.sqrMagnitude > 0.3f * 0.3f)
        {
            _hostStill = host;
            _hostStillSince = UnityEngine.Time.unscaledTime;
            return;                               // still moving
        }
        // The host must stay still for at least a second.
        if (UnityEngine.Time.unscaledTime - _hostStillSince < 1f) return;
        // While a host scene is still loading here, wait up to 15 s of host stillness for it
        // before pulling.
        if (_sceneAwaited != null && _sceneInAt <= 0f
            && UnityEngine.Time.unscaledTime - _hostStillSince < 15f) return;
        // One decision per jump: a later pull needs another jump of more than 30 units.
        _followPending = false;
        var d = me.transform.position - host;
        d.y = 0f;
        // Within 15 horizontal units the player is left where they are.
        if (d.sqrMagnitude < 15f * 15f) return;   // already with the host
        // The ground layer is measured once, under the player before the first pull, and used
        // later by MakeFloor.
        if (_groundLayer < 0) _groundLayer = GroundLayerUnder(me.transform.position);
        var target = host + new UnityEngine.Vector3(1.5f, 0.5f, 0f);
        var cm = me._character;
        // Teleports through the character's movement component when present, otherwise moves the
        // transform.
        if (cm != null) cm.Teleport(target); else me.transform.position = target;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: pulled next to the host ({target}).");
        _pulledAt = UnityEngine.Time.unscaledTime;
        // Logs the ground at the target; the returned layer is not stored.
        GroundLayerUnder(target);
    }

    /// <summary>Is any living proxy of a session player inside the portal's
    /// trigger (or within a ring sized to it)?</summary>
    private static float _spawnerMissAt = -10f;
    /// <summary>
    /// Both miss times start at -10, so the first searches are not held back.
    /// </summary>
    private static float _managerMissAt = -10f;
    /// <summary>
    /// The radius is the larger horizontal extent of the trigger bounds when the x extent is above
    /// 0.1, else 2.5. Only horizontal distance counts, and dead or proxy-less remotes are skipped.
    /// Example: extents (3,1,4) give radius 4; a proxy offset (2,_,3) has squared distance 13, at
    /// most 16, so it is inside.
    /// </summary>
    private static bool AnyProxyIn(MasteryBossSpawner sp)
    {
        var trigger = sp.TriggerCollider;
        float radius = 2.5f;
        if (trigger != null)
        {
            var e = trigger.bounds.extents;
            if (e.x > 0.1f) radius = Mathf.Max(e.x, e.z);
        }
        var at = sp.transform.position;
        foreach (var remote in CoopSession.Remotes)
        {
            if (!RemoteProxy.IsAlive(remote.Slot)) continue;
            var proxy = RemoteProxy.ProxyOf(remote.Slot);
            if (proxy == null) continue;
            var d = proxy.transform.position - at;
            d.y = 0f;
            if (d.sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Client end of a run: destroys the pillar copies, lets objectives be built again, forgets
    /// requested scenes and the object cache, and removes the floor. The awaited scene and follow
    /// state are not touched here.
    /// </summary>
    internal static void ResetClient()
    {
        foreach (var c in _pillarCopies)
            if (c != null) UnityEngine.Object.Destroy(c);
        _pillarCopies.Clear();
        _clientObjectives = false;
        _scenesLoading.Clear();
        _clientObjs = null;
        DropFloor();
    }

    /// <summary>Fire the portal locally, once. Mark it triggered, enter its
    /// trigger VFX state and invoke OnPlayerTriggerSpawn.</summary>
    private static void Fire(MasteryBossSpawner sp)
    {
        // Idempotent: a repeated trigger message, or a proxy firing after the portal is already
        // triggered, changes nothing.
        if (sp._triggered) { Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Portal already fired here."); return; }
        sp._triggered = true;
        sp.EnterOnTriggerVFXState();
        sp.OnPlayerTriggerSpawn?.Invoke();
    }

    // ---------------- host -> clients ----------------
    private static void Send(byte kind)
    {
        var w = new NetDataWriter();
        w.Put((byte)127);
        w.Put(kind);
        NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Sends the cycle, kills, match time, main and elimination
    /// objectives, pillars, boss ids, the objectives panel, the main boss
    /// and the combat flag.</summary>
    private static void SendState()
    {
        // Host: ApplyState reads this exact order. Elimination and pillar counts are capped at 16,
        // bosses at 32 and panel items at 12, and each count is one byte. Cycle values above 255
        // wrap in the byte casts, and objective counts above 65535 wrap in the ushort casts.
        var gm = Manager();
        if (gm == null) return;
        var w = new NetDataWriter();
        w.Put((byte)127);
        w.Put(KindState);
        w.Put((byte)gm.CurrentMasteryCycle);
        w.Put((byte)gm.TotalCyclesAmount);
        w.Put((byte)gm._lordsKilled);
        // Match time is 0 when no game stats exist.
        w.Put(GameManagerUtil.GameStats != null ? GameManagerUtil.GameStats.MatchTime : 0f);

        var main = gm.MainObjective;
        w.Put((ushort)(main != null ? main.Current : 0));
        w.Put((ushort)(main != null ? main.Total : 0));

        var elim = gm.EliminationObjectives;
        int ec = elim != null ? Mathf.Min(elim.Count, 16) : 0;
        w.Put((byte)ec);
        for (int i = 0; i < ec; i++)
        {
            var o = elim[i];
            w.Put((ushort)(o != null ? o.Current : 0));
            w.Put((ushort)(o != null ? o.Total : 0));
        }

        var pillars = gm.CreatedMasteryPillarsReference;
        int pc = pillars != null ? Mathf.Min(pillars.Count, 16) : 0;
        w.Put((byte)pc);
        for (int i = 0; i < pc; i++)
        {
            var p = pillars[i];
            var pos = p != null ? p.transform.position : Vector3.zero;
            w.Put(pos.x); w.Put(pos.y); w.Put(pos.z);
            // Hidden is 1 when the pillar is null, destroyed or inactive in the hierarchy.
            w.Put((byte)(p == null || p.Destroyed || !p.gameObject.activeInHierarchy ? 1 : 0));
        }

        var bosses = new System.Collections.Generic.List<ushort>();
        var active = GameManagerUtil.BossEntities;
        if (active != null)
            foreach (var e in active)
                if (e != null && HostEnemySync.TryGetNetId(e, out var id)) bosses.Add(id);
        w.Put((byte)Mathf.Min(bosses.Count, 32));
        for (int i = 0; i < Mathf.Min(bosses.Count, 32); i++) w.Put(bosses[i]);

        // The whole objectives panel.
        WriteObjectives(w);

        // The main boss's network id, 0 if there is none.
        ushort pb = 0;
        if (gm._mainBossEntity != null) HostEnemySync.TryGetNetId(gm._mainBossEntity, out pb);
        // Boss id and combat flag go last, so ApplyState can treat them as optional by checking
        // the remaining bytes. An id of 0 means no boss to bind.
        w.Put(pb);

        // The host's combat flag.
        w.Put(GameManagerUtil.CombatActive);

        NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }

    private static bool _clientObjectives;

    /// <summary>
    /// Client: reads every field in SendState's order before the role and manager checks. The first
    /// two bytes, the host's cycle and cycle total, are discarded. The main boss id and combat flag
    /// are read only when bytes remain, so a packet ending after the panel still parses.
    /// </summary>
    private static void ApplyState(NetDataReader r)
    {
        r.GetByte();
        r.GetByte();
        int cycle = r.GetByte();
        float matchTime = r.GetFloat();
        int mainCur = r.GetUShort();
        int mainTot = r.GetUShort();
        int ec = r.GetByte();
        var eliminations = new System.Collections.Generic.List<(int cur, int total)>();
        for (int i = 0; i < ec; i++)
            eliminations.Add(((int)r.GetUShort(), (int)r.GetUShort()));
        int pc = r.GetByte();
        var pillars = new System.Collections.Generic.List<(Vector3 pos, bool hidden)>();
        for (int i = 0; i < pc; i++)
            pillars.Add((new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()), r.GetByte() != 0));
        var hostBosses = new System.Collections.Generic.HashSet<ushort>();
        int bc = r.GetByte();
        for (int i = 0; i < bc; i++) hostBosses.Add(r.GetUShort());
        var panel = ReadObjectives(r);
        ushort specialBossId = r.AvailableBytes >= 2 ? r.GetUShort() : (ushort)0;
        bool? combat = r.AvailableBytes >= 1 ? r.GetBool() : null;

        if (NetworkManager.Role != NetRole.Client) return;
        if (!GameManagerUtil.HasGameManager) return;
        var gm = Manager();
        if (gm == null) return;

        // The third byte carries the host's _lordsKilled and is written back to the same field.
        gm._lordsKilled = cycle;
        if (GameManagerUtil.GameStats != null) GameManagerUtil.GameStats.MatchTime = matchTime;

        // Once the boss spawn has triggered, build the lords' objectives
        // if this side has none yet, once per session.
        if (gm._bossSpawnTriggered && !_clientObjectives
            && (gm.EliminationObjectives == null || gm.EliminationObjectives.Count == 0))
        {
            // The flag is set before the builder runs, so a builder that throws is logged and not
            // retried this run.
            _clientObjectives = true;
            gm._bossSpawnFinished = true;
            try { gm.CreateLordsObjectivesAfterTrigger(); }
            catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][mastery] Client objectives: {e.Message}"); }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: objectives started ({gm.EliminationObjectives?.Count ?? 0} elimination).");
        }
        var main = gm.MainObjective;
        // A total of 0 means the host has no main objective, and the local one is left alone.
        if (main != null && mainTot > 0) { main.Total = mainTot; main.Current = mainCur; }
        var elim = gm.EliminationObjectives;
        // Objectives are paired by index up to the shorter list; extra entries on either side stay
        // as they are.
        if (elim != null)
            for (int i = 0; i < Mathf.Min(elim.Count, eliminations.Count); i++)
                if (elim[i] != null)
                {
                    elim[i].Total = eliminations[i].total;
                    elim[i].Current = eliminations[i].cur;
                }

        // Bind the host's main boss to its local puppet.
        if (specialBossId != 0)
        {
            // The boss is bound only when none is set or the special-boss info lacks its entity.
            // If the puppet does not exist yet, the next state packet, a second later, tries
            // again.
            if (gm._mainBossEntity == null || SpecialBossMissing(gm))
            {
                var boss = ClientPuppets.TryGetPuppetEntity(specialBossId);
                if (boss != null) SetMainBoss(gm, boss, specialBossId);
            }
        }
        // Follow the host's combat flag.
        if (combat.HasValue && GameManagerUtil.CombatActive != combat.Value)
        {
            GameManagerUtil.CombatActive = combat.Value;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: combat {(combat.Value ? "on" : "off")} (the host's).");
        }
        // Pillars first, then boss bars against the host's boss ids, then the objectives panel.
        SyncPillars(gm, pillars);
        ClientPuppets.ReconcileBossBars(hostBosses);
        ReconcileObjectives(panel);
    }

    /// <summary>
    /// Searched on every call; null when no panel is in the scene.
    /// </summary>
    private static ObjectivesPanelReferences? Panel()
        => UnityEngine.Object.FindObjectOfType<ObjectivesPanelReferences>();

    /// <summary>
    /// Wire form of one panel objective. Kind is one of the objective kinds below, Id matches
    /// objectives across sides, Cur and Total are progress (0 for plain objectives), and Done is
    /// completion.
    /// </summary>
    private struct Obj { public byte Kind; public string Id; public int Cur, Total; public bool Done; }

    /// <summary>
    /// Writes up to 12 panel objectives that have an Id, in the panel's order: kind byte, id
    /// string, Cur and Total as ints, and Done.
    /// </summary>
    private static void WriteObjectives(NetDataWriter w)
    {
        var objs = new System.Collections.Generic.List<Obj>();
        var panel = Panel();
        if (panel != null && panel.ActiveItems != null)
            foreach (var item in panel.ActiveItems)
            {
                var o = item != null ? item.ReferenceObjective : null;
                if (o != null && !string.IsNullOrEmpty(o.Id)) objs.Add(Describe(o));
            }
        int n = Mathf.Min(objs.Count, 12);
        w.Put((byte)n);
        for (int i = 0; i < n; i++)
        {
            var x = objs[i];
            w.Put(x.Kind); w.Put(x.Id); w.Put(x.Cur); w.Put(x.Total); w.Put(x.Done);
        }
    }
    private static Obj Describe(ObjectiveBase o)
    {
        // The casts below run in this order and the first match decides the kind; anything else is
        // sent as KindSimple with zero progress.
        var t = new Obj { Id = o.Id, Done = o.IsComplete() };
        var slider = o.TryCast<SimpleObjectiveWithProgression>();
        if (slider != null) { t.Kind = KindSimpleProg; t.Cur = slider.Current; t.Total = slider.Total; return t; }
        var non = o.TryCast<EliminateEnemiesNonCumulativeObjective>();
        if (non != null) { t.Kind = KindElimNonCum; t.Cur = non.Current; t.Total = non.Total; return t; }
        var specific = o.TryCast<EliminateSpecificEntitiesObjective>();
        if (specific != null) { t.Kind = KindElimSpecific; t.Cur = specific.Current; t.Total = specific.Total; return t; }
        t.Kind = KindSimple;
        return t;
    }
    /// <summary>
    /// Objective kinds on the wire, separate from the message kinds above.
    /// </summary>
    private const byte KindSimple = 0, KindSimpleProg = 1, KindElimNonCum = 2, KindElimSpecific = 3;

    /// <summary>
    /// Mirror of WriteObjectives; the count byte bounds the loop.
    /// </summary>
    private static System.Collections.Generic.List<Obj> ReadObjectives(NetDataReader r)
    {
        var list = new System.Collections.Generic.List<Obj>();
        int n = r.GetByte();
        for (int i = 0; i < n; i++)
            list.Add(new Obj { Kind = r.GetByte(), Id = r.GetString(), Cur = r.GetInt(), Total = r.GetInt(), Done = r.GetBool() });
        return list;
    }

    /// <summary>
    /// Total is set before Current. The elimination kinds show Current equal to Total once the host
    /// reports done, so they read as full even if the host's count is lower. Plain objectives copy
    /// only completion; other types are left alone.
    /// </summary>
    private static void Apply(ObjectiveBase o, Obj host)
    {
        var slider = o.TryCast<SimpleObjectiveWithProgression>();
        if (slider != null) { slider.Total = host.Total; slider.Current = host.Cur; slider.Completed = host.Done; return; }
        var non = o.TryCast<EliminateEnemiesNonCumulativeObjective>();
        if (non != null) { non.Total = host.Total; non.Current = host.Done ? host.Total : host.Cur; return; }
        var specific = o.TryCast<EliminateSpecificEntitiesObjective>();
        if (specific != null) { specific.Total = host.Total; specific.Current = host.Done ? host.Total : host.Cur; return; }
        var simple = o.TryCast<SimpleObjective>();
        if (simple != null) simple.Completed = host.Done;
    }

    /// <summary>Gone from the host's panel: show it as done.</summary>
    private static void Finish(ObjectiveBase o)
    {
        // Eliminations are finished by filling Current up to Total; only the two simple kinds get
        // Completed set.
        var slider = o.TryCast<SimpleObjectiveWithProgression>();
        if (slider != null) { slider.Current = slider.Total; slider.Completed = true; return; }
        var non = o.TryCast<EliminateEnemiesNonCumulativeObjective>();
        if (non != null) { non.Current = non.Total; return; }
        var specific = o.TryCast<EliminateSpecificEntitiesObjective>();
        if (specific != null) { specific.Current = specific.Total; return; }
        var simple = o.TryCast<SimpleObjective>();
        if (simple != null) simple.Completed = true;
    }

    /// <summary>
    /// Objectives created from host descriptions, reported by TestInfo.
    /// </summary>
    private static int _objectivesAdded;

    /// <summary>Client: the host's panel is the source of truth. Tracked
    /// objectives the host still has are updated. Those it no longer has
    /// are finished. Unfinished ones only the host has are added.</summary>
    private static void ReconcileObjectives(System.Collections.Generic.List<Obj> host)
    {
        // Nothing changes without a local panel. Example: host [A 3/5, B done] and local [A, C]
        // give A updated to 3/5 and C finished; B is not added because it is done.
        var panel = Panel();
        if (panel == null || panel.ActiveItems == null) return;
        var byId = new System.Collections.Generic.Dictionary<string, Obj>();
        // For duplicate ids in the host list, the last entry wins.
        foreach (var o in host) byId[o.Id] = o;

        var alive = new System.Collections.Generic.HashSet<string>();
        foreach (var item in panel.ActiveItems)
        {
            var o = item != null ? item.ReferenceObjective : null;
            if (o == null || string.IsNullOrEmpty(o.Id)) continue;
            // Only the first local item per id is updated; a second local item with the same id,
            // or an id the host lacks, is finished.
            if (byId.TryGetValue(o.Id, out var h) && !alive.Contains(o.Id))
            {
                Apply(o, h);
                alive.Add(o.Id);
            }
            else Finish(o);
        }
        // Objectives only the host tracks are created from its description.
        foreach (var h in host)
        {
            if (alive.Contains(h.Id) || h.Done) continue;
            // Created with zero progress from the kind byte; Apply then copies the host's totals
            // and progress.
            ObjectiveBase o = h.Kind switch
            {
                KindSimpleProg => new SimpleObjectiveWithProgression(h.Id, 0, h.Total),
                KindElimNonCum => new EliminateEnemiesNonCumulativeObjective(h.Id, 0, h.Total),
                KindElimSpecific => new EliminateSpecificEntitiesObjective(h.Id, h.Total),
                _ => new SimpleObjective(h.Id),
            };
            Apply(o, h);
            panel.TrackObjective(o);
            _objectivesAdded++;
        }
    }

    /// <summary>The manager holds special-boss info, but there is no entity
    /// in it.</summary>
    private static bool SpecialBossMissing(MasteryGameManager gm)
    {
        var sbs = gm.BossSpawnDetails;
        // False when there are no details or no info; true only when the info exists with no
        // entity.
        return sbs != null && sbs.SpecialBossInfo != null && sbs.SpecialBossInfo.Entity == null;
    }

    /// <summary>Point the mastery manager's boss references at the puppet:
    /// the main boss, the special boss's info and its tracker.</summary>
    private static void SetMainBoss(MasteryGameManager gm, Entity boss, ushort netId)
    {
        // Creates SpecialBossInfo when it is missing, and fills in the entity and its basic AI.
        // The tracker is looked for on the boss, then in its children, inactive ones included;
        // without one the old reference stays.
        gm._mainBossEntity = boss;

        var sbs = gm.BossSpawnDetails;
        if (sbs != null)
        {
            var info = sbs.SpecialBossInfo ?? new SpecialBossInfo();
            info.Entity = boss;
            info.BasicAIComponent = boss._basicAI;
            sbs.SpecialBossInfo = info;
        }

        var tracker = boss.GetComponent<TrackerComponent>() ?? boss.GetComponentInChildren<TrackerComponent>(true);
        if (tracker != null) gm._mainBossTrackerComponentReference = tracker;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: main boss = puppet #{netId} '{boss.gameObject.name}' (special boss info {sbs != null}, tracker {tracker != null}).");
    }

    /// <summary>Keep local copies of the arena pillars where the host's are.</summary>
    private static readonly System.Collections.Generic.List<UnityEngine.GameObject> _pillarCopies = new();

    /// <summary>
    /// Grows the copy list to the host's pillar count by instantiating the prefab at the host
    /// positions; the list never shrinks. A missing prefab stops growth until the next packet.
    /// Copies follow host positions, and a copy once hidden is not shown again here. Example: 3
    /// host pillars and 1 copy produce copies for indexes 1 and 2.
    /// </summary>
    private static void SyncPillars(MasteryGameManager gm, System.Collections.Generic.List<(Vector3 pos, bool hidden)> pillars)
    {
        while (_pillarCopies.Count < pillars.Count)
        {
            var prefab = gm.MasteryPillarPrefab;
            if (prefab == null) return;
            var (pos, hidden) = pillars[_pillarCopies.Count];
            var copy = UnityEngine.Object.Instantiate(prefab.gameObject, pos, Quaternion.identity);
            copy.name = "SoulstoneCoop_MasteryPillar";
            var comp = copy.GetComponent<MasteryPillar>();
            // The copy is pointed at the local mastery manager.
            if (comp != null) comp.GameManager = gm;
            if (hidden) copy.SetActive(false);
            _pillarCopies.Add(copy);
        }
        for (int i = 0; i < Mathf.Min(_pillarCopies.Count, pillars.Count); i++)
        {
            var copy = _pillarCopies[i];
            // Destroyed copies stay in the list and are skipped, not recreated.
            if (copy == null) continue;
            copy.transform.position = pillars[i].pos;
            if (pillars[i].hidden && copy.activeSelf) copy.SetActive(false);
        }
    }

    /// <summary>
    /// The reader starts at the kind byte. Scene, load-scene and state messages are read before
    /// their role checks. The other kinds need the client role. Every handler is wrapped, so a bad
    /// packet is logged and not thrown further.
    /// </summary>
    public static void OnMasteryEvent(LiteNetLib.Utils.NetDataReader r)
    {
        byte kind = r.GetByte();

        if (kind == KindScene)
        {
            try { ApplySceneDiff(r); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][mastery] Client scene changes: {e.Message}"); }
            return;
        }
        if (kind == KindLoadScene)
        {
            var name = r.GetString();
            // The path is read only when bytes remain, so a message holding just a name still
            // loads.
            string path = r.AvailableBytes > 0 ? r.GetString() : "";
            if (NetworkManager.Role != NetRole.Client) return;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: the host loaded '{name}' ({(path == "" ? "no path" : path)}).");
            try { LoadSceneFromHost(name, path); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][mastery] Client scene '{name}': {e.Message}"); }
            return;
        }
        if (kind == KindState)
        {
            try { ApplyState(r); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][mastery] Client state: {e.Message}"); }
            return;
        }

        if (NetworkManager.Role != NetRole.Client) return;
        try
        {
            if (kind == KindFinale)
            {
                // A nonzero _finaleUntil starts FollowIntoArena, and _hostLast makes the host's
                // later jump count from where it stood at the finale.
                _finaleUntil = UnityEngine.Time.unscaledTime;
                _hostLast = HostPosition();
                _followPending = false;
                _finales++;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: finale - following the host into the arena (host at {_hostLast}).");
                return;
            }

            if (kind == KindCycle)
            {
                // hostCycle is only logged: the client advances one step per message and does not
                // jump to the host's value.
                int hostCycle = r.GetByte();
                var gm = Manager();
                if (gm == null) return;
                int before = gm.CurrentMasteryCycle;
                // AfterAdvanceCycle reads this flag so an advance applied from the host is not
                // sent back; finally clears it even when AdvanceCycle throws.
                _advancingFromHost = true;
                try { gm.AdvanceCycle(); }
                finally { _advancingFromHost = false; }
                _cyclesApplied++;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Client: AdvanceCycle {before} -> {gm.CurrentMasteryCycle} (host {hostCycle}).");
                return;
            }

            // Unknown kinds are ignored.
            if (kind != KindTrigger) return;
            var spawner = Spawner();
            if (spawner == null) { Plugin.StaticLog.LogWarning("[SoulstoneCoop][mastery] Client: no portal to fire."); return; }
            Fire(spawner);
            _clientTriggers++;
            Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Client: the host's portal fired - ours too.");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][mastery] Client event {kind}: {e}");
        }
    }

    /// <summary>Host: announce every real cycle advance so clients repeat it
    /// locally. Advances applied from the host are not echoed.</summary>
    internal static void AfterAdvanceCycle(MasteryGameManager gm)
    {
        // Sends the new cycle after the advance. HostTick separately sends a full state packet as
        // soon as it sees the cycle change.
        if (NetworkManager.Role != NetRole.Host || !CoopSession.Connected || _advancingFromHost) return;
        var w = new NetDataWriter();
        w.Put((byte)127);
        w.Put(KindCycle);
        w.Put((byte)gm.CurrentMasteryCycle);
        NetworkManager.Send(w, LiteNetLib.DeliveryMethod.ReliableOrdered);
        _cyclesSent++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Host: cycle {gm.CurrentMasteryCycle} - clients follow.");
    }

    /// <summary>Host: on the finale, start watching the loaded scenes, the
    /// phase targets and the scene objects, then tell clients to follow.</summary>
    internal static void AfterFinale()
    {
        // Takes the loaded-scene baseline, the phase targets and the scene snapshot. Each step has
        // its own try, so one failure still lets the finale message go out.
        if (NetworkManager.Role != NetRole.Host || !CoopSession.Connected || _finaleFromHost) return;
        _scenesBefore = LoadedScenes();
        try { CollectPhaseTargets(); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][mastery] Phase targets: {e.Message}"); }
        try { SnapshotScene(); }
        catch (Exception e) { Plugin.StaticLog.LogWarning($"[SoulstoneCoop][mastery] Scene snapshot: {e.Message}"); }
        Send(KindFinale);
        _finales++;
        Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Host: finale - clients follow.");
    }

    private static bool _advancingFromHost;
    /// <summary>
    /// The cycle HostTick last saw; starts at 0.
    /// </summary>
    private static int _lastHostCycle;
    private static int _cyclesSent, _cyclesApplied;
    /// <summary>
    /// Countdown to the next state packet; set to 5 after a host tick error to slow the retries.
    /// </summary>
    private static float _stateTimer;

    /// <summary>
    /// Found objects are kept. A destroyed one compares equal to null under Unity's equality, so
    /// the next call searches again.
    /// </summary>
    private static MasteryGameManager? _managerCache;
    private static MasteryBossSpawner? _spawnerCache;

    /// <summary>
    /// True once the current portal firing has been announced; cleared while the portal waits.
    /// </summary>
    private static bool _sentTrigger;
    /// <summary>
    /// Seconds a proxy has stood in the portal without a break.
    /// </summary>
    private static float _proxyTimer;
    private static int _triggers;
    private static int _proxyTriggers;
    private static int _clientTriggers;

    /// <summary>Per frame. Host: announces the portal trigger (its own, or fired for a partner's
    /// proxy standing in it), sends the state every second and at once on a new cycle, and the
    /// finale's scene changes. Client: finishes the host's scene loads and follows it into the
    /// arena. Out of a run both sides drop what they held for it.</summary>
    public static void Tick(float dt)
    {
        if (!GameManagerUtil.HasGameManager)
        {
            // The finale baselines belong to the run; kept, the next run's scenes would be sent
            // as new ones.
            _scenesBefore = null; _sceneBefore = null; _phaseTargets.Clear();
            // ResetClient runs only when something is left to drop, so it logs once per run end.
            if (_clientObjectives || _pillarCopies.Count > 0 || _scenesLoading.Count > 0)
            {
                ResetClient();
                Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Run over - client copies and flags dropped.");
            }
        }
        if (NetworkManager.Role == NetRole.Host)
        {
            if (!CoopSession.Connected || !GameManagerUtil.HasGameManager) return;
            try { HostTick(dt); }
            catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][mastery] Host tick: {e}"); _stateTimer = 5f; }
            return;
        }
        if (NetworkManager.Role != NetRole.Client) return;
        // FollowIntoArena also runs out of a run: it ends the follow and drops the floor there.
        try { FinishSceneLoad(); FollowIntoArena(); }
        catch (Exception e) { Plugin.StaticLog.LogError($"[SoulstoneCoop][mastery] Client tick: {e}"); _sceneAwaited = null; _finaleUntil = 0f; }
    }

    /// <summary>
    /// Runs the portal checks, then the state timer, then the finale scene watch.
    /// </summary>
    private static void HostTick(float dt)
    {
        var gm = Manager();
        if (gm == null) return;
        var sp = Spawner();
        if (sp != null)
        {
            if (sp._triggered)
            {
                // Sent once per firing, whoever fired it: the host's own player or a proxy below.
                if (!_sentTrigger)
                {
                    _sentTrigger = true;
                    Send(KindTrigger);
                    _triggers++;
                    Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Host: portal fired - clients fire theirs.");
                }
            }
            else
            {
                // Re-armed while the portal waits, so a portal the game resets is announced again.
                _sentTrigger = false;
                // The game only lets the local player in; a partner's proxy has to stand in the
                // portal as long as a player would (TimeToEnter) before the host fires it.
                if (AnyProxyIn(sp)) _proxyTimer += dt; else _proxyTimer = 0f;
                // _proxyTimer > 0 keeps a TimeToEnter of zero or below from firing when no proxy
                // is present.
                if (_proxyTimer > 0f && _proxyTimer >= sp.TimeToEnter)
                {
                    _proxyTimer = 0f;
                    // Fire sets _triggered, so the next tick announces it through the branch
                    // above.
                    Fire(sp);
                    _proxyTriggers++;
                    Plugin.StaticLog.LogInfo("[SoulstoneCoop][mastery] Host: a partner stands in the portal - fired it.");
                }
            }
        }
        // A new cycle goes out at once; otherwise the state is sent every second.
        if (gm.CurrentMasteryCycle != _lastHostCycle) { _lastHostCycle = gm.CurrentMasteryCycle; _stateTimer = 0f; }
        // _stateTimer starts at 0, so the first tick of a session sends at once.
        _stateTimer -= dt;
        if (_stateTimer <= 0f)
        {
            _stateTimer = 1f;
            SendState();
        }
        SendSceneDiff(dt);
    }

    /// <summary>The mastery manager of this scene, or null. A miss is searched again at most
    /// once a second, since every other mode misses each time.</summary>
    private static MasteryGameManager? Manager()
    {
        if (_managerCache != null) return _managerCache;
        if (Time.unscaledTime - _managerMissAt < 1f) return null;
        _managerCache = UnityEngine.Object.FindObjectOfType<MasteryGameManager>();
        // The miss time holds back the next search for one second.
        if (_managerCache == null) _managerMissAt = Time.unscaledTime;
        return _managerCache;
    }

    /// <summary>The boss portal of this scene, or null, searched like <see cref="Manager"/>. A
    /// portal not seen before starts with no proxy time.</summary>
    private static MasteryBossSpawner? Spawner()
    {
        if (_spawnerCache != null) return _spawnerCache;
        if (Time.unscaledTime - _spawnerMissAt < 1f) return null;
        _spawnerCache = UnityEngine.Object.FindObjectOfType<MasteryBossSpawner>();
        if (_spawnerCache == null) { _spawnerMissAt = Time.unscaledTime; return null; }
        // A different portal instance, told apart by its Pointer, starts with no proxy time.
        if (_spawnerCache.Pointer != _spawnerPtr)
        {
            _spawnerPtr = _spawnerCache.Pointer;
            _proxyTimer = 0f;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][mastery] Portal found at {_spawnerCache.transform.position} (triggered {_spawnerCache._triggered}).");
        }
        return _spawnerCache;
    }

    /// <summary>
    /// Counters for both roles; args is not read.
    /// </summary>
    internal static string TestInfo(string[] args)
        => $"finales={_finales} objectivesAdded={_objectivesAdded} triggers={_triggers} proxyTriggers={_proxyTriggers} clientTriggers={_clientTriggers} cyclesSent={_cyclesSent} cyclesApplied={_cyclesApplied}";

    /// <summary>
    /// Pointer of the last portal seen; 0 before any.
    /// </summary>
    private static nint _spawnerPtr;
}
