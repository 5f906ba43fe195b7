using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "SoulstoneCoop";
    public const string PLUGIN_NAME = "Soulstone Coop";
    public const string PLUGIN_VERSION = "1.5.0";
}

// Revive zone: a translucent disc with a border and a filling progress ring, built from meshes at runtime.
internal sealed class ReviveZone
{
    private const int ArcSegments = 72;

    private GameObject? _go;
    private Material? _material;
    private MeshFilter? _arc;               // filling progress circle (above zone)
    private readonly System.Collections.Generic.List<Mesh> _meshes = new();
    private float _arcInner, _arcOuter, _arcLast = -1f, _radius = 1f;
    private Color _arcColor = Color.white;

    /// <summary> Builds a ring MESH with inner/outer radius (and the `fraction` part filled, from 0). Managed vertices array
    /// assigned (implicit operator to Il2Cpp array), command + bounds. </summary>
    internal static void BuildRing(Mesh mesh, float inner, float outer, float fraction, Color color, float uvRadius)
    {
        // Segments grow with the filled part, e.g. fraction 0.5 gives ceil(36) = 36 of 72;
        // fraction 0 leaves a cleared, empty mesh.
        int segs = Mathf.Clamp(Mathf.CeilToInt(ArcSegments * Mathf.Clamp01(fraction)), 0, ArcSegments);
        mesh.Clear();
        if (segs == 0) return;
        var verts = new Vector3[(segs + 1) * 2];
        var uvs = new Vector2[verts.Length];
        var cols = new Color[verts.Length];
        // Each segment has two triangles in each of two windings, so 4 triangles times 3 indices
        // makes 12.
        var tris = new int[segs * 12];
        float end = Mathf.Clamp01(fraction) * Mathf.PI * 2f;
        for (int i = 0; i <= segs; i++)
        {
            float a = end * i / segs;
            float s = Mathf.Sin(a), co = Mathf.Cos(a);
            verts[i * 2] = new Vector3(s * inner, 0f, co * inner);
            verts[i * 2 + 1] = new Vector3(s * outer, 0f, co * outer);
            // UVs map the ring's position onto a 0..1 square spanning the full zone radius, so
            // every part samples the same texture space.
            uvs[i * 2] = new Vector2(s * inner / (2f * uvRadius) + 0.5f, co * inner / (2f * uvRadius) + 0.5f);
            uvs[i * 2 + 1] = new Vector2(s * outer / (2f * uvRadius) + 0.5f, co * outer / (2f * uvRadius) + 0.5f);
            cols[i * 2] = color;
            cols[i * 2 + 1] = color;
        }
        for (int i = 0; i < segs; i++)
        {
            int k = i * 2, o1 = k + 1, k2 = k + 2, o2 = k + 3, t = i * 12;
            // A segment uses the inner and outer vertices of steps i and i+1: k, o1, k2, o2.
            tris[t] = k; tris[t + 1] = o1; tris[t + 2] = k2;          // double-sided: two windings,
            tris[t + 3] = k2; tris[t + 4] = o1; tris[t + 5] = o2;     // so the ring is visible from both sides
            tris[t + 6] = k; tris[t + 7] = k2; tris[t + 8] = o1;
            tris[t + 9] = k2; tris[t + 10] = o2; tris[t + 11] = o1;
        }
        mesh.vertices = verts; mesh.uv = uvs; mesh.colors = cols; mesh.triangles = tris;
        mesh.RecalculateBounds();
    }

    /// <summary> Creates the zone with the first built-in shader found (Shader.Find); returns null if none is
    /// available or creation fails. </summary>
    internal static ReviveZone? Create(Vector3 position, float radius)
    {
        var z = new ReviveZone();
        try
        {
            Shader? sh = null;
            foreach (var name in new[] { "UI/Default", "Sprites/Default", "Unlit/Sprite_RadialFill" })
                if ((sh = Shader.Find(name)) != null) break;
            if (sh == null) { Plugin.Log.LogWarning("[Zone] No shader available for the zone."); return null; }
            var color = ParseColor(Plugin.ReviveZoneColor.Value);
            var root = new GameObject("CoopReviveZone"); z._go = root;
            var m = new Material(sh); z._material = m;
            MeshFilter Part(string name, float y)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(0, y, 0);
                var f = go.AddComponent<MeshFilter>();
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                var mesh = new Mesh(); f.sharedMesh = mesh; z._meshes.Add(mesh);
                return f;
            }
            m.SetFloat("_HasTexture", 0f);
            m.SetFloat("_InnerRadius", 0f); m.SetFloat("_Smoothness", 0.02f);
            m.SetFloat("_Angle", 0f); m.SetFloat("_Fill", 1f);
            m.SetColor("_Color", Color.white); m.SetColor("_BGColor", Color.white);   // base multiplies vertex-color — everything with it
            m.renderQueue = 3000;
            var h = Plugin.ReviveZoneHeight.Value;
            // The parts sit 0.01 apart in height and are drawn in the transparent queue (3000), so
            // the disc, border and progress ring don't z-fight.
            BuildRing(Part("Disc", h).sharedMesh, 0f, radius * 0.95f, 1f, new Color(color.r, color.g, color.b, 0.25f), radius);
            BuildRing(Part("Border", h + 0.01f).sharedMesh, radius * 0.93f, radius, 1f, new Color(color.r, color.g, color.b, 0.95f), radius);
            z._arc = Part("Progress", h + 0.02f);
            // The progress ring lies inside the border (0.93–1.0) and over the disc's edge area.
            z._arcInner = radius * 0.8f; z._arcOuter = radius * 0.9f;
            z._arcColor = new Color(0.85f, 1f, 0.85f, 0.95f);
            z._radius = radius;
            BuildRing(z._arc.sharedMesh, z._arcInner, z._arcOuter, 0f, z._arcColor, radius);
            root.transform.position = position;
            return z;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Zone] failed to create the zone: " + ex);
            // Destroy releases whatever parts were made before the failure.
            z.Destroy(); return null;
        }
    }

    private static Color ParseColor(string hex)
    {
        try
        {
            // Only the first six hex digits are read; fewer digits or invalid hex fall back to the
            // default green.
            string h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length >= 6)
                return new Color(Convert.ToInt32(h.Substring(0, 2), 16) / 255f,
                                 Convert.ToInt32(h.Substring(2, 2), 16) / 255f,
                                 Convert.ToInt32(h.Substring(4, 2), 16) / 255f, 1f);
        }
        catch { }
        return new Color(0.2f, 1f, 0.35f, 1f);
    }

    internal void SetPosition(Vector3 p) { if (_go != null) _go.transform.position = p; }

    // the progress circle; only rebuilt when t changes noticeably
    internal void SetProgress(float t)
    {
        // Rebuilding only on changes above 0.005 keeps a mesh rebuild from running every frame;
        // _arcLast starts at -1 so the first call always builds.
        if (_arc == null || Mathf.Abs(t - _arcLast) <= 0.005f) return;
        _arcLast = t;
        BuildRing(_arc.sharedMesh, _arcInner, _arcOuter, t, _arcColor, _radius);
    }

    internal void Destroy()
    {
        // The meshes and material are separate assets; destroying the GameObject alone would not
        // free them.
        if (_go != null) UnityEngine.Object.Destroy(_go);
        _go = null;
        foreach (var m in _meshes)
            if (m != null) UnityEngine.Object.Destroy(m);
        _meshes.Clear();
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null;
    }
}

