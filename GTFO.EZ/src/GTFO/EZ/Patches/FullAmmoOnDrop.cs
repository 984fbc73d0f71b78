/*
 * A postfix on the local player's damage Update checks the game state every frame. Generating
 * re-arms it for the next drop. The first InLevel frames then try to fill until one succeeds,
 * which latches _filledThisDrop. An exception latches _failed instead. Either flag stops further
 * attempts until the next Generating state. Fill reports whether the backpack had any ammo slot
 * with a positive cap, and a false result for the local backpack leaves the latch unset.
 */
using System;
using Player;

namespace GTFO.EZ.Patches;

// Once per level, on entering the level, fills the standard, special and tool reserves and the magazines.
// The host also fills the bots' backpacks.
[HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Update")]
[HarmonyLib.HarmonyBefore("WelraDor.GTFO.EZ.AbsurdItems")]
internal static class FullAmmoOnDrop
{
    private static bool _filledThisDrop;
    private static bool _failed;

    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageLocal __instance)
    {
        if (!LocalPlayerDamage.IsMine(__instance))
        {
            return;
        }

        var state = GameStateManager.CurrentStateName;
        if (state == eGameStateName.Generating)
        {
            // Clearing both flags here lets the next level fill again, even after an exception
            // blocked the previous one.
            _filledThisDrop = false;
            _failed = false;
            return;
        }

        if (_filledThisDrop || _failed || state != eGameStateName.InLevel || !Plugin.FullAmmoOnDrop.Value)
        {
            return;
        }

        try
        {
            // If the local backpack has no ammo storage or no usable slot yet, nothing is latched,
            // so the fill is tried again next frame.
            if (!Fill(PlayerBackpackManager.LocalBackpack, isLocal: true))
            {
                return;
            }

            // The host also fills the bots.
            if (SNetwork.SNet.IsMaster)
            {
                foreach (var a in PlayerManager.PlayerAgentsInLevel)
                {
                    if (a == null || a.Owner == null || !a.Owner.IsBot)
                    {
                        continue;
                    }

                    if (PlayerBackpackManager.TryGetBackpack(a.Owner, out var bp))
                    {
                        // A bot's result is ignored, so a bot without ammo storage doesn't stop
                        // the drop from counting as done.
                        Fill(bp, isLocal: false);
                    }
                }
            }

            _filledThisDrop = true;
            Plugin.Logger.LogInfo($"Full ammo on drop: reserves and magazines filled{(SNetwork.SNet.IsMaster ? ", bots included." : ".")}");
        }
        catch (Exception e)
        {
            // If this trips, stop until the next level rather than logging every frame.
            _failed = true;
            Plugin.Logger.LogWarning($"Full ammo on drop: couldn't fill. {e}");
        }
    }

    private static bool Fill(PlayerBackpack backpack, bool isLocal)
    {
        var ammo = backpack?.AmmoStorage;
        if (ammo == null)
        {
            return false;
        }

        var any = false;
        foreach (var slot in Slots)
        {
            var info = ammo.GetInventorySlotAmmo(slot);
            // A slot with no info or a cap of zero or less is skipped and doesn't count toward
            // any.
            if (info == null || info.AmmoMaxCap <= 0f)
            {
                continue;
            }

            any = true;
            // This only raises a reserve to its cap. A reserve already at or above the cap is left
            // as it is.
            if (info.AmmoInPack < info.AmmoMaxCap)
            {
                ammo.SetAmmo(info.AmmoType, info.AmmoMaxCap);
            }
        }

        if (!any)
        {
            return false;
        }

        // Fill the magazines too.
        ammo.FillAllClips();

        if (isLocal)
        {
            ammo.UpdateAllAmmoUI();
        }

        // This is set whenever a slot qualified, even if no reserve changed, because the clips
        // were refilled as well.
        ammo.NeedsSync = true;
        return true;
    }

    private static readonly InventorySlot[] Slots = { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass };
}
