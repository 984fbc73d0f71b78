using Player;
using UnityEngine;

namespace GTFO.EZ.Patches;

internal static partial class BotDeployAtAim
{
    // where the local sentry's own placement preview says it can go, while the tool is in hand
    internal static bool TryGetAimPose(out Pose pose)
    {
        pose = default(Pose);
        var sentry = LocalSentry();
        // Returns false unless the preview last reported a valid spot and the Tool slot is the one
        // being wielded.
        if (sentry == null || !sentry.m_lastCanPlace || !IsWielded(InventorySlot.GearClass)) return false;
        pose = new Pose(sentry.m_placePos, sentry.m_cameraLookRot);
        return true;
    }
}
