// Stand-in for the game's enemy damage, targets and sync state: every hit the enemy's health takes is kept.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using UnityEngine;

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
    public partial class EnemyAgent
    {
        public Vector3 Position => transform.position;
        /// <summary>Where shots aim: the middle of the body.</summary>
        public Transform AimTarget => transform.Find("AimTarget") ?? transform;
    }

    public partial class Dam_EnemyDamageBase
    {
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
