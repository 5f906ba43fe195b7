using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace SoulstoneCoop;

// The split screen (Camera.SplitScreen, SplitStyle, CameraManyPlayers): with a split style and the group no
// longer fitting the shared camera (CoopCamera), each player, or each group of players close together, gets a
// view: a camera drawing a part of the screen, at the shared camera's zoom. P1's view is the game's own camera;
// the others are cameras of ours, each with a copy of the world UI camera drawing that view's layer, which
// CoopWorldUi puts their world UI on. Driven from CoopCamera's hook after the game's camera update.
internal static class CoopSplitScreen
{
    /// <summary>The camera with 2 players, or with 3-4. The values are the options' order.</summary>
    internal enum CameraStyle { Leash, Fixed, Dynamic }

    // SplitInstant: the screen splits when the players are in the middle of their parts (the middle half of the
    // shared view), so nothing jumps. Otherwise it splits at the edge of the shared view and each view blends
    // from what the shared view showed there to its players over BlendSeconds.
    private const float InstantMargin = 0.5f;
    private const float BlendMargin = 0.8f;
    private const float BlendSeconds = 1.5f;

    private sealed class View
    {
        internal Camera Cam;        // the game's camera for view 0
        internal Camera Ui;         // our copy of the world UI camera, drawing Layer only
        internal int Layer = -1;
        internal Rect Part;         // in 0..1 of the screen; the whole screen with SplitVoronoi
        internal Vector3 Focus;
    }

    private static readonly List<View> _views = new();
    // The view each player slot is in, -1 for none.
    private static readonly int[] _viewOf = { -1, -1, -1, -1 };
    private static readonly List<(Rect Part, List<int> Ids)> _layout = new();
    private static readonly List<(Rect Part, List<int> Ids)> _otherWay = new();
    private static readonly List<(int Slot, Vector3 Pos)> _some = new();
    private static readonly List<CoopSplitMinimap.PartInfo> _parts = new();
    private static List<int> _freeLayers;

    private static bool _split;
    private static float _amount;
    private static bool _voronoi;
    private static Vector2 _normal;   // on screen, pointing to view 1's side of the line (SplitVoronoi)

    // The game's cameras and what they had before the split.
    private static Camera _main, _ui;
    private static Rect _mainRect;
    private static int _mainMask, _uiMask;
    private static bool _mainShadows, _mainPost;

    // SplitVoronoi: view 1 draws into a texture, shown on P2's side of the line through a turned mask.
    private static GameObject _canvas;
    private static RectTransform _half, _shown;
    private static RawImage _image;
    private static RenderTexture _texture;

    internal static CameraStyle StyleOf(bool many)
    {
        if (many) return Parse(Plugin.CameraManyPlayers.Value, CameraStyle.Leash);
        if (!Plugin.SplitScreen.Value) return CameraStyle.Leash;
        // SplitStyle is Fixed or Dynamic: the leash with 2 players is SplitScreen off.
        return Parse(Plugin.SplitStyle.Value, CameraStyle.Dynamic) == CameraStyle.Fixed ? CameraStyle.Fixed : CameraStyle.Dynamic;
    }

    internal static void SetStyle(bool many, CameraStyle style)
    {
        if (many) { Plugin.CameraManyPlayers.Value = style.ToString(); return; }
        Plugin.SplitScreen.Value = style != CameraStyle.Leash;
        if (style != CameraStyle.Leash) Plugin.SplitStyle.Value = style.ToString();
    }

    private static CameraStyle Parse(string s, CameraStyle otherwise) =>
        Enum.TryParse(s?.Trim(), true, out CameraStyle style) ? style : otherwise;

    /// <summary>Split screen on for 2 players (Camera.SplitScreen).</summary>
    internal static bool Enabled => Plugin.SplitScreen.Value;

    /// <summary>The screen is split right now.</summary>
    internal static bool Split => _split;

    /// <summary>The screen is split and the views have their own world UI cameras: world UI moves to them.</summary>
    internal static bool WorldUiMoving => _split && _ui != null;

