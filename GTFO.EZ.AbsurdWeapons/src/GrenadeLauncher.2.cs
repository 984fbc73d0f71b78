// The Grenade Launcher: fires a fused fragmentation grenade on a lobbed arc that bounces off the
// world, blinks a red LED ever faster as its fuse runs out, and explodes at the fuse's end or on
// hitting an enemy or another player. The blast is AreaDamage's falloff from BlastDamage at the
// center to BlastEdgeFraction of it at BlastRadius.
//
// The model is the consumable lock melter: the prefab's meshes and transforms, copied under a plain
// empty.
using System;
using System.Collections.Generic;
using Agents;
using AK;
using AssetShards;
using BepInEx.Configuration;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GTFO.EZ.AbsurdWeapons;

// The grenade's knobs, shared by both the Grenade Pistol and the Grenade Rifle: speed and lift are the
// throw, the blast is Quake 1's - 75 at the center falling to a third at 5.2 m - and the shot delay and
// clip size set the feel.
internal static class GrenadeLauncher
{
    internal static ConfigEntry<float> Speed;
    internal static ConfigEntry<float> FuseSeconds;
    internal static ConfigEntry<float> BlastRadius;
    internal static ConfigEntry<float> BlastDamage;
    internal static ConfigEntry<float> BlastEdgeFraction;
    internal static ConfigEntry<float> BlastStagger;
    internal static ConfigEntry<float> GrenadeBounciness;
    internal static ConfigEntry<float> Lift;
    internal static ConfigEntry<float> Gravity;
    internal static ConfigEntry<float> GunShotDelay;
    internal static ConfigEntry<int> GunClipSize;

    // The two RemoteEvents: a launch other machines fly, and the thrower's detonation.
    private const string LaunchEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeLaunch";
    private const string DetonateEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeDetonate";

    private static uint nextId;

    internal static void Bind(ConfigFile config)
    {
        Speed = config.Bind("Grenade Launcher", "LaunchSpeed", 30f, "Launch speed along the aim, m/s.");
        Lift = config.Bind("Grenade Launcher", "LaunchLift", 5f,
            "Extra upward speed every grenade is thrown with, m/s - the lob.");
        Gravity = config.Bind("Grenade Launcher", "Gravity", 18f, "Gravity on a grenade in flight, m/s2.");
        FuseSeconds = config.Bind("Grenade Launcher", "FuseSeconds", 2.5f,
            "Seconds before a missed grenade explodes on its own (Quake 1: 2.5).");
        BlastRadius = config.Bind("Grenade Launcher", "BlastRadius", 5.2f,
            "Metres the blast reaches (Quake 1: 160 units).");
        BlastDamage = config.Bind("Grenade Launcher", "BlastDamage", 75f, "Damage at the blast's center.");
        BlastEdgeFraction = config.Bind("Grenade Launcher", "BlastEdgeFraction", 0.33f,
            "Share of damage left at the blast's edge (Quake 1: a third).");
        BlastStagger = config.Bind("Grenade Launcher", "BlastStagger", 5f, "Blast stagger multiplier.");
        GrenadeBounciness = config.Bind("Grenade Launcher", "GrenadeBounciness", 0.5f,
            "Speed kept per bounce off the world (Quake 1: half).");
        GunShotDelay = config.Bind("Grenade Launcher", "GunShotDelay", 0.6f,
            "Seconds between shots (semi-auto) - the Grenade Pistol and Rifle alike.");
        GunClipSize = config.Bind("Grenade Launcher", "GunClipSize", 6, "Magazine size.");
    }

    // Registers the RemoteEvents that fly and detonate other players' grenades.
    internal static void Init()
    {
        // Received grenades get a null owner, so on this machine they only fly, bounce and blink;
        // damage is dealt on the thrower's machine.
        RemoteEvents.Register<LaunchMessage>(LaunchEvent, (_, message) =>
            LauncherGrenade.Spawn(message.Id, null, new Vector3(message.X, message.Y, message.Z),
                new Vector3(message.VelX, message.VelY, message.VelZ)));
        // Routed through LauncherGrenade.Detonate, which handles a grenade that is still live, one
        // that already went off here, and one never received.
        RemoteEvents.Register<DetonateMessage>(DetonateEvent, (_, message) =>
            LauncherGrenade.Detonate(message.Id, new Vector3(message.X, message.Y, message.Z)));
    }

    // A launched grenade's id names its thrower too: played online, the grenade a player fires is
    // flown by everyone with that id, and two players' registry entries must not collide - so the top
    // byte is the thrower's player slot, the rest a counter.
    internal static void Launch(PlayerAgent owner, Vector3 position, Vector3 aim, uint gearCategoryId)
    {
        // Lift is added after normalizing, so with the defaults a level aim leaves at 30 m/s
        // forward and 5 m/s up, and every shot arcs.
        Vector3 velocity = aim.normalized * Speed.Value + Vector3.up * Lift.Value;
        // PlayerSlotIndex goes in the top byte and a 24-bit counter below it, so slot 2's fifth
        // grenade is 0x02000005. The counter wraps after 16,777,215 launches, and a missing Owner
        // falls back to slot 0.
        uint id = ((uint)(owner.Owner?.PlayerSlotIndex() ?? 0) << 24) | (++nextId & 0x00FFFFFF);
        // The local grenade is spawned before the broadcast, so it flies here even if the message
        // is lost.
        LauncherGrenade.Spawn(id, owner, position, velocity, gearCategoryId);
        NetworkAPI.InvokeEvent(LaunchEvent, new LaunchMessage(id, position, velocity),
            SNet_ChannelType.GameNonCritical);
    }

    internal static void SendDetonate(uint id, Vector3 position)
    {
        NetworkAPI.InvokeEvent(DetonateEvent, new DetonateMessage(id, position),
            SNet_ChannelType.GameNonCritical);
    }

    // Messages carry plain floats, not Vector3.
    private readonly struct LaunchMessage
    {
        public readonly uint Id;
        public readonly float X, Y, Z, VelX, VelY, VelZ;

        public LaunchMessage(uint id, Vector3 position, Vector3 velocity)
        {
            Id = id;
            (X, Y, Z, VelX, VelY, VelZ) =
                (position.x, position.y, position.z, velocity.x, velocity.y, velocity.z);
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
