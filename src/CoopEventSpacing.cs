/*
 * Holds the start bar of a barrier event's trigger at 85% while its spot lies too close to a
 * barrier that is already up, and shows a short note above the player holding it. A Harmony prefix
 * on the trigger's update finds the trigger's task through a pointer-keyed map that is rebuilt at
 * most once a second. It then compares the task's position with the barriers that CoopGather
 * reports. A blocked trigger refreshes a half-second timer for the note. A LateUpdate postfix
 * places the note over the player each frame, or hides it once that timer runs out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SoulstoneCoop;

/// <summary>
/// A second barrier event doesn't start next to one already running. Its start bar is held just short of full, and a
/// note shows above the player who is holding it.
/// </summary>
internal static class CoopEventSpacing
{
    /// <summary>
    /// Fraction of InteractionTime the bar is capped at; with a 2 s bar, TimeInteracting never
    /// passes 1.7 s while blocked.
    /// </summary>
    private const float StopAt = 0.85f;
    /// <summary>
    /// _nextScan is when the trigger-to-task map may next be rebuilt; _nextLog keeps the hold
    /// message to one every 5 s.
    /// </summary>
    private static float _nextScan, _nextLog;

    private static GameObject _root;
    private static RectTransform _box;
    private static TextMeshProUGUI _text;
    /// <summary>
    /// Unscaled time after which Place hides the note; Show pushes it 0.5 s ahead on each blocked
    /// frame.
    /// </summary>
    private static float _until;
    private static Entity _who;
    private static Vector3 _where;

    private static void Info(string msg) => Plugin.Log.LogInfo("[Events] " + msg);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InteractableOneTimeTrigger), "OnUpdate")]
    private static void HoldStartBar(InteractableOneTimeTrigger __instance)
    {
        // Only once the bar is nearly at the point where it would be held.
        if (__instance.TimeInteracting < __instance.InteractionTime * StopAt * 0.95f
                || CoopPlayers.Extras.Count == 0) return;
        // The cheap check above runs first; at 95% of the cap (1.615 s for a 2 s bar) the costlier
        // lookups start, so the cap is in place before the bar reaches it.
        try
        {
            if (!CoopInput.InMatch()) return;
            MapTask task = TaskOf(__instance);
            if (task == null) return;
            CoopGather.ActiveBarriers(_active);
            if (_active.Count == 0) return;

            Vector3 here = task.transform.position;
            // The new event's arena may be as wide as the widest one seen, so it must clear the running one's ring by that much.
            foreach ((Vector3 there, float theirBarrier) in _active)
            {
                Vector3 apart = here - there;
                // Only horizontal distance counts, so a height difference doesn't free or block an
                // event.
                apart.y = 0f;
                if (apart.sqrMagnitude < 1f) continue; // the same event
                float wanted = theirBarrier + CoopGather.LargestRadius;
                if (apart.magnitude >= wanted) continue;

                // Min keeps any lower progress untouched; only progress past the cap is pulled
                // back, every frame the trigger updates.
                __instance.TimeInteracting = Math.Min(__instance.TimeInteracting, __instance.InteractionTime * StopAt);
                Show(__instance.InteractingEntity != null ? __instance.InteractingEntity : null, here);
                if (Time.unscaledTime >= _nextLog)
                {
                    _nextLog = Time.unscaledTime + 5f;
                    Info($"event start held: {apart.magnitude:0} m from an event already running (needs {wanted:0} m: its ring {theirBarrier:0.0} m + {CoopGather.LargestRadius:0.0} m).");
                }
                return;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Events] start bar: " + ex.Message);
            // After an error the map is not rebuilt for 5 s, so a failing lookup isn't retried
            // every frame.
            _nextScan = Time.unscaledTime + 5f;
        }
    }

    /// <summary>Which barrier event each start trigger opens, rebuilt once a second.</summary>
    private static readonly Dictionary<IntPtr, MapTask> _taskOfTrigger = [];

    /// <summary>
    /// Reused buffer that ActiveBarriers clears and refills on each call, so nothing is allocated
    /// per frame.
    /// </summary>
    private static readonly List<(Vector3 Pos, float Radius)> _active = [];

    /// <summary>The barrier event this trigger starts, or null.</summary>
    private static MapTask TaskOf(InteractableOneTimeTrigger trigger)
    {
        if (Time.unscaledTime >= _nextScan)
        {
            // Cleared and refilled whole, so triggers of tasks that are gone drop out within a
            // second.
            _nextScan = Time.unscaledTime + 1f;
            _taskOfTrigger.Clear();
            ComponentList<MapTask> all = MapTask.Instances;
            Il2CppArrayBase<MapTask> arr = all?.Elements;
            // Both the list's Count and the backing array's Length bound the index, since the
            // array may be longer than the live count.
            for (int i = 0; arr != null && i < all.Count && i < arr.Length; i++)
            {
                MapTask t = arr[i];
                if (t == null || !UsesBarrier(t)) continue;
                InteractableOneTimeTrigger open = t._taskTriggerObjectInstance != null
                    ? t._taskTriggerObjectInstance.OneTimeTrigger : null;
                if (open != null) _taskOfTrigger[open.Pointer] = t;
            }
        }
        // A stale entry whose task was collected gives null, as if the trigger opened no barrier
        // event.
        return _taskOfTrigger.TryGetValue(trigger.Pointer, out MapTask task) && task != null && !task.WasCollected ? task : null;
    }

    /// <summary>Whether the task raises a player barrier: kill-the-bosses, kill-the-elites and survive tasks, when set
    /// to.</summary>
    private static bool UsesBarrier(MapTask t)
    {
        // Each task type keeps its own UsePlayerBarrier flag, so the casts are tried in turn; any
        // other task type gives false.
        MapKillBossesInAreaTask boss = t.TryCast<MapKillBossesInAreaTask>();
        if (boss != null) return boss.UsePlayerBarrier;
        MapKillElitesInAreaTask elites = t.TryCast<MapKillElitesInAreaTask>();
        if (elites != null) return elites.UsePlayerBarrier;
        MapSurviveForSecondsTask survive = t.TryCast<MapSurviveForSecondsTask>();
        return survive != null && survive.UsePlayerBarrier;
    }

    private static void Show(Entity who, Vector3 eventPos)
    {
        if (_root == null) Build();
        _who = who;
        _where = eventPos;
        // The note lasts only while the prefix keeps calling Show; half a second after the last
        // call, Place hides it.
        _until = Time.unscaledTime + 0.5f;
        _text.text = Loc.T("Too close to another active event: finish it first", "Muito perto de outro evento ativo: termine-o primeiro");
        if (!_root.activeSelf) _root.SetActive(true);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), "LateUpdate")]
    private static void Place()
    {
        if (_root == null || !_root.activeSelf) return;
        try
        {
            // The note also goes when the match ends, so it never lingers on menus.
            if (Time.unscaledTime > _until || !CoopInput.InMatch()) { _root.SetActive(false); return; }
            Camera camera = GameManagerUtil.PlayerCamera?.Camera;
            if (camera == null) return;
            Entity who = _who != null && !_who.WasCollected ? _who : GameManagerUtil.PlayerEntity;
            // Lifted 2.5 m so the note sits above the player's head; if the entity is gone, the
            // event's position is used.
            Vector3 anchor = (_who != null && !_who.WasCollected ? _who.transform.position : _where) + Vector3.up * 2.5f;
            Vector3 screen = CoopSplitScreen.WorldToScreen(who, camera, anchor);
            // A non-positive depth means the point is behind the camera, so the note keeps its
            // last position.
            if (screen.z <= 0f) return;
            float scale = _root.transform.lossyScale.x;
            // The canvas scaler scales the root, so screen pixels are divided by that scale to get
            // canvas units; the floor avoids division by zero.
            _box.anchoredPosition = new Vector2(screen.x, screen.y) / Math.Max(0.0001f, scale);
        }
        catch { _root.SetActive(false); }
    }

    private static void Build()
    {
        _root = new GameObject("CoopEventSpacingNote");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Matching height only keeps the note the same size relative to screen height whatever the
        // aspect ratio.
        scaler.matchWidthOrHeight = 1f;

        var box = new GameObject("Box");
        _box = box.AddComponent<RectTransform>();
        _box.SetParent(_root.transform, false);
        _box.anchorMin = _box.anchorMax = Vector2.zero;
        // Anchored at the bottom-left with a bottom-centre pivot, so anchoredPosition is the
        // anchor point and the box rises above it, centred.
        _box.pivot = new Vector2(0.5f, 0f);
        _box.sizeDelta = new Vector2(460f, 38f);
        var bg = box.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.75f);
        bg.raycastTarget = false;

        var v = new GameObject("Text");
        var tr = v.AddComponent<RectTransform>();
        tr.SetParent(_box, false);
        tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
        tr.offsetMin = new Vector2(8f, 2f); tr.offsetMax = new Vector2(-8f, -2f);
        _text = v.AddComponent<TextMeshProUGUI>();
        _text.fontSize = 20f; _text.enableAutoSizing = true; _text.fontSizeMin = 12f; _text.fontSizeMax = 20f;
        _text.alignment = TextAlignmentOptions.Center;
        _text.color = new Color(1f, 0.82f, 0.3f);
        _text.raycastTarget = false;
        Loc.ApplyGameFont(_text, FontType._00);
        // Built hidden; Show switches it on.
        _root.SetActive(false);
    }
}
