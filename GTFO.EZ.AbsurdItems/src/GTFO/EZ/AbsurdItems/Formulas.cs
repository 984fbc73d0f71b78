using System;

namespace GTFO.EZ.AbsurdItems;

/// <summary>Pure numbers behind Absurd Items - names, fall-offs and the fuse's blinking. No game state in here.</summary>
internal static class Formulas
{
    // The mod's items carry a " (!)" mark after their name.
    internal static string DisplayName(string name) => name + " (!)";

    /// <summary>
    /// The explosion's damage as a multiplier of the blast's full Damage: the edge fraction
    /// at the epicentre, linear down to 1.0 at the rim.
    /// </summary>
    internal static float AreaFalloff(float distance, float radius, float edgeFraction)
    {
        // A zero or negative radius gives full damage rather than dividing by zero.
        if (radius <= 0f) return 1f;
        var t = Math.Clamp(distance / radius, 0f, 1f);
        // With edge fraction 2 and radius 10, a hit at distance 5 gets 1 + 1 * 0.5 = 1.5.
        return 1f + (edgeFraction - 1f) * t; // edge fraction at the epicentre down to 1.0 at the rim
    }

    /// <summary>The Hand Grenade's light interval after <paramref name="age"/> seconds of a fuse: 0.50 down to 0.06.</summary>
    internal static float GrenadeFlashInterval(float age, float fuseSeconds)
    {
        // A zero fuse counts as fully burnt, giving the fastest interval.
        var t = fuseSeconds > 0f ? Math.Clamp(age / fuseSeconds, 0f, 1f) : 1f;
        // Quadratic in t, so blinking speeds up slowly at first and sharply near the end.
        return 0.5f + (0.06f - 0.5f) * t * t;
    }

    /// <summary>
    /// How many grenades a pickup holds, from min to max: a fixed hash of the level's seed, so every client counts the
    /// same. A max below the min gives the min.
    /// </summary>
    internal static int GrenadePickupCount(int seed, int min, int max)
    {
        if (max <= min) return min;
        uint h = unchecked((uint)seed * 0x9E3779B1u);
        h ^= h >> 15;
        return min + (int)(h % (uint)(max - min + 1));
    }
}
