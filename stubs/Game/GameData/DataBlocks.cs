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
        /// <summary>The game's form: -1 appends; a block with an id already present replaces it.</summary>
        public static void AddBlock(T block, int index)
        {
            Blocks.RemoveAll(b => b.persistentID == block.persistentID);
            if (index < 0 || index > Blocks.Count) Blocks.Add(block); else Blocks.Insert(index, block);
        }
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
