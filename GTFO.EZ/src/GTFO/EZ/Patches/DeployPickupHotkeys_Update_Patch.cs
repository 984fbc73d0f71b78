using HarmonyLib;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.Patches;

// shift+e hands sentries to the team's bots, Z recalls them and X drops a sentry onto clear
// ground in front of you.
[HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.Update))]
// runs ahead of AbsurdItems' own patch on the same method
[HarmonyBefore("WelraDor.GTFO.EZ.AbsurdItems")]
internal static class DeployPickupHotkeys_Update_Patch
{
    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageLocal __instance)
    {
        // Update patched on Dam_PlayerDamageLocal runs for every player's damage object - only
        // act for the local one
        if (!LocalPlayerDamage.IsMine(__instance)) return;

        // off - only the disabled tick runs
        if (!Plugin.BotsDeployOnShiftE.Value)
        {
            // Returns before the focus and key checks, so with the option off no hotkey is read at
            // all.
            try { TeamTurretNet.TickDisabled(); }
            catch (Exception e) { Plugin.Logger.LogWarning($"Team turrets: tick failed. {e}"); }
            return;
        }

        // Ticks every frame, even outside first-person focus, because it comes before the InPlay
        // check.
        try { TeamTurrets.Tick(); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Team turrets: tick failed. {e}"); }

        // From here on, keys count only in first-person play, so presses in menus are ignored.
        if (!Hotkeys.InPlay) return;

        if (Hotkeys.ShiftHeld && Input.GetKeyDown(KeyCode.E))
        {
            // stamped on every press, whatever it ends up targeting
            Hotkeys.ShiftEPressedAt = Time.time;
            TeamTurrets.ShiftE();
        }

        // There is no check that shift is up, so shift+Z also recalls.
        if (Input.GetKeyDown(KeyCode.Z))
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var agent) || agent == null ||
                !agent.Alive)
            {
                Plugin.Logger.LogInfo("Z: you can't recall turrets while downed.");
            }
            else
            {
                // The own sentry is picked up first, and its result goes into the bots' recall so
                // one outcome covers both.
                var withOwn = OwnSentryAutoPickup.Pickup();
                if (SNetwork.SNet.IsMaster)
                {
                    // The host runs the recall itself, passing lookup 0 when it has no local
                    // player.
                    TeamTurretNet.HostRecall(SNetwork.SNet.LocalPlayer != null
                        ? SNetwork.SNet.LocalPlayer.Lookup : 0, withOwn);
                }
                else if (!TeamTurretNet.RequestRecallBots(withOwn) && withOwn)
                {
                    // nothing was sent for the bots, so say what the press did
                    MessageHelper.Show("You recalled your own turret", MessageType.EventLog, 5f);
                }
            }
        }

        if (Input.GetKeyDown(KeyCode.X))
        {
            QuickDropAll.Activate();
        }
    }
}
