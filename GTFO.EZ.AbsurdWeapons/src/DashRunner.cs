using Agents;
using Enemies;
using Gear;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Moves the local player through a katana dash, one step per frame, and releases the held
/// swing when the dash meets an enemy or a wall or has run its full distance. If the swing
/// can't be released, a cut around the player deals its damage instead.
/// </summary>
internal sealed class DashRunner : MonoBehaviour
{
    private const float WallProbeRadius = 0.3f;
    private const float WallSkin = 0.15f;

    private static PlayerAgent? player;
    private static MeleeWeaponFirstPerson? weapon;
    private static eMeleeWeaponState releaseState;
    private static Vector3 direction;
    private static float left;
    private static float damage;
    private static uint gearCategoryId;
    private static Vector3 startPosition;

    public DashRunner(IntPtr ptr)
        : base(ptr)
    {
    }

    /// <summary>Whether a dash is under way.</summary>
    internal static bool Active => player != null;

    /// <summary>Begin a dash for the given player, holding the katana's release state.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void Start(PlayerAgent owner, MeleeWeaponFirstPerson katana, eMeleeWeaponState release,
        Vector3 dir, float slashDamage, uint categoryId)
    {
        player = owner;
        weapon = katana;
        releaseState = release;
        direction = dir;
        left = KatanaDash.Seconds!.Value;
        damage = slashDamage;
        gearCategoryId = categoryId;
        startPosition = owner.Position;
    }

    private void Update()
    {
        if (player == null)
        {
            return;
        }

        try
        {
            if (!player.Alive)
            {
                Finish("you died");
                return;
            }

            // Guards the division below; the setting is re-read every frame, so changing it
            // mid-dash takes effect here.
            if (KatanaDash.Seconds!.Value <= 0f)
            {
                Finish("DashSeconds is 0");
                return;
            }

            // The last step is clipped to the time left, so the dash covers exactly Distance when
            // nothing stops it.
            float step = Mathf.Min(Time.deltaTime, left);
            left -= step;

            Vector3 from = player.Position;
            // Speed times step: the defaults give 10 / 0.6 ≈ 16.7 m/s, about 0.28 m in a 1/60 s
            // frame.
            float reach = KatanaDash.Distance!.Value / KatanaDash.Seconds.Value * step;

            // A live enemy ahead within this step's reach.
            RaycastHit enemyHit;
            bool hitEnemy = false;
            if (Physics.SphereCast(from + Vector3.up, KatanaDash.SlashRadius!.Value, direction, out enemyHit, reach,
                LayerManager.MASK_ENEMY_DAMAGABLE))
            {
                EnemyAgent? struck = enemyHit.collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
                hitEnemy = struck is not null && struck.Alive;
            }

            if (hitEnemy)
            {
                // Move only as far as the enemy, not the whole step.
                reach = enemyHit.distance;
            }

            // Otherwise a wall ahead: stop just short of it.
            RaycastHit wallHit = default;
            // Walls are probed only when no enemy was hit, reaching WallSkin beyond the step; a
            // wall 0.4 m ahead yields a move of 0.25 m.
            bool hitWall = !hitEnemy && Physics.SphereCast(from + Vector3.up, WallProbeRadius, direction, out wallHit,
                reach + WallSkin, LayerManager.MASK_WORLD);
            if (hitWall)
            {
                // A wall already within the skin gives zero, never a backward move.
                reach = Mathf.Max(0f, wallHit.distance - WallSkin);
            }

            player.PlayerCharacterController?.Move(direction * reach);

            // The overlap check also catches enemies the cast misses, such as ones the sphere
            // already overlaps where it starts.
            if (hitEnemy || EnemyTouching(from))
            {
                Finish("an enemy");
            }
            else if (hitWall)
            {
                Finish("a wall");
            }
            else if (left <= 0f)
            {
                Finish("its full distance");
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Katana dash step failed: {e.Message}");
            // Any failure ends the dash instead of retrying every frame.
            Finish("an error");
        }
    }

    /// <summary>End the dash and release the held swing, or cut instead if that fails.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void Finish(string contact)
    {
        PlayerAgent? owner = player;
        MeleeWeaponFirstPerson? katana = weapon;
        // Cleared before the release so a nested Finish returns at once and the prefix no longer
        // sees a dash.
        player = null;
        weapon = null;

        if (owner == null)
        {
            return;
        }

        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Katana dash: contact with {contact} after {Vector3.Distance(startPosition, owner.Position):0.0} m - swing released.");

        try
        {
            // The flag covers only this call; the finally clears it even when ChangeState throws.
            KatanaDash.Releasing = true;
            katana?.ChangeState(releaseState);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons Katana couldn't release its held swing ({e.Message}) - cutting instead.");
            // The cut needs a living player; a dash ended by death releases nothing in its place.
            if (owner.Alive)
            {
                FallbackCut(owner);
            }
        }
        finally
        {
            KatanaDash.Releasing = false;
        }
    }

    /// <summary>Whether a live enemy lies along the path covered this step.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static bool EnemyTouching(Vector3 from)
    {
        Vector3 to = player!.Position + Vector3.up;
        foreach (Collider hit in Physics.OverlapCapsule(from + Vector3.up, to, KatanaDash.SlashRadius!.Value,
            LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            EnemyAgent? enemy = hit.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (enemy is not null && enemy.Alive)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Deal the swing's damage once to every live enemy around the player.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void FallbackCut(PlayerAgent owner)
    {
        Vector3 centre = owner.Position + Vector3.up;
        // Keyed by native pointer, so an enemy with several limbs in range is struck once.
        HashSet<nint> struck = new();

        // Slightly wider than contact: 1.2 + 0.5 = 1.7 m at the defaults.
        foreach (Collider hit in Physics.OverlapSphere(centre, KatanaDash.SlashRadius!.Value + 0.5f,
            LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            Dam_EnemyDamageLimb? limb = hit.GetComponent<Dam_EnemyDamageLimb>();
            EnemyAgent? enemy = limb?.m_base?.Owner;
            if (limb == null || enemy == null || !enemy.Alive || !struck.Add(enemy.Pointer))
            {
                continue;
            }

            // direction still holds the last dash direction, since Finish leaves it set.
            limb.BulletDamage(damage, owner.Cast<Agent>(), hit.ClosestPoint(centre), direction, -direction,
                false, KatanaDash.SlashStagger!.Value, 1f, gearCategoryId);
        }
    }
}
