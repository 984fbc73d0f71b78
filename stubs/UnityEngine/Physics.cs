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
    }

    public class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public SphereCollider() { }
        public SphereCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * 2f * WorldRadius);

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
        private static IEnumerable<Collider> Colliders(int layerMask)
            => StandIn.Engine.Live<Collider>().Where(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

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
                hitInfo = new RaycastHit { point = point, distance = t, collider = c, normal = (point - c.bounds.center).normalized };
            }
            return best < float.PositiveInfinity;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -1)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1) => Linecast(start, end, out _, layerMask);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
            => Colliders(layerMask).Where(c =>
            {
                var b = c.bounds;
                var closest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray();
    }
}
