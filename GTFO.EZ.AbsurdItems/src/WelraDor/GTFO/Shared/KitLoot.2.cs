using GameData;
using Player;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

internal static class KitLoot
{
    /// <summary>Consumable ammo units per full charge.</summary>
    internal const int ChargePercent = 20;

    /// <summary>Charge range set on each kit, keyed by the kit's item id.</summary>
    internal static readonly Dictionary<uint, (int Min, int Max)> Charges = new();

    /// <summary>
    /// Adds up every vanilla kit's share of the zone budget and spreads the result over the
    /// whole table rather than putting one table's worth into every cabinet in the game.
    /// <paramref name="perTable"/> runs on every resized data block after that, for whatever
    /// else the caller does to it.
    /// </summary>
    internal static int Fill(KitLootSettings settings, Action<ConsumableDistributionDataBlock>? perTable = null)
    {
        int min = Math.Max(1, settings.MinCharges);
        int max = Math.Max(min, settings.MaxCharges);
        var (healthPerZone, ammoPerZone, toolPerZone) = AverageBudgetPerZone();

        var kits = new List<(uint Item, float Weight)>();
        int found = 0;
        float settingsWeight = 0f;
        Add(settings, kits, Find(settings, "health", min, max, "medi", "health"), healthPerZone, settings.HealthWeight, "health", ref found, ref settingsWeight);
        Add(settings, kits, Find(settings, "tool",   min, max, "tool"),                toolPerZone,   settings.ToolWeight,   "tool",   ref found, ref settingsWeight);
        Add(settings, kits, Find(settings, "ammo",   min, max, "ammo"),                ammoPerZone,   settings.AmmoWeight,   "ammo",   ref found, ref settingsWeight);
        // When no kit item of any kind is found, every table is left untouched, even if there are
        // extras.
        if (found == 0) return 0;

        // Extras are added on top of the kits and gamble against the same budget.
        float extrasWeight = 0f;
        foreach (var extra in settings.Extras) extrasWeight += Math.Max(0f, extra.Weight);

        // If kits were found but none has weight and there are no extras, the tables are emptied
        // rather than left vanilla.
        if (kits.Count == 0 && extrasWeight <= 0f) return Empty(settings);

        // Rescale the kit weights so together they add up to the summed weight settings.
        float kitsWeight = 0f;
        foreach (var kit in kits) kitsWeight += kit.Weight;
        // Example: budgets of 10 health, 5 tool and 15 ammo at weight 1 give 10, 5 and 15, summing
        // to 30. The scale is 3/30, so they become 1, 0.5 and 1.5. Budgets set the split, and the
        // settings' sum sets the total against the extras.
        float scale = kitsWeight > 0f ? settingsWeight / kitsWeight : 0f;
        for (int i = 0; i < kits.Count; i++)
            kits[i] = (kits[i].Item, kits[i].Weight * scale);

        // 1-2 charges averages 1.5 × 20 / 100 = 0.3. With a 20% loot setting and a budget of 10,
        // that gives 0.2 × 10 / 0.3 ≈ 6.67 kits per zone.
        float healsPerSpawn = (min + max) / 2f * ChargePercent / 100f;
        float spawnsPerZone = Mathf.Max(0f, settings.LootPercent) / 100f
                              * (healthPerZone + ammoPerZone + toolPerZone) / healsPerSpawn;

        float keptWeight = 0f;
        foreach (var kit in kits) keptWeight += kit.Weight;
        // Extras take a share of the spawns, so the count grows to keep the kits' own number. For
        // example, kit weight 3 with extras 1 turns 6.67 into 8.89.
        float newSpawns = keptWeight > 0f ? spawnsPerZone * (keptWeight + extrasWeight) / keptWeight : spawnsPerZone;
        // Measured before the loop rewrites SpawnsPerZone, so every table scales against the old
        // average.
        float averageSpawnsPerZone = AverageSpawnsPerZone();

        int resized = 0, spawnsAfter = 0;
        foreach (var block in GameDataBlockBase<ConsumableDistributionDataBlock>.GetAllBlocks())
        {
            // Tables without spawn data are skipped here, the same as in AverageSpawnsPerZone and
            // Empty.
            if (block?.SpawnData == null || block.SpawnData.Count == 0) continue;

            block.SpawnData.Clear();
            foreach (var kit in kits)
                block.SpawnData.Add(new ConsumableSpawnData { ItemID = kit.Item, Weight = kit.Weight });
            foreach (var extra in settings.Extras)
            {
                if (extra.Weight <= 0f) continue;

                block.SpawnData.Add(new ConsumableSpawnData { ItemID = extra.Item, Weight = extra.Weight });
            }

            // Each table keeps its size relative to the average, rounded. A table at twice the
            // average gets twice newSpawns.
            block.SpawnsPerZone = averageSpawnsPerZone > 0f
                ? Mathf.RoundToInt(newSpawns * block.SpawnsPerZone / averageSpawnsPerZone)
                : 0;
            perTable?.Invoke(block);
            spawnsAfter += block.SpawnsPerZone;
            resized++;
        }

        SharedOwner.Log.LogInfo($"{settings.LogName}: {min}-{max} charge kits, {spawnsPerZone:0.##} per zone on average ({settings.LootPercent:0.#}% of {healthPerZone:0.##} health + {ammoPerZone:0.##} ammo + {toolPerZone:0.##} tool packs){(extrasWeight > 0f ? $" plus {settings.Extras.Count} extra item(s)" : "")} - {resized} table(s) went from {averageSpawnsPerZone:0.##} consumables each on average to {(resized > 0 ? (float)spawnsAfter / resized : 0f):0.##}.");
        return resized;
    }

