using System.Collections.Generic;
using Gear;
using UnityEngine;

namespace WelraDor.GTFO.Shared
{
    // Fills in the two consumable distribution tables with kits that spawn as complete charges, sized off
    // the average health/ammo/tool given per zone. Config bound and passed in; the IL2CPP generic shims
    // stay with the caller.
    internal static class KitLoot
    {
        /// <summary>
        /// One charge is 20% of a full pack. The item's ConsumableAmmoMin/Max are in percent, so 3
        /// charges is written as 60.
        /// </summary>
        internal const int ChargePercent = 20;

        internal static int Fill(KitLootSettings settings, System.Action<GameData.ConsumableDistributionDataBlock>? perTable = null)
        {
            // The minimum is kept at 1 or more so averageCharges below never reaches zero. The
            // maximum is never below the minimum, so settings of 0 and -2 give kits of exactly 1
            // charge.
            int minCharges = System.Math.Max(1, settings.MinCharges);
            int maxCharges = System.Math.Max(minCharges, settings.MaxCharges);

            (float health, float ammo, float tool) = AverageBudgetPerZone();
            List<(uint Item, float Weight)> kits = [];
            int found = 0;
            float settingsWeight = 0f;

            // Find runs even when a weight is 0. The item is still rewritten to whole charges and
            // registered in Charges; only its share of the tables is dropped.
            Add(settings, kits, Find(settings, "health", minCharges, maxCharges, "medi", "health"), health, settings.HealthWeight, "health", ref found, ref settingsWeight);
            Add(settings, kits, Find(settings, "tool", minCharges, maxCharges, "tool"), tool, settings.ToolWeight, "tool", ref found, ref settingsWeight);
            Add(settings, kits, Find(settings, "ammo", minCharges, maxCharges, "ammo"), ammo, settings.AmmoWeight, "ammo", ref found, ref settingsWeight);

            // found counts kit items that exist, whatever their weight, so items that exist but
            // all weigh 0 go to Empty below instead of returning here.
            if (found == 0)
                return 0; // No kit item found, leave the tables alone

            // Extras spawn on their own weights. The budget scales with their presence, so the kits keep
            // their share of the average.
            float extrasWeight = 0f;
            foreach ((uint _, float weight) in settings.Extras)
                extrasWeight += Mathf.Max(0f, weight);

            // With no kits but some extras, the code carries on. normalize and modWeight are then
            // 0, and the extras alone fill lootPerZone spawns.
            if (kits.Count == 0 && extrasWeight <= 0f)
                return Empty(settings);

            float kitsWeight = 0f;
            foreach ((uint _, float weight) in kits)
                kitsWeight += weight;

            // Normalise so the kits' weights total the sum of their settings
            float normalize = kitsWeight > 0f ? settingsWeight / kitsWeight : 0f;
            for (int i = 0; i < kits.Count; i++)
                kits[i] = (kits[i].Item, kits[i].Weight * normalize);

            // An average kit holds the average number of charges, each ChargePercent of a full pack, so how many
            // of them the average zone gets is the percentage asked for of the zone's budget over that size.
            float averageCharges = (minCharges + maxCharges) / 2f * ChargePercent / 100f;
            float lootPerZone = Mathf.Max(0f, settings.LootPercent) / 100f * (health + ammo + tool) / averageCharges;

            float modWeight = 0f;
            foreach ((uint _, float weight) in kits)
                modWeight += weight;

            // Raise the total by the extras' share, so the kits keep their full budget
            float averageSpawns = modWeight > 0f ? lootPerZone * (modWeight + extrasWeight) / modWeight : lootPerZone;
            // This is read before the loop, which overwrites SpawnsPerZone. Reading it inside the
            // loop would mix new and old values.
            float currentSpawns = AverageSpawnsPerZone();

            int applied = 0;
            int totalSpawns = 0;
            foreach (GameData.ConsumableDistributionDataBlock block in GameData.GameDataBlockBase<GameData.ConsumableDistributionDataBlock>.GetAllBlocks())
            {
                if (block?.SpawnData == null || block.SpawnData.Count == 0)
                    continue; // the placeholder that spawns nothing

                // The skip above leaves the empty table untouched. Every other table loses its own
                // items and gets only kits and extras.
                block.SpawnData.Clear();
                foreach ((uint item, float weight) in kits)
                    block.SpawnData.Add(new GameData.ConsumableSpawnData { ItemID = item, Weight = weight });
                // Extras with weight 0 or less are left out, matching how extrasWeight was summed.
                foreach ((uint item, float weight) in settings.Extras)
                    if (weight > 0f)
                        block.SpawnData.Add(new GameData.ConsumableSpawnData { ItemID = item, Weight = weight });

                // Each table is scaled by the same factor, so tables keep their ratio. A table of
                // 10 with an average of 8 and a target of 15 becomes 18.75, rounded to 19.
                block.SpawnsPerZone = currentSpawns > 0f
                    ? Mathf.RoundToInt(averageSpawns * block.SpawnsPerZone / currentSpawns) // keep the table's own scale
                    : 0;

                // This runs after SpawnData and SpawnsPerZone are final, so the callback sees the
                // new values.
                perTable?.Invoke(block); // caller has its shim for subclass fields

                totalSpawns += block.SpawnsPerZone;
                applied++;
            }

            SharedOwner.Log.LogInfo($"{settings.LogName}: {minCharges}-{maxCharges} charge kits, {lootPerZone:0.##} per zone on average ({settings.LootPercent:0.#}% of {health:0.##} health + {ammo:0.##} ammo + {tool:0.##} tool packs){(extrasWeight > 0f ? $" plus {settings.Extras.Count} extra item(s)" : "")} - {applied} table(s) went from {currentSpawns:0.##} consumables each on average to {(applied > 0 ? (float)totalSpawns / applied : 0f):0.##}.");
            return applied;
        }

