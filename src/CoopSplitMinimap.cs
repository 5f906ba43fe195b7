using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>
/// Replaces the game's single overlapping minimap with one small map per player in split-screen, each
/// centred on its own player. The game's corner minimap fades out as the per-player maps fade in.
/// </summary>
internal static class CoopSplitMinimap
{
    private sealed class Window
    {
        internal GameObject Root;
        internal RectTransform Rt;
        internal CanvasGroup Fade;
        internal RectTransform Map;
        internal Image MapImage;
        internal RectTransform Icons;
        internal readonly Dictionary<nint, RectTransform> Copies = new();
    }

    internal readonly struct PartInfo
    {
        internal readonly Rect Rect;
        internal readonly Vector3 Target;
        /// <summary>Anchor the window on the part's left edge instead of its right.</summary>
        internal readonly bool Left;

        internal PartInfo(Rect rect, Vector3 target, bool left = false)
        {
            Rect = rect;
            Target = target;
            Left = left;
        }
    }

    private const float UpdateEvery = 0.05f;
    private const int NewIconsPerUpdate = 40;
    private const float PlayerIconGrowth = 0.35f;
    private const float EdgeInset = 10f;

    private static GameObject _canvas;
    private static readonly List<Window> _windows = new();
    private static CanvasGroup _cornerFade;
    private static float _nextUpdate;
    private static bool _shown;
    private static bool _loggedSetup;
    private static bool _failed;
    private static int _newThisUpdate;
    private static readonly List<nint> _gone = new();
    private static readonly HashSet<nint> _seen = new();
    private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _corners = new(4);

