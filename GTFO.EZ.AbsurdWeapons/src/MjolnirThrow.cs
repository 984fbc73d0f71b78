/*
 * Turns a fully charged swing of the melee weapon with archetype ID 1003 into a thrown hammer, and
 * mirrors the throw to the other players' games. Bind must run before anything reads the settings,
 * because the config fields stay null until it does. The Harmony postfix on ChangeState times each
 * local charge from charge-up to release. On a full charge it spawns the local ThrownHammer and
 * sends a current and a legacy event. Init registers receivers that spawn a copy which never
 * strikes. HammerFlight carries the four flight settings, read from config on the thrower's side
 * and from the current message on the receiving side.
 */
using System;
using BepInEx.Configuration;
using GameData;
using Gear;
using Player;
using HarmonyLib;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

[HarmonyPatch]
internal static class MjolnirThrow
{
    /// <summary>
    /// Each entry is assigned in Bind and stays null until then. HammerFlight.FromConfig and the
    /// hit and pulse code read .Value, so Bind must run before any throw.
    /// </summary>
    internal static ConfigEntry<float> Speed = null!;
    internal static ConfigEntry<float> ReturnSpeed = null!;
    internal static ConfigEntry<float> Reach = null!;
    internal static ConfigEntry<float> SpinDegreesPerSecond = null!;
    internal static ConfigEntry<float> HitRadius = null!;
    internal static ConfigEntry<float> HitDamage = null!;
    internal static ConfigEntry<float> HitStagger = null!;
    internal static ConfigEntry<float> PulseSeconds = null!;
    internal static ConfigEntry<float> PulseRange = null!;
    internal static ConfigEntry<float> PulseDamage = null!;
    internal static ConfigEntry<int> PulseJumps = null!;

    /// <summary>The leeway handed to the full-charge test.</summary>
    private const float FullChargeLeeway = 0.95f;
    /// <summary>Versioned because wire compatibility follows the event name, not the mod version.</summary>
    private const string ThrowEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.MjolnirThrow.v2";
    /// <summary>
    /// The older event name. Its message shape differs from the
    /// <see cref="ThrowEvent"/> payload.
    /// </summary>
    private const string LegacyThrowEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.MjolnirThrow";

    internal static void Bind(ConfigFile config)
    {
        Speed = config.Bind("Mjolnir", "ThrowSpeed", 26f,
            "The thrown hammer's outbound speed, m/s.");
        ReturnSpeed = config.Bind("Mjolnir", "ThrowReturnSpeed", 32f,
            "Its speed flying back to you, m/s.");
        Reach = config.Bind("Mjolnir", "ThrowReach", 25f,
            "Metres it flies before turning back (or the first wall).");
        SpinDegreesPerSecond = config.Bind("Mjolnir", "ThrowSpin", 1080f,
            "How fast it tumbles end over end, degrees/second.");
        HitRadius = config.Bind("Mjolnir", "ThrowHitRadius", 0.6f,
            "How wide a swath the flying hammer hits.");
        HitDamage = config.Bind("Mjolnir", "ThrowHitDamage", 20f,
            "Damage per enemy hit, each way.");
        HitStagger = config.Bind("Mjolnir", "ThrowHitStagger", 4f,
            "Stagger multiplier per hit.");
        PulseSeconds = config.Bind("Mjolnir", "ThrowPulseSeconds", 0.12f,
            "Seconds between the flying hammer's lightning pulses.");
        PulseRange = config.Bind("Mjolnir", "ThrowPulseRange", 3f,
            "The flying hammer casts chain lightning whenever an enemy is within this many metres of it.");
        PulseDamage = config.Bind("Mjolnir", "ThrowPulseDamage", 6f,
            "Damage of a pulse's first strike.");
        // BepInEx clamps this setting to the range 0 through ChainLightning.MaxJumps.
        PulseJumps = config.Bind("Mjolnir", "ThrowPulseJumps", 2,
            new ConfigDescription($"Chain-lightning jumps per pulse, after the first strike (at most {ChainLightning.MaxJumps}).",
                new AcceptableValueRange<int>(0, ChainLightning.MaxJumps)));
    }

    internal static void Init()
    {
        // The copy spawned here gets no owner, so it never strikes, and no held model, so it shows
        // the fallback shape. The thrower is the player the message names, or the sender when it
        // names 0 (Wire.Actor). The flight comes from the message, so every game flies the
        // thrower's own speed, reach and spin.
        Wire.Register<ThrowMessage>(ThrowEvent, (sender, message) =>
        {
            ThrownHammer.Spawn(
                null,
                Knockback.PlayerFor(Wire.Actor(message.Thrower, sender)),
                new(message.X, message.Y, message.Z),
                new(message.DirX, message.DirY, message.DirZ),
                null,
                new HammerFlight(message.Speed, message.ReturnSpeed, message.Reach, message.Spin));
        });
        // The older event: an all-`float` payload with no owner field, and so sender-owned. It
        // flies this game's own configured flight.
        Wire.RegisterLegacy<LegacyThrowMessage>(LegacyThrowEvent, (sender, message) =>
        {
            // As with the current event, the copy has no owner and no held model; the sender is
            // taken as the thrower.
            ThrownHammer.Spawn(
                null,
                Knockback.PlayerFor(sender),
                new(message.X, message.Y, message.Z),
                new(message.DirX, message.DirY, message.DirZ),
                null,
                HammerFlight.FromConfig());
        });
    }

