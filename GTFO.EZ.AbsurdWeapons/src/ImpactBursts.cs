using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Enemies;
using GTFO.API;
using HarmonyLib;
using Gear;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// One named area burst a melee weapon can release.
///
/// Mjolnir's thunderclap and the Warhammer's shockwave are the same sphere of
/// damage; what differs is a handful of fields, with the knockback fields
/// defaulting to zero.
/// </summary>
internal sealed record ImpactBurst(byte Id, uint WeaponId, bool ChargedOnly,
    bool SparesStruckEnemy, float Radius, float Damage, float EdgeDamageFraction,
    float StaggerMulti, Color FlashColor, float FlashRange, float FlashIntensity,
    float FlashSeconds)
{
    /// <summary>Metres the struck enemy slides on a light swing.</summary>
    internal float KnockStruckLight { get; init; }
    /// <summary>Metres the struck enemy slides on a charged strike.</summary>
    internal float KnockStruckCharged { get; init; }
    /// <summary>Metres everyone else in the radius slides. Zero leaves them standing.</summary>
    internal float KnockArea { get; init; }
    /// <summary>Wall-slam damage per metre of slide left unspent.</summary>
    internal float SlamDamagePerMeter { get; init; }

    /// <summary>Mjolnir's thunderclap.</summary>
    internal static ImpactBurst Thunderclap = null!;
    /// <summary>The Warhammer's shockwave.</summary>
    internal static ImpactBurst Shockwave = null!;

    internal static void Bind(ConfigFile config)
    {
        var clapRadius = config.Bind("Mjolnir", "ThunderclapRadius", 5f,
            "Metres the thunderclap reaches.");
        var clapDamage = config.Bind("Mjolnir", "ThunderclapDamage", 8f,
            "Damage at the thunderclap's center.");
        var clapEdge = config.Bind("Mjolnir", "ThunderclapEdgeFraction", 0.4f,
            "Share of damage left at the thunderclap's edge.");
        var clapStagger = config.Bind("Mjolnir", "ThunderclapStagger", 3f,
            "Thunderclap stagger multiplier.");
        // Burst ids 1 and 2 must match ForId, because peers resolve a received burst by id alone.
        Thunderclap = new ImpactBurst(1, 1003u, ChargedOnly: false, SparesStruckEnemy: true,
            Radius: clapRadius.Value, Damage: clapDamage.Value, EdgeDamageFraction: clapEdge.Value,
            StaggerMulti: clapStagger.Value, FlashColor: new Color(0.45f, 0.75f, 1f), FlashRange: 7f,
            FlashIntensity: 6f, FlashSeconds: 0.25f);

        var hitRadius = config.Bind("Warhammer", "ShockwaveRadius", 6f,
            "Metres the shockwave reaches.");
        var hitStagger = config.Bind("Warhammer", "ShockwaveStagger", 100f,
            "Shockwave stagger multiplier.");
        var shotLight = config.Bind("Warhammer", "ShockwaveKnockStruckLight", 4f,
            "Metres the struck enemy slides on a light hit.");
        var shotCharged = config.Bind("Warhammer", "ShockwaveKnockStruckCharged", 12f,
            "Metres the struck enemy slides on a charged hit.");
        var blast = config.Bind("Warhammer", "ShockwaveKnockArea", 6f,
            "Metres everyone else in the shockwave slides.");
        var slam = config.Bind("Warhammer", "ShockwaveSlamDamagePerMeter", 5f,
            "Wall-slam damage per metre of unspent slide.");
        Shockwave = new ImpactBurst(2, 1005u, ChargedOnly: false, SparesStruckEnemy: false,
            Radius: hitRadius.Value, Damage: 1f, EdgeDamageFraction: 1f,
            StaggerMulti: hitStagger.Value, FlashColor: new Color(1f, 0.82f, 0.6f), FlashRange: 9f,
            FlashIntensity: 8f, FlashSeconds: 0.35f)
        {
            KnockStruckLight = shotLight.Value,
            KnockStruckCharged = shotCharged.Value,
            KnockArea = blast.Value,
            SlamDamagePerMeter = slam.Value,
        };
    }

    /// <summary>Which burst a weapon raises, if either.</summary>
    internal static ImpactBurst? ForWeapon(uint id) =>
        id == Thunderclap.WeaponId ? Thunderclap
        : id == Shockwave.WeaponId ? Shockwave
        : null;

    /// <summary>Which burst a broadcast burst id names.</summary>
    internal static ImpactBurst? ForId(byte id) => id switch
    {
        1 => Thunderclap,
        2 => Shockwave,
        _ => null,
    };
}

