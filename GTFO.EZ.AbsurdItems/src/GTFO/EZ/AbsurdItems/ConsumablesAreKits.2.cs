/*
 * Converts loot consumables into small health, tool and ammo kits once the game's data blocks have
 * loaded, and can add Hand Grenades and Stim Packs to that loot. Bind creates the config entries,
 * and Apply, a postfix on GameDataInit.Initialize, reads them once into a KitLootSettings that
 * KitLoot.Fill turns into loot tables. With Loot Mix on, AddExtra adds each enabled extra item
 * whose data block exists, and a callback sets how much of each table spawns in containers rather
 * than out in the open. Any exception is logged, and whatever was already changed stays as it is.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameData;
using HarmonyLib;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

// Turns loot consumables into small health, tool and ammo kits, optionally mixed with Hand Grenades and Stim Packs.
[HarmonyPatch]
internal static class ConsumablesAreKits
{
    /// <summary>
    /// Bind sets these entries, and Apply reads them only once, during data block initialisation,
    /// so Bind must run before then and later edits take effect only on restart.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> KitLootPercent = null!;
    internal static ConfigEntry<float> HealthKitWeight = null!;
    internal static ConfigEntry<float> ToolKitWeight = null!;
    internal static ConfigEntry<float> AmmoKitWeight = null!;
    internal static ConfigEntry<int> KitChargesMin = null!;
    internal static ConfigEntry<int> KitChargesMax = null!;
    internal static ConfigEntry<bool> LootMixEnabled = null!;
    internal static ConfigEntry<float> HandGrenadeWeight = null!;
    internal static ConfigEntry<float> StimPackWeight = null!;
    internal static ConfigEntry<float> OutInTheOpenShare = null!;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Loot", "Consumables Are Kits", true, "Consumables found in lockers, boxes or lying around are small health, tool and ammo kits, and only a few of them (see Kit Loot) - on top of the zone's normal resource packs, which are left as they are. Loot Mix adds Hand Grenades and Stim Packs to them. Off: vanilla consumables (retuned by GTFO.EZ's per-item weights, if that's installed), and no Loot Mix. Takes effect on restart.");
        KitLootPercent = NonNegative.Bind(config, "Loot", "Kit Loot (%)", 20f, "With Consumables Are Kits on: how much the kits found as loot add, in percent of a zone's normal health, ammo and tool pack budget (averaged over the difficulty tiers). Default 20 - about a fifth more kits than the resource packs alone. Loot Mix's Hand Grenades and Stim Packs come on top. Takes effect on restart.");
        HealthKitWeight = NonNegative.Bind(config, "Loot", "Health Kit Weight", 1f, "With Consumables Are Kits on: multiplies the odds a kit is a health kit. The odds already follow the zone's own health pack budget; 1 keeps that split. Takes effect on restart.");
        ToolKitWeight = NonNegative.Bind(config, "Loot", "Tool Kit Weight", 1f, "With Consumables Are Kits on: multiplies the odds a kit is a tool kit. The odds already follow the zone's own tool pack budget; 1 keeps that split. Takes effect on restart.");
        AmmoKitWeight = NonNegative.Bind(config, "Loot", "Ammo Kit Weight", 1f, "With Consumables Are Kits on: multiplies the odds a kit is an ammo kit. The odds already follow the zone's own ammo pack budget; 1 keeps that split. Takes effect on restart.");
        KitChargesMin = config.Bind("Loot", "Kit Charges Min", 1, "Fewest charges a kit found as loot holds. One charge is one use, 20% of a full pack. Takes effect on restart.");
        KitChargesMax = config.Bind("Loot", "Kit Charges Max", 2, "Most charges a kit found as loot holds. Takes effect on restart.");
        LootMixEnabled = config.Bind("Loot", "Loot Mix Enabled", true, "With Consumables Are Kits on: Hand Grenades and Stim Packs join the kits in the loot, and OutInTheOpenShare of it lies out in the open. Off: kits only, where the game puts them. Takes effect on restart.");
        HandGrenadeWeight = NonNegative.Bind(config, "Loot", "HandGrenadeWeight", 4f, "With Loot Mix on: odds a loot consumable is a Hand Grenade, against the kits' weights (1 each). Takes effect on restart.");
        StimPackWeight = NonNegative.Bind(config, "Loot", "StimPackWeight", 1f, "With Loot Mix on: relative odds it's a Stim Pack. Takes effect on restart.");
        OutInTheOpenShare = config.Bind("Loot", "OutInTheOpenShare", 0.6f, new ConfigDescription("With Loot Mix on: share (0-1) of loot consumables left lying out in the open instead of in boxes and lockers. Takes effect on restart.", new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>
    /// Harmony runs higher priorities first and the default is 400, so at 200 this postfix runs
    /// after HandGrenade.AddItem on the same method, and AddExtra's HasBlock check can find the
    /// grenade's block.
    /// </summary>
    [HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
    [HarmonyPostfix]
    [HarmonyAfter("WelraDor.GTFO.EZ")]
    [HarmonyPriority(200)]
    private static void Apply()
    {
        try
        {
            if (!Enabled.Value)
            {
                // Disabled means no kit settings are built and Fill is never called, so the game's
                // consumable loot is left as it is.
                return;
            }

            var settings = new KitLootSettings
            {
                LogName = "Consumables Are Kits",
                LootPercent = KitLootPercent.Value,
                MinCharges = KitChargesMin.Value,
                MaxCharges = KitChargesMax.Value,
                HealthWeight = HealthKitWeight.Value,
                ToolWeight = ToolKitWeight.Value,
                AmmoWeight = AmmoKitWeight.Value,
            };

            if (!LootMixEnabled.Value)
            {
                // A null callback means the placement of the kit loot is not changed.
                KitLoot.Fill(settings, null);
                return;
            }

            if (HandGrenade.Enabled.Value)
            {
                // StimPack.Enabled is read the same way in the next block, so each extra can be
                // turned off on its own item's switch even when Loot Mix is on.
                AddExtra(settings.Extras, HandGrenade.ItemId, HandGrenadeWeight, "Hand Grenade");
            }
            if (StimPack.Enabled.Value)
            {
                AddExtra(settings.Extras, 1204, StimPackWeight, "Stim Pack");
            }

            // The config range already limits this to 0-1, and Clamp01 holds it there anyway: a
            // share of 0.6 gives 0.4 in containers, and the log below shows 60% out in the open.
            float inBoxes = 1f - Mathf.Clamp01(OutInTheOpenShare.Value);
            // The lambda is applied to the blocks Fill hands it, and Fill's result is logged as
            // the number of tables.
            int tables = KitLoot.Fill(settings, block => block.ChanceToSpawnInResourceContainer = inBoxes);
            Plugin.Logger.LogInfo($"Loot Mix: {tables} table(s), {1f - inBoxes:P0} out in the open.");
        }
        catch (Exception e)
        {
            // The whole exception, stack trace included, is logged rather than rethrown, so the
            // remaining GameDataInit postfixes still run.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems couldn't set the kit loot: {e}");
        }
    }

    private static void AddExtra(List<(uint, float)> into, uint id, ConfigEntry<float> weight, string what)
    {
        // Checks that a data block with this id is registered, so a missing or disabled item is
        // reported and never put in the loot.
        if (!GameDataBlockBase<ItemDataBlock>.HasBlock(id))
        {
            Plugin.Logger.LogWarning($"Loot Mix: no {what} item found - left out of the loot.");
            return;
        }

        // A weight of zero or below leaves the item out without a warning, because adding it with
        // no odds would change nothing.
        if (weight.Value > 0f)
        {
            into.Add((id, weight.Value));
        }
    }
}
