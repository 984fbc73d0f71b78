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
        /// <summary>Adds the block under the id given (-1 keeps its own); a block already under that id is replaced.</summary>
        public static void AddBlock(T block, int overridePersistentID)
        {
            if (overridePersistentID >= 0) block.persistentID = (uint)overridePersistentID;
            Blocks.RemoveAll(b => b.persistentID == block.persistentID);
            Blocks.Add(block);
        }
        public static uint GetBlockID(string name) => GetBlock(name)?.persistentID ?? 0;
        public static void ClearBlocks() => Blocks.Clear();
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