/// <summary>
/// Releases a melee weapon's burst as an area hit: damage to everything in the
/// radius, a knock for each struck enemy when the burst has one, a local flash,
/// and a broadcast so every peer flashes at the same point.
/// </summary>
[HarmonyPatch]
internal static class ImpactBursts
{
    /// <summary>
    /// Every peer must register this exact name, or broadcasts are not received.
    /// </summary>
    private const string BurstEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.ImpactBurst";

    private static float lastBurstTime = -10f;

    /// <summary>When the last burst was released.</summary>
    internal static float LastBurstTime => lastBurstTime;

    /// <summary>One burst, over the network: what it is and where it landed.</summary>
    private readonly struct BurstMessage
    {
        /// <summary>
        /// A single byte id plus a raw position keeps the network message small. Only ForId gives
        /// the id meaning.
        /// </summary>
        public readonly byte Burst;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public BurstMessage(byte burst, Vector3 position)
        {
            Burst = burst; X = position.x; Y = position.y; Z = position.z;
        }
    }

    private const float SwingSeconds = 0.3f;

    /// <summary>
    /// Registers the burst event: a received burst flashes where it landed.
    /// </summary>
    internal static void Init()
    {
        RemoteEvents.Register<BurstMessage>(BurstEvent, (_, message) =>
        {
            // A burst id this build cannot name flashes nothing.
            if (ImpactBurst.ForId(message.Burst) is { } burst)
                BurstFlash.Spawn(burst, new Vector3(message.X, message.Y, message.Z));
        });
    }

    /// <summary>
    /// Releases a burst's damage from a point: the cascade, each body's knock,
    /// then the flash and the broadcast. Mjolnir's thunderclap and the
    /// Warhammer's shockwave both end here - they differ only in the burst.
    /// </summary>
    internal static void Release(ImpactBurst burst, PlayerAgent owner, Vector3 center,
        uint gearCategoryId, EnemyAgent? spared = null)
    {
        // The time is recorded before damage is applied, so it is set even if anything below
        // throws.
        lastBurstTime = Time.time;
        var struck = AreaDamage.Apply(center, burst.Radius, burst.Damage, burst.EdgeDamageFraction,
            burst.StaggerMulti, owner.Cast<Agents.Agent>(), spared, gearCategoryId);
        // Only bursts with a positive area knock push enemies, so the thunderclap's zero default
        // skips this.
        if (burst.KnockArea > 0f)
            foreach (var enemy in struck)
                Knockback.Push(enemy, enemy.Position - center, burst.KnockArea,
                    burst.SlamDamagePerMeter, owner, gearCategoryId);

        BurstFlash.Spawn(burst, center);
        NetworkAPI.InvokeEvent(BurstEvent, new BurstMessage(burst.Id, center));
    }

