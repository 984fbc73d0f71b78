using System.Numerics;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// The grenades' flight, bounce, fuses and blast radii, after Halo 3's, in metres and seconds. Pure numbers on
/// System.Numerics vectors, so every copy of a throw plays out the same.
/// </summary>
internal static class HaloGrenades
{
    /// <summary>One Halo world unit in metres (10 feet).</summary>
    internal const float WorldUnit = 3.048f;

    /// <summary>Full damage out to Halo 3's 0.5 world units (1.5 m).</summary>
    internal const float BlastInnerRadius = 0.5f * WorldUnit;

    /// <summary>Down to the edge share at 1.75 world units (5.3 m), nothing beyond.</summary>
    internal const float BlastOuterRadius = 1.75f * WorldUnit;

    /// <summary>Throw speed along the view, in m/s.</summary>
    internal const float LaunchSpeed = 15f;

    /// <summary>Share of the speed into a surface kept on a bounce, and of the speed along it.</summary>
    internal const float Restitution = 0.4f;
    internal const float Friction = 0.7f;

    internal static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

    /// <summary>The throw's start velocity: the view's direction at launch speed.</summary>
    internal static Vector3 LaunchVelocity(Vector3 forward)
        => forward.LengthSquared() > 1e-12f ? Vector3.Normalize(forward) * LaunchSpeed : Vector3.Zero;

    /// <summary>One step of flight: gravity into the velocity, then the velocity into the position.</summary>
    internal static (Vector3 Position, Vector3 Velocity) Step(Vector3 position, Vector3 velocity, Vector3 gravity, float dt)
    {
        var v = velocity + gravity * dt;
        return (position + v * dt, v);
    }

    /// <summary>Off a surface: the part into it turned back at Restitution, the part along it kept at Friction.</summary>
    internal static Vector3 Bounce(Vector3 velocity, Vector3 normal)
    {
        var n = Vector3.Normalize(normal);
        var into = Vector3.Dot(velocity, n);
        if (into >= 0f) return velocity; // already leaving the surface
        var along = velocity - into * n;
        return along * Friction - into * Restitution * n;
    }

    /// <summary>A surface facing up within about 45 degrees is ground; walls and ceilings are not.</summary>
    internal static bool IsGround(float normalY) => normalY >= 0.7f;

    /// <summary>A frag goes off half a second after its first ground bounce, never before 1.3 s; one that never lands, at 6 s.</summary>
    internal static bool FragFuseDone(float age, float groundBounceAge)
        => age >= System.MathF.Max(1.3f, groundBounceAge >= 0f ? groundBounceAge + 0.5f : 6f);

    /// <summary>A plasma goes off stuckFuse seconds after it sticks, never sooner than minSinceThrow after the throw; unstuck, never.</summary>
    internal static bool PlasmaFuseDone(float age, float restAge, float stuckFuse, float minSinceThrow)
        => restAge >= 0f && age >= System.MathF.Max(minSinceThrow, restAge + stuckFuse);
}
