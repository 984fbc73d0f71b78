// Stand-in for the game's GameData.GameDataInit: start-up of the game's data; the plugins patch Initialize.
using System.Runtime.CompilerServices;

namespace GameData
{
    public class GameDataInit
    {
        public static bool Initialized { get; private set; }

        /// <summary>Loads the game's data blocks (a few enemies, each with its balancing block and, when enabled, a prefab; the gear).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
            if (Initialized) return;
            Initialized = true;
            uint id = 0;
            foreach (var (name, health, enabled) in new[] { ("Striker_Hibernate", 20f, true), ("Shooter_Hibernate", 30f, true), ("Striker_Big_Hibernate", 120f, true), ("Tank", 1000f, true), ("Scout", 10f, false) })
            {
                id++;
                EnemyBalancingDataBlock.AddBlock(new EnemyBalancingDataBlock { persistentID = id, name = name, Health = new HealthData { HealthMax = health } });
                EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = id, name = name, internalEnabled = enabled, BalancingDataId = id });
                if (enabled) Enemies.EnemyPrefabManager.AddPrefab(id);
            }
            GearData.Load();
        }
    }
}