    private static (float Health, float Ammo, float Tool) AverageBudgetPerZone()
    {
        float health = 0f, ammo = 0f, tool = 0f;
        int zones = 0;
        foreach (var zone in GameDataBlockBase<ExpeditionBalanceDataBlock>.GetAllBlocks())
        {
            if (zone == null) continue;

            health += zone.HealthPerZone;
            ammo += zone.WeaponAmmoPerZone;
            tool += zone.ToolAmmoPerZone;
            zones++;
        }

        // With no balance blocks, each kind counts as 1 instead of dividing by zero.
        return zones > 0 ? (health / zones, ammo / zones, tool / zones) : (1f, 1f, 1f);
    }

    private static float AverageSpawnsPerZone()
    {
        int total = 0, tables = 0;
        foreach (var block in GameDataBlockBase<ConsumableDistributionDataBlock>.GetAllBlocks())
        {
            if (block?.SpawnData == null || block.SpawnData.Count == 0) continue;

            total += block.SpawnsPerZone;
            tables++;
        }

        return tables > 0 ? (float)total / tables : 0f;
    }

    /// <summary>Every weight at 0: every table spawns cabinets with no consumables at all.</summary>
    private static int Empty(KitLootSettings settings)
    {
        int tables = 0;
        foreach (var block in GameDataBlockBase<ConsumableDistributionDataBlock>.GetAllBlocks())
        {
            if (block?.SpawnData == null || block.SpawnData.Count == 0) continue;

            block.SpawnsPerZone = 0;
            tables++;
        }

        SharedOwner.Log.LogInfo($"{settings.LogName}: every kit weight is 0 - {tables} table(s) spawn no consumables.");
        return tables;
    }

    private static void Add(KitLootSettings settings, List<(uint Item, float Weight)> kits,
                            uint? item, float budget, float setting, string what,
                            ref int found, ref float settingsWeight)
    {
        if (!item.HasValue)
        {
            SharedOwner.Log.LogWarning($"{settings.LogName}: no {what} kit item found - left out.");
            return;
        }

        found++;

        float weight = budget * setting;
        // A kind with no budget or no weight still counts as found but adds no item and no
        // settings weight.
        if (weight <= 0f) return;

        kits.Add((item.Value, weight));
        settingsWeight += setting;
    }

    /// <summary>
    /// The first vanilla item named like a kit of this kind, with its charge range set and logged.
    /// </summary>
    private static uint? Find(KitLootSettings settings, string what, int min, int max, params string[] keys)
    {
        foreach (var item in GameDataBlockBase<ItemDataBlock>.GetAllBlocks())
        {
            if (item == null || item.inventorySlot != InventorySlot.ResourcePack) continue;

            var name = (item.name ?? string.Empty).ToLowerInvariant();
            // Names containing "disinfect" are never taken as kits.
            if (name.Contains("disinfect")) continue;
            // DATA_Weapon_Consumable_ToolPack_*: a kit "like" a tool pack is a tool pack.
            if (what == "ammo" && name.Contains("tool")) continue;

            bool match = false;
            // Any one key is enough to match, and the first match in block order wins.
            foreach (var key in keys) match |= name.Contains(key);
            if (!match) continue;

            SharedOwner.Log.LogInfo($"{settings.LogName}: {what} kit is '{item.name}' (item {item.persistentID}).");

            // The charge range is written into the item data itself, so every table spawning this
            // kit shares it.
            item.ConsumableAmmoMin = min * KitLoot.ChargePercent;
            item.ConsumableAmmoMax = max * KitLoot.ChargePercent;

            KitLoot.Charges[item.persistentID] = (min, max);
            return item.persistentID;
        }

        return null;
    }
}
