// Stand-in for UnityEngine's meshes, renderers and render settings (UnityEngine.CoreModule,
// ParticleSystemModule): they store what callers give them; nothing is drawn. A renderer's bounds
// are its mesh's bounds placed by its transform; a mesh keeps vertices and triangles, and
// CombineMeshes joins other meshes' data moved by their matrices.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public int m_MeshInstanceID;
        public int m_SubMeshIndex;
        public Matrix4x4 m_Transform;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private int[] _triangles = Array.Empty<int>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color[] _colors = Array.Empty<Color>();

        public Mesh() { }
        public Mesh(IntPtr pointer) : base(pointer) { }

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }

        public Il2CppStructArray<Vector3> vertices { get => new((Vector3[])_vertices.Clone()); set => _vertices = value ?? Array.Empty<Vector3>(); }
        public Il2CppStructArray<int> triangles { get => new((int[])_triangles.Clone()); set => _triangles = value ?? Array.Empty<int>(); }
        public Il2CppStructArray<Vector2> uv { get => new((Vector2[])_uv.Clone()); set => _uv = value ?? Array.Empty<Vector2>(); }
        public Il2CppStructArray<Color> colors { get => new((Color[])_colors.Clone()); set => _colors = value ?? Array.Empty<Color>(); }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>(); _triangles = Array.Empty<int>();
            _uv = Array.Empty<Vector2>(); _colors = Array.Empty<Color>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Joins the listed meshes (found by instance id), each moved by its matrix.</summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine)
        {
            var verts = new List<Vector3>(); var tris = new List<int>();
            // Unity takes only the submesh named by the submesh index and can merge UVs and colors
            // too. This stub joins every triangle of each mesh and leaves this mesh's uv and
            // colors as they were, so those may no longer match the new vertex count.
            foreach (var ci in combine)
            {
                var m = Live.OfType<Mesh>().FirstOrDefault(x => x.GetInstanceID() == ci.m_MeshInstanceID);
                if (m == null) continue;
                int start = verts.Count;
                verts.AddRange(m._vertices.Select(v => ci.m_Transform.MultiplyPoint3x4(v)));
                tris.AddRange(m._triangles.Select(t => t + start));
            }
            _vertices = verts.ToArray(); _triangles = tris.ToArray();
            RecalculateBounds();
        }

        internal void CopyFrom(Mesh other)
        {
            _vertices = (Vector3[])other._vertices.Clone(); _triangles = (int[])other._triangles.Clone();
            _uv = (Vector2[])other._uv.Clone(); _colors = (Color[])other._colors.Clone();
            bounds = other.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// <summary>
        /// Unity's mesh getter gives the filter its own copy of the shared mesh on first access.
        /// Here mesh and sharedMesh are one field, so editing either one edits the shared mesh.
        /// </summary>
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private bool _ownMaterials;
        private MaterialPropertyBlock _block;

        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        /// <summary>Whether some camera sees it; the host sets it (nothing is drawn here).</summary>
        public bool isVisible { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new((Material[])_materials.Clone()); set => _materials = value ?? Array.Empty<Material>(); }

        /// <summary>The renderer's own copies of its materials, made on first use as Unity does.</summary>
        public Il2CppReferenceArray<Material> materials
        {
            get { OwnMaterials(); return new((Material[])_materials.Clone()); }
            set { _materials = value ?? Array.Empty<Material>(); _ownMaterials = true; }
        }
        public Material material
        {
            get { OwnMaterials(); return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; _ownMaterials = true; }
        }
        private void OwnMaterials()
        {
            if (_ownMaterials) return;
            _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            _ownMaterials = true;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Props.Values.Clear();
            if (_block != null) foreach (var kv in _block.Props.Values) properties.Props.Values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties == null ? null : new MaterialPropertyBlock { Props = properties.Props.Copy() };
        }

        /// <summary>The world bounds: the mesh's local bounds moved by the transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = local.extents;
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
        internal virtual Bounds LocalBounds => gameObject.GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        internal override Bounds LocalBounds => sharedMesh?.bounds ?? default;

        /// <summary>The mesh in its current pose; with no bones here, that is the shared mesh as it is.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            if (sharedMesh == null) mesh.Clear(); else mesh.CopyFrom(sharedMesh);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { }
        public SpriteRenderer(IntPtr pointer) : base(pointer) { }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds => sprite?.bounds ?? default;
    }

    public sealed class LineRenderer : Renderer
    {
        public LineRenderer() { }
        public LineRenderer(IntPtr pointer) : base(pointer) { }
    }

    public sealed class TrailRenderer : Renderer
    {
        public TrailRenderer() { }
        public TrailRenderer(IntPtr pointer) : base(pointer) { }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderer() { }
        public ParticleSystemRenderer(IntPtr pointer) : base(pointer) { }
    }

    public sealed class ParticleSystem : Component
    {
        public ParticleSystem() { }
        public ParticleSystem(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Nothing in this stub sets it, so it always reads false. Unity's is true while the system
        /// plays.
        /// </summary>
        public bool isPlaying { get; private set; }
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }
}