// Shared XP in a match: the XpDropper pickup target (GameManagerUtil.PlayerEntities[0]) is rotated through
// the players by frame, and XP gained by other players is credited to the first player.
internal static class SharedXp
{
    private static int _swapped;

    // ---- who picks up this frame (only in a match with at least 2 players) ----
    private static int ChooseSwap()
    {
        if (!Plugin.SharedXp.Value || !CoopInput.InMatch()) return 0;
        var list = GameManagerUtil.PlayerEntities;
        if (list.Count < 2) return 0;
        // Frame count modulo player count gives each index a turn, e.g. with 3 players frames
        // 0,1,2 choose 0,1,2; index 0 needs no swap.
        int k = UnityEngine.Time.frameCount % list.Count;
        if (k == 0) return 0;
        var e = list[k]; // only a living player takes the pickup
        return (e != null && e._health != null && e._health.CurrentHealth > 0f) ? k : 0;
    }

    private static void Swap(int k)
    {
        var list = GameManagerUtil.PlayerEntities; // Il2CppSystem.Collections.Generic.List<Entity>
        // Swapping the list entries makes the player at k, not the first player, the target the
        // pickup code reads during this OnUpdate; the finalizer swaps them back afterwards.
        var t = list[0]; list[0] = list[k]; list[k] = t;
    }

    [HarmonyPatch(typeof(XpDropper), nameof(XpDropper.OnUpdate))]
    [HarmonyPrefix]
    private static void OnUpdatePrefix()
    {
        try { int k = ChooseSwap(); if (k > 0) { Swap(k); _swapped = k; } }
        catch (Exception ex) { Plugin.Log.LogError("[XP] error swapping pickup target: " + ex.Message); }
    }

    [HarmonyPatch(typeof(XpDropper), nameof(XpDropper.OnUpdate))]
    [HarmonyFinalizer] // restore the list even if the original raises
    private static Exception? OnUpdateFinalizer(Exception __exception)
    {
        if (_swapped > 0)
        {
            // _swapped is cleared before swapping back, so a failed swap-back is not repeated on
            // the next call.
            int k = _swapped; _swapped = 0;
            try { Swap(k); } catch (Exception ex) { Plugin.Log.LogError("[XP] error swapping back: " + ex.Message); }
        }
        return __exception;
    }

    // ---- XP of other players goes to the first player's bar ---------------------------

    [HarmonyPatch(typeof(ExperienceComponent), nameof(ExperienceComponent.AddExperience))]
    [HarmonyPrefix]
    private static bool AddExperience(ExperienceComponent __instance, float experienceAmount)
    {
        if (!Plugin.SharedXp.Value) return true;
        try
        {
            if (!CoopInput.InMatch()) return true;
            var first = GameManagerUtil.PlayerEntities[_swapped]; // P1 sits at the swapped slot during a swap
            var entity = __instance.Entity;
            // XP already going to the first player, or gained by a non-player entity, passes
            // through to the original method.
            if (first == null || entity == null || entity.Pointer == first.Pointer || !entity.IsPlayer()) return true;
            var xp = first._experience;
            if (xp == null) return true;
            // The nested AddExperience call targets the first player's component, so it passes the
            // Pointer check and falls through to the original without being redirected again.
            xp.AddExperience(experienceAmount); // 1's bar (that drives the HUD)
            // Returning false skips the original, so the other player's own bar gets nothing.
            return false;
        }
        catch (Exception ex) { Plugin.Log.LogError("[XP] error redirecting XP: " + ex.Message); return true; }
    }
}
