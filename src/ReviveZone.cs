using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SoulstoneCoop;

/// <summary>The circle a downed player has to stand in to be revived.
/// A translucent disc, a ring marking its edge and a progress arc that closes
/// around it as the revive gets paid for, see <see cref="SetProgress"/>.
/// Built from meshes sharing one material; the first of several built-in
/// shaders that can be found is used.</summary>
internal sealed class ReviveZone
{
    /// <summary>
    /// A full circle is 72 segments of 5 degrees each; a partial arc uses proportionally fewer.
    /// </summary>
    private const int ArcSegments = 72;

    private readonly List<Mesh> _meshes = new List<Mesh>();
    /// <summary>
    /// Starts below any valid progress, so the first SetProgress call always rebuilds the arc.
    /// </summary>
    private float _arcLast = -1f;
    private float _radius = 1f;
    private Color _arcColor = Color.white;

    private GameObject _go;
    private Material _material;
    private MeshFilter _arc;
    private float _arcInner, _arcOuter;

    internal static ReviveZone Create(Vector3 position, float radius)
    {
        var z = new ReviveZone();
        try
        {
            Shader shader = null;
            // Tried in this order; the first shader found is used for every layer.
            foreach (var name in new[] { "UI/Default", "Sprites/Default", "Unlit/Sprite_RadialFill" })
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }
            // Nothing has been created yet, so there is nothing to clean up; callers must handle a
            // null zone.
            if (shader == null) { Plugin.Log.LogWarning("[Zone] No shader available for the zone."); return null; }

            var color = ParseColor(Plugin.ReviveZoneColor.Value);
            var root = new GameObject("CoopReviveZone");
            z._go = root;

            var mat = new Material(shader);

            // One mesh per layer, so the progress arc can be rebuilt without
            // touching the others.
            MeshFilter Part(string name, float y)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(0f, y, 0f);
                var mf = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                var m = new Mesh(); mf.sharedMesh = m; z._meshes.Add(m);
                return mf;
            }

            mat.SetFloat("_HasTexture", 0f); // draw _Color, not a sprite
            mat.SetFloat("_InnerRadius", 0f);
            mat.SetFloat("_Smoothness", 0.02f);
            mat.SetFloat("_Angle", 0f);
            mat.SetFloat("_Fill", 1f);
            // White keeps _Color from tinting the per-vertex colours each layer is built with.
            mat.SetColor("_Color", Color.white);
            mat.SetColor("_BGColor", Color.white);
            mat.renderQueue = (int)RenderQueue.Transparent;
            z._material = mat;

            var y = Plugin.ReviveZoneHeight.Value;
            // The disc reaches 0.95 of the radius and the border starts at 0.93, so they overlap
            // and leave no gap. With radius 2, the disc is 0..1.9 and the border 1.86..2.
            BuildRing(Part("Disc", y).sharedMesh, 0f, radius * 0.95f, 1f,
                new Color(color.r, color.g, color.b, 0.25f), radius);
            BuildRing(Part("Border", y + 0.01f).sharedMesh, radius * 0.93f, radius, 1f,
                new Color(color.r, color.g, color.b, 0.95f), radius);

            // The progress arc sits just above the border, a thinner band inside
            // it; it starts empty and is rebuilt by SetProgress.
            z._arc = Part("Progress", y + 0.02f);
            // Just inside the border's inner edge. With radius 2, the band is 1.6..1.8.
            z._arcInner = radius * 0.8f;
            z._arcOuter = radius * 0.9f;
            z._arcColor = new Color(0.85f, 1f, 0.85f, 0.95f);
            z._radius = radius;
            BuildRing(z._arc.sharedMesh, z._arcInner, z._arcOuter, 0f, z._arcColor, radius);

