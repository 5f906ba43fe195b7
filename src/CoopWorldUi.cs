using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

// World UI that belongs to P2 moves to P2's view (moving the item, not the camera): health bars, the status
// icons on them, damage numbers and floating texts, all positioned by the game through the camera P1 uses. It
// has to run after the game's own positioning, so each patch runs last.
internal static partial class CoopWorldUi
{
    // Item -> position already handled, so a patch that runs several times a frame moves it once.
    private static readonly Dictionary<IntPtr, Vector3> _placed = new();
    // Items put on the layer of P2's view: the item, the layer it was given and the layer it had before.
    private static readonly Dictionary<IntPtr, (Transform T, int Pixel, int Map)> _relayered = new();
    private static int _pixelFrame = -1;
    // Health bar item -> its transform, and the bars currently moved to P2's view.
    private static readonly Dictionary<IntPtr, Transform> _barT = new();
    private static readonly HashSet<IntPtr> _barsMoved = new();

    private static void Move(Transform item, Vector3 target, Camera ui)
    {
        if (Unchanged(item)) return;

        bool ok = CoopSplitScreen.RemapToP2(target, out Vector2 shift, out int view);
        Apply(item, ok, shift, view, ui);
    }

    // True when nothing asked for the item to move since this patch last placed it.
    private static bool Unchanged(Transform item)
    {
        return _placed.TryGetValue(item.Pointer, out Vector3 seen) && (item.position - seen).sqrMagnitude < 1e-8f;
    }

    private static void Apply(Transform item, bool ok, Vector2 shift, int view, Camera ui)
    {
        if (!ok)
        {
            _placed.Remove(item.Pointer);
            Restore(item);
            return;
        }

        Pixel(ui, out Vector3 right, out Vector3 up);
        Vector3 moved = item.position + right * shift.x + up * shift.y;
        item.position = moved;
        _placed[item.Pointer] = moved;
        if (_placed.Count > 4000) _placed.Clear();

        int layer = CoopSplitScreen.LayerOfView(view, null);
        if (layer >= 0) Relayer(item, layer);
    }

    // Puts the item on the layer of the view it was moved to, remembering the layer it had before so it can go
    // back once it no longer belongs to P2's view.
    private static void Relayer(Transform item, int layer)
    {
        if (_relayered.TryGetValue(item.Pointer, out var kept))
        {
            if (kept.Pixel == layer) return;
            SetLayer(item, layer);
            _relayered[item.Pointer] = (item, layer, kept.Map);
            return;
        }

        _relayered[item.Pointer] = (item, layer, item.gameObject.layer);
        SetLayer(item, layer);
    }

    private static void Restore(Transform item)
    {
        if (_relayered.Count == 0 || !_relayered.TryGetValue(item.Pointer, out var kept)) return;
        _relayered.Remove(item.Pointer);
        SetLayer(item, kept.Map);
    }

