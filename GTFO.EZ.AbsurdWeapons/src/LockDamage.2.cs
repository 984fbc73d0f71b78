using AGearCategoryDataBlock = GameData.GearCategoryDataBlock;
using LevelGeneration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Damage against weak locks: a lock found under a collider takes the
// hit through LG_WeakLockDamage.BulletDamage. Each lock is hit at most
// once per line or radius.
internal static class LockDamage
{
    // Find a weak lock under a collider and deal it the hit.
    internal static bool TryHit(Collider collider, float damage, Agents.Agent source,
        Vector3 point, Vector3 direction, Vector3 normal)
    {
        var lockDamage = collider != null ? collider.GetComponentInParent<LG_WeakLockDamage>() : null;

        if (lockDamage == null)
            return false;

        Hit(lockDamage, damage, source, point, direction, normal);
        return true;
    }

    internal static void Line(Vector3 from, Vector3 direction, float range, float damage, Agents.Agent source)
    {
        // Keyed by native pointer, so a lock with several colliders takes the hit once, not once
        // per collider.
        var seen = new HashSet<IntPtr>();

        // All layers with triggers included, and the line does not stop at the first hit, so every
        // lock along the whole range is reached.
        foreach (var hit in Physics.RaycastAll(from, direction, range, -1, QueryTriggerInteraction.Collide))
        {
            var target = hit.collider.GetComponentInParent<LG_WeakLockDamage>();

            if (target == null || !seen.Add(target.Pointer))
                continue;

            Hit(target, damage, source, hit.point, direction, hit.normal);
        }
    }

    // A lock more than half a meter away whose closest point lies
    // behind world geometry is not hit.
    internal static void Radius(Vector3 center, float radius, float damage, Agents.Agent source)
    {
        // As in Line, each lock is counted once however many of its colliders overlap the sphere.
        var seen = new HashSet<IntPtr>();

        foreach (var collider in Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Collide))
        {
            var target = collider.GetComponentInParent<LG_WeakLockDamage>();

            if (target == null || !seen.Add(target.Pointer))
                continue;

            var socket = collider.ClosestPoint(center);
            var span = socket - center;

            // For a lock 2 m away the ray is 1.6 m long, so geometry in the last 0.4 m before the
            // lock does not block it; within 0.5 m the lock is always hit.
            if (span.magnitude > 0.5f && Physics.Raycast(center, span.normalized, span.magnitude - 0.4f, LayerManager.MASK_WORLD))
                continue;

            // When the center lies inside the collider, ClosestPoint returns the center itself and
            // the span is zero, so forward is used to avoid a zero direction.
            var direction = span.sqrMagnitude > 0.0001f ? span.normalized : Vector3.forward;

            Hit(target, damage, source, socket, direction, -direction);
        }
    }

    internal static void Hit(LG_WeakLockDamage target, float damage, Agents.Agent source, Vector3 point, Vector3 direction, Vector3 normal)
    {
        // Caught per lock, so one failing lock does not stop the rest of a Line or Radius loop.
        try
        {
            target.BulletDamage(damage, source, point, direction, normal, false, 1f, 1f, 0);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons lock damage failed: {ex.Message}");
        }
    }
}