    /// <summary>
    /// The layer the given view's world UI is drawn on (only that view's copy of the world UI camera draws it).
    /// -1 for P1's view, a view that isn't there, or a world UI camera other than the one the views copy.
    /// </summary>
    internal static int LayerOfView(int view, Camera ui)
    {
        if (view <= 0 || view >= _views.Count || (ui != null && ui != _ui)) return -1;
        return _views[view].Ui != null ? _views[view].Layer : -1;
    }

    /// <summary>
    /// True when the point is drawn in another view than P1's: view is that view, and shift is how far (in
    /// screen pixels) it is from where P1's camera puts it.
    /// </summary>
    internal static bool RemapToP2(Vector3 world, out Vector2 shift, out int view)
    {
        shift = Vector2.zero;
        view = -1;
        if (!_split || _main == null) return false;
        var at = _main.WorldToScreenPoint(world);
        if (at.z <= 0f || Shows(0, at)) return false;
        for (int k = 1; k < _views.Count; k++)
        {
            var p = _views[k].Cam.WorldToScreenPoint(world);
            if (!Shows(k, p)) continue;
            shift = new Vector2(p.x - at.x, p.y - at.y);
            view = k;
            return true;
        }
        return false;
    }

    /// <summary>The point on the screen as the player's own view shows it (z = depth, 0 or less behind).</summary>
    internal static Vector3 WorldToScreen(Entity who, Camera cam, Vector3 world)
    {
        var own = CameraOf(who);
        return (own != null ? own : cam).WorldToScreenPoint(world);
    }

    /// <summary>The ray through a screen point of the player's own view.</summary>
    internal static Ray ScreenRay(Entity who, Camera cam, Vector2 screen)
    {
        var own = CameraOf(who);
        return (own != null ? own : cam).ScreenPointToRay(screen);
    }

    private static Camera CameraOf(Entity who)
    {
        if (!_split) return null;
        int slot = CoopPlayers.SlotOf(who);
        int k = slot >= 0 && slot < _viewOf.Length ? _viewOf[slot] : -1;
        return k >= 0 && k < _views.Count ? _views[k].Cam : null;
    }

