using GameData;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// A launched shot's start point and aim, so it doesn't begin inside a wall.
    /// The fire direction points from the muzzle toward what the eye's aim hits, or toward the eye's aim
    /// at long range. When the way out of the muzzle is blocked, the shot leaves from the eye along the
    /// plain aim instead.
    /// </summary>
    internal static class Barrel
    {
        /// <summary>
        /// The distance in metres probed along the eye's aim for the point the shot should head to.
        /// </summary>
        private const float AimRange = 100f;
        /// <summary>
        /// The radius of the sphere that must stay clear of the world and of other players along
        /// the shot's way out.
        /// </summary>
        private const float ClearRadius = 0.16f;

        /// <summary>The muzzle's barrel point as seen on screen, or half a metre ahead of the eye when there
        /// is no muzzle.</summary>
        internal static Vector3 Start(Player.PlayerAgent owner, Transform muzzle, Vector3 eye, Vector3 aim)
        {
            // Assumes a unit aim. With no muzzle, the shot starts 0.5 m ahead of the eye.
            if (muzzle == null) return eye + aim * 0.5f;
            return TentacleCannon.BarrelOnScreen(owner, muzzle, 0f);
        }

        /// <summary>A shot's outgoing position and aim, given the gun's own fired point and direction.</summary>
        internal static (Vector3 pos, Vector3 aim) Shot(Player.PlayerAgent owner, Transform muzzle, Vector3 eye, Vector3 aim)
        {
            Vector3 pos = Start(owner, muzzle, eye, aim);

            bool wall = Physics.Raycast(eye, aim, out RaycastHit wallHit, AimRange, LayerManager.MASK_BULLETWEAPON_RAY);
            Vector3 target = wall ? wallHit.point : eye + aim * AimRange;

            // The shot heads from the muzzle toward the target; a muzzle too near the target keeps the plain aim.
            Vector3 toward = target - pos;
            // A muzzle within 0.5 m of the target (squared distance 0.25) keeps the eye's aim,
            // since the direction to so near a point is unreliable.
            Vector3 trueAim = toward.sqrMagnitude > 0.25f ? toward.normalized : aim;
            // Starts 0.1 m ahead of the muzzle along the chosen direction.
            Vector3 outPos = pos + trueAim * 0.1f;

            // The distance that keeps clear of the surfaces between the start and the target.
            float cast = wall
                ? Formulas.ClearPathLength(Vector3.Distance(outPos, target), Vector3.Dot(outPos - target, wallHit.normal), -Vector3.Dot(trueAim, wallHit.normal),
                    ClearRadius, 0.3f)
                : Vector3.Distance(outPos, target) - 0.3f;

            // The target lies no more than ClearRadius ahead of the start along the eye's aim, so
            // the start is at or past the surface that was hit.
            bool throughWall = wall && Vector3.Dot(target - outPos, aim.normalized) <= ClearRadius;
            bool pointBlank = toward.sqrMagnitude <= 0.25f;

            // Any blocked, cramped or crowded way out sends the shot from the eye along the plain
            // aim instead. This includes a wall between the eye and the start, a start inside
            // geometry, no clear length, an obstacle along the path, or another player in the
            // path.
            if (throughWall || pointBlank
                || Physics.Linecast(eye, outPos, LayerManager.MASK_WORLD)
                || Physics.CheckSphere(outPos, ClearRadius, LayerManager.MASK_WORLD)
                || (wall && cast <= 0f)
                || (cast > 0f && Physics.SphereCast(outPos, ClearRadius, trueAim, out _, cast,
                    LayerManager.MASK_WORLD))
                || (owner != null && ProjectileHits.OtherPlayer(outPos, ClearRadius, trueAim, Mathf.Max(cast, 0.01f), owner, out _)))
            {
                outPos = eye;
                trueAim = aim.normalized;
            }

            return (outPos, trueAim);
        }
    }

}
