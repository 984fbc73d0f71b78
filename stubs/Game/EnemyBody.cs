// Stand-in for the game's enemy body and AI parts: a damageable limb (a collider on the enemy layer), locomotion states,
// navigation that keeps its destination, behaviour and detection. Nothing walks; the states and targets are held.
using System.Runtime.CompilerServices;
using Agents;
using UnityEngine;

/// <summary>A hit box of an enemy: its own health, and the damage it takes passed to the enemy's.</summary>
public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageLimb(IntPtr pointer) : base(pointer) { }

    public Enemies.Dam_EnemyDamageBase m_base { get; set; } = null!;
    public float m_health { get; set; } = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0)
    {
        m_health = Mathf.Max(0f, m_health - dam);
        m_base.BulletDamage(dam, sourceAgent, position, direction, normal, allowDirectionalBonus, staggerMulti, precisionMulti, gearCategoryId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti = 1f, float precisionMulti = 1f)
    {
        m_health = Mathf.Max(0f, m_health - dam);
        m_base.Hits.Add((dam, sourceAgent, position));
        m_base.Health = Mathf.Max(0f, m_base.Health - dam);
    }
}

namespace Enemies
{
    public enum ES_StateEnum { None, StandStill, PathMove, Hibernate, HibernateWakeUp, Hitreact, StrikerAttack, Dead }

    public enum EnemyMoveSpeed { Walk, Run }

    public class ES_Base : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public EnemyMoveSpeed MoveSpeed { get; private set; }
        public void SetMoveSpeed(EnemyMoveSpeed speed) => MoveSpeed = speed;
    }

    public class ES_PathMove : ES_Base { }

    public class EnemyLocomotion
    {
        public float m_maxMovementSpeed { get; set; } = 4f;
        public ES_Base PathMove { get; } = new ES_PathMove();
        public ES_StateEnum CurrentStateEnum { get; private set; } = ES_StateEnum.StandStill;
        public void ChangeState(ES_StateEnum state) => CurrentStateEnum = state;
    }

    public interface INavigation
    {
        bool isStopped { get; set; }
        Vector3 destination { get; }
        bool SetDestination(Vector3 target);
    }

    public class EnemyNavigation : INavigation
    {
        public bool isStopped { get; set; } = true;
        public Vector3 destination { get; private set; }
        public bool SetDestination(Vector3 target) { destination = target; return true; }
    }

    /// <summary>Each frame the behaviour updates its state: an enemy that has a target, and is awake, attacks.</summary>
    public class EnemyBehaviour : MonoBehaviour
    {
        public EnemyBehaviour(IntPtr pointer) : base(pointer) { }
        public EnemyAI m_ai { get; set; } = null!;
        private void Update() => UpdateState();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateState()
        {
            if (m_ai.Target != null && m_ai.Mode != AgentMode.Hibernate) m_ai.Mode = AgentMode.Agressive;
        }
    }

    public class EnemyDetection : MonoBehaviour
    {
        public EnemyDetection(IntPtr pointer) : base(pointer) { }
        public EnemyAI m_ai { get; set; } = null!;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsTargetValid(AgentTarget agentTarget) => agentTarget?.m_agent != null && agentTarget.m_agent.Alive;
    }

    /// <summary>What a spawned enemy gets besides its health: one limb at its chest, locomotion, navigation, behaviour and detection.</summary>
    public static class EnemyBody
    {
        private static ushort _nextId;

        public static void Build(EnemyAgent agent)
        {
            agent.GlobalID = ++_nextId;
            // The chest limb, which is also where shots aim.
            var limbObject = new GameObject("AimTarget") { layer = LayerManager.LAYER_ENEMY_DAMAGABLE };
            limbObject.transform.SetParent(agent.transform, false);
            limbObject.transform.localPosition = Vector3.up;
            limbObject.AddComponent<SphereCollider>().radius = 0.5f;
            var limb = limbObject.AddComponent<Dam_EnemyDamageLimb>();
            limb.m_base = agent.Damage;
            agent.Damage.DamageLimbs = new[] { limb };
            agent.Locomotion = new EnemyLocomotion();
            agent.AI.m_enemyAgent = agent;
            agent.AI.m_navMeshAgent = new EnemyNavigation();
            agent.gameObject.AddComponent<EnemyBehaviour>().m_ai = agent.AI;
            agent.gameObject.AddComponent<EnemyDetection>().m_ai = agent.AI;
        }
    }
}
