using System;
using FX_EffectSystem;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// The Hand Grenade's blast: explosive sound, a light flash, and the game's own trip mine
/// explosion effect (its pool, or one built from the loaded asset). If no effect is available,
/// only the sound and the flash remain.
/// </summary>
internal static class Explosion
{
    private const string TripMineExplosion = "Assets/AssetPrefabs/FX_Effects/FX_Tripmine.prefab";

    private static FX_Pool pool;
    private static bool effectFailed;
    private static bool effectLogged;

    internal static void Show(Vector3 position)
    {
        CellSound.Post(AK.EVENTS.FRAGGRENADEEXPLODE, position);
        BurstFlash.Spawn(position + Vector3.up * 0.3f, new Color(1f, 0.55f, 0.2f), range: 10f, intensity: 10f, seconds: 0.35f);
        // After one failure the effect is never tried again; only the sound and flash play.
        if (effectFailed)
            return;
        try
        {
            // The mine explosion pool is used first; the loaded asset is only the fallback.
            if (pool == null)
                pool = MineDeployerInstance_Detonate_Explosive.s_explosionPool;
            if (pool == null)
            {
                var asset = AssetShards.AssetShardManager.GetLoadedAsset<GameObject>(TripMineExplosion, false);
                if (asset != null)
                    pool = FX_Manager.GetEffectPool(asset);
            }
            // The chosen effect is logged once per session.
            if (!effectLogged)
            {
                effectLogged = true;
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems grenade explosion effect: " +
                                      $"{(pool != null ? "trip mine explosion" : "none loaded (flash only)")}.");
            }
            pool?.AquireEffect()?.Play(null, position, Quaternion.identity);
        }
        catch (Exception e)
        {
            effectFailed = true;
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems grenade explosion effect unavailable: {e.Message}");
        }
    }

    /// <summary>A grenade's blast: the frag's is the one above; the plasma's is the same sound with a flash in its own colour.</summary>
    internal static void Show(Vector3 position, GrenadeKind kind)
    {
        if (kind == GrenadeKind.Frag)
        {
            Show(position);
            return;
        }
        CellSound.Post(AK.EVENTS.FRAGGRENADEEXPLODE, position);
        BurstFlash.Spawn(position + Vector3.up * 0.3f, HaloGrenade.FlashColor(kind), range: 10f, intensity: 10f, seconds: 0.35f);
    }
}

