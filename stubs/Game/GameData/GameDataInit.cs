// Stand-in for the game's GameData.GameDataInit: start-up of the game's data; the plugins patch Initialize.
using System.Runtime.CompilerServices;

namespace GameData
{
    public class GameDataInit
    {
        public static bool Initialized { get; private set; }

        /// <summary>Loads the game's data blocks: items, loot tables, expedition balance, artifacts, a rundown, a few enemies (each with its balancing block and, when enabled, a prefab).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
            if (Initialized) return;
            Initialized = true;
            ArtifactDistributionDataBlock.AddBlock(new ArtifactDistributionDataBlock { persistentID = 1, name = "Artifacts_Default" });
            BigPickupDistributionDataBlock.AddBlock(new BigPickupDistributionDataBlock { persistentID = 1, name = "BigPickups_Default" });
            RundownDataBlock.AddBlock(new RundownDataBlock
            {
                persistentID = 1, name = "Rundown",
                TierA = new() { new ExpeditionInTierData(), new ExpeditionInTierData { SecondaryLayerData = new LayerData() } },
                TierB = new() { new ExpeditionInTierData { SecondaryLayerData = new LayerData(), ThirdLayerData = new LayerData() } },
            });
            ItemDataBlock.AddBlock(new ItemDataBlock { persistentID = Player.PlayerManager.SentryItemID, name = "GEAR_SentryGun", inventorySlot = Player.InventorySlot.GearClass });
            PlayerDataBlock.AddBlock(new PlayerDataBlock { persistentID = 1, name = "Default" });
            uint id = 0;
            foreach (var (name, health, enabled) in new[] { ("Striker_Hibernate", 20f, true), ("Shooter_Hibernate", 30f, true), ("Striker_Big_Hibernate", 120f, true), ("Tank", 1000f, true), ("Scout", 10f, false) })
            {
                id++;
                EnemyBalancingDataBlock.AddBlock(new EnemyBalancingDataBlock { persistentID = id, name = name, Health = new HealthData { HealthMax = health } });
                EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = id, name = name, internalEnabled = enabled, BalancingDataId = id });
                if (enabled) Enemies.EnemyPrefabManager.AddPrefab(id);
            }
            ItemBlocks.Load();
            ConsumableDistributionDataBlock.AddBlock(new ConsumableDistributionDataBlock { persistentID = 3, name = "Consumables_None", SpawnsPerZone = 6,
                SpawnData = new() { new ConsumableSpawnData { ItemID = 114, Weight = 0f } } });
            GearData.Load();
        }
    }
}
