/*
 * After a player agent is set up, shows the easter-egg message as warden intel, 90 seconds later
 * and for 30 seconds, only for the local human player's own agent.
 */
using HarmonyLib;
using Player;

namespace GTFO.EZ.Patches
{
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.Setup))]
    internal static class PlayerAgent_Setup_Patch
    {
        private const float EasyModeAnnouncementDelaySeconds = 90f;
        private const float EasyModeAnnouncementDurationSeconds = 30f;

        [HarmonyPostfix]
        private static void Postfix(PlayerAgent __instance)
        {
            // Remote players' agents and bots also run Setup, so they are skipped.
            if (!__instance.IsLocallyOwned || __instance.Owner == null || __instance.Owner.IsBot)
                return;

            GuiManager.PlayerLayer?.ShowWardenIntel(Plugin.EasterEggMessage,
                EasyModeAnnouncementDelaySeconds,
                EasyModeAnnouncementDurationSeconds);
        }
    }
}
