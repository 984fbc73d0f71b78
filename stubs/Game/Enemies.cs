// Stand-in for the game's enemies: an enemy is a GameObject in the level with an AI mode and target, health with damageable limbs, and a replicator that despawns it.
using System.Runtime.CompilerServices;
using Agents;
using AIGraph;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using GameData;
using UnityEngine;

namespace Enemies
{
    public partial class EnemyAI : MonoBehaviour
    {
        public EnemyAI(IntPtr pointer) : base(pointer) { }
        public AgentMode Mode { get; set; }
        public EnemyAgent m_enemyAgent { get; set; } = null!;
        public INavigation m_navMeshAgent { get; set; } = null!;
        public Agent? Target { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetDetectedAgent(Agent agent, AgentTargetDetectionType detectionType = AgentTargetDetectionType.None) => Target = agent;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetTarget(Agent agent) => Target = agent;
        [MethodImpl(MethodImplOptions.NoInlining)] public void InjectPropagatedTarget(Agent agent) => Target = agent;
        public void NavmeshAgentWarp(Vector3 position) => transform.position = position;
    }

    public partial class Dam_EnemyDamageBase : MonoBehaviour
    {
        public Dam_EnemyDamageBase(IntPtr pointer) : base(pointer) { }
        public float HealthMax { get; set; }
        public float Health { get; set; }
        public EnemyAgent Owner { get; set; } = null!;
        public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs { get; set; } = Array.Empty<Dam_EnemyDamageLimb>();
    }

    public enum AgentTargetDetectionType { None, DamageDetection, Sight, Noise }

    public class EnemyReplicator
    {
        private readonly EnemyAgent _agent;
        public EnemyReplicator(EnemyAgent agent) => _agent = agent;
        /// <summary>
        /// Despawn here only destroys the enemy's GameObject on this machine, while the game's
        /// replicator despawns the enemy over the network for every player.
        /// </summary>
        public void Despawn() => Object.Destroy(_agent.gameObject);
    }

    public class EnemyGroup { }

    public partial class EnemyAgent : Agent
    {
        public EnemyAgent(IntPtr pointer) : base(pointer) { }

        public uint EnemyDataID { get; set; }
        public EnemyAI AI { get; set; } = null!;
        public Dam_EnemyDamageBase Damage { get; set; } = null!;
        public EnemyReplicator m_replicator { get; set; } = null!;
        public ushort GlobalID { get; set; }
        public EnemyDataBlock? EnemyData { get; set; }
        public EnemyLocomotion Locomotion { get; set; } = null!;
        public override bool Alive => this && Damage != null && Damage.Health > 0f;

        /// <summary>Every enemy in the level.</summary>
        public static IEnumerable<EnemyAgent> All => StandIn.Engine.Live<EnemyAgent>();
    }

    public class EnemyAllocator
    {
        public static EnemyAllocator Current { get; } = new();

        public EnemyAgent SpawnEnemy(uint persistentID, AIG_CourseNode courseNode, AgentMode mode, Vector3 position, Quaternion rotation, EnemyGroup? group = null, int placementIndex = -1)
        {
            var block = EnemyDataBlock.GetBlock(persistentID) ?? throw new ArgumentException($"No enemy data block {persistentID}.");
            var go = new GameObject(block.name);
            go.transform.SetPositionAndRotation(position, rotation);
            var agent = go.AddComponent<EnemyAgent>();
            agent.EnemyDataID = persistentID;
            agent.CourseNode = courseNode;
            agent.AI = go.AddComponent<EnemyAI>();
            agent.AI.Mode = mode;
            agent.Damage = go.AddComponent<Dam_EnemyDamageBase>();
            agent.Damage.HealthMax = agent.Damage.Health = EnemyBalancingDataBlock.GetBlock(block.BalancingDataId)?.Health.HealthMax ?? 1f;
            agent.m_replicator = new EnemyReplicator(agent);
            agent.Damage.Owner = agent;
            agent.EnemyData = block;
            EnemyBody.Build(agent);
            return agent;
        }
    }

    public static class EnemyPrefabManager
    {
        private static readonly Dictionary<uint, GameObject> Prefabs = new();

        /// <summary>Only enemies with a prefab can be spawned; the game's start-up makes one for each enabled block.</summary>
        public static GameObject? GetEnemyPrefab(uint persistentID) => Prefabs.TryGetValue(persistentID, out var p) ? p : null;

        public static void AddPrefab(uint persistentID)
        {
            Prefabs[persistentID] = new GameObject($"EnemyPrefab {persistentID}");
            Object.DontDestroyOnLoad(Prefabs[persistentID]);
        }
    }
}
