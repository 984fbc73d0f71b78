// Stand-in for UnityEngine's swept and multi-hit physics queries and UnityEngine.AI.NavMesh: plain geometry over the
// enabled colliders (a sphere swept is the ray against each collider's bounds grown by the radius); the navmesh is everywhere the world is not.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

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

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hitInfo = Sweep(origin, radius, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => Sweep(origin, radius, direction, maxDistance, layerMask).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            return Colliders(layerMask).Select(c => (c, t: c.Hit(origin, dir, maxDistance))).Where(h => h.t != null)
                .Select(h => new RaycastHit { point = origin + dir * h.t!.Value, distance = h.t.Value, collider = h.c, normal = -dir }).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphere(position, radius, layerMask);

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

    public partial class Collider
    {
        public Vector3 ClosestPoint(Vector3 position) => Vector3.Max(bounds.min, Vector3.Min(bounds.max, position));
    }
}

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

        /// <summary>The point itself: the level is walkable everywhere.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        /// <summary>True when the world stands between the points; the hit is where it starts.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            var up = Vector3.up * 0.5f;
            var blocked = Physics.Linecast(sourcePosition + up, targetPosition + up, out var wall, LayerManagerWorldMask);
            hit = new NavMeshHit { position = blocked ? wall.point - up : targetPosition, distance = blocked ? wall.distance : Vector3.Distance(sourcePosition, targetPosition), hit = blocked };
            return blocked;
        }

        /// <summary>The world layer (layer 0).</summary>
        private const int LayerManagerWorldMask = 1;
    }
}
