// Stand-in for the game's data blocks: each kind keeps its blocks by persistent id; their values are properties.
namespace GameData
{
    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly List<T> Blocks = new();

        public uint persistentID { get; set; }
        public string name { get; set; } = "";
        public bool internalEnabled { get; set; } = true;

        public static T[] GetAllBlocks() => Blocks.ToArray();
        public static T? GetBlock(uint id) => Blocks.FirstOrDefault(b => b.persistentID == id);
        public static T? GetBlock(string name) => Blocks.FirstOrDefault(b => b.name == name);
        public static bool HasBlock(uint id) => GetBlock(id) != null;
        public static void AddBlock(T block) => Blocks.Add(block);
        public static void ClearBlocks() => Blocks.Clear();
    }

    public class ConsumableSpawnData
    {
        public uint ItemID { get; set; }
        public float Weight { get; set; }
    }

    public class ConsumableDistributionDataBlock : GameDataBlockBase<ConsumableDistributionDataBlock>
    {
        public int SpawnsPerZone { get; set; }
        public float ChanceToSpawnInResourceContainer { get; set; } = 0.5f;
        public List<ConsumableSpawnData> SpawnData { get; set; } = new();
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public float DeployPickupDuration { get; set; } = 1.5f;
    }

    public class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
    {
        public uint BalancingDataId { get; set; }
    }

    public class HealthData
    {
        public float HealthMax { get; set; }
    }

    public class EnemyBalancingDataBlock : GameDataBlockBase<EnemyBalancingDataBlock>
    {
        public HealthData Health { get; set; } = new();
    }
}