            root.transform.position = position;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Zone] failed to create the zone: " + e);
            // Destroy checks each part for null, so it also cleans up a half-built zone.
            z.Destroy();
            return null;
        }
        return z;
    }

    private static Color ParseColor(string hex)
    {
        try
        {
            var s = (hex ?? "").Trim().TrimStart('#');
            // Fewer than six hex digits falls back to the default; anything after the sixth, such
            // as an alpha pair, is ignored. Digits that are not hex throw and also reach the
            // default.
            if (s.Length >= 6)
                return new Color(
                    Convert.ToInt32(s.Substring(0, 2), 16) / 255f,
                    Convert.ToInt32(s.Substring(2, 2), 16) / 255f,
                    Convert.ToInt32(s.Substring(4, 2), 16) / 255f, 1f);
        }
        catch { }
        return new Color(0.2f, 1f, 0.35f, 1f);
    }

    internal void SetPosition(Vector3 p) { if (_go != null) _go.transform.position = p; }

    /// <summary>Build a flat ring (or a wedge of one, from 12 o'clock clockwise
    /// through <paramref name="fraction"/> of the circle) lying in the XZ plane.
    /// <paramref name="uvRadius"/> is the world radius the UVs are scaled against,
    /// so every ring of the zone maps into the same 0..1 square.</summary>
    internal static void BuildRing(Mesh mesh, float inner, float outer, float fraction, Color color, float uvRadius)
    {
        // Rounded up, so any fraction above 0 gets at least one segment: 0.5 gives 36, 0.01 gives
        // 1. Fractions outside 0..1 are clamped.
        int segs = Mathf.Clamp(Mathf.CeilToInt(ArcSegments * Mathf.Clamp01(fraction)), 0, ArcSegments);
        mesh.Clear();
        if (segs == 0) return; // nothing to show
        // One inner and outer vertex pair per spoke, with segs + 1 spokes; each segment uses 12
        // indices, for four triangles.
        var verts = new Vector3[(segs + 1) * 2];
        var uvs = new Vector2[verts.Length];
        var cols = new Color[verts.Length];
        var tris = new int[segs * 6 * 2];

        float span = Mathf.Clamp01(fraction) * Mathf.PI * 2f;
        for (int i = 0; i <= segs; i++)
        {
            float a = span * i / segs;
            float sin = Mathf.Sin(a), cos = Mathf.Cos(a);
            verts[i * 2] = new Vector3(sin * inner, 0f, cos * inner);
            verts[i * 2 + 1] = new Vector3(sin * outer, 0f, cos * outer);
            // Divides by the zone's diameter and shifts by 0.5, so the zone's outer edge touches
            // the edges of the UV square. A point at uvRadius on +X gets u = 1.
            uvs[i * 2] = new Vector2(sin * inner / (uvRadius * 2f) + 0.5f, cos * inner / (uvRadius * 2f) + 0.5f);
            uvs[i * 2 + 1] = new Vector2(sin * outer / (uvRadius * 2f) + 0.5f, cos * outer / (uvRadius * 2f) + 0.5f);
            cols[i * 2] = color; cols[i * 2 + 1] = color;
        }
        for (int i = 0; i < segs; i++)
        {
            int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
            int t = i * 12;
            // Both windings, so the ring shows whichever way it is culled.
            tris[t] = a; tris[t + 1] = b; tris[t + 2] = c;
            tris[t + 3] = c; tris[t + 4] = b; tris[t + 5] = d;
            tris[t + 6] = a; tris[t + 7] = c; tris[t + 8] = b;
            tris[t + 9] = c; tris[t + 10] = d; tris[t + 11] = b;
        }
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.colors = cols;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
    }

    /// <summary>Fills the progress arc while a revive is being funded.</summary>
    internal void SetProgress(float t)
    {
        // Changes of 0.005 or less are skipped to avoid rebuilding the mesh every frame.
        if (_arc == null || Mathf.Abs(t - _arcLast) <= 0.005f) return;
        _arcLast = t;
        BuildRing(_arc.sharedMesh, _arcInner, _arcOuter, t, _arcColor, _radius);
    }

    internal void Destroy()
    {
        // Meshes and the material made with new are not freed along with the GameObject, so each
        // is destroyed separately.
        if (_go != null) UnityEngine.Object.Destroy(_go);
        _go = null;
        foreach (var m in _meshes) if (m != null) UnityEngine.Object.Destroy(m);
        _meshes.Clear();
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null;
    }
}
