using BepInEx.Configuration;
using BepInEx.Logging;
using GTFO.API;
using WelraDor.GTFO.Shared;
using Enemies;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The grenade launcher's settings and network events: a local launch spawns the grenade and tells the
/// team, in both the current and the legacy message shape; detonations are sent separately.
/// </summary>
internal static class GrenadeLauncher
{
    internal static ConfigEntry<float> Speed = null!;         // launch speed along the aim, m/s
    internal static ConfigEntry<float> FuseSeconds = null!;   // seconds before a missed grenade explodes on its own
    internal static ConfigEntry<float> BlastRadius = null!;   // metres - Quake 1: 160 units
    internal static ConfigEntry<float> BlastDamage = null!;   // damage at the center
    internal static ConfigEntry<float> BlastEdgeFraction = null!;   // share of damage left at the edge (Quake 1: a third)
    /// <summary>
    /// Multiplier on the stagger the blast deals.
    /// </summary>
    internal static ConfigEntry<float> BlastStagger = null!;
    internal static ConfigEntry<float> GrenadeBounciness = null!;  // speed kept per bounce off the world (Quake 1: half)
    internal static ConfigEntry<float> Lift = null!;               // extra upward speed on every launch - the lob
    internal static ConfigEntry<float> Gravity = null!;            // m/s2, on grenades in flight
    internal static ConfigEntry<float> GunShotDelay = null!;       // s between shots (semi-auto) - both launcher weapons
    internal static ConfigEntry<int> GunClipSize = null!;          // magazine size
    private const string LaunchEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeLaunch.v2";       // the flight, as sent: position, velocity, and the launcher's own gravity/bounce/fuse
    private const string LegacyLaunchEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeLaunch";    // the v1 shape, position + velocity only
    /// <summary>
    /// Carries the grenade id and where it blew up.
    /// </summary>
    private const string DetonateEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeDetonate";
    private static uint nextId;  // low 24 bits; the shooter's player slot is stamped above them

    internal static void Bind(ConfigFile config)
    {
        Speed = config.Bind("Grenade Launcher", "LaunchSpeed", 30f, "Launch speed along the aim, m/s.");
        Lift = config.Bind("Grenade Launcher", "LaunchLift", 5f, "Extra upward speed every grenade is thrown with, m/s - the lob.");
        Gravity = config.Bind("Grenade Launcher", "Gravity", 18f, "Gravity on a grenade in flight, m/s2.");
        FuseSeconds = config.Bind("Grenade Launcher", "FuseSeconds", 2.5f, "Seconds before a missed grenade explodes on its own (Quake 1: 2.5).");
        BlastRadius = config.Bind("Grenade Launcher", "BlastRadius", 5.2f, "Metres the blast reaches (Quake 1: 160 units).");
        BlastDamage = config.Bind("Grenade Launcher", "BlastDamage", 75f, "Damage at the blast's center.");
        BlastEdgeFraction = config.Bind("Grenade Launcher", "BlastEdgeFraction", 0.33f, "Share of damage left at the blast's edge (Quake 1: a third).");
        BlastStagger = config.Bind("Grenade Launcher", "BlastStagger", 5f, "Blast stagger multiplier.");
        GrenadeBounciness = config.Bind("Grenade Launcher", "GrenadeBounciness", 0.5f, "Speed kept per bounce off the world (Quake 1: half).");
        GunShotDelay = config.Bind("Grenade Launcher", "GunShotDelay", 0.6f, "Seconds between shots (semi-auto) - the Grenade Pistol and Rifle alike.");
        GunClipSize = config.Bind("Grenade Launcher", "GunClipSize", 6, "Magazine size.");
    }

    /// <summary>Registers the handlers for teammates' launches and detonations.</summary>
    internal static void Init()
    {
        // A teammate's grenade flies with the sender's flight values and is spawned with no owner
        // and category 0.
        Wire.Register<LaunchMessage>(LaunchEvent, (_, message) =>
        {
            var flight = new GrenadeFlight(message.Gravity, message.Bounciness, message.Fuse);
            LauncherGrenade.Spawn(message.Id, null, new(message.X, message.Y, message.Z),
                new(message.VelX, message.VelY, message.VelZ), flight, 0u);
        });
        // The legacy shape carries no flight, so this client's own config is used, and the arc may
        // differ from the sender's.
        Wire.RegisterLegacy<LegacyLaunchMessage>(LegacyLaunchEvent, (_, message) => LauncherGrenade.Spawn(message.Id, null,
            new(message.X, message.Y, message.Z), new(message.VelX, message.VelY, message.VelZ), GrenadeFlight.FromConfig(), 0u));
        RemoteEvents.Register<DetonateMessage>(DetonateEvent,
            (_, message) => LauncherGrenade.Detonate(message.Id, new(message.X, message.Y, message.Z)));
    }