        // What an average zone hands out of each kind of consumable, averaged over the balance blocks
        static (float health, float ammo, float tool) AverageBudgetPerZone()
        {
            float health = 0f, ammo = 0f, tool = 0f;
            int n = 0;

            foreach (GameData.ExpeditionBalanceDataBlock block in GameData.GameDataBlockBase<GameData.ExpeditionBalanceDataBlock>.GetAllBlocks())
            {
                if (block == null)
                    continue;

                health += block.HealthPerZone;
                ammo += block.WeaponAmmoPerZone;
                tool += block.ToolAmmoPerZone;
                n++;
            }

            // With no balance blocks, 1 of each keeps the budget above zero.
            return n > 0 ? (health / n, ammo / n, tool / n) : (1f, 1f, 1f);
        }

        // Average consumables per zone across the distribution tables (the placeholder is skipped)
        static float AverageSpawnsPerZone()
        {
            int total = 0, count = 0;

            foreach (GameData.ConsumableDistributionDataBlock block in GameData.GameDataBlockBase<GameData.ConsumableDistributionDataBlock>.GetAllBlocks())
            {
                if (block?.SpawnData == null || block.SpawnData.Count == 0)
                    continue;
                total += block.SpawnsPerZone;
                count++;
            }

            return count > 0 ? (float)total / count : 0f;
        }

        // Every kit weight is zero and there are no extras, so the tables spawn nothing
        static int Empty(KitLootSettings settings)
        {
            int applied = 0;
            foreach (GameData.ConsumableDistributionDataBlock block in GameData.GameDataBlockBase<GameData.ConsumableDistributionDataBlock>.GetAllBlocks())
            {
                if (block?.SpawnData == null || block.SpawnData.Count == 0)
                    continue;
                block.SpawnsPerZone = 0;
                applied++;
            }
            SharedOwner.Log.LogInfo($"{settings.LogName}: every kit weight is 0 - {applied} table(s) spawn no consumables.");
            return applied;
        }

        static void Add(KitLootSettings settings, List<(uint Item, float Weight)> kits, uint? id, float budget, float setting, string what, ref int found, ref float settingsWeight)
        {
            if (id == null)
            {
                SharedOwner.Log.LogWarning($"{settings.LogName}: no {what} kit item found - left out.");
                return;
            }

            found++;

            // A zero or negative budget or setting still counts the item as found. It just adds no
            // kit and no setting weight.
            float weight = budget * setting;
            if (weight <= 0f)
                return;

            kits.Add((id.Value, weight));
            settingsWeight += setting;
        }

        // Charge range per kit item, read by the spawn patch to round every kit to whole charges
        internal static readonly Dictionary<uint, (int Min, int Max)> Charges = [];

        // Returns the first item whose name contains any of the keys (and the ammo lookup skips tool packs),
        // and makes it spawn as kits with the right number of charges.
        static uint? Find(KitLootSettings settings, string what, int min, int max, params string[] keys)
        {
            foreach (GameData.ItemDataBlock item in GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetAllBlocks())
            {
                // Only items in the consumable slot can become kits.
                if (item == null || item.inventorySlot != Player.InventorySlot.Consumable)
                    continue;

                string name = (item.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("disinfect"))
                    continue; // the disinfection pack is left out

                if (what == "ammo" && name.Contains("tool"))
                    continue; // the tool pack's name holds "ammo" too

                bool match = false;
                // The first item in block order whose name holds any key wins.
                foreach (string key in keys)
                    match |= name.Contains(key);
                if (!match)
                    continue;

                SharedOwner.Log.LogInfo($"{settings.LogName}: {what} kit is '{item.name}' (item {item.persistentID}).");

                // This writes the item block itself, so every spawn of this item rolls within the
                // charge range, not only spawns from these tables.
                item.ConsumableAmmoMin = min * ChargePercent;
                item.ConsumableAmmoMax = max * ChargePercent;

                // Remember the roll range so the spawn patch can round rolls to whole charges (20% each)
                Charges[item.persistentID] = (min, max);

                return item.persistentID;
            }

            return null;
        }
    }
}
