/*
 * After either SetupAsConsumable overload runs, Snap finds the pickup's resource pack and looks up
 * its item's persistent ID in KitLoot.Charges. If the item is configured there, its rolled ammo is
 * rounded to a whole multiple of 20 within the configured minimum and maximum charges and written
 * back.
 */
using System;
using BepInEx.Configuration;
using GameData;
using Gear;
using LevelGeneration;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

/// <summary>
/// Keeps kits at whole charges when their health/ammo pickups are configured.
///
/// After a configured kit is set up, its rolled amount is rounded to a whole number of charges
/// (20 each) and clamped to the configured charge range from KitLoot.Charges.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(LG_PickupItem))]
internal static class KitLoot_SetupAsConsumable_Patch
{
    /// <summary>
    /// Limits the info log to the first three adjusted kits.
    /// </summary>
    private static int _logged;

    [HarmonyLib.HarmonyPatch(nameof(LG_PickupItem.SetupAsConsumable), new[] { typeof(int), typeof(uint) })]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterSetup(LG_PickupItem __instance)
    {
        Snap(__instance);
    }

    [HarmonyLib.HarmonyPatch(nameof(LG_PickupItem.SetupAsConsumable),
        new[] { typeof(ConsumableDistributionDataBlock), typeof(int), typeof(uint) })]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterSetupFromTable(LG_PickupItem __instance)
    {
        Snap(__instance);
    }

    private static void Snap(LG_PickupItem pickup)
    {
        try
        {
            // An empty map means no kit is configured, so the lookup is skipped.
            if (KitLoot.Charges.Count == 0)
                return;

            var resource = pickup.GetComponentInChildren<ResourcePackPickup>();
            if (resource?.ItemDataBlock == null)
                return;

            var persistentId = resource.ItemDataBlock.persistentID;
            if (!KitLoot.Charges.TryGetValue(persistentId, out var configured))
                return;

            var data = resource.GetCustomData();
            var rolled = data.ammo;
            // For example, 47 becomes 2.35 and rounds to 2, giving 40 if 2 lies within the range.
            // Mathf.RoundToInt rounds halves to even, so 50 (2.5) also becomes 2.
            var clamped = Mathf.Clamp(Mathf.RoundToInt(rolled / 20f), configured.Item1, configured.Item2);
            var charges = clamped * 20;
            // Kits already at a whole charge count inside the range are not rewritten or logged.
            if (data.ammo == charges)
                return;

            if (_logged++ < 3)
                SharedOwner.Log.LogInfo(
                    $"Kits: '{resource.ItemDataBlock.name}' rolled {rolled:0.#}%, rounded to {clamped} charge(s).");

            data.ammo = charges;
            resource.SetCustomData(data, false);
        }
        catch (Exception e)
        {
            SharedOwner.Log.LogWarning($"Kits: couldn't round a kit to whole charges. {e.Message}");
        }
    }
}