/// <summary>
/// A line-of-sight damage burst. Per enemy, the limb whose collider comes closest to the center
/// takes the hit, unless the world blocks the line to it.
/// </summary>
internal static class AreaDamage
{
    /// <summary>Damages enemies in the radius with falloff, then weak locks (LockDamage).</summary>
    internal static void Apply(Vector3 center, float radius, float damage, float edgeDamageFraction,
        float staggerMulti, Agents.Agent source, uint gearCategoryId)
    {
        var hits = new System.Collections.Generic.Dictionary<IntPtr,
            (Dam_EnemyDamageLimb Limb, Vector3 Point, float Distance)>();
        foreach (var collider in Physics.OverlapSphere(center, radius, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            var limb = collider.GetComponent<Dam_EnemyDamageLimb>();
            var agent = limb?.m_base?.Owner;
            if (limb == null || agent == null || !agent.Alive)
                continue;
            var point = collider.ClosestPoint(center);
            var distance = Vector3.Distance(center, point);
            // Only each enemy's closest limb is kept, so an enemy with many colliders is hit once.
            if (!hits.TryGetValue(agent.Pointer, out var found) || found.Distance > distance)
                hits[agent.Pointer] = (limb, point, distance);
        }
        // The line-of-sight check starts slightly above the center so it is not blocked by the
        // floor the grenade rests on.
        var origin = center + Vector3.up * 0.2f;
        foreach (var hit in hits.Values)
        {
            // Enemies with world geometry between them and the blast take no damage.
            if (Physics.Linecast(origin, hit.Point, LayerManager.MASK_WORLD))
                continue;
            var falloff = Formulas.AreaFalloff(hit.Distance, radius, edgeDamageFraction);
            // A point right at the center has no direction, so it falls back to straight up.
            var direction = (hit.Point - center).sqrMagnitude > 0.0001f
                ? (hit.Point - center).normalized
                : Vector3.up;
            hit.Limb.BulletDamage(damage * falloff, source, hit.Point, direction, -direction,
                false, staggerMulti, 1f, gearCategoryId);
        }
        LockDamage.Radius(center, radius, damage, source);
    }

    /// <summary>
    /// Halo's blast: full damage out to <paramref name="innerRadius"/>, falling linearly to <paramref name="edgeShare"/>
    /// of it at <paramref name="outerRadius"/>, none beyond; per enemy its closest limb in sight; then weak locks.
    /// </summary>
    internal static void Apply(Vector3 at, float innerRadius, float outerRadius, float damage, float edgeShare,
        float stagger, Agents.Agent source, uint gearId)
    {
        var hits = new System.Collections.Generic.Dictionary<IntPtr, (Dam_EnemyDamageLimb Limb, Vector3 Point, float Distance)>();
        foreach (var collider in Physics.OverlapSphere(at, outerRadius, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            var limb = collider.GetComponent<Dam_EnemyDamageLimb>();
            var agent = limb?.m_base?.Owner;
            if (limb == null || agent == null || !agent.Alive)
                continue;
            var point = collider.ClosestPoint(at);
            var distance = Vector3.Distance(at, point);
            if (!hits.TryGetValue(agent.Pointer, out var found) || found.Distance > distance)
                hits[agent.Pointer] = (limb, point, distance);
        }
        var origin = at + Vector3.up * 0.2f;
        foreach (var hit in hits.Values)
        {
            if (Physics.Linecast(origin, hit.Point, LayerManager.MASK_WORLD))
                continue;
            var share = hit.Distance <= innerRadius ? 1f
                : Mathf.Lerp(1f, edgeShare, (hit.Distance - innerRadius) / Mathf.Max(0.0001f, outerRadius - innerRadius));
            var direction = (hit.Point - at).sqrMagnitude > 0.0001f ? (hit.Point - at).normalized : Vector3.up;
            hit.Limb.BulletDamage(damage * share, source, hit.Point, direction, -direction, false, stagger, 1f, gearId);
        }
        LockDamage.Radius(at, outerRadius, damage, source);
    }
}

/// <summary>
/// Area damage to weak locks (LevelGeneration.LG_WeakLockDamage): no reaction, full damage
/// inside the blast unless the world is in the way.
/// </summary>
internal static class LockDamage
{
    internal static void Radius(Vector3 center, float radius, float damage, Agents.Agent source)
    {
        // Search every layer, triggers included.
        var seen = new System.Collections.Generic.HashSet<IntPtr>();
        // Searching all layers and triggers is needed because lock colliders are not on the enemy
        // layer.
        foreach (var collider in Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Collide))
        {
            var damageReceiver = collider.GetComponentInParent<LevelGeneration.LG_WeakLockDamage>();
            // A lock with several colliders is damaged only once.
            if (damageReceiver == null || !seen.Add(damageReceiver.Pointer))
                continue;
            var point = collider.ClosestPoint(center);
            var offset = point - center;
            // Locks within 0.5 m skip the check, and the ray stops 0.4 m short so it does not hit
            // the lock's own mount.
            if (offset.magnitude > 0.5f && Physics.Raycast(center, offset.normalized, offset.magnitude - 0.4f,
                    LayerManager.MASK_WORLD))
                continue;
            var direction = offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector3.forward;
            try { damageReceiver.BulletDamage(damage, source, point, direction, -direction, false, 1f, 1f, 0u); }
            catch (Exception e) { Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems lock damage failed: {e.Message}"); }
        }
    }
}