    /// <summary>
    /// A landed hit of a melee weapon with a burst (a charged one, where the burst is charged
    /// only) releases the burst at the hit, once per swing, and knocks the struck enemy by the
    /// light or charged distance.
    /// </summary>
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.DoAttackDamage))]
    [HarmonyPostfix]
    private static void AfterAttackDamage(MeleeWeaponFirstPerson __instance, MeleeWeaponDamageData data, bool isPush)
    {
        try
        {
            uint id = __instance.MeleeArchetypeData?.persistentID ?? 0;
            if (isPush || data == null || ImpactBurst.ForWeapon(id) is not { } burst) return;
            PlayerAgent owner = __instance.Owner;
            if (owner == null || !owner.IsLocallyOwned) return;
            bool charged = IsChargedAttack(__instance.CurrentStateName);
            if (burst.ChargedOnly && !charged) return;
            if (!Formulas.IsFirstHitOfSwing(Time.time, lastBurstTime, SwingSeconds)) return;

            EnemyAgent? struck = data.damageGO != null ? data.damageGO.GetComponentInParent<EnemyAgent>() : null;
            Release(burst, owner, data.hitPos, id, burst.SparesStruckEnemy ? struck : null);
            if (struck != null)
                Knockback.Push(struck, struck.Position - owner.Position,
                    charged ? burst.KnockStruckCharged : burst.KnockStruckLight, burst.SlamDamagePerMeter, owner, id);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons impact burst failed: {e}");
        }
    }

    /// <summary>Whether the swing's state is a charged release or a charged hit.</summary>
    internal static bool IsChargedAttack(Gear.eMeleeWeaponState state) =>
        state == Gear.eMeleeWeaponState.AttackChargeReleaseLeft
        || state is Gear.eMeleeWeaponState.AttackChargeReleaseRight or Gear.eMeleeWeaponState.AttackChargeHitLeft
            or Gear.eMeleeWeaponState.AttackChargeHitRight;

}

/// <summary>
/// The sphere of damage a burst rests on: every limb in the radius, closest point
/// each, blocked when the ground does not see it.
/// </summary>
internal static class AreaDamage
{
    /// <summary>
    /// Damage everything in the radius and return the enemies struck.
    /// One line of sight per body - the one to its nearest limb.
    /// </summary>
    internal static List<EnemyAgent> Apply(Vector3 center, float radius, float damage, float edgeDamageFraction,
        float staggerMulti, Agents.Agent? source, EnemyAgent? spared, uint gearCategoryId)
    {
        var struck = new List<EnemyAgent>();
        // The nearest limb of each enemy in the sphere.
        var limbs = new Dictionary<IntPtr, (Dam_EnemyDamageLimb Limb, Vector3 Point, float Distance)>();

        // An enemy usually has several limb colliders, so hits are folded to its nearest one and
        // it is damaged once.
        foreach (var collider in Physics.OverlapSphere(center, radius, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            var limb = collider.GetComponent<Dam_EnemyDamageLimb>();
            var enemy = limb?.m_base?.Owner;
            if (limb == null || enemy == null || !enemy.Alive)
                continue;
            if (spared != null && enemy.Pointer == spared.Pointer)
                continue;

            var point = collider.ClosestPoint(center);
            var distance = Vector3.Distance(center, point);
            // Keeps the closer limb, so the falloff uses each enemy's nearest point to the center.
            if (!limbs.TryGetValue(enemy.Pointer, out var kept) || kept.Distance > distance)
                limbs[enemy.Pointer] = (limb, point, distance);
        }

        // Line of sight is taken from just above the center, so the surface the
        // burst landed on does not block it.
        var ground = Physics.Raycast(center, Vector3.up, out var up, 0.25f, LayerManager.MASK_WORLD)
            ? Mathf.Max(0f, up.distance - 0.05f) : 0.2f;
        var flashPoint = center + Vector3.up * ground;
        foreach (var (limb, point, distance) in limbs.Values)
        {
            // An enemy whose nearest limb is blocked by world geometry takes nothing, even if
            // another limb is in view.
            if (Physics.Linecast(flashPoint, point, LayerManager.MASK_WORLD))
                continue;

            var falloff = Formulas.AreaFalloff(distance, radius, edgeDamageFraction);
            // A limb point at the center has no direction, so straight up is used to avoid
            // normalizing a zero vector.
            var direction = (point - center).sqrMagnitude > 0.0001f ? (point - center).normalized : Vector3.up;
            limb.BulletDamage(damage * falloff, source, point, direction, -direction, false,
                staggerMulti, 1f, gearCategoryId);

            // The same enemy is never added twice, because limbs holds one entry per enemy.
            var owner = limb.m_base?.Owner;
            if (owner != null)
                struck.Add(owner);
        }

        // Locks in the same sphere take the damage too.
        LockDamage.Radius(center, radius, damage, source);
        return struck;
    }
}
