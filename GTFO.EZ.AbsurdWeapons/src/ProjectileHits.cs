using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Hit tests of projectiles against players.
/// </summary>
internal static class ProjectileHits
{
    /// <summary>
    /// Both player layers are searched.
    /// </summary>
    private static int PlayerMask =>
        1 << LayerManager.LAYER_PLAYER_MOVER | 1 << LayerManager.LAYER_PLAYER_SYNCED;

    /// <summary>
    /// Sphere-casts for the nearest player other than <paramref name="owner"/>.
    /// A cast that starts inside a player reports its origin as the hit point.
    /// </summary>
    internal static bool OtherPlayer(Vector3 from, float radius, Vector3 direction, float distance,
                                     PlayerAgent owner, out RaycastHit hit)
    {
        hit = default;
        var found = false;
        var nearest = float.MaxValue;

        foreach (var candidate in Physics.SphereCastAll(from, radius, direction, distance, PlayerMask))
        {
            // SphereCastAll returns its hits in no set order, so the nearest one is tracked by
            // hand.
            if (candidate.distance >= nearest || candidate.collider == null) continue;

            var player = candidate.collider.GetComponentInParent<PlayerAgent>();
            // Compared by native pointer, since two managed wrappers of the same Il2Cpp player are
            // different objects.
            if (player == null || player.Pointer == owner.Pointer) continue;

            nearest = candidate.distance;
            hit = candidate;
            // Unity gives a zero distance and no usable point for a cast that starts inside a
            // collider, so the origin stands in for the point.
            if (candidate.distance <= 0f) hit.point = from;
            found = true;
        }

        return found;
    }
}