    // Every item that was put on a layer goes back to its own. A stale pointer is skipped.
    private static void RestoreAll()
    {
        foreach (var kept in _relayered.Values)
            try { if (kept.T != null && !kept.T.WasCollected) SetLayer(kept.T, kept.Map); } catch { }
        _relayered.Clear();
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    private static bool _failed;
    private static Vector3 _pxRight, _pxUp;
    private static nint _pixelCam;

    // One screen pixel along x and along y as a world vector of the UI camera, worked out once a frame for each
    // camera. The world UI camera is orthographic, so a pixel is the same size at every depth.
    private static void Pixel(Camera ui, out Vector3 right, out Vector3 up)
    {
        if (_pixelFrame != Time.frameCount || _pixelCam != ui.Pointer)
        {
            _pixelFrame = Time.frameCount;
            _pixelCam = ui.Pointer;
            float z = ui.nearClipPlane;
            Vector3 origin = ui.ScreenToWorldPoint(new Vector3(0f, 0f, z));
            _pxRight = ui.ScreenToWorldPoint(new Vector3(1f, 0f, z)) - origin;
            _pxUp = ui.ScreenToWorldPoint(new Vector3(0f, 1f, z)) - origin;
        }
        right = _pxRight;
        up = _pxUp;
    }

    // Split-screen world UI off: stands the mod back and restores any item it had put on another layer.
    private static bool Idle()
    {
        if (CoopSplitScreen.WorldUiMoving) return false;
        if (_relayered.Count > 0) RestoreAll();  // the feature was turned off with moved items
        ReleaseIcons(true);
        _barsMoved.Clear();
        return true;
    }

    // A patch must not throw into the game: the first failure is logged, then the patches stand down.
    private static void Fail(Exception ex)
    {
        if (_failed) return;
        _failed = true;
        Plugin.Log.LogWarning($"[WorldUI] moving items to P2's view: {ex.Message}");
    }

    // --- health bars (name, health, status icons) ------------------------------------------------------------
    private static void MoveBarItem(Transform t, ref BarFrame frame, ref BarState d) { if (Unchanged(t)) return; Apply(t, d.ok, d.shift, d.view, frame.ui); }

    // After the game positions its bars for the world camera, each bar that belongs to P2's view is moved there.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(WorldSpaceOverheadHealthBarPanelManager), nameof(WorldSpaceOverheadHealthBarPanelManager.OnUpdate))]
    private static void Bars(WorldSpaceOverheadHealthBarPanelManager __instance)
    {
        if (_failed || Idle()) return;
        try
        {
            BarFrame frame;
            frame.ui = __instance.WorldUICamera;
            var items = __instance.ActiveItems;
            if (frame.ui == null || items == null) return;

            if (_barT.Count > 3000) { _barT.Clear(); _barsMoved.Clear(); }
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                Transform center = item != null ? item.TransformToFollow : null;
                if (center == null) continue;

                var d = new BarState();
                d.key = item.Pointer;
                Vector3 target = center.position + item.Offset;
                d.ok = CoopSplitScreen.RemapToP2(target, out d.shift, out d.view);
                bool wasMoved = _barsMoved.Contains(d.key);
                if (!d.ok && !wasMoved) continue;  // not a P2 bar this frame: leave it alone

                if (d.ok) _barsMoved.Add(d.key); else _barsMoved.Remove(d.key);
                if (!_barT.TryGetValue(d.key, out d.bt) || d.bt == null || d.bt.WasCollected) _barT[d.key] = d.bt = item.transform;
                MoveBarItem(d.bt, ref frame, ref d);
                d.barLayer = d.bt.gameObject.layer;  // the layer of this bar after the move

                // The bar's own icons (abnormal status and buffs).
                var abnormals = item.AbnormalStatusItems;
                for (int a = 0; abnormals != null && a < abnormals.Count; a++)
                {
                    var s = abnormals[a];
                    if (s != null && s.gameObject.activeSelf) MoveBarIcon(s.transform, ref frame, ref d);
                }
                var buffs = item.BuffStatusItems;
                for (int b = 0; buffs != null && b < buffs.Count; b++)
                {
                    var s = buffs[b];
                    if (s != null && s.gameObject.activeSelf) MoveBarIcon(s.transform, ref frame, ref d);
                }
            }
            ReleaseIcons(false);
        }
        catch (Exception ex) { Fail(ex); }
    }

    // icon -> its original layer, for when the mod lets go of its bar.
    private static readonly Dictionary<IntPtr, (Transform T, int Layer, Transform Owner, IntPtr Key)> _iconLayer = new();
    private static readonly List<IntPtr> _iconDone = new();

