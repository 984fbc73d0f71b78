// Stand-in for the game's weak locks (padlocks on doors and boxes): a lock holds health and breaks at zero.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration
{
    public class LG_WeakLockDamage : MonoBehaviour
    {
        public LG_WeakLockDamage(IntPtr pointer) : base(pointer) { }

        public float HealthMax { get; set; } = 10f;
        public float Health { get; set; } = 10f;
        public bool IsBroken => Health <= 0f;
        public GameObject? m_lock { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BulletDamage(float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0)
            => Health = Mathf.Max(0f, Health - dam);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MeleeDamage(float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti = 1f, float precisionMulti = 1f, float environmentMulti = 1f, float backstabberMulti = 1f, float sleeperMulti = 1f, bool skipLimbDestruction = false, int damageNoiseLevel = 0, uint gearCategoryId = 0)
            => Health = Mathf.Max(0f, Health - dam);
    }
}
