// Stand-in for UnityEngine.AI's NavMesh: there is no baked mesh, so a sampled point is the point itself, and only the world's colliders stop a ray.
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

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        /// <summary>True when the world stands between the points; the hit is where it starts.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            var up = Vector3.up * 0.5f;
            var blocked = Physics.Linecast(sourcePosition + up, targetPosition + up, out var wall, LayerManager.MASK_WORLD);
            hit = new NavMeshHit { position = blocked ? wall.point - up : targetPosition, distance = blocked ? wall.distance : Vector3.Distance(sourcePosition, targetPosition), hit = blocked };
            return blocked;
        }
    }
}
