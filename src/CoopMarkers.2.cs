using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneCoop;

// Player N colours, matching the P1/P2/P3/P4 name tags below.
internal static class CoopMarkers
{
    private static readonly Color[] Colors = CoopPlayers.Colors;

    // Fallback rings built from meshes, by entity pointer.
    private static readonly Dictionary<IntPtr, GameObject> _rings = new();

    // ---- tags: a P1–P4 badge to each player's LEFT.

    private static GameObject _tagRoot;       // my name tags, in their own canvas
    private static readonly List<TextMeshProUGUI> _tags = new();
    private const float TagSideOffset = 66f;  // px at the 1080-high reference, left of the anchor
    private static Shader _shader;
    private static bool _failed;

    // The name tags are switched off.
    internal const bool TagsAvailable = false;

    // ------------------------------------------------------------------ do it

    [HarmonyPatch(typeof(GameLoop), "LateUpdate"), HarmonyPostfix]
    private static void LateUpdate()
    {
        if (_failed) return;
        try
        {
            // Markers only show in a match with two or more players. Otherwise everything is
            // destroyed, and it is rebuilt when those conditions hold again.
            if (!CoopInput.InMatch() || GameManagerUtil.PlayerEntities.Count < 2) { Clear(); return; }
            var players = GameManagerUtil.PlayerEntities;
            Camera cam = null;
            // A missing camera only skips the facing and tag updates; rings are still drawn.
            try { cam = GameManagerUtil.PlayerCamera?.Camera; } catch {}

            if (TagsAvailable)
            {
                // The tags are rebuilt when the player count changes, so that tag i always belongs
                // to player i.
                if (_tagRoot == null || _tags.Count != players.Count) BuildTags(players.Count);
            }
            else if (_tagRoot != null)
            {
                UnityEngine.Object.Destroy(_tagRoot);
                _tagRoot = null;
                _tags.Clear();
            }

            for (int i = 0; i < players.Count; i++)
            {
                var e = players[i];
                if (e == null) continue;

                // The rings also hide for everyone once the portal has been entered.
                bool down = !CoopPlayers.IsStanding(e) || CoopPortal.Entered;

                if (Plugin.PlayerRings.Value)
                    UpdateRing(e, i, down, cam);

                if (TagsAvailable && i < _tags.Count) UpdateTag(_tags[i], e, cam, down);
            }
        }
        catch (Exception ex)
        {
            // A single exception turns the markers off for the rest of the session, so the same
            // error is not logged every frame.
            _failed = true;
            Plugin.Log.LogError("[Markers] error, player markers disabled: " + ex);
            Clear();
        }
    }