    /// <summary>Draws the per-player minimaps; <paramref name="amount"/> is 0 for a single player,
    /// rising to 1 as a second player joins.</summary>
    internal static void Show(List<PartInfo> parts, float amount)
    {
        // After any exception the feature stays off for the session; only a failing call logs.
        if (_failed)
            return;
        try
        {
            var panel = MinimapManager._activeMinimap;
            // No panel, or the game's map swapped into its larger expanded layout: step back and
            // leave it to the vanilla minimap.
            if (panel == null || panel.MinimapImage == null || panel.CornerHolder == null)
            {
                Hide();
                return;
            }
            var expanded = panel.CenterHolder != null && panel.CenterHolder.gameObject.activeInHierarchy
                           && panel.MinimapImage.transform.IsChildOf(panel.CenterHolder);
            // The minimap image hidden while not expanded means the game is keeping it off screen:
            // the per-player maps stay hidden too.
            var blocked = !panel.MinimapImage.gameObject.activeInHierarchy && !expanded;
            if (expanded || blocked || amount <= 0f)
            {
                Hide();
                return;
            }
            if (_cornerFade == null)
                _cornerFade = panel.CornerHolder.GetComponent<CanvasGroup>()
                              ?? panel.CornerHolder.gameObject.AddComponent<CanvasGroup>();
            // The corner map and the per-player maps cross-fade, their alphas summing to 1.
            _cornerFade.alpha = 1f - amount;
            _shown = true;
            // A rebuild rewrites every window's transform and re-resolves every holder child, so it
            // runs on a timer; between ticks only the fade is kept in step.
            var tickHere = Time.unscaledTime >= _nextUpdate;
            // Off-tick frames only update the fade, so windows never lag the game panel's own
            // alpha.
            if (!tickHere)
            {
                foreach (var w in _windows)
                    if (w.Fade != null)
                        w.Fade.alpha = Alpha(panel, amount);
                return;
            }
            _nextUpdate = Time.unscaledTime + UpdateEvery;
            EnsureCanvas();

            var srcRt = panel.MinimapImage.rectTransform;
            var mapSize = srcRt.rect.size;
            if (mapSize.x <= 1f || mapSize.y <= 1f)
                return;
            var gameScale = srcRt.lossyScale.x; // game pixels per map unit
            var canvasScale = _canvas.transform.lossyScale.x;
            // Window side follows the game's on-screen map size but stays between 12% and 26% of
            // screen height; at 1080 px that is 130 to 281 px.
            var s = Mathf.Clamp(Math.Max(mapSize.x, mapSize.y) * gameScale,
                Screen.height * 0.12f, Screen.height * 0.26f);
            var minW = MinimapManager._minWorldPosition;
            var maxW = MinimapManager._maxWorldPosition;
            // Floored at 0.01 so an empty or inverted world range never divides by zero below.
            var worldW = Math.Max(0.01f, maxW.x - minW.x);
            var worldH = Math.Max(0.01f, maxW.z - minW.z);

            // Windows are only ever added; surplus ones are deactivated, not destroyed, so they
            // can be reused.
            while (_windows.Count < parts.Count)
                _windows.Add(NewWindow(_windows.Count));

            for (var k = 0; k < _windows.Count; k++)
            {
                var w = _windows[k];
                if (k >= parts.Count)
                {
                    if (w.Root.activeSelf)
                        w.Root.SetActive(false);
                    continue;
                }

                var part = parts[k];
                // A near-empty part (under 5% of the screen in width or height) gets no window.
                if (part.Rect.width < 0.05f || part.Rect.height < 0.05f)
                {
                    if (w.Root.activeSelf)
                        w.Root.SetActive(false);
                    continue;
                }

                if (!w.Root.activeSelf)
                    w.Root.SetActive(true);
                w.Fade.alpha = Alpha(panel, amount);

                // Top corner on the player's side, a little lower when the part reaches the top of the screen.
                var size = s * (part.Rect.height >= 0.99f ? 1f : 0.75f);
                var margin = part.Rect.yMax >= 0.99f ? 0.06f * Screen.height : 0.02f * Screen.height;
                w.Rt.anchorMin = w.Rt.anchorMax = new Vector2(part.Left ? part.Rect.xMin : part.Rect.xMax, part.Rect.yMax);
                w.Rt.pivot = new Vector2(part.Left ? 0f : 1f, 1f);
                // Screen.height-based sizes, so convert to this canvas's own (scaled) units.
                w.Rt.anchoredPosition = new Vector2((part.Left ? 1f : -1f) * 0.015f * Screen.height, -margin)
                                        / canvasScale;
                w.Rt.sizeDelta = new Vector2(size, size) / canvasScale;

                // The same map image, scaled by the game's map scale and a zoom, in this canvas's units.
                var zoom = gameScale * 1.3f / canvasScale;

                // Anchored round the map centre, where the part's player is.
                srcRt.GetWorldCorners(_corners);
                var origin = (Vector2)_corners[0];
                // Player's world X/Z mapped linearly onto the map rect: a target halfway between
                // min and max world X lands at half the map width.
                var centre = new Vector2((part.Target.x - minW.x) / worldW * mapSize.x,
                    (part.Target.z - minW.z) / worldH * mapSize.y);
                if (w.MapImage.sprite != panel.MinimapImage.sprite)
                    w.MapImage.sprite = panel.MinimapImage.sprite;
                w.MapImage.color = panel.MinimapImage.color;
                w.MapImage.type = panel.MinimapImage.type;
                w.MapImage.preserveAspect = panel.MinimapImage.preserveAspect;
                w.Map.sizeDelta = mapSize * zoom;
                // Map pivot is its bottom-left, so shifting by minus the scaled centre puts the
                // player's point on the window centre.
                w.Map.anchoredPosition = -centre * zoom;

                // Icons are copied from the game's three icon holders. Low-priority icons vanish when
                // they fall outside the window; the others stick to its edge, and the player-priority
                // ones also keep their colours in step.
                var iconScale = gameScale / canvasScale * 1.3f;
                var playerScale = gameScale / canvasScale * 1.105f;
                // Half the window size in canvas units; despite the name this is the clamp extent
                // passed on as half.
                var bl = w.Rt.sizeDelta * 0.5f;
                _seen.Clear();
                if (panel.MinimapIconHolderLowPriority != null)
                    SyncIcons(w, panel.MinimapIconHolderLowPriority, centre, zoom, iconScale, origin, gameScale, bl, keepOnEdge: false);
                if (panel.MinimapIconHolderHighPriority != null)
                    SyncIcons(w, panel.MinimapIconHolderHighPriority, centre, zoom, playerScale, origin, gameScale, bl, keepOnEdge: true);
                if (panel.MinimapIconHolderPlayerPriority != null)
                    SyncIcons(w, panel.MinimapIconHolderPlayerPriority, centre, zoom, playerScale, origin, gameScale, bl, keepOnEdge: true, syncColors: true);
                // Entries whose copy or source was destroyed are swept, any remaining copy destroyed,
                // so the dictionary does not keep dead keys.
                _gone.Clear();
                foreach (var kv in w.Copies)
                    if (kv.Value == null || kv.Value.WasCollected || !_seen.Contains(kv.Key))
                        _gone.Add(kv.Key);
                foreach (var g in _gone)
                {
                    if (w.Copies.TryGetValue(g, out var dead) && dead != null && !dead.WasCollected)
                        UnityEngine.Object.Destroy(dead.gameObject);
                    w.Copies.Remove(g);
                }
            }

            if (!_loggedSetup)
            {
                _loggedSetup = true;
                // Logged once: how far the game's player icon sits from the point the first window
                // is centred on, in map units.
                if (parts.Count > 0 && panel.MinimapIconHolderPlayerPriority != null)
                {
                    srcRt.GetWorldCorners(_corners);
                    var origin = (Vector2)_corners[0];
                    var centre = new Vector2((parts[0].Target.x - minW.x) / worldW * mapSize.x,
                        (parts[0].Target.z - minW.z) / worldH * mapSize.y);
                    var nearest = float.MaxValue;
                    var ph = panel.MinimapIconHolderPlayerPriority;
                    for (var k = 0; k < ph.childCount; k++)
                    {
                        var ch = ph.GetChild(k);
                        if (ch.gameObject.activeSelf)
                            nearest = Math.Min(nearest, (((Vector2)ch.position - origin) / gameScale - centre)
                                .magnitude);
                    }
                    Plugin.Log.LogInfo($"[Minimap] check: nearest player icon {nearest:0.0}"
                                       + $" map units from part 1's point (map {mapSize.x:0}x{mapSize.y:0}).");
                }
                Plugin.Log.LogInfo($"[Minimap] split minimaps: map {mapSize.x:0}x{mapSize.y:0} units,"
                                   + $" game {gameScale:0.00} px/unit, zoom {1.3f:0.0},"
                                   + $" window {s:0} px, {parts.Count} part(s).");
            }
        }
        catch (Exception ex)
        {
            // Hide here restores the corner map so a failure never leaves it faded out.
            _failed = true;
            Plugin.Log.LogError("[Minimap] split minimaps disabled: " + ex);
            Hide();
        }
    }

