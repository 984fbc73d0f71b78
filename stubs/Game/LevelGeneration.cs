// Stand-in for the game's level generation and AI graph: Builder.Build lays out a plain level of zones, areas and
// course nodes, with enemy spawn points, an alarm-locked security door and two sleeping enemies ahead. No geometry but the door's collider.
using System.Runtime.CompilerServices;
using AIGraph;
using UnityEngine;

namespace AIGraph
{
    public class AIG_CourseNode : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public static List<AIG_CourseNode> s_allNodes { get; } = new();

        public Vector3 Position { get; set; }
        public float HalfSize { get; set; } = 10f;
        public LevelGeneration.LG_Area m_area { get; set; } = null!;

        public Vector3 GetRandomPositionInside()
            => Position + new Vector3(Random.Range(-HalfSize, HalfSize), 0f, Random.Range(-HalfSize, HalfSize));
    }
}

namespace LevelGeneration
{
    public class LG_Zone : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public int LocalIndex { get; set; }
        public LG_Gate? m_sourceGate { get; set; }
        public List<LG_Area> m_areas { get; } = new();
    }

    public class LG_Area : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public LG_Zone m_zone { get; set; } = null!;
        public AIG_CourseNode m_courseNode { get; set; } = null!;
        public List<Transform> m_enemySpawnPoints { get; } = new();
    }

    public class LG_Gate : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public LG_Area m_linksFrom { get; set; } = null!;
        public LG_Area m_linksTo { get; set; } = null!;
        public Vector3 Position { get; set; }
    }

    public enum eDoorStatus
    {
        None, Closed, Open, Closed_LockedWithKeyItem, Closed_LockedWithPowerGenerator, Closed_LockedWithNoKey,
        Closed_LockedWithChainedPuzzle, Closed_LockedWithChainedPuzzle_Alarm, Closed_LockedWithBulkheadDC, Unlocked, Destroyed, Opening,
    }

    public struct pDoorState
    {
        public eDoorStatus status;
    }

    public class LG_SecurityDoor : MonoBehaviour
    {
        public LG_SecurityDoor(IntPtr pointer) : base(pointer) { }

        public LG_Gate Gate { get; set; } = null!;
        public eDoorStatus LastStatus { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        /// <summary>The game's sync of the door's state; a closed door's collider blocks sight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncDoorStatusChange(pDoorState state, bool isRecall)
        {
            LastStatus = state.status;
            var collider = GetComponent<BoxCollider>();
            if (collider != null) collider.enabled = state.status != eDoorStatus.Open;
        }
    }

    /// <summary>The level: zone 0 around the elevator (areas right, left and behind it), and zone 1 beyond an alarm door.</summary>
    public class Builder
    {
        public static List<LG_Zone> Zones { get; } = new();
        public static List<LG_SecurityDoor> SecurityDoors { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build()
        {
            Zones.Clear();
            SecurityDoors.Clear();
            AIG_CourseNode.s_allNodes.Clear();
            var zone0 = new LG_Zone { LocalIndex = 0 };
            var zone1 = new LG_Zone { LocalIndex = 1 };
            Zones.Add(zone0);
            Zones.Add(zone1);
            Area(zone0, new Vector3(0, 0, 0));
            var right = Area(zone0, new Vector3(40, 0, 0));
            Area(zone0, new Vector3(-40, 0, 0));
            Area(zone0, new Vector3(0, 0, -40));
            var beyond = Area(zone1, new Vector3(80, 0, 0));
            Area(zone1, new Vector3(80, 0, -40));

            var gate = new LG_Gate { m_linksFrom = right, m_linksTo = beyond, Position = new Vector3(60, 0, 0) };
            zone1.m_sourceGate = gate;
            var doorObject = new GameObject("LG_SecurityDoor");
            doorObject.transform.position = gate.Position;
            var box = doorObject.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 4f, 8f);
            var door = doorObject.AddComponent<LG_SecurityDoor>();
            door.Gate = gate;
            door.OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Closed_LockedWithChainedPuzzle_Alarm }, false);
            SecurityDoors.Add(door);

            var repeller = new GameObject("FogRepeller").AddComponent<FogRepeller_Sphere>();
            repeller.transform.position = new Vector3(-40, 0, 0);
            (repeller.Density, repeller.Range, repeller.GrowDuration) = (-2f, 15f, 3f);
            var terminals = new LG_LevelInteractionManager();
            LG_LevelInteractionManager.Current = terminals;
            terminals.Register("TERMINAL_301", 301, new Vector3(0, 0, -45)).gameObject.AddComponent<LG_ComputerTerminal>();
            terminals.Register("SEC_DOOR_12", 12, gate.Position);
            terminals.Register("RESOURCES_105", 105, new Vector3(80, 0, -40));
            LG_Distribution.Distribute(Zones);

            // The level's own enemies: two sleepers ahead of the elevator.
            foreach (var at in new[] { new Vector3(4f, 0f, 12f), new Vector3(-4f, 0f, 16f) })
                Enemies.EnemyAllocator.Current.SpawnEnemy(1, AIG_CourseNode.s_allNodes[0], Agents.AgentMode.Hibernate, at, Quaternion.identity);
        }

        private static LG_Area Area(LG_Zone zone, Vector3 centre)
        {
            var area = new LG_Area { m_zone = zone };
            var node = new AIG_CourseNode { Position = centre, m_area = area };
            area.m_courseNode = node;
            foreach (var offset in new[] { new Vector3(5, 0, 5), new Vector3(-5, 0, 5), new Vector3(5, 0, -5), new Vector3(-5, 0, -5) })
            {
                var point = new GameObject("EnemySpawnPoint").transform;
                point.position = centre + offset;
                area.m_enemySpawnPoints.Add(point);
            }
            zone.m_areas.Add(area);
            AIG_CourseNode.s_allNodes.Add(node);
            return area;
        }
    }
}
