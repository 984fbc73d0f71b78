/*
 * TryGroundAhead looks for a spot about a step and a half in front of the player that is shallow
 * enough and in plain sight, and returns a pose facing the player's horizontal forward. TryPlaceAt
 * writes a pose into the local sentry's placement fields and runs the sentry's own PlaceOnGround.
 */
using Player;

namespace GTFO.EZ.Patches;

// Places the local sentry at a given spot, or finds clear ground in front of the player to place
// it on.
internal static class OwnSentryAutoPlace
{
    private const float StepAhead = 1.5f;
    private const float GroundProbeHeight = 1.5f;
    private const float GroundProbeDepth = 4f;
    private const float MaxGroundSlope = 30f;
    private const float SightLift = 0.2f;

    /// <summary>
    /// True only while TryPlaceAt is inside its placement; the finally block resets it whether the
    /// call returns early, succeeds or throws.
    /// </summary>
    internal static bool Placing;

    internal static bool TryPlaceAt(UnityEngine.Pose pose)
    {
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            var sentry = BotDeployAtAim.LocalSentry();
            if (backpack == null || sentry == null) return false;
            // A sentry that is already out of the backpack is not placed again, and its preview
            // fields are left untouched.
            if (backpack.IsDeployed(InventorySlot.GearClass)) return false;

            sentry.m_placePos = pose.position;
            sentry.m_cameraLookRot = pose.rotation;
            // Marked placeable whatever the preview last computed, so checking the pose is the
            // caller's job.
            sentry.m_lastCanPlace = true;

            Placing = true;
            // the sentry's own place, landing it where the pose says
            sentry.PlaceOnGround();
            // hide the placement preview
            sentry.m_placementIndicator?.SetVisible(false);

            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"X: couldn't place your sentry. {e}");
            return false;
        }
        finally
        {
            Placing = false;
        }
    }

    internal static bool TryGroundAhead(PlayerAgent agent, out UnityEngine.Pose pose)
    {
        pose = default(UnityEngine.Pose);
        if (agent.FPSCamera == null) return false;
        var forward = agent.FPSCamera.FlatForward;
        // The probe starts 1.5 ahead on the flat forward and 1.5 above the player's position, and
        // the 4-unit downward ray finds ground from 1.5 above to 2.5 below that position.
        var origin = agent.transform.position + forward * StepAhead + UnityEngine.Vector3.up * GroundProbeHeight;
        if (!UnityEngine.Physics.Raycast(origin, UnityEngine.Vector3.down, out var hit, GroundProbeDepth,
            LayerManager.MASK_WORLD)) return false;
        // too steep to stand a sentry on
        if (UnityEngine.Vector3.Angle(hit.normal, UnityEngine.Vector3.up) > MaxGroundSlope) return false;
        var eye = agent.FPSCamera.Position;
        var clear = LayerManager.MASK_WORLD | LayerManager.MASK_SENTRYGUN_CAMERARAY;
        // Both sight lines from the eye, to the probe origin and to a point 0.2 above the hit,
        // must miss world and sentry camera-ray layers, or the spot is rejected.
        if (UnityEngine.Physics.Linecast(eye, origin, clear)) return false;
        if (UnityEngine.Physics.Linecast(eye, hit.point + UnityEngine.Vector3.up * SightLift, clear)) return false;
        pose = new UnityEngine.Pose(hit.point, UnityEngine.Quaternion.LookRotation(forward, UnityEngine.Vector3.up));
        return true;
    }
}
