using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SoulstoneCoop;

/// <summary>
/// Every hero, local or remote, gets a coloured ground ring in its player's colour. Where the hero
/// carries the game's own targeting decal, the ring is a recoloured copy of it. Otherwise it is a
/// ring built from meshes. Overhead P-number tags are built only while TagsAvailable is set.
/// </summary>
internal static class CoopMarkers
{
    /// <summary>
    /// Ring and tag colours are picked by slot modulo this array's length, so extra players reuse
    /// colours from the start.
    /// </summary>
    static readonly Color[] Colors = CoopPlayers.Colors;

    // Horizontal shift of a number tag, in 1080p pixels, scaled to the screen height.
    const float TagSideOffset = 66f;

    /// <summary>
    /// Rings are keyed by the hero's native pointer. Entries stay until Clear runs.
    /// </summary>
    static readonly Dictionary<nint, GameObject> _rings = new();
    static readonly List<TextMeshProUGUI> _tags = new();
    static GameObject _tagRoot;
    static Shader _shader;
    static readonly Dictionary<nint, GameRing> _gameRings = new();
    /// <summary>
    /// Heroes already found to have no usable decal, so the child search is not repeated every
    /// frame.
    /// </summary>
    static readonly HashSet<nint> _noGameCircle = new();
    /// <summary>
    /// Shared hit buffer so the per-frame raycast allocates nothing. Hits beyond eight are dropped.
    /// </summary>
    static readonly RaycastHit[] _hits = new RaycastHit[8];
    static bool _failed;
    internal const bool TagsAvailable = false;

