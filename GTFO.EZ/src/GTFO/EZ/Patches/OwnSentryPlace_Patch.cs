using GTFO.EZ.Core;
using HarmonyLib;
using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// Your own sentry's place call: with a bot turret selected it places that one at your aim instead,
/// and it holds right after Shift+E, while the host's pool is unknown, or just after a team placement.
/// </summary>
[HarmonyPatch(typeof(SentryGunFirstPerson), nameof(SentryGunFirstPerson.PlaceOnGround))]
internal static class OwnSentryPlace_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(SentryGunFirstPerson __instance)
    {
        // The mod's own placement (X) goes through, and so does everything while the pool is off or
        // for a sentry that isn't the local player's.
        if (OwnSentryAutoPlace.Placing || !Plugin.BotsDeployOnShiftE.Value || __instance != BotDeployAtAim.LocalSentry()) return true;

        ulong selected = TeamTurrets.ResolveNow();
        switch (TeamSentryRules.Decide(Time.time - Hotkeys.ShiftEPressedAt <= Hotkeys.ShiftEPressWindow,
                    Time.time - TeamTurrets.LastTeamPlaceAt, selected != 0, TeamTurrets.PoolUnknown))
        {
            case TeamSentryPlacement.PlaceOwn:
                return true;
            case TeamSentryPlacement.PlaceBotInstead:
                TeamTurrets.PlaceBot(selected, new Pose(__instance.m_placePos, __instance.m_cameraLookRot), "Place");
                return false;
            default:
                return false;
        }
    }
}
