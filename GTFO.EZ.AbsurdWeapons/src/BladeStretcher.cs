using System.Collections.Generic;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// Stretch a melee weapon's attack part to the configured length along a chosen axis.
    ///
    /// The attack part is grown, then slid so that the end of its mesh nearest the pin
    /// stays where it was: a one-piece model stays pinned at the hand, an assembled
    /// weapon at the joint with the part in the hand. The axis is measured from the mesh
    /// in the part's own space.
    /// </summary>
    [HarmonyPatch(typeof(GearPartHolder), "OnAllPartsSpawned")]
    internal static class BladeStretcher
    {
        /// <summary>The untouched parent-local transform of each target, keyed by instance, re-applied before every stretch.</summary>
        private static readonly Dictionary<int, (Vector3 scale, Vector3 localPosition)> originals = new();

        [HarmonyPostfix]
        private static void Postfix(GearPartHolder __instance)
        {
            // Exceptions are logged instead of leaving the Harmony postfix, so one model that
            // cannot be measured only leaves that weapon unstretched.
            try
            {
                WeaponSettings? settings = WeaponSettings.ForCategory(__instance.CategoryData?.persistentID ?? 0);
                // Categories with no settings are left exactly as spawned.
                if (settings is null)
                {
                    return;
                }

                GameObject? attackPart = __instance.MeleeHeadPart;
                GameObject? anchor = __instance.MeleeHandlePart ?? __instance.MeleeNeckPart;

                // With no head part, the handle (or neck) is itself the part to stretch, and
                // nothing is left to anchor against.
                bool onePiece = attackPart == null;
                if (onePiece)
                {
                    attackPart = anchor;
                    anchor = null;
                }

                if (attackPart == null)
                {
                    return;
                }

                WeaponSettings.Reload();

                // The pin is the fixed end - a one-piece model is pinned at the hand, an
                // assembled weapon at the joint with the part in the hand.
                Transform pin = anchor != null ? anchor.transform : __instance.m_aRightHand ?? __instance.transform;

                Stretch(settings.Weapon, __instance.transform, attackPart!.transform, pin, onePiece, settings.BladeLength.Value, settings.BladeLengthAxis.Value);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons failed to stretch a blade: {ex}");
            }
        }

        private static void Stretch(string weapon, Transform holder, Transform blade, Transform pin, bool onePiece, float factor, BladeAxis axisSetting)
        {
            // Start from the part as it was spawned, so the postfix is idempotent.
            int key = blade.GetInstanceID();
            // Only the first call for a transform records its spawned scale and position; later
            // calls reuse that record, so stretching by 2 twice gives 2x, not 4x.
            if (!originals.TryGetValue(key, out (Vector3 scale, Vector3 localPosition) original))
            {
                original = (blade.localScale, blade.localPosition);
                originals[key] = original;
            }
            blade.localScale = original.scale;
            blade.localPosition = original.localPosition;

            if (!TryGetLocalBounds(blade, out Bounds bounds))
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons: blade '{blade.name}' has no mesh to measure - leaving it unstretched.");
                return;
            }

            // With All, the axis still comes from the default branch and is used only for the
            // measured length.
            bool uniform = axisSetting == BladeAxis.All;
            int axis;
            switch (axisSetting)
            {
                case BladeAxis.X:
                    axis = 0;
                    break;
                case BladeAxis.Y:
                    axis = 1;
                    break;
                case BladeAxis.Z:
                    axis = 2;
                    break;
                default:
                    // Any setting other than X, Y or Z uses the longest side of the measured mesh.
                    axis = LongestAxis(bounds.size);
                    break;
            }

            string axisName = uniform ? "all axes" : "XYZ"[axis].ToString();

            // Measured before any scaling, so the log shows the spawned length; the new length is
            // this times factor.
            float meters = LengthInMeters(holder, blade, bounds.size, axis);
            // A factor of 1 only logs the size, after the part has been reset to its recorded
            // transform.
            if (Mathf.Approximately(factor, 1f))
            {
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons {weapon} ({holder.name}): {(onePiece ? "one-piece model" : "blade")} '{blade.name}' is {meters:0.000} m along {axisName}, unstretched. Model size {Describe(bounds.size)}.");
                return;
            }

            // Work out where the pin sits on the mesh before the size changes: the closest
            // face for an assembled weapon, the nearest point for a one-piece model.
            Vector3 local = blade.InverseTransformPoint(pin.position);
            Vector3 anchorLocal;
            if (uniform)
            {
                anchorLocal = new(
                    Mathf.Clamp(local.x, bounds.min.x, bounds.max.x),
                    Mathf.Clamp(local.y, bounds.min.y, bounds.max.y),
                    Mathf.Clamp(local.z, bounds.min.z, bounds.max.z));
            }
            else
            {
                anchorLocal = bounds.center;
                // Assembled: snap to whichever end face on the axis is nearer the pin, so the part
                // grows away from the joint. One-piece: clamp the pin onto the mesh span, so a
                // hand inside it stays fixed. Example: span -0.1..0.9, pin at 0, factor 2 grows it
                // to -0.2..1.8 about the centre, then the shift below puts 0 back under the hand.
                anchorLocal[axis] = onePiece
                    ? Mathf.Clamp(local[axis], bounds.min[axis], bounds.max[axis])
                    : (Mathf.Abs(local[axis] - bounds.min[axis]) <= Mathf.Abs(local[axis] - bounds.max[axis])
                        ? bounds.min[axis]
                        : bounds.max[axis]);
            }
            // Taken before the scale changes; the same local point moves once scaled, and the
            // difference is the correction.
            Vector3 anchorWorld = blade.TransformPoint(anchorLocal);

            Vector3 scale = original.scale;
            if (uniform)
            {
                scale *= factor;
            }
            else
            {
                // Only the chosen component grows, e.g. scale (1,1,1) with factor 3 on Y becomes
                // (1,3,1).
                scale[axis] *= factor;
            }
            blade.localScale = scale;

            // Carry the anchor point back to where it was in world space, so the
            // stretched part stays pinned.
            blade.position += anchorWorld - blade.TransformPoint(anchorLocal);

            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons {weapon} ({holder.name}): {(onePiece ? "one-piece model" : "blade")} '{blade.name}' {meters:0.000} m -> {meters * factor:0.000} m (x{factor} along {axisName}). Model size {Describe(bounds.size)}.");
        }

        /// <summary>
        /// The mesh, measured in the blade's own space. The mesh's own centre can sit
        /// anywhere - ask it rather than assuming it is in the middle.
        /// </summary>
        private static bool TryGetLocalBounds(Transform blade, out Bounds bounds)
        {
            bounds = default;
            bool found = false;

            foreach (MeshFilter filter in blade.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh? mesh = filter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Bounds local = mesh.bounds;
                // Each bit of i picks min or max on one axis, giving the box's eight corners.
                // Carrying every corner, not just the centre, keeps rotated or scaled children
                // right in the blade's space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1,
                        (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1));

                    Vector3 inBlade = blade.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!found)
                    {
                        // The first corner seeds the box; growing from default bounds would always
                        // include the origin.
                        bounds = new Bounds(inBlade, Vector3.zero);
                    }
                    else
                    {
                        bounds.Encapsulate(inBlade);
                    }
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// A blade-local distance along one axis, measured in the holder's local space,
        /// which is what puts it in metres.
        /// </summary>
        private static float LengthInMeters(Transform holder, Transform blade, Vector3 size, int axis)
        {
            Vector3 local = Vector3.zero;
            local[axis] = size[axis];
            // Going through blade space into holder space applies every scale in between, so 0.5
            // units on a part scaled 2 reads as 1.
            return holder.InverseTransformVector(blade.TransformVector(local)).magnitude;
        }

        private static string Describe(Vector3 size) => $"X {size.x:0.000} / Y {size.y:0.000} / Z {size.z:0.000}";

        private static int LongestAxis(Vector3 size)
        {
            // Ties go to X, then Y.
            if (size.x >= size.y && size.x >= size.z)
            {
                return 0;
            }
            return size.y >= size.z ? 1 : 2;
        }
    }
}
