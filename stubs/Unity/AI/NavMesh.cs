// Stand-in for UnityEngine.AI (UnityEngine.AIModule): the walkable surface is a list of boxes;
// SamplePosition gives the nearest point on them within the distance. Agents store their settings.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<Bounds> _surfaces = new();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (var b in _surfaces)
            {
                var p = Vector3.Min(Vector3.Max(sourcePosition, b.min), b.max);
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = p, distance = d, hit = true }; }
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public NavMeshAgent() { }
        public NavMeshAgent(IntPtr pointer) : base(pointer) { }
    }
}
