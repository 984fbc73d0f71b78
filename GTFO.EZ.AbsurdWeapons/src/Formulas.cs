using System;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Pure arithmetic behind the mod's gameplay numbers, kept free of game state.
/// Everything in here takes plain values and returns plain values.
/// </summary>
internal static class Formulas
{
    /// <summary>
    /// True when a hold of <paramref name="heldSeconds"/> reaches the charge
    /// needed for the maximum bonus, scaled by <paramref name="leeway"/>.
    /// </summary>
    internal static bool IsFullCharge(float heldSeconds, float fullChargeSeconds, float leeway) =>
        heldSeconds >= fullChargeSeconds * leeway;

    /// <summary>
    /// A swing starts when the previous burst is at least a swing old.
    /// </summary>
    internal static bool IsFirstHitOfSwing(float now, float lastBurstTime, float swingSeconds) =>
        now - lastBurstTime >= swingSeconds;

    /// <summary>
    /// Damage multiplier for a target <paramref name="distance"/> metres from
    /// the epicentre of a <paramref name="radius"/> metre blast. 1 at the
    /// epicentre, <paramref name="edgeFraction"/> at the rim and beyond.
    /// </summary>
    internal static float AreaFalloff(float distance, float radius, float edgeFraction)
    {
        // A zero or negative radius means full damage, and this also avoids dividing by zero.
        if (radius <= 0f) return 1f;
        var t = Math.Clamp(distance / radius, 0f, 1f);
        // With radius 10, edge 0.25 and distance 5: t = 0.5, so 1 − 0.75·0.5 = 0.625.
        return 1f + (edgeFraction - 1f) * t;
    }

    /// <summary>
    /// Damage for the strike <paramref name="index"/> steps along a chain from
    /// the first one (index 0).
    /// </summary>
    internal static float ChainStrikeDamage(float firstDamage, float falloff, int index) =>
        firstDamage * MathF.Pow(falloff, index);

    /// <summary>
    /// Extra damage the hammer deals for distance thrown beyond
    /// <paramref name="freeMeters"/>. Zero when nothing is spent or the bonus
    /// is switched off.
    /// </summary>
    internal static float SlamDamage(float unspentMeters, float damagePerMeter, float freeMeters)
    {
        // Spending exactly freeMeters gives 0. With unspent 12, free 4 and 5 per metre the result
        // is 40.
        if (damagePerMeter <= 0f || unspentMeters <= freeMeters) return 0f;
        return (unspentMeters - freeMeters) * damagePerMeter;
    }

    /// <summary>
    /// Index after <paramref name="current"/> cycling forwards (step +1) or
    /// backwards (step -1) through <paramref name="count"/> entries, wrapping
    /// at both ends. An index that is not currently in the list starts the
    /// cycle at the end being stepped towards.
    /// </summary>
    internal static int CycleIndex(int current, int step, int count)
    {
        // An empty list has no index to wrap to.
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // A stale index such as −1 goes to 0 when stepping forward and to count−1 otherwise, and a
        // step of 0 also gives count−1.
        if (current < 0 || current >= count) return step > 0 ? 0 : count - 1;
        // C# % keeps the sign of the dividend, and adding count makes the result positive. For
        // current 0, step −1, count 5: −1 → 4.
        return ((current + step) % count + count) % count;
    }

    /// <summary>
    /// What a pool's per-type spawn limit becomes once the configured headroom
    /// is added, never going below the original limit.
    /// </summary>
    internal static int EnlargedPoolLimit(int originalLimit, float multiplier) =>
        Math.Max(originalLimit, (int)Math.Ceiling(originalLimit * multiplier));

    /// <summary>
    /// Seconds between grenade light flickers at a given age: slow to start,
    /// quickening towards the end of the fuse. The interval shrinks from 0.5s
    /// to 0.06s, quadratically, as the grenade ages 0 to 1.
    /// </summary>
    internal static float GrenadeFlashInterval(float age, float fuseSeconds)
    {
        // A zero or negative fuse is treated as spent, which gives the fastest flicker of 0.06 s.
        var t = fuseSeconds > 0f ? Math.Clamp(age / fuseSeconds, 0f, 1f) : 1f;
        // At half the fuse: 0.5 − 0.44·0.25 = 0.39 s.
        return 0.5f - 0.44f * t * t;
    }

    /// <summary>
    /// Stealth bonus after a kill, capped at <paramref name="max"/>.
    /// </summary>
    internal static float StealthBonusAfterKill(float bonus, float perKill, float max) =>
        Math.Min(max, bonus + perKill);

    /// <summary>
    /// How long a timed <paramref name="value"/> lasts once the game is
    /// running at <paramref name="speed"/>. A speed that is not positive
    /// leaves the value as it is.
    /// </summary>
    internal static float ScaledTiming(float value, float speed)
    {
        // Written as !(speed > 0) so that NaN is caught too, which a speed <= 0 test would let
        // through.
        if (!(speed > 0f)) return value;
        return value / speed;
    }

    /// <summary>
    /// Metres a Shrink Beam cast up to <paramref name="distance"/> metres long
    /// can cover before something is in the way, where
    /// <paramref name="approach"/> is how far the ground or obstacle comes
    /// toward the beam over its length, scaled by the beam's
    /// <paramref name="height"/> above it. Only the distance bounds it when
    /// nothing is surfacing.
    /// </summary>
    internal static float ClearPathLength(float distance, float height,
                                          float approach, float radius,
                                          float margin)
    {
        // The margin is taken off both bounds, so the reach stops short of whatever ends it.
        var reach = distance - margin;
        // An approach near zero or negative means the ground is level or falling away, and
        // dividing by it would blow up.
        if (approach > 0.0001f)
        {
            // With height 2, radius 0.5, approach 0.1 and margin 0.2 the reach is 15 − 0.2 = 14.8
            // m, even if distance is 30.
            reach = Math.Min(reach, (height - radius) / approach - margin);
        }

        return reach;
    }
}