    private static float Alpha(MinimapPanelReferences panel, float amount)
    {
        return (panel.CanvasGroup != null ? panel.CanvasGroup.alpha : 1f) * amount;
    }

    private static void SyncIcons(Window w, Transform holder, Vector2 centre, float s, float iconScale,
        Vector2 bottomLeft, float gameScale, Vector2 half, bool keepOnEdge, bool syncColors = false)
    {
        // The clone budget resets per holder call, so one window can clone up to three times
        // NewIconsPerUpdate in one tick.
        _newThisUpdate = 0;
        for (var i = 0; i < holder.childCount; i++)
        {
            var src = holder.GetChild(i).TryCast<RectTransform>();
            if (src == null)
                continue;
            _seen.Add(src.Pointer);
            var active = src.gameObject.activeSelf;
            // Copies are keyed by the source's native pointer, so a dead or collected copy is
            // rebuilt on the next pass while its source lives.
            if (!w.Copies.TryGetValue(src.Pointer, out var copy) || copy == null || copy.WasCollected)
            {
                // Hidden sources are only cloned once they show.
                if (!active || _newThisUpdate >= NewIconsPerUpdate)
                    continue;
                _newThisUpdate++;
                var go = UnityEngine.Object.Instantiate(src.gameObject, w.Icons, false);
                // The copy is only a picture: its scripts, renderers, canvases and particle graphics
                // are switched off, and none of its graphics take pointer input.
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Graphic components stay enabled since they draw the picture; every other
                    // script is switched off so the copy never runs the game's icon logic.
                    if (mb != null && mb.TryCast<Graphic>() == null)
                        mb.enabled = false;
                }
                foreach (var g in go.GetComponentsInChildren<Graphic>(true))
                {
                    g.raycastTarget = false;
                    if (g.GetIl2CppType().Name.Contains("Particle") || g.name.Contains("VFX")
                        || g.name.Contains("Particle"))
                        g.enabled = false;
                }
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
                foreach (var c in go.GetComponentsInChildren<Canvas>(true))
                    c.enabled = false;
                // Anchored at the centre and positioned by offset, same as the game positions its own
                // icons, so their pivots mean the same thing everywhere.
                copy = go.GetComponent<RectTransform>();
                copy.anchorMin = copy.anchorMax = new Vector2(0.5f, 0.5f);
                w.Copies[src.Pointer] = copy;
            }
            if (copy.gameObject.activeSelf != active)
                copy.gameObject.SetActive(active);
            if (!active)
                continue;
            // Source icon position in map units relative to this window's centre: screen offset
            // from the game map's bottom-left corner divided by game pixels per unit, minus the
            // player's point. E.g. an icon 150 px right of the corner at 1.5 px/unit is 100 units
            // in; with the centre at 60 that leaves 40, times the zoom.
            var pos = ((Vector2)src.position - bottomLeft) / gameScale - centre;
            pos *= s;
            var scale = src.localScale * iconScale;
            // EdgeInset keeps clamped icons fully inside the window's mask rather than half cut
            // off at its border.
            var limit = half - new Vector2(EdgeInset, EdgeInset);
            var outside = Math.Abs(pos.x) > limit.x || Math.Abs(pos.y) > limit.y;
            if (outside && !keepOnEdge)
                scale = Vector3.zero;
            else if (outside)
                pos = new Vector2(Mathf.Clamp(pos.x, -limit.x, limit.x), Mathf.Clamp(pos.y, -limit.y, limit.y));
            copy.anchoredPosition = pos;
            copy.localScale = scale;
            copy.localRotation = src.localRotation;
            if (syncColors)
            {
                var sgs = src.GetComponentsInChildren<Graphic>(true);
                var cgs = copy.GetComponentsInChildren<Graphic>(true);
                // Graphics are paired by index, which holds only while the copy keeps the source's
                // child order; the shorter list bounds the loop.
                for (var j = 0; j < sgs.Length && j < cgs.Length; j++)
                    if (cgs[j].color != sgs[j].color)
                        cgs[j].color = sgs[j].color;
            }
        }
    }

    /// <summary>Restores the game's corner minimap and hides the per-player windows.</summary>
    internal static void Hide()
    {
        // Hide is cheap to call every frame: nothing is touched unless the windows were shown.
        if (!_shown)
            return;
        _shown = false;
        // Each step is guarded alone so a destroyed object cannot stop the rest from being
        // restored.
        try
        {
            if (_cornerFade != null)
                _cornerFade.alpha = 1f;
        }
        catch
        {
        }
        foreach (var w in _windows)
        {
            try
            {
                if (w.Root != null && w.Root.activeSelf)
                    w.Root.SetActive(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Destroys all windows and forgets the corner fade so the next Show binds to a fresh panel;
    /// the canvas and the failure flag survive.
    /// </summary>
    internal static void Clear()
    {
        Hide();
        foreach (var w in _windows)
            if (w.Root != null)
                UnityEngine.Object.Destroy(w.Root);
        _windows.Clear();
        _cornerFade = null;
        _loggedSetup = false;
    }

    private static void EnsureCanvas()
    {
        if (_canvas != null)
            return;
        _canvas = new GameObject("CoopSplitMinimaps");
        UnityEngine.Object.DontDestroyOnLoad(_canvas);
        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorted below default canvases so game UI draws over the per-player maps.
        canvas.sortingOrder = -1;
        var scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Full match on height: canvas scale equals screen height over 1080, which the
        // Screen.height-based sizes rely on.
        scaler.matchWidthOrHeight = 1f;
    }

    private static Window NewWindow(int k)
    {
        EnsureCanvas();
        var go = new GameObject($"Minimap_{k + 1}");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(_canvas.transform, false);
        var fade = go.AddComponent<CanvasGroup>();
        fade.blocksRaycasts = false;
        fade.interactable = false;
        // The mask clips the oversized map image and icons to the window square.
        go.AddComponent<RectMask2D>();

        var mapGo = new GameObject("Map");
        var mapRt = mapGo.AddComponent<RectTransform>();
        mapRt.SetParent(rt, false);
        mapRt.anchorMin = mapRt.anchorMax = new Vector2(0.5f, 0.5f);
        mapRt.pivot = Vector2.zero;     // anchored and offset by the map's own rect at each update
        var img = mapGo.AddComponent<Image>();
        img.raycastTarget = false;

        var iconsGo = new GameObject("Icons");
        var iconsRt = iconsGo.AddComponent<RectTransform>();
        iconsRt.SetParent(rt, false);
        iconsRt.anchorMin = iconsRt.anchorMax = new Vector2(0.5f, 0.5f);
        // Zero-size centre anchor so icon offsets are measured from the window centre, as in
        // SyncIcons.
        iconsRt.sizeDelta = Vector2.zero;

        return new Window { Root = go, Rt = rt, Fade = fade, Map = mapRt, MapImage = img, Icons = iconsRt };
    }
}
