/*
 * Runs as a Harmony postfix after each GameDataInit.Initialize call, once Apply has registered it.
 * It walks every consumable distribution block, sums its spawn weights, and zeroes SpawnsPerZone
 * where the sum is not positive. It logs how many tables it changed.
 */
using System;
using GameData;
using HarmonyLib;

namespace GTFO.EZ.Patches
{
    // A consumable table whose every weight is <= 0 has no valid roll, so its
    // SpawnsPerZone is set to 0 and it spawns nothing.
    //
    // Registered after AbsurdItems, so that mod's values are the ones examined.
    internal static class GameDataInit_EmptyDisabledLoot_Patch
    {
        private const string HarmonyId = "WelraDor.GTFO.EZ.EmptyDisabledLoot";

        internal static void Apply()
        {
            new Harmony(HarmonyId).Patch(
                AccessTools.Method(typeof(GameDataInit), nameof(GameDataInit.Initialize)), null,
                new HarmonyMethod(AccessTools.Method(
                    typeof(GameDataInit_EmptyDisabledLoot_Patch), nameof(Postfix)), priority: 0)
                {
                    after = new[] { "WelraDor.GTFO.EZ.AbsurdItems" }
                });
        }

        internal static void Postfix()
        {
            try
            {
                int emptied = 0;
                foreach (ConsumableDistributionDataBlock table in ConsumableDistributionDataBlock.GetAllBlocks())
                {
                    // Null tables, empty spawn lists and tables already at zero are skipped, so
                    // they are never counted in emptied.
                    if (table?.SpawnData == null || table.SpawnData.Count == 0 || table.SpawnsPerZone == 0)
                        continue;

                    float totalWeight = 0f;
                    foreach (ConsumableSpawnData spawn in table.SpawnData)
                        totalWeight += spawn.Weight;

                    // Weights 0 and -1 sum to -1, so that table is emptied; weights 0 and 2 sum to
                    // 2, so it is kept.
                    if (totalWeight > 0f)
                        continue;

                    table.SpawnsPerZone = 0;
                    emptied++;
                }

                if (emptied > 0)
                    Plugin.Logger.LogInfo($"Loot: {emptied} consumable table(s) with every item disabled spawn nothing.");
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so game data init carries on; tables
                // zeroed before the failure stay zeroed.
                Plugin.Logger.LogError($"GTFO.EZ failed to empty all-disabled loot tables: {ex}");
            }
        }
    }
}
