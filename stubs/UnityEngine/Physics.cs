// Stand-in for UnityEngine's physics queries: answered by plain geometry over the enabled colliders that exist
// (boxes and spheres, axis-aligned, scaled by their transform). No simulation.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public Collider() { }
        public Collider(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        /// <summary>Distance along the ray to this collider's surface, or null.</summary>
        internal virtual float? Hit(Vector3 origin, Vector3 dir, float max) => bounds.IntersectRay(origin, dir, max);
        internal virtual Vector3 Normal(Vector3 point) => (point - bounds.center).normalized;
        /// <summary>
        /// The point is clamped to the axis-aligned bounds, so for a SphereCollider it lies on the
        /// bounding box rather than on the sphere as in Unity.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => Vector3.Max(bounds.min, Vector3.Min(bounds.max, position));
    }

    public class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));

        /// <summary>The normal of the face the point lies on.</summary>
        internal override Vector3 Normal(Vector3 point)
        {
            var b = bounds;
            var d = point - b.center;
            var r = new Vector3(d.x / Mathf.Max(b.extents.x, 1e-6f), d.y / Mathf.Max(b.extents.y, 1e-6f), d.z / Mathf.Max(b.extents.z, 1e-6f));
            var axis = Mathf.Abs(r.x) >= Mathf.Abs(r.y) && Mathf.Abs(r.x) >= Mathf.Abs(r.z) ? 0 : Mathf.Abs(r.y) >= Mathf.Abs(r.z) ? 1 : 2;
            var n = Vector3.zero;
            n[axis] = Mathf.Sign(r[axis]);
            return n;
        }
    }

    public class SphereCollider : Collider
    {
        public SphereCollider() { }
        public SphereCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * 2f * WorldRadius);

        internal override Vector3 Normal(Vector3 point) => (point - transform.TransformPoint(center)).normalized;

        internal override float? Hit(Vector3 origin, Vector3 dir, float max)
        {
            var c = transform.TransformPoint(center);
            var r = WorldRadius;
            var m = origin - c;
            var b = Vector3.Dot(m, dir);
            var q = Vector3.Dot(m, m) - r * r;
            if (q <= 0f) return 0f;
            var disc = b * b - q;
            if (b > 0f || disc < 0f) return null;
            var t = -b - MathF.Sqrt(disc);
            return t <= max ? t : null;
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            var lo = Vector3.Min(min, point);
            var hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }

        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        internal float? IntersectRay(Vector3 origin, Vector3 dir, float maxDistance)
        {
            float tMin = 0f, tMax = maxDistance;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return null;
                    continue;
                }
                var t1 = (min[i] - origin[i]) / dir[i];
                var t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = MathF.Max(tMin, t1);
                tMax = MathF.Min(tMax, t2);
                if (tMin > tMax) return null;
            }
            return tMin;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider.transform;
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        /// <summary>
        /// With the default triggers flag false, trigger colliders are skipped and
        /// QueryTriggerInteraction.UseGlobal acts as Ignore; Unity's default query settings hit
        /// triggers.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int layerMask, bool triggers = false)
            => StandIn.Engine.Live<Collider>().Where(c => c.enabled && (triggers || !c.isTrigger) && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>A sphere swept along a ray: the ray against each collider's bounds grown by the radius; the normal is the face it meets.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hitInfo = default;
            var dir = direction.normalized;
            var best = float.PositiveInfinity;
            foreach (var c in Colliders(layerMask))
            {
                var b = new Bounds(c.bounds.center, c.bounds.size + Vector3.one * 2f * radius);
                if (b.IntersectRay(origin, dir, maxDistance) is not float t || t >= best) continue;
                best = t;
                var centre = origin + dir * t;
                var local = centre - b.center;
                var axis = Enumerable.Range(0, 3).OrderByDescending(i => MathF.Abs(local[i]) / MathF.Max(b.extents[i], 1e-6f)).First();
                var normal = Vector3.zero;
                normal[axis] = MathF.Sign(local[axis]);
                hitInfo = new RaycastHit { point = c.ClosestPoint(centre), distance = t, collider = c, normal = normal };
            }
            return best < float.PositiveInfinity;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(layerMask, queryTriggerInteraction == QueryTriggerInteraction.Collide).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>
        /// A collider that contains the origin is hit at distance 0, since both Hit versions return
        /// 0 from inside; Unity's Raycast does not report colliders the ray starts in.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hitInfo = default;
            var dir = direction.normalized;
            var best = float.PositiveInfinity;
            foreach (var c in Colliders(layerMask))
            {
                if (c.Hit(origin, dir, maxDistance) is not float t || t >= best) continue;
                best = t;
                var point = origin + dir * t;
                hitInfo = new RaycastHit { point = point, distance = t, collider = c, normal = c.Normal(point) };
            }
            return best < float.PositiveInfinity;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -1)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1) => Linecast(start, end, out _, layerMask);

        /// <summary>Pairs of colliders told to ignore each other (there is no simulation to skip).</summary>
        public static HashSet<(Collider, Collider)> IgnoredPairs { get; } = new();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { IgnoredPairs.Add((a, b)); IgnoredPairs.Add((b, a)); }
            else { IgnoredPairs.Remove((a, b)); IgnoredPairs.Remove((b, a)); }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
            => Colliders(layerMask).Where(c =>
            {
                var b = c.bounds;
                var closest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray();

        /// <summary>Whether any collider comes within the radius of the segment from start to end.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1)
            => Colliders(layerMask).Any(c => Enumerable.Range(0, 9).Any(i =>
            {
                // Only nine evenly spaced points on the segment are tested, so with a segment 8
                // long and radius 0.25 the samples are a whole unit apart and a thin collider
                // lying between two of them can be missed, where Unity tests the full capsule.
                var p = Vector3.Lerp(start, end, i / 8f);
                return (Vector3.Max(c.bounds.min, Vector3.Min(c.bounds.max, p)) - p).sqrMagnitude <= radius * radius;
            }));
    }
}
