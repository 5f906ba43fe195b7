using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>
/// Per-player targeting reticle.
///
/// Every co-op player gets their own crosshair on the point they aim at, in their
/// colour. Three shapes, tried in order:
///
///   Screen reticle - a copy of the game's screen crosshair, drawn on the outermost
///     canvas above it and placed over the point with the player's screen projection.
///
///   Game reticle - a tinted copy of the object the game's camera turns around, with
///     its scripts and colliders off, set on the ground point and facing the camera.
///
///   Ground reticle - four arcs, a dot and a glow built from meshes, spinning slowly
///     just above the ground point.
/// </summary>
internal static class CoopCrosshair
{
    private static readonly Color[] Colors = CoopPlayers.Colors;

    // Each player's crosshair, whether it is the copy of the game's object, and the
    // overlay canvas a screen copy is drawn on.
    private static readonly Dictionary<IntPtr, GameObject> _marks = new();
    private static readonly Dictionary<IntPtr, bool> _isGame = new();
    private static readonly Dictionary<IntPtr, Canvas> _canvases = new();

    internal static void Set(Entity p, int slot, Vector3? point)
    {
        if (!Plugin.ShowCrosshairs.Value || _failed || p == null) return;

        bool want;
        GameObject go;
        try
        {
            // A missing point, a downed player or a cutscene hides the mark but keeps it, so it
            // can be shown again without being built again.
            want = point != null && !CoopDeath.IsDowned(p) && !CoopInput.InCutscene();

            if (!_marks.TryGetValue(p.Pointer, out go) || go == null)
            {
                // Nothing is built for a player who is not showing a crosshair yet.
                if (!want) return;
                // Defaults to false so that a screen copy or a ground reticle is never placed as a
                // game copy.
                _isGame[p.Pointer] = false;

                // The one in P1's own UI, as Soulstone draws his.
                go = BuildUi(slot, out var uiCanvas);
                if (go != null) _canvases[p.Pointer] = uiCanvas;
                else
                {
                    go = BuildFromGame(slot);
                    _isGame[p.Pointer] = go != null;
                }
                // Each shape is tried only when the one before gave null; all three being null
                // leaves the player unrecorded, so building is tried again on the next call.
                if (go == null) go = BuildGround(slot);
                if (go == null) return;    // the game hasn't built the reticle we copy

                _marks[p.Pointer] = go;
            }

            // The screen copy hides itself whenever it cannot be placed: no camera, the point is
            // behind the camera, or it falls outside the canvas.
            if (want && _canvases.TryGetValue(p.Pointer, out var canvas) && canvas != null)
                want = PlaceOnScreen(go, canvas, point.Value, p);
            else if (want && _isGame.TryGetValue(p.Pointer, out var isGame) && isGame)
            {
                // Straight onto the ground point, facing the camera, at the height of
                // the camera's target above P1.
                var cam = GameManagerUtil.PlayerCamera?.RotationTarget;
                var p1 = GameManagerUtil.PlayerEntity;
                float selectionHeight = cam != null && p1 != null && cam.gameObject.activeInHierarchy
                    ? Mathf.Clamp(cam.position.y - p1.transform.position.y, 0f, 1f)
                    : 0.05f;
                go.transform.position = new Vector3(point.Value.x,
                    p.transform.position.y + selectionHeight, point.Value.z);
                if (cam != null) go.transform.rotation = cam.rotation;
            }
            else if (want)
            {
                var pos = point.Value;
                go.transform.position = new Vector3(pos.x, p.transform.position.y + 0.3f, pos.z);
                // 90 degrees a second, independent of the frame rate.
                go.transform.Rotate(0, 90 * Time.deltaTime, 0);
            }

            if (go.activeSelf != want) go.SetActive(want);
        }
        catch (Exception e)
        {
            // One failure turns off every extra crosshair for the rest of the session, so an error
            // is not thrown on every frame.
            _failed = true;
            Plugin.Log.LogError("[Crosshair] error, extra crosshairs disabled: " + e);
        }
    }

