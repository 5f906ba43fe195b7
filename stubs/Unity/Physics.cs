// Stand-in for UnityEngine's physics (UnityEngine.PhysicsModule): colliders with real bounds and
// closest points for their shapes, rigidbodies that store their settings, and raycasts against the
// live colliders' world bounds. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct LayerMask
    {
        // The project's layer names by number (Unity's built-in five).
        private static readonly string[] _names = new string[32];
        static LayerMask()
        {
            _names[0] = "Default"; _names[1] = "TransparentFX"; _names[2] = "Ignore Raycast"; _names[4] = "Water"; _names[5] = "UI";
        }

        public int value;
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? _names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(_names, layerName);
    }

    public struct RaycastHit
    {
        // As in Unity, the hit names its collider by instance id.
        internal int m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider
        {
            get
            {
                int id = m_Collider;
                return id == 0 ? null : Object.Live.OfType<Collider>().FirstOrDefault(c => c.GetInstanceID() == id);
            }
        }
    }

    public class Collider : Component
    {
        public Collider() { }
        public Collider(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            // The box is computed even for a disabled collider or one on an inactive game object.
            // Unity gives empty bounds in both cases.
            get
            {
                var local = LocalBounds;
                var m = transform.localToWorldMatrix;
                var e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds => default;

        /// <summary>The point of the collider nearest to position (the position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            // Every shape without its own override, the mesh collider included, is clamped to its
            // world box here. Unity finds the nearest point on the real shape. For a mesh collider
            // that is not convex, Unity gives position back with a warning.
            var b = bounds;
            return Vector3.Min(Vector3.Max(position, b.min), b.max);
        }
    }

    public class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var h = size * 0.5f;
            var c = Vector3.Min(Vector3.Max(local, center - h), center + h);
            return transform.TransformPoint(c);
        }
    }

    public class SphereCollider : Collider
    {
        public SphereCollider() { }
        public SphereCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2f);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var c = transform.TransformPoint(center);
            var d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public MeshCollider() { }
        public MeshCollider(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh?.bounds ?? default;
    }

    public class Rigidbody : Component
    {
        public Rigidbody() { }
        public Rigidbody(IntPtr pointer) : base(pointer) { }

        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Joint : Component
    {
        public Joint() { }
        public Joint(IntPtr pointer) : base(pointer) { }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(int, int)> _ignored = new();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            var key = Key(collider1, collider2);
            if (ignore) _ignored.Add(key); else _ignored.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && _ignored.Contains(Key(collider1, collider2));
        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>Transforms are always in sync here.</summary>
        public static void SyncTransforms() { }

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            new(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray());

        /// <summary>Fills results with the nearest hits (as many as fit) and gives their number.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // The ray against each enabled, active collider's world bounds, nearest first.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var dir = direction.normalized;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var hits = new List<RaycastHit>();
            if (dir == Vector3.zero) return hits;
            foreach (var c in Object.Live.OfType<Collider>().ToArray())
            {
                if (c.Destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                // A ray whose origin lies inside a collider's box is reported here at distance 0.
                // Unity's raycasts don't detect colliders that contain the ray's origin.
                if (!RayBox(origin, dir, c.bounds, out float t, out var normal) || t > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = c.GetInstanceID(), point = origin + dir * t, normal = normal, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Slab test; a ray starting inside the box hits it at distance 0.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            float tmin = 0f, tmax = float.PositiveInfinity;
            normal = -d;
            var lo = b.min; var hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { t = 0; return false; }
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (lo[i] - o[i]) * inv, t2 = (hi[i] - o[i]) * inv;
                var n = Vector3.zero; n[i] = -Mathf.Sign(d[i]);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; normal = n; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) { t = 0; return false; }
            }
            t = tmin;
            return true;
        }
    }
}
