// Stand-in for UnityEngine's swept and multi-hit physics queries: plain geometry over the enabled colliders (a sphere
// swept is the ray against each collider's bounds grown by the radius).
namespace UnityEngine
{
    public static partial class Physics
    {
        private static IEnumerable<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            var dir = direction.normalized;
            foreach (var c in Colliders(layerMask))
            {
                var b = c.bounds;
                var grown = new Bounds(b.center, b.size + Vector3.one * 2f * radius);
                if (grown.IntersectRay(origin, dir, maxDistance) is not float t) continue;
                var point = c.ClosestPoint(origin + dir * t);
                yield return new RaycastHit { point = point, distance = t, collider = c, normal = (origin + dir * t - point).sqrMagnitude > 1e-8f ? (origin + dir * t - point).normalized : -dir };
            }
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => Sweep(origin, radius, direction, maxDistance, layerMask).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            // Each hit's normal is set to the reversed ray direction, not the surface normal Unity
            // reports.
            return Colliders(layerMask, queryTriggerInteraction == QueryTriggerInteraction.Collide).Select(c => (c, t: c.Hit(origin, dir, maxDistance))).Where(h => h.t != null)
                .Select(h => new RaycastHit { point = origin + dir * h.t!.Value, distance = h.t.Value, collider = h.c, normal = -dir }).ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1) => OverlapSphere(position, radius, layerMask).Length > 0;

        /// <summary>The colliders within radius of the segment between the two points.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1)
            => Colliders(layerMask).Where(c =>
            {
                var axis = point1 - point0;
                var t = axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(c.bounds.center - point0, axis) / axis.sqrMagnitude) : 0f;
                var p = point0 + axis * t;
                return (c.ClosestPoint(p) - p).sqrMagnitude <= radius * radius;
            }).ToArray();
    }
}
