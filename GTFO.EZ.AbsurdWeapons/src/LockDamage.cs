using System;
using System.Collections.Generic;
using Agents;
using LevelGeneration;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// Passes hits on to weak door locks that the ordinary hit paths miss.
    /// </summary>
    internal static class LockDamage
    {
        /// <summary>
        /// Passes a hit on a collider through to the lock it belongs to, if any.
        /// </summary>
        internal static bool TryHit(
            Collider collider, float damage, Agent source,
            Vector3 point, Vector3 direction, Vector3 normal)
        {
            // A null collider counts as no lock, without searching.
            LG_WeakLockDamage lockComponent = collider != null
                ? collider.GetComponentInParent<LG_WeakLockDamage>()
                : null;
            if (lockComponent == null)
            {
                return false;
            }
            Hit(lockComponent, damage, source, point, direction, normal);
            return true;
        }

        /// <summary>
        /// Every lock along a straight line takes the hit, each one once.
        /// </summary>
        internal static void Line(Vector3 from, Vector3 direction, float range, float damage, Agent source)
        {
            // Keyed by the native pointer, since several colliders of one lock can all lie on the
            // ray.
            var hit = new HashSet<IntPtr>();
            // All layers and triggers count, and nothing on the line stops it, so every lock
            // within range is reached.
            foreach (RaycastHit ray in Physics.RaycastAll(from, direction, range, -1, QueryTriggerInteraction.Collide))
            {
                LG_WeakLockDamage lockComponent = ray.collider.GetComponentInParent<LG_WeakLockDamage>();
                if (lockComponent != null && hit.Add(lockComponent.Pointer))
                {
                    Hit(lockComponent, damage, source, ray.point, direction, ray.normal);
                }
            }
        }

        /// <summary>
        /// Every lock within reach takes the hit once, unless world geometry stands between
        /// the centre and it.
        /// </summary>
        internal static void Radius(Vector3 center, float radius, float damage, Agent source)
        {
            var hit = new HashSet<IntPtr>();
            foreach (Collider collider in Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Collide))
            {
                LG_WeakLockDamage lockComponent = collider.GetComponentInParent<LG_WeakLockDamage>();
                if (lockComponent == null || !hit.Add(lockComponent.Pointer))
                {
                    continue;
                }

                Vector3 point = collider.ClosestPoint(center);
                Vector3 fromCenter = point - center;
                // Within 0.5 m no wall check is made. The ray stops 0.4 m short so the lock's own
                // collider can't block it: a lock 2 m out is checked over 1.6 m.
                if (fromCenter.magnitude > 0.5f
                    && Physics.Raycast(center, fromCenter.normalized, fromCenter.magnitude - 0.4f, LayerManager.MASK_WORLD))
                {
                    continue;
                }

                // Any vector will do when the sweep lands on the model's own centre - the
                // damage isn't directional, so the hit just needs somewhere to come from.
                Vector3 direction = fromCenter.sqrMagnitude > 1e-4f ? fromCenter.normalized : Vector3.forward;
                // The normal points back towards the centre.
                Hit(lockComponent, damage, source, point, direction, -direction);
            }
        }

        internal static void Hit(
            LG_WeakLockDamage target, float damage, Agent source,
            Vector3 point, Vector3 direction, Vector3 normal)
        {
            try
            {
                target.BulletDamage(damage, source, point, direction, normal, false, 1f, 1f, 0u);
            }
            catch (System.Exception error)
            {
                // Logged and swallowed, so one failing lock doesn't stop the rest of a sweep.
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons lock damage failed: {error.Message}");
            }
        }
    }
}
