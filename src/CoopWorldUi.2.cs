using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoulstoneCoop
{
    /// <summary>
    /// The world-space overhead UIs — enemy hp bars (with their abnormal/buff status
    /// icons), combat numbers, world-space sprites and texts.
    ///
    /// Hooked after every other patch on each manager's OnUpdate, each item is shifted into
    /// P2's band when its target frames onto P2's half of the split screen, and put on that
    /// view's layer; an item whose target leaves it gets its original layer back. While the
    /// split isn't moving world UIs, every relayered item is restored.
    /// </summary>
    internal static partial class CoopWorldUi
    {
        /// <summary>Where each item was last placed, so an item left where it lies is skipped.</summary>
        private static readonly Dictionary<nint, Vector3> _placed = new();
        /// <summary>
        /// The first layer seen is kept as Original, so an item moved between views still goes back
        /// to its true layer.
        /// </summary>
        private static readonly Dictionary<nint, (Transform Item, int Layer, int Original)> _relayered = new();
        private static bool _failed;
        private static nint _pixelCam;
        private static Vector3 _pxRight;
        private static Vector3 _pxUp;
        private static int _pixelFrame = -1;

        private static void Move(Transform item, Vector3 target, Camera ui)
        {
            if (Unchanged(item)) return;
            // RemapToP2 is only asked once the item has moved since our own last write.
            Apply(item, CoopSplitScreen.RemapToP2(target, out var shift, out var view), shift, view, ui);
        }

        /// <summary>
        /// No write, and no RemapToP2: an item still sitting exactly at the position recorded
        /// here by our own last pass needs no work.
        /// </summary>
        private static bool Unchanged(Transform item) =>
            _placed.TryGetValue(item.Pointer, out var last) && (item.position - last).sqrMagnitude < 1e-8f;

        internal static void Apply(Transform item, bool ok, Vector2 shift, int view, Camera ui)
        {
            if (!ok)
            {
                _placed.Remove(item.Pointer);
                Restore(item);
                return;
            }
            // The shift is in pixels, turned into world space along the camera's per-pixel axes.
            Pixel(ui, out var right, out var up);
            // A shift in pixels becomes world space along the UI camera's per-pixel axes. A shift
            // of (100, 0) moves the item 100 times right.
            var target = item.position + right * shift.x + up * shift.y;
            item.position = target;
            _placed[item.Pointer] = target;
            // A size cap, not eviction: past 4000 entries everything is forgotten, and the next
            // pass only recomputes.
            if (_placed.Count > 4000) _placed.Clear();
            var layer = CoopSplitScreen.LayerOfView(view);
            if (layer >= 0) Relayer(item, layer);
        }

        /// <summary>
        /// Puts an item on its view's layer, remembering the layer it had first so it can be restored.
        /// </summary>
        private static void Relayer(Transform item, int layer)
        {
            // An item already relayered keeps its first Original even when it changes view.
            if (_relayered.TryGetValue(item.Pointer, out var walk))
            {
                if (walk.Layer == layer) return;
                SetLayer(item, layer);
                _relayered[item.Pointer] = (item, layer, walk.Original);
                return;
            }
            // The layer is recorded before SetLayer overwrites it.
            _relayered[item.Pointer] = (item, layer, item.gameObject.layer);
            SetLayer(item, layer);
        }

        /// <summary>
        /// The hp bars currently moved into P2's view, and each bar's cached transform.
        /// </summary>
        private static readonly HashSet<nint> _barsMoved = new();
        private static readonly Dictionary<nint, Transform> _barT = new();

        private static void Restore(Transform item)
        {
            if (_relayered.Count == 0 || !_relayered.TryGetValue(item.Pointer, out var walk)) return;
            _relayered.Remove(item.Pointer);
            SetLayer(item, walk.Original);
        }

        private static void RestoreAll()
        {
            foreach (var (t, _, original) in _relayered.Values)
            {
                try { if (t != null && !t.WasCollected) SetLayer(t, original); } catch { }
            }
            _relayered.Clear();
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            // Children go with the parent so every part of the item renders in the same view.
            for (var i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        /// <summary>Things only move while a split runs; otherwise every relayered item is restored.</summary>
        private static bool Idle()
        {
            if (CoopSplitScreen.WorldUiMoving) return false;
            if (_relayered.Count > 0) RestoreAll();
            _barsMoved.Clear();
            return true;
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last),
         HarmonyPatch(typeof(WorldSpaceOverheadHealthBarPanelManager), nameof(WorldSpaceOverheadHealthBarPanelManager.OnUpdate))]
        private static void Bars(WorldSpaceOverheadHealthBarPanelManager __instance)
        {
            // After one failure every hook stays off until reload, so a broken item doesn't throw
            // each frame.
            if (_failed || Idle()) return;
            try
            {
                var ui = __instance.WorldUICamera;
                var items = __instance.ActiveItems;
                if (ui == null || items == null) return;
                // A size cap on the cache; clearing _barsMoved with it can leave a bar's layer
                // unrestored until it remaps again.
                if (_barT.Count > 3000) { _barT.Clear(); _barsMoved.Clear(); }
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    var follow = item != null ? item.TransformToFollow : null;
                    if (follow == null) continue;
                    var target = follow.position + item.Offset;
                    var key = item.Pointer;
                    var ok = CoopSplitScreen.RemapToP2(target, out var shift, out var view);
                    // One remap per bar is shared by the bar and its status icons, so they all
                    // land in the same view. An icon under the bar moves with it and only takes its
                    // layer.
                    void Do(Transform t)
                    {
                        if (t != item.transform && t.IsChildOf(item.transform))
                        {
                            if (t.gameObject.layer != item.gameObject.layer) SetLayer(t, item.gameObject.layer);
                        }
                        else if (!Unchanged(t)) Apply(t, ok, shift, view, ui);
                    }
                    // A bar moved earlier is walked back once its target leaves P2's view.
                    var had = _barsMoved.Contains(key);
                    // A bar never moved and not in P2's view needs no work.
                    if (!ok && !had) continue;
                    if (ok) _barsMoved.Add(key); else _barsMoved.Remove(key);
                    // The transform is fetched again when the cached one has been collected.
                    if (!_barT.TryGetValue(key, out var bar) || bar == null || bar.WasCollected)
                        _barT[key] = bar = item.transform;
                    Do(bar);
                    for (var s = 0; s < (item.AbnormalStatusItems?.Count ?? 0); s++)
                    {
                        var status = item.AbnormalStatusItems[s];
                        // Inactive icons are skipped; they are handled again when shown.
                        if (status != null && status.gameObject.activeSelf) Do(status.transform);
                    }
                    for (var b = 0; b < (item.BuffStatusItems?.Count ?? 0); b++)
                    {
                        var buff = item.BuffStatusItems[b];
                        if (buff != null && buff.gameObject.activeSelf) Do(buff.transform);
                    }
                }
            }
            catch (Exception ex) { Fail(ex); }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last),
         HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManager), nameof(WorldSpaceOverheadCombatTextPanelManager.OnUpdate))]
        private static void Numbers(WorldSpaceOverheadCombatTextPanelManager __instance)
        {
            if (_failed || Idle()) return;
            try { MoveTexts(__instance.ActiveItems, __instance.WorldUICamera); }
            catch (Exception ex) { Fail(ex); }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last),
         HarmonyPatch(typeof(WorldSpaceOverheadCombatTextPanelManagerStacked), nameof(WorldSpaceOverheadCombatTextPanelManagerStacked.OnUpdate))]
        private static void StackedNumbers(WorldSpaceOverheadCombatTextPanelManagerStacked __instance)
        {
            if (_failed || Idle()) return;
            try { MoveTexts(__instance.ActiveItems, __instance.WorldUICamera); }
            catch (Exception ex) { Fail(ex); }
        }

        private static void MoveTexts(Il2CppSystem.Collections.Generic.List<WorldSpaceOverheadCombatTextItemReferences> items, Camera ui)
        {
            if (ui == null || items == null) return;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) continue;
                Move(item.transform, item.TransformToFollowPosition, ui);
            }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last),
         HarmonyPatch(typeof(WorldSpaceObjectFollower), nameof(WorldSpaceObjectFollower.OnUpdate))]
        private static void Followers(WorldSpaceObjectFollower __instance)
        {
            if (_failed || Idle()) return;
            try
            {
                var ui = __instance.WorldUICamera;
                if (ui == null) return;
                // The world-space sprites and texts with a follow target, walked by index over
                // each list's backing array.
                var sprites = WorldSpaceSpriteRendererReferences.Instances;
                var spriteElements = sprites.Elements;
                // Bounded by both Count and the array's length, since the backing array can be
                // longer than the list or out of step with it.
                for (var i = 0; spriteElements != null && i < sprites.Count && i < spriteElements.Length; i++)
                {
                    var r = spriteElements[i];
                    if (r == null || r.TransformToFollow == null) continue;
                    Move(r.transform, r.TransformToFollowPosition + r.Offset, ui);
                }
                var texts = WorldSpaceTextReferences.Instances;
                var textElements = texts.Elements;
                for (var i = 0; textElements != null && i < texts.Count && i < textElements.Length; i++)
                {
                    var text = textElements[i];
                    if (text == null || text.TransformToFollow == null) continue;
                    Move(text.transform, text.TransformToFollowPosition + text.Offset, ui);
                }
            }
            catch (Exception ex) { Fail(ex); }
        }

        private static void Fail(Exception ex)
        {
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogWarning("[WorldUI] moving items to P2's view: " + ex.Message);
        }
    }
}