    // The P1–P4 circles are copies of the GAME's own spell-zone circle: copy the player's targeting decal,
    // lay it flat under the player, size it to the ring radius and give it a ring texture in the player's colour.
    private static bool TryUseGameCircle(Entity e, int slot, bool down, Camera cam)
    {
        // Entities with no usable decal, or whose copy failed, are remembered so they are not
        // searched again every frame. Clear resets this list.
        if (_noGameCircle.Contains(e.Pointer)) return false;
        if (_gameRings.TryGetValue(e.Pointer, out var reused) && reused.Go != null)
        {
            // SetActive is only called when the state actually changes.
            if (reused.Go.activeSelf == down) reused.Go.SetActive(!down);
            if (!down) FaceCamera(reused, cam);
            return true;
        }
        try
        {
            Renderer decal = null;
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // A renderer counts as the decal if it has the targeting name or if its shader
                // name contains "Decal". The first match wins.
                if (r.name != "Area-Skill-Targeting" && !(r.sharedMaterial?.shader?.name ?? "").Contains("Decal")) continue;
                decal = r;
                break;
            }
            // Without a decal, UpdateRing builds the mesh fallback instead.
            if (decal == null) { _noGameCircle.Add(e.Pointer); return false; }

            var src = decal.transform;
            var go = UnityEngine.Object.Instantiate(decal.gameObject, src.position, src.rotation);
            go.name = "CoopHighlight_P" + (slot + 1);
            // The decal is kept at its original height and only moved in x and z, so it stays at
            // the depth the game draws it.
            go.transform.SetParent(e.transform, true);   // keep the world pose, then centre it under the player
            go.transform.position = new Vector3(e.transform.position.x, src.position.y, e.transform.position.z);
            // Behaviours copied with the decal are switched off so the game's targeting logic does
            // not move or hide the copy.
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) b.enabled = false;
            // Keep the decal's own tilt but drop its yaw; FaceCamera adds the camera's yaw back.
            var ring = new GameRing { Go = go, BaseRotation = Quaternion.Inverse(Quaternion.Euler(0f, src.eulerAngles.y, 0f)) * src.rotation };
            go.transform.rotation = ring.BaseRotation;
            float radius = RingRadius(e), outer = radius + 0.15f;
            var renderer = go.GetComponent<Renderer>();
            int axis = AxisAlong(ring.BaseRotation, Vector3.right);
            int depth = AxisAlong(ring.BaseRotation, Vector3.forward);
            var m = go.transform.localScale;
            // Scale the local axes that lie along world x and z so the drawn bounds span the ring's outer diameter.
            if (renderer != null && axis != depth)
            {
                var bounds = renderer.bounds;
                // The ratio uses world-space bounds, so it already includes the decal's current
                // scale and rotation. For example, a radius of 0.6 gives an outer of 0.75, so a
                // bound 3 units wide scales by 1.5 / 3 = 0.5. The 0.05 floor guards against a
                // zero-size bound.
                m[axis] *= 2f * outer / Math.Max(0.05f, bounds.size.x);
                m[depth] *= 2f * outer / Math.Max(0.05f, bounds.size.z);
            }
            go.transform.localScale = m;
            ring.BaseScale = m;
            ring.DepthAxis = depth;
            if (renderer != null)
            {
                var mat = renderer.material;
                var tex = RingTexture(Colors[slot % Colors.Length], radius, outer);
                var shader = mat.shader;
                for (int p = 0; p < shader.GetPropertyCount(); p++)
                    if (shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                    else { var pn = shader.GetPropertyName(p); if (mat.GetTexture(pn) != null) mat.SetTexture(pn, tex); }
                // The tint is set to white so the ring texture's own colours are shown unchanged.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                renderer.enabled = true;
            }
            go.SetActive(!down);
            _gameRings[e.Pointer] = ring;
            FaceCamera(ring, cam);
            Plugin.Log.LogInfo($"[Markers] P{slot + 1}: highlight ring copied from the game's '{decal.name}' " +
                               $"(source scale {src.localScale}, ring scale {m}, axes x={axis} z={depth}).");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Markers] game circle: " + ex.Message);
            _noGameCircle.Add(e.Pointer);
            return false;
        }
    }

    // Which of the mesh's local axes (0 x, 1 y, 2 z) lies most along `world` after `rotation`.
    private static int AxisAlong(Quaternion rotation, Vector3 world)
    {
        int best = 0;
        float bestDot = -1f;
        for (int i = 0; i < 3; i++)
        {
            var axis = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
            float d = Math.Abs(Vector3.Dot(rotation * axis, world));
            if (d > bestDot) { bestDot = d; best = i; }
        }
        return best;
    }

    // Turn the ring to the camera's yaw and stretch its depth axis by 1/sin(tilt), capped at ×2,
    // so it stays round on screen under the tilted camera.
    private static void FaceCamera(GameRing ring, Camera cam)
    {
        if (cam == null) return;
        var forward = cam.transform.forward;
        var flat = new Vector3(forward.x, 0f, forward.z);
        // With a camera looking nearly straight down, there is no yaw to read and no
        // foreshortening, so the ring falls back to its base scale and keeps its last rotation.
        if (flat.sqrMagnitude < 1e-4f) { ring.Go.transform.localScale = ring.BaseScale; return; }   // straight down: no stretch
        float yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        ring.Go.transform.rotation = Quaternion.Euler(0f, yaw, 0f) * ring.BaseRotation;
        // Tilt is the camera's angle below the horizon; a ground circle seen at that angle is
        // foreshortened along depth by sin(tilt). For example, at 45° sin is about 0.71, so depth
        // is stretched about 1.41 times; at 30° it is stretched exactly 2.
        float tilt = (float)Math.Asin(Mathf.Clamp01(-forward.y));
        // The 0.1 floor keeps the division finite for a near-horizontal camera, and the ×2 cap
        // limits the stretch for shallow angles.
        float stretch = Mathf.Clamp(1f / Math.Max(0.1f, Mathf.Sin(tilt)), 1f, 2f);
        var scale = ring.BaseScale;
        scale[ring.DepthAxis] *= stretch;
        ring.Go.transform.localScale = scale;
    }

    private static float RingRadius(Entity e)
    {
        // A collider radius of 0.5 gives 0.8; very small or missing colliders fall back to 0.6.
        float r = 0.6f;                                                  // enough for almost any body
        try { if (e._physical != null && e._physical.ColliderRadius > 0.1f) r = e._physical.ColliderRadius * 1.6f; } catch {}
        return Mathf.Clamp(r, 0.5f, 1.5f);
    }

    // Per pixel: a full-colour band with a dim fill on either side, faded in at the inner edge and out at the rim.
    private static Texture2D RingTexture(Color c, float radius, float outer)
    {
        const int N = 256;
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var edge = new Color(c.r, c.g, c.b, 1f);
        var fill = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 1f);
        // Radii are given as fractions of the outer radius, because the texture spans the outer
        // diameter. A 0.6 ring with a 0.75 outer puts inner at 0.76, band at 0.8 and outerR at
        // 0.96, which matches the mesh bands in BuildRing.
        float inner = (radius - 0.03f) / outer, band = radius / outer, outerR = (radius + 0.12f) / outer;
        float fade = 0.01171875f;
        var px = new Color[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float nx = (x + 0.5f) / N * 2f - 1f, ny = (y + 0.5f) / N * 2f - 1f;   // -1..1
                float d = Mathf.Sqrt(nx * nx + ny * ny);
                var col = d < band ? fill : d < outerR ? edge : fill;
                // Alpha is zero inside inner and at the texture's own edge (d = 1), so the decal's
                // square quad does not show.
                float alpha = Mathf.Clamp01((d - inner) / fade) * Mathf.Clamp01((1f - d) / fade);
                px[y * N + x] = new Color(col.r, col.g, col.b, alpha);
            }
        tex.SetPixels(px);
        tex.Apply(false, true);   // read-only
        return tex;
    }

    private static void UpdateRing(Entity e, int slot, bool down, Camera cam)
    {
        if (TryUseGameCircle(e, slot, down, cam)) return;
        if (!_rings.TryGetValue(e.Pointer, out var ring) || ring == null)
        {
            ring = BuildRing(e, slot);
            if (ring == null) return;
            _rings[e.Pointer] = ring;
        }
        if (ring.activeSelf == down) ring.SetActive(!down);   // down: hide the ring
        if (!down)                        // live: track the ground under them
            ring.transform.position = GroundUnder(e) + Vector3.up * 0.05f;
    }

    // Raycast down from just above the feet; only hits without a rigidbody count, and the
    // feet's own position is the fallback when there is no floor in reach.
    private static Vector3 GroundUnder(Entity e)
    {
        var feet = e.transform.position;
        try
        {
            // The ray starts 1 unit above the feet and reaches 3 units, so it finds ground from 1
            // above to 2 below the feet. Trigger colliders are ignored.
            int n = UnityEngine.Physics.RaycastNonAlloc(feet + Vector3.up * 1f, Vector3.down, _hits, 3f,
                                                        ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3? at = null;
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                // Hits on bodies with a rigidbody are skipped, which includes the player's own, so
                // that only static floor counts.
                if (h.collider == null || h.collider.attachedRigidbody != null) continue;
                if (h.distance < best) { best = h.distance; at = h.point; }
            }
            if (at.HasValue) return new Vector3(feet.x, at.Value.y, feet.z);
        }
        catch {}
        return feet;
    }

    // Fallback ring made of three mesh bands: dim fill, coloured edge, dim rim.
    private static GameObject BuildRing(Entity e, int slot)
    {
        if (_shader == null)                   // first of these shaders that is available
            foreach (var name in new[] { "UI/Default", "Sprites/Default" })
                if ((_shader = Shader.Find(name)) != null) break;
        if (_shader == null) return null;

        // This sizing is the same as in RingRadius: 1.6 times the collider radius, clamped to the
        // range 0.5 to 1.5.
        float r = 0.6f;                        // fallback radius (collider missing)
        try { if (e._physical != null && e._physical.ColliderRadius > 0.1f) r = e._physical.ColliderRadius * 1.6f; } catch {}
        r = Mathf.Clamp(r, 0.5f, 1.5f);

        var parent = new GameObject("CoopPlayerRing_P" + (slot + 1));

        // A render queue of 3500 draws the ring after the usual transparent geometry.
        var mat = new Material(_shader) { renderQueue = 3500 };
        // The UI shader reads this depth-test property; LessEqual lets walls in front hide the
        // ring.
        mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);   // depth-tested against the scene
        var c = Colors[slot % Colors.Length];
        var edge = new Color(c.r, c.g, c.b, 1f);
        var fill = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 1f);
        // The three bands are 0.03 of inner fill, a 0.12 coloured edge and a 0.03 rim, 0.15 wide
        // in total, the same extent as the game-decal path.
        ReviveZone.BuildRing(Part(parent, mat), r - 0.03f, r,        1f, fill, r);  // inner fill
        ReviveZone.BuildRing(Part(parent, mat), r,        r + 0.12f, 1f, edge, r);  // edge color
        ReviveZone.BuildRing(Part(parent, mat), r + 0.12f, r + 0.15f, 1f, fill, r);  // outer rim
        return parent;
    }

    private static Mesh Part(GameObject parent, Material m)
    {
        var go = new GameObject("Part");
        go.transform.SetParent(parent.transform, false);
        var mf = go.AddComponent<MeshFilter>();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mf.mesh = new Mesh();
        return mf.mesh;
    }

    // A badge per player, on that player's LEFT: a P1–P4 label in that player's own colour
    // with a dark underlay, so it reads over bright ground.
    private static void BuildTags(int players)
    {
        if (_tagRoot != null) UnityEngine.Object.Destroy(_tagRoot);
        _tags.Clear();

        _tagRoot = new GameObject("SoulstoneCoopTags");
        // The tag canvas survives scene loads and is only destroyed by Clear or by a rebuild.
        UnityEngine.Object.DontDestroyOnLoad(_tagRoot);
        var canvas = _tagRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A negative sorting order places the tags beneath the game's default-order canvases.
        canvas.sortingOrder = -3;
        var scaler = _tagRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        for (int i = 0; i < players; i++)
        {
            var go = new GameObject("Tag_P" + (i + 1));
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(_tagRoot.transform, false);
            rt.sizeDelta = new Vector2(80f, 34f);
            var tag = go.AddComponent<TextMeshProUGUI>();
            Loc.ApplyGameFont(tag, FontType.FONT_LABEL);
            tag.text = "P" + (i + 1);
            tag.fontSize = 26f;
            tag.fontStyle = FontStyles.Bold;
            tag.alignment = TextAlignmentOptions.Center;
            tag.enableWordWrapping = false;
            tag.raycastTarget = false;
            tag.color = Colors[i % Colors.Length];
            var fontMat = tag.fontMaterial;
            tag.outlineWidth = 0.18f;
            tag.outlineColor = new Color32(255, 255, 255, 255);
            fontMat.EnableKeyword("UNDERLAY_ON");
            fontMat.SetColor("_UnderlayColor", Color.black);
            fontMat.SetFloat("_UnderlayDilate", 0.75f);
            fontMat.SetFloat("_UnderlaySoftness", 0f);
            fontMat.SetFloat("_UnderlayOffsetX", 0f);
            fontMat.SetFloat("_UnderlayOffsetY", 0f);
            _tags.Add(tag);
        }
    }

    private static void UpdateTag(TextMeshProUGUI tag, Entity e, Camera cam, bool down)
    {
        if (cam == null) { tag.gameObject.SetActive(false); return; }
        var at = down ? CoopDeath.BodyPosition(e) : e.transform.position;      // a downed player's badge floats above the body
        var s = CoopSplitScreen.WorldToScreen(e, cam, at + Vector3.up * Plugin.OverheadBarHeight.Value);
        // A non-positive z means the point is behind the camera and cannot be projected.
        bool show = s.z > 0f && !CoopInput.InCutscene();                       // z <= 0: behind the camera, nothing to draw
        if (tag.gameObject.activeSelf != show) tag.gameObject.SetActive(show);
        if (!show) return;
        // The offset is in 1080-high reference units, scaled to pixels of the real window.
        float pxPerRef = Screen.height / 1080f;
        tag.rectTransform.position = new Vector3(s.x - TagSideOffset * pxPerRef, s.y, 0f);
    }

    // ------------------------------------------------------------------ clean up

    private static void Clear()
    {
        foreach (var go in _rings.Values) if (go != null) UnityEngine.Object.Destroy(go);
        _rings.Clear();
        foreach (var r in _gameRings.Values) if (r.Go != null) UnityEngine.Object.Destroy(r.Go);
        _gameRings.Clear();
        _noGameCircle.Clear();
        if (_tagRoot != null) { UnityEngine.Object.Destroy(_tagRoot); _tagRoot = null; }
        _tags.Clear();
    }

    /// <summary>
    /// The game rings are kept by entity pointer, so an entity that is replaced gets a new entry.
    /// </summary>
    private static readonly Dictionary<nint, GameRing> _gameRings = new();
    private static readonly HashSet<nint> _noGameCircle = new();
    private static readonly RaycastHit[] _hits = new RaycastHit[8];

    private sealed class GameRing
    {
        public GameObject Go;
        public Quaternion BaseRotation;
        public Vector3 BaseScale;
        public int DepthAxis;            // the local axis that lies along world z
    }
}
