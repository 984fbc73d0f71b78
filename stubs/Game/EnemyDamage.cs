// Stand-in for the game's enemy limbs, detection, targets and sync state: a limb is a collider on the enemy that passes damage to its health.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using UnityEngine;

/// <summary>A hit box of an enemy: its own health, and the damage it takes passed to the enemy's.</summary>
public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageLimb(IntPtr pointer) : base(pointer) { }

    public Dam_EnemyDamageBase m_base { get; set; } = null!;
    public float m_health { get; set; } = 100f;

    /// <summary>The enemy's body: a sphere a metre up on the enemy layer, which is also where shots aim.</summary>
    public static void AddTo(EnemyAgent agent)
    {
        var body = new GameObject("AimTarget") { layer = LayerManager.LAYER_ENEMY_DAMAGABLE };
        body.transform.SetParent(agent.transform, false);
        body.transform.localPosition = Vector3.up;
        body.AddComponent<SphereCollider>().radius = 0.5f;
        body.AddComponent<Dam_EnemyDamageLimb>().m_base = agent.Damage;
        agent.Damage.Owner = agent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0)
    {
        m_health = Mathf.Max(0f, m_health - dam);
        m_base.BulletDamage(dam, sourceAgent, position, direction, normal, allowDirectionalBonus, staggerMulti, precisionMulti, gearCategoryId);
    }
}

public enum ProjectileType { TargetingSmall, TargetingMedium, TargetingLarge, Seeker }

namespace Agents
{
    public class AgentTarget : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Agent? m_agent { get; set; }
    }
}

namespace Enemies
{
    public class EnemyDetection : MonoBehaviour
    {
        public EnemyDetection(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsTargetValid(AgentTarget agentTarget) => agentTarget.m_agent != null && agentTarget.m_agent.Alive;
    }

    public partial class EnemyAgent
    {
        public Vector3 Position => transform.position;
        /// <summary>Where shots aim: the middle of the body.</summary>
        public Transform AimTarget => transform.Find("AimTarget") ?? transform;
        public EnemyLocomotion Locomotion { get; set; } = new();
    }

    public class EnemyLocomotion
    {
        public float m_maxMovementSpeed { get; set; } = 4f;
    }

    public partial class EnemyAI
    {
        public void NavmeshAgentWarp(Vector3 position) => transform.position = position;
    }

    public partial class Dam_EnemyDamageBase
    {
        public EnemyAgent Owner { get; set; } = null!;
        /// <summary>Every hit the enemy took: damage, source, where.</summary>
        public List<(float Damage, Agent? Source, Vector3 Position)> Hits { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0)
        {
            Hits.Add((dam, sourceAgent, position));
            Health = Mathf.Max(0f, Health - dam);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExplosionDamage(float dam, Vector3 sourcePos, Vector3 force, uint gearCategoryId = 0)
        {
            Hits.Add((dam, null, sourcePos));
            Health = Mathf.Max(0f, Health - dam);
        }
    }

    /// <summary>An enemy as the network names it: its pointer.</summary>
    public struct pEnemyAgent
    {
        public long pointer;
        public void Set(EnemyAgent agent) => pointer = (long)agent.Pointer;
        public bool TryGet(out EnemyAgent? agent)
        {
            var p = pointer;
            agent = EnemyAgent.All.FirstOrDefault(e => (long)e.Pointer == p);
            return agent != null;
        }
    }
}

namespace Feedback
{
    public class FeedbackPlayer : MonoBehaviour
    {
        public FeedbackPlayer(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPlay() { }
    }
}

namespace Localization
{
    public class LocalizedText : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public uint Id { get; set; }
        public string UntranslatedText { get; set; } = "";
        public override string ToString() => UntranslatedText;
    }
}
