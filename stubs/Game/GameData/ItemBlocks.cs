// Stand-in for the game's item and consumable distribution data blocks; Load makes the few the game starts with (resource packs, a glowstick, the I2-LP, two loot tables).
using Player;

namespace GameData
{
    public enum ArtifactCategory { Common, Uncommon, Rare }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public string publicName { get; set; } = "";
        public Localization.LocalizedText LocalizedName { get; set; } = new();
        public Localization.LocalizedText terminalItemLongName { get; set; } = new();
        public string terminalItemShortName { get; set; } = "";
        public InventorySlot inventorySlot { get; set; }
        public int ConsumableAmmoMin { get; set; }
        public int ConsumableAmmoMax { get; set; }
        public List<string> InstancePrefabs { get; set; } = new();
        public List<string> FirstPersonPrefabs { get; set; } = new();
        public float DeployPickupDuration { get; set; } = 1.5f;
    }

    public class ConsumableSpawnData
    {
        public uint ItemID { get; set; }
        public float Weight { get; set; }
    }

    public class ConsumableDistributionDataBlock : GameDataBlockBase<ConsumableDistributionDataBlock>
    {
        public int SpawnsPerZone { get; set; }
        public float ChanceToSpawnInResourceContainer { get; set; }
        public List<ConsumableSpawnData> SpawnData { get; set; } = new();
    }

    public static class ItemBlocks
    {
        private const string Items = "Assets/AssetPrefabs/Items/";

        public static void Load()
        {
            foreach (var (id, name, slot, min, max, prefab) in new[]
            {
                (101u, "AmmoPackWeapon", InventorySlot.ResourcePack, 40, 100, "ResourcePacks/AmmoPack"),
                (102u, "MediPack", InventorySlot.ResourcePack, 40, 100, "ResourcePacks/MediPack"),
                (127u, "AmmoPackTool", InventorySlot.ResourcePack, 40, 100, "ResourcePacks/ToolPack"),
                (132u, "DisinfectionPack", InventorySlot.ResourcePack, 40, 100, "ResourcePacks/DisinfectionPack"),
                (114u, "CONSUMABLE_GlowStick", InventorySlot.Consumable, 2, 4, "Consumables/GlowStick/Consumable_GlowStick"),
                (140u, "CONSUMABLE_I2LP_Syringe", InventorySlot.Consumable, 1, 1, "Consumables/Syringe/Consumable_Syringe"),
            })
                ItemDataBlock.AddBlock(new ItemDataBlock
                {
                    persistentID = id, name = name, publicName = name, inventorySlot = slot, ConsumableAmmoMin = min, ConsumableAmmoMax = max,
                    LocalizedName = new Localization.LocalizedText { UntranslatedText = name },
                    InstancePrefabs = new List<string> { Items + prefab + ".prefab" }, FirstPersonPrefabs = new List<string> { Items + prefab + "_FirstPerson.prefab" },
                });
            ConsumableDistributionDataBlock.AddBlock(new ConsumableDistributionDataBlock
            {
                persistentID = 1, name = "Consumables_Default", SpawnsPerZone = 4, ChanceToSpawnInResourceContainer = 0.5f,
                SpawnData = new List<ConsumableSpawnData> { new() { ItemID = 114, Weight = 1f }, new() { ItemID = 140, Weight = 0.5f } },
            });
            ConsumableDistributionDataBlock.AddBlock(new ConsumableDistributionDataBlock
            {
                persistentID = 2, name = "Consumables_Rich", SpawnsPerZone = 8, ChanceToSpawnInResourceContainer = 0.8f,
                SpawnData = new List<ConsumableSpawnData> { new() { ItemID = 114, Weight = 1f } },
            });
            ExpeditionBalanceDataBlock.AddBlock(new ExpeditionBalanceDataBlock { persistentID = 1, name = "Balance_A", HealthPerZone = 3f, WeaponAmmoPerZone = 4f, ToolAmmoPerZone = 2f });
            ExpeditionBalanceDataBlock.AddBlock(new ExpeditionBalanceDataBlock { persistentID = 2, name = "Balance_B", HealthPerZone = 5f, WeaponAmmoPerZone = 6f, ToolAmmoPerZone = 4f });
        }
    }
}