    // Whether view k draws this screen point (z = depth).
    private static bool Shows(int k, Vector3 p)
    {
        if (p.z <= 0f) return false;
        if (_voronoi)
        {
            var d = new Vector2(p.x - Screen.width * 0.5f, p.y - Screen.height * 0.5f);
            return Vector2.Dot(d, k == 0 ? -_normal : _normal) >= 0f;
        }
        var r = _views[k].Part;
        return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height).Contains(p);
    }

    /// <summary>
    /// Each frame, after CoopCamera has put the game's camera on the group: splits the screen, lays out the
    /// views, or joins it again.
    /// </summary>
    internal static void Frame(Camera main, List<(int Slot, Vector3 Pos)> players)
    {
        // A new match camera: the old one's views go, and the split minimaps bind to the new match's map.
        if (main != _main)
        {
            End();
            CoopSplitMinimap.Clear();
            _main = main;
        }
        int n = players.Count;
        var style = StyleOf(n > 2);
        if (style == CameraStyle.Leash) { End(); return; }

        bool voronoi = style == CameraStyle.Dynamic && n == 2 && Plugin.SplitVoronoi.Value;
        bool instant = voronoi || Plugin.SplitInstant.Value;
        float need = CoopCamera.NeededZoom(players, CoopCamera.Focus, CoopCamera.TanHalfFov, CoopCamera.Aspect, instant ? InstantMargin : BlendMargin);
        // Split while the group doesn't fit; it joins once they are 5% inside again, so it doesn't flicker.
        bool want = need > CoopCamera.Zoom * (_split ? 0.95f : 1f);
        _amount = instant ? (want ? 1f : 0f) : Mathf.MoveTowards(_amount, want ? 1f : 0f, Time.unscaledDeltaTime / BlendSeconds);
        if (_amount <= 0f) { End(); return; }
        if (!_split) Begin(main, n, style, voronoi);
        _voronoi = voronoi;

        Layout(players, style, voronoi);
        Place(players, n);
    }

    private static void Begin(Camera main, int n, CameraStyle style, bool voronoi)
    {
        _split = true;
        _mainRect = main.rect;
        _mainMask = main.cullingMask;
        var data = Data(main);
        _mainShadows = data.renderShadows;
        _mainPost = data.renderPostProcessing;
        _ui = GameManagerUtil.GameplayUIManager?.WorldSpaceHealthBarPanel?.WorldUICamera;
        if (_ui != null) _uiMask = _ui.cullingMask;
        _views.Clear();
        _views.Add(new View { Cam = main });
        Plugin.Log.LogInfo($"[Split] screen split: {n} players, {style}{(voronoi ? " (line at any angle)" : "")}{(_ui == null ? ", world UI stays on P1's view" : "")}.");
    }

    /// <summary>Joins the screen again: the game's cameras get back what they had, our views go.</summary>
    internal static void End()
    {
        if (!_split) return;
        _split = false;
        _amount = 0f;
        if (_main != null)
        {
            _main.rect = _mainRect;
            _main.cullingMask = _mainMask;
            var data = Data(_main);
            data.renderShadows = _mainShadows;
            data.renderPostProcessing = _mainPost;
        }
        if (_ui != null) _ui.cullingMask = _uiMask;
        for (int k = 1; k < _views.Count; k++)
        {
            if (_views[k].Cam != null) UnityEngine.Object.Destroy(_views[k].Cam.gameObject);
            if (_views[k].Ui != null) UnityEngine.Object.Destroy(_views[k].Ui.gameObject);
        }
        _views.Clear();
        for (int i = 0; i < _viewOf.Length; i++) _viewOf[i] = -1;
        if (_canvas != null) _canvas.SetActive(false);
        CoopSplitMinimap.Hide();
        Plugin.Log.LogInfo("[Split] screen joined.");
    }

    // The parts of the screen and who is in each, P1's part first.
    private static void Layout(List<(int Slot, Vector3 Pos)> players, CameraStyle style, bool voronoi)
    {
        _layout.Clear();
        int n = players.Count;
        if (voronoi)
        {
            _layout.Add((new Rect(0f, 0f, 1f, 1f), new List<int> { 0 }));
            _layout.Add((new Rect(0f, 0f, 1f, 1f), new List<int> { 1 }));
        }
        else if (style == CameraStyle.Fixed)
        {
            // By player number: 2 = P1 left, P2 right; 3 = P1 left half, P2 and P3 on the right; 4 = corners.
            for (int i = 0; i < n; i++)
            {
                Rect part = n == 2 ? new Rect(i * 0.5f, 0f, 0.5f, 1f)
                    : n == 3 ? (i == 0 ? new Rect(0f, 0f, 0.5f, 1f) : new Rect(0.5f, i == 1 ? 0.5f : 0f, 0.5f, 0.5f))
                    : new Rect(i % 2 * 0.5f, i < 2 ? 0.5f : 0f, 0.5f, 0.5f);
                _layout.Add((part, new List<int> { i }));
            }
        }
        else
        {
            // The sides go along the way the group spreads; with 3-4 players the other way is taken when it
            // keeps more players together (fewer views).
            var at = OnShared(players, out bool across);
            Sides(players, at, across, _layout);
            if (n > 2)
            {
                _otherWay.Clear();
                Sides(players, at, !across, _otherWay);
                if (_otherWay.Count < _layout.Count) { _layout.Clear(); _layout.AddRange(_otherWay); }
            }
        }

        // P1's part goes first: it is drawn by the game's own camera.
        int first = _layout.FindIndex(l => l.Ids.Exists(i => players[i].Slot == 0));
        if (first > 0) { var p1 = _layout[first]; _layout.RemoveAt(first); _layout.Insert(0, p1); }
    }

    // Where each player is on the shared view (x in screen heights), and whether they spread more across it.
    private static Vector2[] OnShared(List<(int Slot, Vector3 Pos)> players, out bool across)
    {
        int n = players.Count;
        float aspect = CoopCamera.Aspect;
        var pose = CoopCamera.PoseFor(CoopCamera.Focus, CoopCamera.Zoom);
        var at = new Vector2[n];
        float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            var v = CoopCamera.Viewport(pose, players[i].Pos, CoopCamera.TanHalfFov, aspect);
            at[i] = new Vector2(v.x * aspect, v.y);
            x0 = Math.Min(x0, at[i].x); x1 = Math.Max(x1, at[i].x);
            y0 = Math.Min(y0, at[i].y); y1 = Math.Max(y1, at[i].y);
        }
        across = x1 - x0 >= y1 - y0;
        return at;
    }

    // Dynamic: two sides (left/right when across, else bottom/top), sorted by where the players are, the lone
    // player or a pair on each; a pair that fits its half shares it, otherwise it takes its two corners.
    private static void Sides(List<(int Slot, Vector3 Pos)> players, Vector2[] at, bool across, List<(Rect Part, List<int> Ids)> into)
    {
        int n = players.Count;
        var order = new List<int>();
        for (int i = 0; i < n; i++) order.Add(i);
        order.Sort((a, b) => (across ? at[a].x : at[a].y).CompareTo(across ? at[b].x : at[b].y));

        // 3 players: the one with the wider gap to the middle one is alone on a side.
        int split = n == 2 ? 1 : n == 3 ? (Gap(at, order, 0, across) > Gap(at, order, 1, across) ? 1 : 2) : 2;
        var low = order.GetRange(0, split);
        var high = order.GetRange(split, n - split);
        Side(players, at, low, across ? new Rect(0f, 0f, 0.5f, 1f) : new Rect(0f, 0f, 1f, 0.5f), across, into);
        Side(players, at, high, across ? new Rect(0.5f, 0f, 0.5f, 1f) : new Rect(0f, 0.5f, 1f, 0.5f), across, into);
    }

    private static float Gap(Vector2[] at, List<int> order, int i, bool across) =>
        across ? at[order[i + 1]].x - at[order[i]].x : at[order[i + 1]].y - at[order[i]].y;

    private static void Side(List<(int Slot, Vector3 Pos)> players, Vector2[] at, List<int> ids, Rect half, bool across, List<(Rect Part, List<int> Ids)> into)
    {
        if (ids.Count == 1 || Fits(players, ids, half)) { into.Add((half, ids)); return; }
        // The two corners of the half, the lower (or left) one for the player lower (or more left) on screen.
        ids.Sort((a, b) => (across ? at[a].y : at[a].x).CompareTo(across ? at[b].y : at[b].x));
        for (int i = 0; i < ids.Count; i++)
        {
            var corner = across ? new Rect(half.x, i * 0.5f, 0.5f, 0.5f) : new Rect(i * 0.5f, half.y, 0.5f, 0.5f);
            into.Add((corner, new List<int> { ids[i] }));
        }
    }

    // Whether these players fit together in a part of the screen at the shared zoom.
    private static bool Fits(List<(int Slot, Vector3 Pos)> players, List<int> ids, Rect part)
    {
        Some(players, ids);
        float margin = Plugin.SplitInstant.Value ? InstantMargin : BlendMargin;
        return CoopCamera.NeededZoom(_some, CoopCamera.Middle(_some), CoopCamera.TanHalfFov * part.height,
            CoopCamera.Aspect * part.width / part.height, margin) <= CoopCamera.Zoom;
    }

    private static void Some(List<(int Slot, Vector3 Pos)> players, List<int> ids)
    {
        _some.Clear();
        foreach (int i in ids) _some.Add(players[i]);
    }

    // Every view's camera on its players, in its part of the screen.
    private static void Place(List<(int Slot, Vector3 Pos)> players, int n)
    {
        while (_views.Count > _layout.Count)
        {
            var gone = _views[_views.Count - 1];
            UnityEngine.Object.Destroy(gone.Cam.gameObject);
            if (gone.Ui != null) UnityEngine.Object.Destroy(gone.Ui.gameObject);
            _views.RemoveAt(_views.Count - 1);
        }
        while (_views.Count < _layout.Count) _views.Add(NewView(_views.Count));
        for (int i = 0; i < _viewOf.Length; i++) _viewOf[i] = -1;

        // The layers of the views in use, which only their own world UI cameras draw.
        int layers = 0;
        for (int k = 1; k < _views.Count; k++) if (_views[k].Layer >= 0) layers |= 1 << _views[k].Layer;
        bool low = Plugin.LowQualityCameras.Value && n >= 3;
        float top = Math.Max(_main.depth, _ui != null ? _ui.depth : _main.depth);
        var shared = CoopCamera.PoseFor(CoopCamera.Focus, CoopCamera.Zoom);
        if (_voronoi) Line(players);
        if (_ui != null) _ui.cullingMask = _uiMask & ~layers;

        for (int k = 0; k < _views.Count; k++)
        {
            var v = _views[k];
            var (part, ids) = _layout[k];
            v.Part = part;
            foreach (int i in ids) if (players[i].Slot < _viewOf.Length) _viewOf[players[i].Slot] = k;
            Some(players, ids);
            var target = _voronoi ? Held(players[ids[0]].Pos) : CoopCamera.Middle(_some);
            // Blending: from the ground the shared view shows in the middle of this part, to the players.
            v.Focus = _amount >= 1f ? target : Vector3.Lerp(Ground(shared, part.center), target, _amount);

            var cam = v.Cam;
            if (k > 0) cam.CopyFrom(_main);
            cam.transform.position = CoopCamera.PoseFor(v.Focus, CoopCamera.Zoom);
            cam.rect = part;
            // A part lower than the screen shows as much per pixel as the whole screen: its view is narrowed.
            cam.fieldOfView = 2f * Mathf.Atan(CoopCamera.TanHalfFov * part.height) * Mathf.Rad2Deg;
            cam.cullingMask = _mainMask & ~layers;
            var data = Data(cam);
            data.renderShadows = !low && _mainShadows;
            data.renderPostProcessing = !low && _mainPost;
            if (k == 0) continue;
            cam.depth = top + 2 * k - 1;
            cam.targetTexture = _voronoi ? _texture : null;
            if (v.Ui == null) continue;
            v.Ui.CopyFrom(_ui);
            v.Ui.cullingMask = 1 << v.Layer;
            v.Ui.depth = top + 2 * k;
            v.Ui.targetTexture = cam.targetTexture;
        }
        if (!_voronoi && _canvas != null) _canvas.SetActive(false);
        Minimaps();
    }

    private static View NewView(int k)
    {
        var v = new View { Cam = new GameObject("CoopView" + k).AddComponent<Camera>(), Layer = LayerFor(k) };
        if (_ui != null && v.Layer >= 0) v.Ui = new GameObject("CoopViewUi" + k).AddComponent<Camera>();
        return v;
    }

    // View k's layer: the game names the layers it uses, so the views take the unnamed ones from the top.
    private static int LayerFor(int k)
    {
        if (_freeLayers == null)
        {
            _freeLayers = new List<int>();
            for (int l = 31; l > 7 && _freeLayers.Count < 3; l--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) _freeLayers.Add(l);
        }
        return k - 1 < _freeLayers.Count ? _freeLayers[k - 1] : -1;
    }

    private static UniversalAdditionalCameraData Data(Camera cam) =>
        cam.GetComponent<UniversalAdditionalCameraData>() ?? cam.gameObject.AddComponent<UniversalAdditionalCameraData>();

    // The ground the shared camera shows at this point of the screen (0..1), at the group's height.
    private static Vector3 Ground(Vector3 pose, Vector2 at)
    {
        float tan = CoopCamera.TanHalfFov;
        var dir = CoopCamera.Rotation * new Vector3((at.x * 2f - 1f) * tan * CoopCamera.Aspect, (at.y * 2f - 1f) * tan, 1f);
        float t = Math.Abs(dir.y) > 1e-4f ? (CoopCamera.Focus.y - pose.y) / dir.y : CoopCamera.Distance * CoopCamera.Zoom;
        return pose + dir * t;
    }

    // SplitVoronoi: the player stays where the shared view showed them, held in the middle of their half of the
    // screen once they go further: the view looks at the point that puts them there.
    private static Vector3 Held(Vector3 pos)
    {
        _some.Clear();
        _some.Add((0, pos));
        float need = CoopCamera.NeededZoom(_some, CoopCamera.Focus, CoopCamera.TanHalfFov, CoopCamera.Aspect, InstantMargin);
        // The zoom a point needs grows with its distance from the focus, so the point that needs exactly the
        // shared zoom is the same way from the focus, Zoom / need as far.
        return need > CoopCamera.Zoom ? pos - (pos - CoopCamera.Focus) * (CoopCamera.Zoom / need) : CoopCamera.Focus;
    }

    // SplitVoronoi: the line through the middle of the screen square to the way from P1 to P2 on the shared view;
    // view 1 draws into a texture shown through a mask on P2's side of it.
    private static void Line(List<(int Slot, Vector3 Pos)> players)
    {
        var pose = CoopCamera.PoseFor(CoopCamera.Focus, CoopCamera.Zoom);
        var a = CoopCamera.Viewport(pose, players[_layout[0].Ids[0]].Pos, CoopCamera.TanHalfFov, CoopCamera.Aspect);
        var b = CoopCamera.Viewport(pose, players[_layout[1].Ids[0]].Pos, CoopCamera.TanHalfFov, CoopCamera.Aspect);
        var d = new Vector2((b.x - a.x) * Screen.width, (b.y - a.y) * Screen.height);
        if (d.sqrMagnitude > 1e-6f) _normal = d.normalized;

        if (_canvas == null)
        {
            _canvas = new GameObject("CoopSplitScreen");
            UnityEngine.Object.DontDestroyOnLoad(_canvas);
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Under the game's own interface.
            canvas.sortingOrder = -100;
            _half = new GameObject("Half").AddComponent<RectTransform>();
            _half.SetParent(_canvas.transform, false);
            var mask = _half.gameObject.AddComponent<Image>();
            mask.raycastTarget = false;
            _half.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            _shown = new GameObject("View").AddComponent<RectTransform>();
            _shown.SetParent(_half, false);
            _image = _shown.gameObject.AddComponent<RawImage>();
            _image.raycastTarget = false;
        }
        if (_texture == null || _texture.width != Screen.width || _texture.height != Screen.height)
        {
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = new RenderTexture(Screen.width, Screen.height, 24);
            _image.texture = _texture;
        }
        if (!_canvas.activeSelf) _canvas.SetActive(true);

        // The mask is a square wider than the screen's diagonal, its bottom edge on the line, turned to face P2.
        var middle = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        float side = 2f * Mathf.Sqrt((float)Screen.width * Screen.width + (float)Screen.height * Screen.height);
        _half.pivot = new Vector2(0.5f, 0f);
        _half.sizeDelta = new Vector2(side, side);
        _half.position = middle;
        _half.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(_normal.y, _normal.x) * Mathf.Rad2Deg - 90f);
        // The picture itself stays square to the screen, covering it.
        _shown.sizeDelta = new Vector2(Screen.width, Screen.height);
        _shown.position = middle;
        _shown.rotation = Quaternion.identity;
    }

    // One minimap per view, on its outer side; with SplitVoronoi, in the half of the screen the view is on.
    private static void Minimaps()
    {
        _parts.Clear();
        for (int k = 0; k < _views.Count; k++)
        {
            var rect = _views[k].Part;
            if (_voronoi)
            {
                var n = k == 0 ? -_normal : _normal;
                rect = Math.Abs(n.x) >= Math.Abs(n.y)
                    ? new Rect(n.x > 0f ? 0.5f : 0f, 0f, 0.5f, 1f)
                    : new Rect(0f, n.y > 0f ? 0.5f : 0f, 1f, 0.5f);
            }
            _parts.Add(new CoopSplitMinimap.PartInfo(rect, _views[k].Focus, rect.xMin < 0.01f && rect.xMax < 0.99f));
        }
        CoopSplitMinimap.Show(_parts, _amount);
    }
}
