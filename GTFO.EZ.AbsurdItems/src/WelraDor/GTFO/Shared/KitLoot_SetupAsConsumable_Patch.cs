/*
 * Postfixes on both SetupAsConsumable overloads of LG_PickupItem round a consumable pickup's
 * rolled amount to whole charges. Snap reads the charge range that KitLoot.Find recorded for the
 * pickup's item. It does nothing while KitLoot.Charges is empty or the item isn't listed there. It
 * writes the amount back only when rounding changes it, logs the first three changes, and logs any
 * exception as a warning.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Gear;
using LevelGeneration;
using Player;

namespace WelraDor.GTFO.Shared
{
    // Rounds the amount every kit spawn rolled to whole charges (20% each), kept within the kit's charge range.
    [HarmonyPatch(typeof(LG_PickupItem))]
    internal static class KitLoot_SetupAsConsumable_Patch
    {
        /// <summary>
        /// Counts every changed spawn, so only the first three get logged.
        /// </summary>
        private static int _logged;

        [HarmonyPatch(nameof(LG_PickupItem.SetupAsConsumable), typeof(int), typeof(uint))]
        [HarmonyPostfix]
        private static void AfterSetup(LG_PickupItem __instance)
        {
            Snap(__instance);
        }

        [HarmonyPatch(nameof(LG_PickupItem.SetupAsConsumable), typeof(GameData.ConsumableDistributionDataBlock), typeof(int), typeof(uint))]
        [HarmonyPostfix]
        private static void AfterSetupFromTable(LG_PickupItem __instance)
        {
            Snap(__instance);
        }

        private static void Snap(LG_PickupItem pickup)
        {
            try
            {
                // Stays empty until KitLoot.Fill has found a kit item.
                if (KitLoot.Charges.Count == 0)
                    return;

                ResourcePackPickup? gearPickup = pickup.GetComponentInChildren<ResourcePackPickup>();
                if (gearPickup?.ItemDataBlock == null || !KitLoot.Charges.TryGetValue(gearPickup.ItemDataBlock.persistentID, out var charges))
                    return;

                pItemData_Custom data = gearPickup.GetCustomData();
                // A charge is KitLoot.ChargePercent. A 47% roll gives 2.35,
                // rounded to 2 charges, then clamped into the kit's range.
                int wanted = Mathf.Clamp(Mathf.RoundToInt(data.ammo / KitLoot.ChargePercent), charges.Item1, charges.Item2);
                // For example, 2 charges at 20 each give 40.
                int whole = wanted * KitLoot.ChargePercent;

                // A roll already on a whole charge needs no write-back.
                if (data.ammo == whole)
                    return;

                if (_logged++ < 3)
                    SharedOwner.Log.LogInfo($"Kits: '{gearPickup.ItemDataBlock.name}' rolled {data.ammo:0.#}%, rounded to {wanted} charge(s).");

                data.ammo = whole;
                gearPickup.SetCustomData(data, false);
            }
            catch (Exception e)
            {
                SharedOwner.Log.LogWarning($"Kits: couldn't round a kit to whole charges. {e.Message}");
            }
        }
    }
}