    private static void MoveBarIcon(Transform t, ref BarFrame frame, ref BarState d)
    {
        if (!t.IsChildOf(d.bt)) { MoveBarItem(t, ref frame, ref d); return; }
        // A child of this bar follows its parent: no move of its own, but it takes the bar's layer, and the
        // layer it had is remembered so it can go back once this bar is no longer P2's.
        if (_relayered.TryGetValue(d.bt.Pointer, out var kept) && kept.Pixel == d.barLayer && !_iconLayer.ContainsKey(t.Pointer))
            _iconLayer[t.Pointer] = (t, kept.Map, d.bt, d.key);
        if (t.gameObject.layer != d.barLayer) SetLayer(t, d.barLayer);
    }

    private struct BarFrame
    {
        public Camera ui;
    }

    private struct BarState
    {
        public bool ok;
        public Vector2 shift;
        public int view;
        public Transform bt;
        public int barLayer;
        public IntPtr key;
    }

    // Icons go back to their own layer once their bar is no longer moved (or always, when all is set).
    private static void ReleaseIcons(bool all)
    {
        if (_iconLayer.Count == 0) return;
        _iconDone.Clear();
        foreach (var kv in _iconLayer)
        {
            var (t, layer, owner, key) = kv.Value;
            try
            {
                if (t == null || t.WasCollected) { _iconDone.Add(kv.Key); continue; }
                if (!all && owner != null && !owner.WasCollected && _barsMoved.Contains(key) && t.IsChildOf(owner)) continue;
                SetLayer(t, layer);
            }
            catch { }
            _iconDone.Add(kv.Key);
        }
        foreach (var p in _iconDone) _iconLayer.Remove(p);
    }

    // --- damage numbers --------------------------------------------------------------------------------------
    // ActiveItems are the damage numbers; they are moved after the game has positioned them.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManager), nameof(WorldSpaceOverheadCombatTextPanelManager.OnUpdate))]
    private static void Numbers(WorldSpaceOverheadCombatTextPanelManager __instance)
    {
        if (_failed || Idle()) return;
        try { MoveTexts(__instance.ActiveItems, __instance.WorldUICamera); }
        catch (Exception ex) { Fail(ex); }
    }

    // The stacked (hit-count) damage numbers.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManagerStacked), nameof(WorldSpaceOverheadCombatTextPanelManagerStacked.OnUpdate))]
    private static void StackedNumbers(WorldSpaceOverheadCombatTextPanelManagerStacked __instance)
    {
        if (_failed || Idle()) return;
        try { MoveTexts(__instance.ActiveItems, __instance.WorldUICamera); }
        catch (Exception ex) { Fail(ex); }
    }

    private static void MoveTexts(Il2CppSystem.Collections.Generic.List<WorldSpaceOverheadCombatTextItemReferences> items, Camera ui)
    {
        if (ui == null || items == null) return;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null) continue;
            Move(item.transform, item.TransformToFollowPosition, ui);
        }
    }

    // --- WorldSpaceObjectFollower (floating sprites and texts over characters) -------------------------------
    // Static lists of the instances: each element follows its TransformToFollow. Move rebases it to P2's camera
    // when that is where it belongs.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(WorldSpaceObjectFollower), nameof(WorldSpaceObjectFollower.OnUpdate))]
    private static void Followers(WorldSpaceObjectFollower __instance)
    {
        if (_failed || Idle()) return;
        try
        {
            var ui = __instance.WorldUICamera;
            if (ui == null) return;
            var sprites = WorldSpaceSpriteRendererReferences.Instances;
            var list = sprites.Elements;
            for (int i = 0; list != null && i < sprites.Count && i < list.Length; i++)
            {
                var item = list[i];
                if (item != null && item.TransformToFollow != null) Move(item.transform, item.TransformToFollowPosition + item.Offset, ui);
            }
            var texts = WorldSpaceTextReferences.Instances;
            var all = texts.Elements;
            for (int i = 0; all != null && i < texts.Count && i < all.Length; i++)
            {
                var item = all[i];
                if (item != null && item.TransformToFollow != null) Move(item.transform, item.TransformToFollowPosition + item.Offset, ui);
            }
        }
        catch (Exception ex) { Fail(ex); }
    }
}
