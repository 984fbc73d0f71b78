/*
 * Sets up the loot settings and, once the game data has loaded, turns them into kit loot. Bind
 * registers the entries, and it must have run before Apply reads them. Apply reads each entry
 * through HostLevelSettings.Effective and packs the results into a KitLootSettings. It then hands
 * that to KitLoot.Fill once: kits only, or with Loot Mix, with weighted grenade and Stim Pack
 * extras gathered by AddExtra plus a callback that sets each touched block's chance to spawn in a
 * container.
 */
using BepInEx.Configuration;
using HarmonyLib;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

// Every consumable found as loot is a kit: a health, tool or ammo pickup with a couple of charges on it, on top of the
// zone's normal resource packs. Loot Mix adds Frag and Plasma Grenades and Stim Packs to those kits and leaves a share
// of the loot out in the open instead of in boxes and lockers.
[HarmonyPatch]
internal static class ConsumablesAreKits
{
    // Config entries rather than values: HostLevelSettings reads them, so in a lobby the host's settings count.
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> KitLootPercent;
    internal static ConfigEntry<float> HealthKitWeight;
    internal static ConfigEntry<float> ToolKitWeight;
    internal static ConfigEntry<float> AmmoKitWeight;
    internal static ConfigEntry<int> KitChargesMin;
    internal static ConfigEntry<int> KitChargesMax;
    internal static ConfigEntry<bool> LootMixEnabled;
    internal static ConfigEntry<float> FragGrenadeWeight;
    internal static ConfigEntry<float> PlasmaGrenadeWeight;
    internal static ConfigEntry<float> StimPackWeight;
    internal static ConfigEntry<float> OutInTheOpenShare;