    /// <summary>
    /// The crosshair the game draws on the screen, copied onto the outermost canvas
    /// above it in the player's colour and material.
    /// </summary>
    private static GameObject BuildUi(int slot, out Canvas canvas)
    {
        canvas = null;
        try
        {
            // The GameManager holds this panel; FindObjectOfType is only a backup,
            // because sweeping for it every time a player is added risked a stall.
            var panel = GameManagerUtil.GameplayUIManager?.GameplayPanel
                        ?? UnityEngine.Object.FindObjectOfType<GameplayPanelManager>();
            var panels = panel?.CrosshairPanel;
            var src = panels?.CrosshairSprite;                      // .../move_to_target/.../Crosshair
            if (src == null) return null;

            // Draw the crosshair into the canvas the game paints to - the outermost
            // one above the source.
            for (var t = src.transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null) canvas = c;
            }
            if (canvas == null) return null;

            var go = UnityEngine.Object.Instantiate(src.gameObject, canvas.transform, false);
            go.name = "CoopCrosshair_P" + (slot + 1);
            var rt = go.GetComponent<RectTransform>();
            // The source rect is in the source canvas' pixels; we parent ours to the
            // outermost canvas, whose pixels differ by its scale. Size for that, or
            // ours shows a fraction of P1's.
            float delta = canvas.transform.lossyScale.x;
            // Ratio of the source's world scale to the outermost canvas's, so the copy keeps P1's
            // apparent size; for example a source at 0.5 under a canvas at 2 gives 0.25, and a
            // 100x100 rect becomes 25x25 canvas units. A zero canvas scale falls back to 1.
            float ratio = delta > 0 ? src.transform.lossyScale.x / delta : 1f;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.sizeDelta = src.rect.size * (ratio > 0 ? ratio : 1f);

            var color = Colors[slot % Colors.Length];
            foreach (var g in go.GetComponentsInChildren<Graphic>(true))
            {
                // The copies must not take clicks meant for the game's UI.
                g.raycastTarget = false;
                g.enabled = true;

                // The game's reticle is coloured by its material's shader, so each
                // player gets a copy of that material, and the image colour carries
                // the player's colour.
                g.material = PlayerMaterial(panels, slot);
                // Alpha of at least 0.9, so a source that is faded out at that moment still shows.
                g.color = new Color(color.r, color.g, color.b, Math.Max(g.color.a, 0.9f));
            }

            _uiSrc = src;
            // Drawn last, over everything else on the canvas.
            go.transform.SetAsLastSibling();           // over everything the panel drew
            return go;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Crosshair] game's screen crosshair unavailable: " + e.Message);
            canvas = null;
            return null;
        }
    }

    // One material per player slot.
    private static readonly Material[] _playerMats = new Material[4];

    /// <summary>
    /// The material for one player's screen crosshair: a copy of the panel's cursor
    /// material with every float whose name holds "sat" set to 0. The floats found are
    /// logged once.
    /// </summary>
    internal static Material PlayerMaterial(CrosshairPanelReferences panel, int slot)
    {
        // Slots from 4 upward reuse the materials of slots 0 to 3; a negative slot is treated as
        // 0.
        slot = Math.Max(0, slot) % _playerMats.Length;
        var mat = _playerMats[slot];
        // WasCollected means the native material is gone, so it is built again.
        if (mat != null && !mat.WasCollected) return mat;

        // Prefers the shared cursor material and falls back to its instance; with neither, null is
        // returned and the image keeps its own material.
        var src = panel != null ? panel.CursorMaterial ?? panel.CursorMatInstance : null;
        if (src == null) return null;

        mat = new Material(src) { name = $"CoopCrosshair_P{slot + 1}" };

        // Zero every saturation there is, and report the floats the material carries.
        var shader = mat.shader;
        var seen = new System.Text.StringBuilder();
        for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
        {
            var type = shader.GetPropertyType(i);
            if (type == UnityEngine.Rendering.ShaderPropertyType.Float
                || type == UnityEngine.Rendering.ShaderPropertyType.Range)
            {
                var name = shader.GetPropertyName(i);
                seen.Append($" {name}={mat.GetFloat(name):0.###}");
                // Any float whose name contains "sat", in any case, is set to 0, so the material
                // adds no colour of its own and the image colour decides the tint.
                if (name.IndexOf("sat", StringComparison.OrdinalIgnoreCase) >= 0) mat.SetFloat(name, 0f);
            }
        }

        _playerMats[slot] = mat;
        if (!_loggedMat)
        {
            _loggedMat = true;
            Plugin.Log.LogInfo("[Crosshair] players' material from '" + src.name + "'"
                + " (shader '" + shader?.name + "'; floats:" + seen
                + "); saturation set to 0, color from the image.");
        }
        return mat;
    }
    private static UnityEngine.Shader _shader;   // found by name for the ground reticle
    private static bool _failed;

    internal const float StickGrace = 0.5f;

    // The game's crosshair the screen copies were taken from; their size is measured
    // against it again, because the canvas scale can change.
    private static RectTransform _uiSrc;
    private static bool _loggedMat;

    private static RectTransform _p1Cross;
    private static Vector2 _lastBase, _lastWritten;
    private static bool _wrote;

    private static float _p1LookAt = -100f;

    private static float _nextAimLog;

    /// <summary>
    /// Puts a screen copy over the world point as the player's camera sees it. False
    /// when there is no camera, the point is behind it, or it misses the canvas.
    /// </summary>
    private static bool PlaceOnScreen(GameObject go, Canvas canvas, Vector3 world, Entity player)
    {
        var cam = GameManagerUtil.PlayerCamera?.Camera;
        var canvasRect = canvas.transform.TryCast<RectTransform>();
        if (cam == null || canvasRect == null) return false;

        // Each player's own split-screen projection; z is the depth in front of the camera.
        var screen = CoopSplitScreen.WorldToScreen(player, cam, world);
        if (screen.z <= 0f) return false;          // behind the camera

        // An overlay canvas maps screen points without a camera; other render modes need the
        // canvas's camera.
        var uiCam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect,
                new Vector2(screen.x, screen.y), uiCam, out var local))
            return false;

        var rt = go.GetComponent<RectTransform>();
        rt.anchoredPosition = local;

        if (_uiSrc != null && !_uiSrc.WasCollected)
        {
            float scale = canvas.transform.lossyScale.x;
            // The same sizing as at build time, measured again each frame because either scale can
            // change. Only a change of more than half a unit (squared length 0.25) is written
            // back, so steady frames leave the rect alone.
            var size = _uiSrc.rect.size * (scale > 0f ? _uiSrc.lossyScale.x / scale : 1f);
            if ((rt.sizeDelta - size).sqrMagnitude > 0.25f) rt.sizeDelta = size;
        }
        return true;
    }

    // The mouse cursor, tinted to the colour of the player on the keyboard. The
    // texture last tinted is remembered so that it is tinted once.
    private static nint _tintedCursor;
    private static bool _cursorTinted;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameplayPanelManager), "OnUpdate")]
    private static void TintMouseCursor(GameplayPanelManager __instance)
    {
        try
        {
            int keyboard = CoopPlayers.KeyboardSlot;
            if (!CoopPlayers.CoopEnabled || CoopPlayers.Extras.Count <= 0
                || keyboard < 0 || !CoopInput.InMatch())
            {
                if (_cursorTinted)
                {
                    _cursorTinted = false;
                    _tintedCursor = IntPtr.Zero;
                    // The mouse is P1's again; a value matching no colour makes the
                    // manager set its own cursor again.
                    __instance.CursorColorInUse = -1f;   // neither colour
                }
                return;
            }

            var tex = __instance.CursorTextureInUse;
            // Same texture as last tinted: it is already in the player's colour, and tinting it
            // again would darken it twice.
            if (tex == null || tex.Pointer == _tintedCursor) return;

            var color = Colors[keyboard % Colors.Length];
            var px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // The player's colour, scaled by the pixel's brightest channel.
                float strength = Math.Max(c.r, Math.Max(c.g, c.b)) / 255f;
                px[i] = new Color32(
                    (byte)(color.r * strength * 255),
                    (byte)(color.g * strength * 255),
                    (byte)(color.b * strength * 255),
                    c.a);
            }
            tex.SetPixels32(px);
            tex.Apply();

            Cursor.SetCursor(tex, new Vector2(tex.width * 0.5f, tex.height * 0.5f),
                CursorMode.ForceSoftware);

            _tintedCursor = tex.Pointer;
            _cursorTinted = true;
            if (!_loggedCursor)
            {
                _loggedCursor = true;
                Plugin.Log.LogInfo($"[Crosshair] mouse crosshair ({tex.width}x{tex.height}"
                    + $") in P{keyboard + 1}'s color.");
            }
        }
        catch (Exception e)
        {
            // The failing texture is marked as done so the same error is not raised on every
            // frame; it is only tried again once the manager's texture changes.
            _tintedCursor = __instance?.CursorTextureInUse?.Pointer ?? IntPtr.Zero;
            if (!_loggedCursor) { _loggedCursor = true; Plugin.Log.LogWarning("[Crosshair] mouse crosshair color: " + e.Message); }
        }
    }

    private static bool _loggedCursor;

    /// <summary>
    /// A copy of the object the game's camera turns around, with its scripts and
    /// colliders switched off and its renderers tinted in the player's colour.
    /// </summary>
    private static GameObject BuildFromGame(int slot)
    {
        try
        {
            var src = GameManagerUtil.PlayerCamera?.RotationTarget;
            if (src == null) return null;
            // An object with no renderers would copy into something invisible, so the ground
            // reticle is used instead.
            if (src.GetComponentsInChildren<Renderer>(true).Length == 0) return null;

            var go = UnityEngine.Object.Instantiate(src.gameObject);
            go.name = "CoopCrosshair_P" + (slot + 1);
            // Scripts and colliders are turned off so the copy neither runs the game's logic nor
            // blocks or receives hits.
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
                behaviour.enabled = false;
            foreach (var collider in go.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            go.SetActive(true);
            Tint(go, Colors[slot % Colors.Length]);
            return go;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Crosshair] game crosshair unavailable, using our own: " + e.Message);
            return null;
        }
    }

    private static void Tint(GameObject go, Color target)
    {
        Color Shift(Color n)
        {
            float s = Math.Max(n.r, Math.Max(n.g, n.b));
            // Near-black colours are left alone; others become the target colour scaled by their
            // brightest channel, keeping their alpha.
            return s <= 0.001f ? n
                : new Color(target.r * s, target.g * s, target.b * s, n.a);
        }

        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var sprite = r.TryCast<SpriteRenderer>();
            if (sprite != null)
            {
                // A sprite colour with no brightness is treated as white, so the sprite takes the
                // full target colour.
                sprite.color = Shift(sprite.color.maxColorComponent > 0.001f ? sprite.color : Color.white);
                continue;
            }
            foreach (var mat in r.materials)
            {
                if (mat == null) continue;
                var sh = mat.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                    string n = sh.GetPropertyName(i);
                    string l = n.ToLowerInvariant();
                    // Only colour properties whose names mention color, tint or emission are
                    // changed; others, such as specular, stay as they are.
                    if (!l.Contains("color") && !l.Contains("tint") && !l.Contains("emission")) continue;
                    mat.SetColor(n, Shift(mat.GetColor(n)));
                }
            }
        }
    }

    /// <summary>
    /// Our own reticle, built from meshes: four arcs, a dot and a faint glow in the
    /// player's colour, drawn with a built-in UI or sprite shader.
    /// </summary>
    private static GameObject BuildGround(int slot)
    {
        if (_shader == null)
        {
            foreach (var shaderName in new[] { "UI/Default", "Sprites/Default" })
                if ((_shader = Shader.Find(shaderName)) != null) break;
        }
        if (_shader == null) return null;

        var color = Colors[slot % Colors.Length];
        var root = new GameObject("CoopCrosshair_P" + (slot + 1));

        void Part(string name, float inner, float outer, float fraction, float startDeg, Color partColor)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.transform.localRotation = Quaternion.Euler(0f, startDeg, 0f);
            var filter = part.AddComponent<MeshFilter>();
            var renderer = part.AddComponent<MeshRenderer>();
            // Queue 3100 draws after the default transparent queue (3000), so the reticle lands on
            // top of other transparent effects.
            renderer.material = new Material(_shader) { renderQueue = 3100 };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            filter.mesh = new Mesh();
            ReviveZone.BuildRing(filter.mesh, inner, outer, fraction, partColor, outer);
        }

        // Four arcs, each 18% of a circle, spaced 90 degrees apart and turned 8 degrees off the
        // axes.
        for (int i = 0; i < 4; i++)
            Part($"Arc{i}", 0.55f, 0.72f, 0.18f, i * 90f + 8f, new Color(color.r, color.g, color.b, 0.95f));
        Part("Dot", 0f, 0.14f, 1f, 0f, new Color(color.r, color.g, color.b, 0.95f));
        // The glow has an alpha of 0.15, so it only faintly lights the area under the dot and
        // arcs.
        Part("Glow", 0f, 0.5f, 1f, 0f, new Color(color.r, color.g, color.b, 0.15f));
        return root;
    }

    /// <summary>
    /// Outside a match, every player's crosshair is destroyed and forgotten.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), "LateUpdate")]
    private static void Cleanup()
    {
        // Runs every frame but does nothing while a match is on or there is nothing to clear.
        if (_marks.Count == 0 || CoopInput.InMatch()) return;

        foreach (var go in _marks.Values)
            if (go != null) UnityEngine.Object.Destroy(go);
        _marks.Clear();
        _isGame.Clear();
        // All three maps are cleared together, so no player's flags outlive its crosshair.
        _canvases.Clear();
    }
}