    /// <summary>Local entry point for the shooter: spawns the grenade with the configured flight and sends it to the team, with the flight on the v2 event.</summary>
    internal static void Launch(PlayerAgent owner, Vector3 position, Vector3 aim, uint gearCategoryId)
    {
        // aim is normalized, so only its direction counts. Example: aim (1,0,0) with the defaults
        // 30 and 5 gives (30,5,0), about 30.4 m/s.
        Vector3 velocity = aim.normalized * Speed.Value + Vector3.up * Lift.Value;
        // For example, slot 2 and a counter reaching 5 give 0x02000005. The counter wraps its low
        // 24 bits after 16,777,215 launches, and a missing owner stamps slot 0.
        uint id = ((uint)(owner.Owner?.PlayerSlotIndex() ?? 0) << 24) | ++nextId & 0xFFFFFFu;
        // The same flight is spawned locally and sent, so on current receivers the grenade follows
        // the shooter's settings.
        var flight = GrenadeFlight.FromConfig();
        LauncherGrenade.Spawn(id, owner, position, velocity, flight, gearCategoryId);
        // v2 receivers get the flight; v1 ones position and velocity only
        Wire.Send(LaunchEvent, new LaunchMessage(id, position, velocity, flight),
                  LegacyLaunchEvent, new LegacyLaunchMessage(id, position, velocity));
    }

    /// <summary>
    /// Sent on the non-critical channel, like the launches.
    /// </summary>
    internal static void SendDetonate(uint id, Vector3 position) =>
        NetworkAPI.InvokeEvent(DetonateEvent, new DetonateMessage(id, position), SNetwork.SNet_ChannelType.GameNonCritical);

    /// <summary>
    /// Receivers read this exact layout, so changing its fields needs a new event name.
    /// </summary>
    private readonly struct LaunchMessage
    {
        public readonly uint Id;
        public readonly float X, Y, Z, VelX, VelY, VelZ, Gravity, Bounciness, Fuse;

        public LaunchMessage(uint id, Vector3 position, Vector3 velocity, GrenadeFlight flight)
        {
            Id = id;
            (X, Y, Z) = (position.x, position.y, position.z);
            (VelX, VelY, VelZ) = (velocity.x, velocity.y, velocity.z);
            (Gravity, Bounciness, Fuse) = (flight.Gravity, flight.Bounciness, flight.Fuse);
        }
    }

    /// <summary>
    /// Must keep the shape older receivers expect: id, position and velocity only.
    /// </summary>
    private readonly struct LegacyLaunchMessage
    {
        public readonly uint Id;
        public readonly float X, Y, Z, VelX, VelY, VelZ;

        public LegacyLaunchMessage(uint id, Vector3 position, Vector3 velocity)
        {
            Id = id;
            (X, Y, Z) = (position.x, position.y, position.z);
            (VelX, VelY, VelZ) = (velocity.x, velocity.y, velocity.z);
        }
    }

    private readonly struct DetonateMessage
    {
        public readonly uint Id;
        public readonly float X, Y, Z;
        public DetonateMessage(uint id, Vector3 position)
        {
            Id = id;
            (X, Y, Z) = (position.x, position.y, position.z);
        }
    }
}

/// <summary>The flight model a launch carries along - see <see cref="GrenadeLauncher.LaunchMessage"/>.</summary>
internal readonly struct GrenadeFlight
{
    public readonly float Gravity, Bounciness, Fuse;

    public GrenadeFlight(float gravity, float bounciness, float fuse)
    {
        Gravity = gravity;
        Bounciness = bounciness;
        Fuse = fuse;
    }

    /// <summary>
    /// Reads the config when called, so a changed setting applies from the next launch.
    /// </summary>
    internal static GrenadeFlight FromConfig() => new GrenadeFlight(
        GrenadeLauncher.Gravity.Value, GrenadeLauncher.GrenadeBounciness.Value, GrenadeLauncher.FuseSeconds.Value);
}
