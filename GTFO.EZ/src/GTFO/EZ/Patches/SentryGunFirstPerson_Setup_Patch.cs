using System.Collections.Generic;
using GTFO.EZ.Core;
using HarmonyLib;

namespace GTFO.EZ.Patches;

/// <summary>
/// Scales the pickup-interaction duration of the sentry currently being placed - once, when its
/// first-person actor is set up.
/// </summary>
[HarmonyPatch(typeof(SentryGunFirstPerson), nameof(SentryGunFirstPerson.Setup))]
internal static class SentryGunFirstPerson_Setup_Patch
{
    private static readonly Dictionary<nint, float> Scaled = [];

    [HarmonyPostfix]
    private static void Postfix(SentryGunFirstPerson __instance, GameData.ItemDataBlock data)
    {
        if (__instance == null) return;

        nint key = __instance.Pointer;
        // Setup can run again for the same sentry; a duration equal to the recorded one is already
        // scaled and is left alone.
        if (Scaled.TryGetValue(key, out float done) && __instance.m_deployPickupInteractionDuration == done)
            return;
        // Nothing is removed when a sentry goes away, so the map is emptied past 256 entries.
        if (Scaled.Count > 256) Scaled.Clear();

        __instance.m_deployPickupInteractionDuration *= Plugin.SentryDeployPickupInteractionDurationMultiplier.Value;
        Scaled[key] = __instance.m_deployPickupInteractionDuration;
    }
}
