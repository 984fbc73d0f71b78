// Stand-in for the game's enemy damage limbs: a collider on the enemy-damagable layer whose hits take the enemy's health.
using System.Runtime.CompilerServices;
using Enemies;
using UnityEngine;

public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageLimb(IntPtr pointer) : base(pointer) { }

    public Dam_EnemyDamageBase m_base { get; set; } = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
        => m_base.Health = Mathf.Max(0f, m_base.Health - dam);

    /// <summary>The enemy's body: one limb a metre up.</summary>
    public static void AddTo(EnemyAgent enemy)
    {
        var limb = new GameObject("Limb") { layer = LayerManager.LAYER_ENEMY_DAMAGABLE };
        limb.transform.SetParent(enemy.transform, false);
        limb.transform.localPosition = Vector3.up;
        limb.AddComponent<SphereCollider>();
        limb.AddComponent<Dam_EnemyDamageLimb>().m_base = enemy.Damage;
        enemy.Damage.Owner = enemy;
    }
}