    /// <summary>
    /// The key, not the label, is what the .cfg stores, so renaming a key such as FragGrenadeWeight
    /// starts that setting over from its default.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Loot", "Consumables Are Kits", true,
            "Consumables found in lockers, boxes or lying around are small health, tool and ammo kits, and only " +
            "a few of them (see Kit Loot) - on top of the zone's normal resource packs, which are left as they " +
            "are. Loot Mix adds Frag and Plasma Grenades and Stim Packs to them. Off: vanilla consumables " +
            "(retuned by GTFO.EZ's per-item weights, if that's installed), and no Loot Mix. Takes effect on restart.");
        KitLootPercent = NonNegative.Bind(config, "Loot", "Kit Loot (%)", 20f,
            "With Consumables Are Kits on: how much the kits found as loot add, in percent of a zone's normal " +
            "health, ammo and tool pack budget (averaged over the difficulty tiers). Default 20 - about a fifth more " +
            "kits than the resource packs alone. Loot Mix's grenades and Stim Packs come on top. Takes effect " +
            "on restart.");
        HealthKitWeight = NonNegative.Bind(config, "Loot", "Health Kit Weight", 1f,
            "With Consumables Are Kits on: multiplies the odds a kit is a health kit. The odds already follow the zone's own health pack " +
            "budget; 1 keeps that split. Takes " +
            "effect on restart.");
        ToolKitWeight = NonNegative.Bind(config, "Loot", "Tool Kit Weight", 1f,
            "With Consumables Are Kits on: multiplies the odds a kit is a tool kit. The odds already follow the zone's own tool pack budget; 1 " +
            "keeps that split. Takes effect on " +
            "restart.");
        AmmoKitWeight = NonNegative.Bind(config, "Loot", "Ammo Kit Weight", 1f,
            "With Consumables Are Kits on: multiplies the odds a kit is an ammo kit. The odds already follow the zone's own ammo pack budget; 1 keeps " +
            "that split. Takes effect on restart.");
        // Plain config.Bind, so unlike the NonNegative and AtLeastOne entries any int is accepted
        // here.
        KitChargesMin = config.Bind("Loot", "Kit Charges Min", 1,
            "Fewest charges a kit found as loot holds. One charge is one use, 20% of a full pack. Takes effect on restart.");
        KitChargesMax = config.Bind("Loot", "Kit Charges Max", 2,
            "Most charges a kit found as loot holds. Takes effect on restart.");
        LootMixEnabled = config.Bind("Loot", "Loot Mix Enabled", true,
            "With Consumables Are Kits on: Frag and Plasma Grenades and Stim Packs join the kits in the loot, and " +
            "OutInTheOpenShare of it lies out in the open. Off: kits only, where the game puts them. Takes effect on restart.");
        FragGrenadeWeight = NonNegative.Bind(config, "Loot", "FragGrenadeWeight", 2f,
            "With Loot Mix on: odds a loot consumable is a Frag Grenade, against the kits' weights (1 each). Takes effect on restart.");
        PlasmaGrenadeWeight = NonNegative.Bind(config, "Loot", "PlasmaGrenadeWeight", 2f,
            "With Loot Mix on: odds a loot consumable is a Plasma Grenade, against the kits' weights (1 each). Takes effect on restart.");
        StimPackWeight = NonNegative.Bind(config, "Loot", "StimPackWeight", 1f,
            "With Loot Mix on: relative odds it's a Stim Pack. Takes effect on restart.");
        // The range only bounds the local entry; Apply still runs the effective value through
        // Mathf.Clamp01 before using it.
        OutInTheOpenShare = config.Bind("Loot", "OutInTheOpenShare", 0.6f, new ConfigDescription(
            "With Loot Mix on: share (0-1) of loot consumables left lying out in the open instead of in boxes and lockers. Takes effect on restart.",
            new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>
    /// Runs after game data is initialized; HarmonyAfter and the low priority put it behind
    /// GTFO.EZ's postfix on the same method, so the per-item weights there are already applied when
    /// the kits are built.
    /// </summary>
    [HarmonyPatch(typeof(GameData.GameDataInit), nameof(GameData.GameDataInit.Initialize))]
    [HarmonyPostfix]
    [HarmonyAfter("WelraDor.GTFO.EZ")]
    [HarmonyPriority(Priority.Low)]
    private static void Apply()
    {
        // Any exception is logged and swallowed, so game data setup carries on with whatever
        // tables were already changed before the throw.
        try
        {
            // Off: nothing below runs and no loot table is touched.
            if (!HostLevelSettings.Effective(Enabled))
            {
                return; // resource packs stay on the loot tables, untouched: vanilla until something else changes them
            }

            // Every setting comes off the host's config (HostLevelSettings) rather than local ones: this zone's loot is
            // the host's call.
            KitLootSettings settings = new()
            {
                LogName = "Consumables Are Kits",
                LootPercent = HostLevelSettings.Effective(KitLootPercent),
                MinCharges = HostLevelSettings.Effective(KitChargesMin),
                MaxCharges = HostLevelSettings.Effective(KitChargesMax),
                HealthWeight = HostLevelSettings.Effective(HealthKitWeight),
                ToolWeight = HostLevelSettings.Effective(ToolKitWeight),
                AmmoWeight = HostLevelSettings.Effective(AmmoKitWeight)
            };
            // With Loot Mix off the callback is null, so kits are added but no block's
            // ChanceToSpawnInResourceContainer is set, and placement stays the game's.
            if (!HostLevelSettings.Effective(LootMixEnabled))
            {
                KitLoot.Fill(settings, null);
                return;
            }

            // an extra whose item isn't in the game data is left out with a warning (AddExtra)
            if (HostLevelSettings.Effective(Grenades.Frag.Enabled))
            {
                // An extra joins only if its own Enabled entry is on and AddExtra accepts it; with
                // all three out the list stays empty, but the placement callback below still
                // applies.
                AddExtra(settings.Extras, Grenades.Frag.ItemId, FragGrenadeWeight, Grenades.Frag.Name);
            }

            if (HostLevelSettings.Effective(Grenades.Plasma.Enabled))
            {
                AddExtra(settings.Extras, Grenades.Plasma.ItemId, PlasmaGrenadeWeight, Grenades.Plasma.Name);
            }

            if (HostLevelSettings.Effective(StimPack.Enabled))
            {
                AddExtra(settings.Extras, StimPack.ItemId, StimPackWeight, "Stim Pack");
            }

            // Example: a share of 0.6 gives inBoxes 0.4; a share of 1.5 clamps to 1, giving
            // inBoxes 0 and every touched block out in the open.
            float inBoxes = 1f - Mathf.Clamp01(HostLevelSettings.Effective(OutInTheOpenShare));
            // Fill calls the lambda on the blocks it touches, and its return value is the count
            // logged below.
            int touched = KitLoot.Fill(settings, block => block.ChanceToSpawnInResourceContainer = inBoxes);
            // The share is recomputed from inBoxes, so the log shows the clamped value, e.g. 100%
            // for a configured 1.5.
            Plugin.Logger.LogInfo($"Loot Mix: {touched} table(s), {1f - inBoxes:P0} out in the open.");
        }
        catch (Exception ex)
        {
            // The whole exception, stack trace included, goes to the log, not only its message.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems couldn't set the kit loot: {ex}");
        }
    }

    /// <summary>
    /// A missing item is left out with a warning; a weight of zero or below is left out silently,
    /// so setting a weight to 0 removes that item from the mix.
    /// </summary>
    private static void AddExtra(List<(uint, float)> into, uint id, ConfigEntry<float> weight, string what)
    {
        if (!GameData.ItemDataBlock.HasBlock(id))
        {
            Plugin.Logger.LogWarning($"Loot Mix: no {what} item found - left out of the loot.");
            return;
        }

        float w = HostLevelSettings.Effective(weight); // off this level's host's config, not whatever this machine has
        if (w > 0f)
        {
            into.Add((id, w));
        }
    }
}