    /// <summary>Follows the producer that sends this; see <see cref="Wire.IsCurrent"/>.</summary>
    private readonly struct ThrowMessage
    {
        public readonly ulong Thrower;
        public readonly float X, Y, Z, DirX, DirY, DirZ;
        public readonly float Speed, ReturnSpeed, Reach, Spin;

        /// <summary>
        /// Flattens the start and direction vectors into separate floats and copies the flight. The
        /// thrower is Wire.LookupOf's value, which is 0 when the player has no owner; receivers
        /// turn 0 back into the sender.
        /// </summary>
        public ThrowMessage(Vector3 start, Vector3 direction, ulong thrower, HammerFlight flight)
        {
            Thrower = thrower;
            (X, Y, Z) = (start.x, start.y, start.z);
            (DirX, DirY, DirZ) = (direction.x, direction.y, direction.z);
            (Speed, ReturnSpeed, Reach, Spin) =
                (flight.Speed, flight.ReturnSpeed, flight.Reach, flight.Spin);
        }
    }

    /// <summary>The older event's all-`float` payload.</summary>
    private readonly struct LegacyThrowMessage
    {
        public readonly float X, Y, Z, DirX, DirY, DirZ;

        public LegacyThrowMessage(Vector3 start, Vector3 direction)
        {
            (X, Y, Z) = (start.x, start.y, start.z);
            (DirX, DirY, DirZ) = (direction.x, direction.y, direction.z);
        }
    }

    /// <summary>
    /// Holds Time.time from when the last local charge-up began, or -1 when no charge-up is
    /// pending. Every hammer instance shares it, but it only changes for locally owned ones.
    /// </summary>
    private static float chargeStarted = -1f;

    // The hammer's charge-up states start the timer; its charge-release states throw
    // when the charge was full.
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPostfix]
    private static void AfterChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        try
        {
            var data = __instance.MeleeArchetypeData;
            // Only the weapon whose archetype persistentID is 1003 throws; the same ID is passed
            // on with the hammer's hits and lightning.
            if (data == null || data.persistentID != 1003u) return;

            PlayerAgent owner = __instance.Owner;
            // Only the local player's game starts a throw; the other games learn of it through the
            // event.
            if (owner == null || !owner.IsLocallyOwned) return;

            if (newState == eMeleeWeaponState.AttackChargeUpLeft ||
                newState == eMeleeWeaponState.AttackChargeUpRight)
            {
                // Restarted on every charge-up, so a charge that is begun again is timed from its
                // latest start.
                chargeStarted = Time.time;
                return;
            }

            if (newState != eMeleeWeaponState.AttackChargeReleaseLeft &&
                newState != eMeleeWeaponState.AttackChargeReleaseRight)
            {
                return;
            }

            // A release with no recorded charge-up is ignored. Resetting to -1 right after reading
            // means one charge-up gives at most one throw. Example: a charge-up at t=10.0 and a
            // release at t=10.9 give heldFor = 0.9 s.
            if (chargeStarted < 0f) return;
            float heldFor = Time.time - chargeStarted;
            chargeStarted = -1f;

            var animationSet = MeleeAnimationSetDataBlock.GetBlock(data.MeleeAnimationSet);
            // Uses 1 s when the animation set block is missing. The held time and this value then
            // go to IsFullCharge with the 0.95 leeway.
            float fullChargeTime = animationSet != null ? animationSet.MaxDamageChargeTime : 1f;
            if (!Formulas.IsFullCharge(heldFor, fullChargeTime, FullChargeLeeway)) return;

            FPSCamera camera = owner.FPSCamera;
            // Blocks a new throw while this game's own hammer is still flying; LocalInFlight
            // clears when that hammer is destroyed.
            if (camera == null || ThrownHammer.LocalInFlight) return;

            Vector3 forward = camera.Forward;
            // The start is 0.8 m ahead along the view and 0.15 m down. If world geometry lies
            // between the camera and that point, the start moves back toward the camera to 0.2 m
            // short of the hit, so the hammer never spawns beyond the wall.
            Vector3 start = camera.Position + forward * 0.8f + Vector3.down * 0.15f;
            if (Physics.Linecast(camera.Position, start, out var wall, LayerManager.MASK_WORLD))
            {
                start = wall.point - (start - camera.Position).normalized * 0.2f;
            }

            var flight = HammerFlight.FromConfig();
            // Locally the owner is both the striker and the thrower. The held weapon's object is
            // passed so that its visible meshes are copied.
            ThrownHammer.Spawn(owner, owner, start, forward, __instance.gameObject, flight);
            // The current message and, for games that only know it, the older all-float one
            // alongside it.
            Wire.Send(ThrowEvent, new ThrowMessage(start, forward, Wire.LookupOf(owner), flight),
                LegacyThrowEvent, new LegacyThrowMessage(start, forward));
        }
        catch (Exception e)
        {
            // Logs the whole exception. As a postfix, this runs after the state change itself has
            // already happened.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Mjolnir throw failed: {e}");
        }
    }

}

/// <summary>The flight profile a thrown hammer runs, bundled so one event carries it.</summary>
internal readonly struct HammerFlight
{
    public readonly float Speed;
    public readonly float ReturnSpeed;
    public readonly float Reach;
    public readonly float Spin;

    public HammerFlight(float speed, float returnSpeed, float reach, float spin)
    {
        Speed = speed;
        ReturnSpeed = returnSpeed;
        Reach = reach;
        Spin = spin;
    }

    /// <summary>
    /// Reads the settings at call time, so a config change affects the next throw and not one
    /// already in flight.
    /// </summary>
    internal static HammerFlight FromConfig() => new(
        MjolnirThrow.Speed.Value,
        MjolnirThrow.ReturnSpeed.Value,
        MjolnirThrow.Reach.Value,
        MjolnirThrow.SpinDegreesPerSecond.Value);
}