    sealed class GameRing { public GameObject Go; public Quaternion BaseRotation; public Vector3 BaseScale; public int DepthAxis; }

    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.LateUpdate))]
    static void LateUpdate()
    {
        // After one exception the markers stay off. Nothing in this class sets the flag back.
        if (_failed) return;
        try
        {
            // With fewer than two heroes, or outside a match, every marker is torn down.
            if (!CoopInput.InMatch() || GameManagerUtil.PlayerEntities.Count < 2) { Clear(); return; }
            var set = GameManagerUtil.PlayerEntities;
            Camera cam = null;
            // A null camera is allowed. Rings then keep their last facing and tags are hidden.
            try { cam = GameManagerUtil.PlayerCamera?.Camera; } catch { }
            bool ui = TagsAvailable;
            if (ui && (_tagRoot == null || _tags.Count != set.Count)) BuildTags(set.Count);
            else if (!ui && _tagRoot != null)
            {
                UnityEngine.Object.Destroy(_tagRoot);
                _tagRoot = null;
                _tags.Clear();
            }
            for (int i = 0; i < set.Count; i++)
            {
                var e = set[i];
                if (e == null) continue;
                // Entering the portal counts as down for every hero, so all rings and tags follow
                // the down rules.
                bool down = !CoopPlayers.IsStanding(e) || CoopPortal.Entered;
                if (Plugin.PlayerRings.Value) UpdateRing(e, i, down, cam);
                if (ui && i < _tags.Count) UpdateTag(_tags[i], e, cam, down);
            }
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError("[Markers] error, player markers disabled: " + ex);
            Clear();
        }
    }

    /// <summary>A highlight ring copied from the game's own targeting indicator
    /// (child of the hero's root, scaled to the hero's own footprint), recoloured per slot.
    /// False if the prefab is not there, so we fall back to our own ring.</summary>
    static bool TryUseGameCircle(Entity e, int slot, bool down, Camera cam)
    {
        // Heroes that failed once keep using the mesh ring from then on.
        if (_noGameCircle.Contains(e.Pointer)) return false;
        if (_gameRings.TryGetValue(e.Pointer, out var ring) && ring.Go != null)
        {
            // Hide our ring while this hero is down.
            if (ring.Go.activeSelf == down) ring.Go.SetActive(!down);
            if (!down) FaceCamera(ring, cam);
            return true;
        }
        try
        {
            Renderer src = null;
            // Inactive children are searched too. The first renderer named like the targeting
            // decal or using a Decal shader is used.
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
                if (r != null && (r.name == "Area-Skill-Targeting" || (r.sharedMaterial?.shader?.name ?? "").Contains("Decal"))) { src = r; break; }
            if (src == null) { _noGameCircle.Add(e.Pointer); return false; }

            var tr = src.transform;
            // Copy the whole game ring object and leave the original alone.
            var go = UnityEngine.Object.Instantiate(src.gameObject, tr.position, tr.rotation);
            go.name = "CoopHighlight_P" + (slot + 1);
            go.transform.SetParent(e.transform, true);
            // Hero position, ring's own height.
            go.transform.position = new Vector3(e.transform.position.x, tr.position.y, e.transform.position.z);
            // Behaviours on the copy stay off so they do not act on it.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) mb.enabled = false;

            ring = new GameRing
            {
                Go = go,
                BaseRotation = Quaternion.Inverse(Quaternion.Euler(0f, tr.eulerAngles.y, 0f)) * tr.rotation,
            };
            go.transform.rotation = ring.BaseRotation;

            // Radius from the hero's own collider, widened by the ring's band.
            float targetRadius = RingRadius(e);
            // Outer edge of the dark band, 0.15 past the radius. The mesh ring's outermost band
            // ends at the same distance.
            float width = targetRadius + 0.15f;

            var ringTr = go.transform;
            // Work out which local axes lie flat and scale them to the wanted width.
            ring.DepthAxis = AxisAlong(ring.BaseRotation, Vector3.forward);
            var ringR = go.GetComponent<Renderer>();
            int flatX = AxisAlong(ring.BaseRotation, Vector3.right);
            int flatZ = AxisAlong(ring.BaseRotation, Vector3.forward);
            var ringScale = go.transform.localScale;
            if (ringR != null && flatX != flatZ)
            {
                // bounds is in world space, so x and z are the world-flat extents. The 0.05 floor
                // keeps a near-zero extent from producing a huge scale. Example: extent 1 and
                // width 1.11 scale that axis by 2.22.
                var size = ringR.bounds.size;
                ringScale[flatX] *= 2f * width / Math.Max(0.05f, size.x);
                ringScale[flatZ] *= 2f * width / Math.Max(0.05f, size.z);
            }
            ringTr.localScale = ring.BaseScale = ringScale;

            if (ringR != null)
            {
                // Renderer.material gives this renderer its own material instance, so the recolour
                // does not reach the source decal.
                var mat = ringR.material;
                var tex = RingTexture(Colors[slot % Colors.Length], targetRadius, width);
                var shader = mat.shader;
                for (int p = 0; p < shader.GetPropertyCount(); p++)
                {
                    if (shader.GetPropertyType(p) != ShaderPropertyType.Texture) continue;
                    string pn = shader.GetPropertyName(p);
                    // Only texture slots that already hold a texture are replaced. Empty slots
                    // stay empty.
                    if (mat.GetTexture(pn) != null) mat.SetTexture(pn, tex);
                }
                // White tint so the texture's colours show unchanged.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                ringR.enabled = true;
            }

            // Hidden while this hero is down.
            go.SetActive(!down);
            _gameRings[e.Pointer] = ring;
            FaceCamera(ring, cam);
            Plugin.Log.LogInfo($"[Markers] P{slot + 1}: highlight ring copied from the game's '{src.name}' " +
                               $"(source scale {tr.localScale}, ring scale {ringTr.localScale}, axes x={flatX} z={flatZ}).");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Markers] game circle: " + ex.Message);
            _noGameCircle.Add(e.Pointer);
            return false;
        }
    }

    /// <summary>Which local axis the given rotation keeps most along the given world axis.</summary>
    static int AxisAlong(Quaternion rotation, Vector3 world)
    {
        int best = 0;
        float bestDot = -1f;
        for (int a = 0; a < 3; a++)
        {
            Vector3 axis = a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward;
            float d = Math.Abs(Vector3.Dot(rotation * axis, world));
            // Absolute dot, so an axis pointing opposite the world axis still counts as lying
            // along it.
            if (d > bestDot) { bestDot = d; best = a; }
        }
        return best;
    }

    /// <summary>Turn the ring to the camera's yaw and stretch it along its depth axis the flatter
    /// the camera looks (up to double), so it keeps reading as a circle.</summary>
    static void FaceCamera(GameRing ring, Camera cam)
    {
        if (cam == null) return;
        var f = cam.transform.forward;
        var flat = new Vector3(f.x, 0f, f.z);
        // A camera looking straight down gives no yaw, so the base scale is restored and the
        // rotation is left alone.
        if (flat.sqrMagnitude < 0.0001f) { ring.Go.transform.localScale = ring.BaseScale; return; }
        float yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        ring.Go.transform.rotation = Quaternion.Euler(0f, yaw, 0f) * ring.BaseRotation;
        float tilt = (float)Math.Asin(Mathf.Clamp01(-f.y));
        // sin(asin(x)) is x, so this is 1/(-f.y) clamped to 1..2. Looking straight down gives 1, a
        // 45° pitch gives about 1.41, and 30° or flatter gives 2.
        float f2 = Mathf.Clamp(1f / Math.Max(0.1f, Mathf.Sin(tilt)), 1f, 2f);
        var s = ring.BaseScale;
        s[ring.DepthAxis] *= f2;
        ring.Go.transform.localScale = s;
    }

    /// <summary>The ring's radius: the hero's collider radius widened, a default when there is
    /// none, clamped between a floor and a cap.</summary>
    static float RingRadius(Entity e)
    {
        float r = 0.6f;
        // Example: collider 0.5 gives 0.8, collider 1.2 gives 1.92 and is capped at 1.5, and no
        // collider gives 0.6.
        try { if (e._physical != null && e._physical.ColliderRadius > 0.1f) r = e._physical.ColliderRadius * 1.6f; } catch { }
        return Mathf.Clamp(r, 0.5f, 1.5f);
    }

    /// <summary>Flat ring drawn onto the decal: team colour at radius, a dark recess
    /// on either side of it for contrast, everything outside transparent.</summary>
    static Texture2D RingTexture(Color c, float radius, float outer)
    {
        const int n = 256;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        var body = new Color(c.r, c.g, c.b, 1f);
        var recess = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 1f);
        // Band edges as a fraction of the texture's half-width. With radius 0.96 and outer 1.11:
        // inner 0.84, fill 0.86, ring 0.97.
        float inner = (radius - 0.03f) / outer, fill = radius / outer;
        float ring = (radius + 0.12f) / outer;
        // Fade width of about one and a half texels, since one texel spans 2/256 in uv space.
        float aa = 2f / n * 1.5f;
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float d = Mathf.Sqrt(u * u + v * v);
                Color col = d < fill ? recess : d < ring ? body : recess;
                // Alpha fades in past the inner edge and fades out toward the texture edge at d =
                // 1. Everything inside inner is transparent.
                float a = Mathf.Clamp01((d - inner) / aa) * Mathf.Clamp01((1f - d) / aa);
                px[y * n + x] = new Color(col.r, col.g, col.b, a);
            }
        tex.SetPixels(px);
        // Mipmaps are skipped and the texture is made non-readable, which frees the CPU copy.
        tex.Apply(false, true);
        return tex;
    }

    static void UpdateRing(Entity e, int slot, bool down, Camera cam)
    {
        if (TryUseGameCircle(e, slot, down, cam)) return;
        if (!_rings.TryGetValue(e.Pointer, out var go) || go == null)
        {
            go = BuildRing(e, slot);
            if (go == null) return;
            _rings[e.Pointer] = go;
        }
        if (go.activeSelf == down) go.SetActive(!down);
        // Lifted 5 cm so the ring sits just above the floor surface instead of inside it.
        if (!down) go.transform.position = GroundUnder(e) + Vector3.up * 0.05f;
    }

    /// <summary>The floor under the hero: the nearest hit without a rigidbody on a ray from a metre
    /// above the hero down to two metres below, else the hero's own position.</summary>
    static Vector3 GroundUnder(Entity e)
    {
        var pos = e.transform.position;
        try
        {
            // The ray starts 1 m above the hero and is 3 m long, so it reaches 2 m below. Triggers
            // are ignored.
            int n = Physics.RaycastNonAlloc(pos + Vector3.up * 1f, Vector3.down, _hits,
                3f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3? at = null;
            for (int i = 0; i < n; i++)
            {
                var hit = _hits[i];
                // Hits on rigidbodies, such as other bodies standing on the floor, are skipped.
                if (hit.collider == null || hit.collider.attachedRigidbody != null || hit.distance >= best) continue;
                best = hit.distance;
                at = hit.point;
            }
            if (at != null) return new Vector3(pos.x, at.Value.y, pos.z);
        }
        catch { }
        return pos;
    }

    static GameObject BuildRing(Entity e, int slot)
    {
        if (_shader == null)
        {
            // UI/Default, else Sprites/Default.
            foreach (var n in new[] { "UI/Default", "Sprites/Default" })
                if ((_shader = Shader.Find(n)) != null) break;
        }
        // With no shader, no ring is built. UpdateRing then tries again on the next frame.
        if (_shader == null) return null;

        float r = 0.6f;
        // Same radius rule as RingRadius. Both must agree for the two kinds of ring to match.
        try { if (e._physical != null && e._physical.ColliderRadius > 0.1f) r = e._physical.ColliderRadius * 1.6f; } catch { }
        r = Mathf.Clamp(r, 0.5f, 1.5f);

        var go = new GameObject("CoopPlayerRing_P" + (slot + 1));
        // Queue 3500 draws after the default transparent queue.
        var mat = new Material(_shader) { renderQueue = 3500 };
        // LessEqual makes the UI shader depth-test, so scene geometry in front of the ring hides
        // it.
        mat.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
        var c = Colors[slot % Colors.Length];
        var bright = new Color(c.r, c.g, c.b, 1f);
        var dim = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 1f);

        // Dark inner edge, coloured band, dark outer edge.
        ReviveZone.BuildRing(Part(go, mat), r - 0.03f, r, 1f, dim, r);
        ReviveZone.BuildRing(Part(go, mat), r, r + 0.12f, 1f, bright, r);
        // The bands span r-0.03 to r+0.15, the same edges as the decal texture.
        ReviveZone.BuildRing(Part(go, mat), r + 0.12f, r + 0.15f, 1f, dim, r);
        return go;
    }

    static Mesh Part(GameObject parent, Material m)
    {
        // Each band gets its own object because one MeshFilter holds one mesh. All bands share one
        // material.
        var part = new GameObject("Part");
        part.transform.SetParent(parent.transform, false);
        var mf = part.AddComponent<MeshFilter>();
        var mr = part.AddComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mf.mesh = new Mesh();
        return mf.mesh;
    }

    static void BuildTags(int players)
    {
        if (_tagRoot != null) UnityEngine.Object.Destroy(_tagRoot);
        _tags.Clear();
        _tagRoot = new GameObject("SoulstoneCoopTags");
        // Survives scene loads. Only Clear, or the else branch in LateUpdate, removes it.
        UnityEngine.Object.DontDestroyOnLoad(_tagRoot);
        var canvas = _tagRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Negative order puts tags beneath overlay canvases that use the default order of zero or
        // higher.
        canvas.sortingOrder = -3;
        var scaler = _tagRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Reference of 1080p, matching the units of TagSideOffset.
        scaler.referenceResolution = new Vector2(1920, 1080);
        for (int i = 0; i < players; i++)
        {
            var go = new GameObject("Tag_P" + (i + 1));
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(_tagRoot.transform, false);
            rt.sizeDelta = new Vector2(80, 34);
            var t = go.AddComponent<TextMeshProUGUI>();
            Loc.ApplyGameFont(t, FontType.FOT_SemiBold);
            t.text = "P" + CoopPlayers.Number(i);
            t.fontSize = 26;
            t.fontStyle = FontStyles.Bold;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            t.color = Colors[i % Colors.Length];
            // Coloured letters with a white stroke and a black underlay behind them.
            var mat = t.fontMaterial;
            t.outlineWidth = 0.18f;
            t.outlineColor = new Color32(255, 255, 255, 255);
            mat.EnableKeyword("UNDERLAY_ON");
            mat.SetColor("_UnderlayColor", Color.black);
            // Underlay dilated past the stroke, unsoftened and without offset.
            mat.SetFloat("_UnderlayDilate", 0.75f);
            mat.SetFloat("_UnderlaySoftness", 0f);
            mat.SetFloat("_UnderlayOffsetX", 0f);
            mat.SetFloat("_UnderlayOffsetY", 0f);
            _tags.Add(t);
        }
    }

    static void UpdateTag(TextMeshProUGUI tag, Entity e, Camera cam, bool down)
    {
        if (cam == null) { tag.gameObject.SetActive(false); return; }
        // The number stays over the hero both standing and down; when down it follows the body.
        var anchor = down ? CoopDeath.BodyPosition(e) : e.transform.position;
        var screen = CoopSplitScreen.WorldToScreen(e, cam, anchor + Vector3.up * Plugin.OverheadBarHeight.Value);
        // z of zero or less means the point is behind the camera.
        bool show = screen.z > 0 && !CoopInput.InCutscene();
        if (tag.gameObject.activeSelf != show) tag.gameObject.SetActive(show);
        // Example: at 1440 px height the tag shifts 88 px left.
        float scale = UnityEngine.Screen.height / 1080f;
        if (show)
            tag.rectTransform.position = new Vector3(screen.x - TagSideOffset * scale, screen.y, 0f);
    }

    static void Clear()
    {
        foreach (var go in _rings.Values) if (go != null) UnityEngine.Object.Destroy(go);
        _rings.Clear();
        foreach (var r in _gameRings.Values) if (r.Go != null) UnityEngine.Object.Destroy(r.Go);
        _gameRings.Clear();
        _noGameCircle.Clear();
        if (_tagRoot != null) { UnityEngine.Object.Destroy(_tagRoot); _tagRoot = null; }
        _tags.Clear();
    }
}
