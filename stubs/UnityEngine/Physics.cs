// Stand-in for the Unity engine's colliders and physics queries, computed plainly against the
// enabled colliders of the active objects in the scene. Layers are not modelled: every object is
// on the default layer. A mesh collider's mesh is stood in for by a box.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public abstract Bounds bounds { get; }

        /// <summary>
        /// The point of the collider nearest to position; position itself when it is inside.
        /// </summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>
        /// The distance from the segment to the collider. It is convex along the segment, so a
        /// ternary search finds it.
        /// </summary>
        internal float DistanceToSegment(Vector3 start, Vector3 end)
        {
            float Distance(float t)
            {
                Vector3 point = start + ((end - start) * t);
                return (ClosestPoint(point) - point).magnitude;
            }

            float low = 0f;
            float high = 1f;
            float best = Mathf.Min(Distance(0f), Distance(1f));
            for (int i = 0; i < 48; i++)
            {
                float m1 = low + ((high - low) / 3f);
                float m2 = high - ((high - low) / 3f);
                float d1 = Distance(m1);
                float d2 = Distance(m2);
                best = Mathf.Min(best, Mathf.Min(d1, d2));
                if (d1 < d2)
                {
                    high = m2;
                }
                else
                {
                    low = m1;
                }
            }

            return best;
        }

        internal Vector3 BoxClosestPoint(Vector3 center, Vector3 size, Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.TransformPoint(center));
            var clamped = new Vector3(
                Mathf.Clamp(local.x, -size.x / 2f, size.x / 2f),
                Mathf.Clamp(local.y, -size.y / 2f, size.y / 2f),
                Mathf.Clamp(local.z, -size.z / 2f, size.z / 2f));
            return transform.TransformPoint(center) + (transform.rotation * clamped);
        }

        internal Bounds BoxBounds(Vector3 center, Vector3 size)
        {
            var corners = new List<Vector3>();
            foreach (float x in new[] { -0.5f, 0.5f })
            foreach (float y in new[] { -0.5f, 0.5f })
            foreach (float z in new[] { -0.5f, 0.5f })
            {
                corners.Add(transform.TransformPoint(center + new Vector3(size.x * x, size.y * y, size.z * z)));
            }

            return Enclosing(corners, 0f);
        }

        internal static Bounds Enclosing(IList<Vector3> points, float radius)
        {
            var min = new Vector3(points.Min(p => p.x) - radius, points.Min(p => p.y) - radius, points.Min(p => p.z) - radius);
            var max = new Vector3(points.Max(p => p.x) + radius, points.Max(p => p.y) + radius, points.Max(p => p.z) + radius);
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => BoxBounds(center, size);

        public override Vector3 ClosestPoint(Vector3 position) => BoxClosestPoint(center, size, position);
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => BoxBounds(center, size);

        /// <summary>
        /// This answers whatever convex holds, while in Unity a non-convex MeshCollider cannot give
        /// a closest point.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 position) => BoxClosestPoint(center, size, position);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds => Enclosing(new[] { transform.TransformPoint(center) }, radius);

        public override Vector3 ClosestPoint(Vector3 position) => Rounded(transform.TransformPoint(center), radius, position);

        internal static Vector3 Rounded(Vector3 core, float radius, Vector3 position)
        {
            Vector3 offset = position - core;
            return offset.magnitude <= radius ? position : core + (offset.normalized * radius);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// The axis of the capsule: 0 for x, 1 for y, 2 for z.
        /// </summary>
        public int direction { get; set; } = 1;

        public override Bounds bounds => Enclosing(Ends(), radius);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3[] ends = Ends();
            Vector3 axis = ends[1] - ends[0];
            float t = axis.sqrMagnitude > 0f
                ? Mathf.Clamp(Dot(position - ends[0], axis) / axis.sqrMagnitude, 0f, 1f)
                : 0f;
            return SphereCollider.Rounded(ends[0] + (axis * t), radius, position);
        }

        private Vector3[] Ends()
        {
            float half = Mathf.Max(0f, (height / 2f) - radius);
            var axis = new Vector3(direction == 0 ? half : 0f, direction == 1 ? half : 0f, direction == 2 ? half : 0f);
            return new[] { transform.TransformPoint(center - axis), transform.TransformPoint(center + axis) };
        }

        private static float Dot(Vector3 a, Vector3 b) => (a.x * b.x) + (a.y * b.y) + (a.z * b.z);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// The queries read the transforms as they are, so there is nothing to sync.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Colliders(queryTriggerInteraction).Where(c => c.DistanceToSegment(point0, point1) <= radius), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Colliders(queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius), results);

        /// <summary>
        /// Any collider touching the segment from its start on is a hit, with only the collider
        /// filled in; Unity's raycasts do not report a collider the ray starts inside, and they
        /// also give point, normal and distance.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(queryTriggerInteraction)
                .Where(c => c.DistanceToSegment(origin, origin + (direction.normalized * maxDistance)) <= 0.0001f)
                .Select(c => new RaycastHit { collider = c })
                .ToArray();

        /// <summary>
        /// UseGlobal lets triggers through, which matches Unity only while
        /// Physics.queriesHitTriggers keeps its default of true.
        /// </summary>
        private static IEnumerable<Collider> Colliders(QueryTriggerInteraction queryTriggerInteraction) =>
            GameObject.Scene
                .Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore));

        private static int Fill(IEnumerable<Collider> hits, Collider[] results)
        {
            int count = 0;
            foreach (Collider hit in hits.Take(results.Length))
            {
                results[count++] = hit;
            }

            return count;
        }
    }
}
