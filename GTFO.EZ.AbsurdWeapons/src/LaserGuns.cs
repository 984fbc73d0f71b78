/*
 * Two laser gun kinds are read from config by Bind, and each laser shot runs through Tick. Tick
 * traces the beam, deals damage to an enemy limb or hands a surface hit to lock damage, shows the
 * beam locally and broadcasts its endpoints. Other clients receive that broadcast through the
 * handler Init registers and draw it with no owner. Laser guns also register their tracer with
 * MuteTracer so a Harmony prefix can skip its feedback. Bind must run before ForGun, ForId or any
 * tick, because the kind fields are null until then.
 */
#nullable enable

using System;
using System.Collections.Generic;
using HarmonyLib;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// The ray-lasers: a red hitscan beam with a burn tail, sizes in the "Laser Guns"
/// config section. Multiplayer syncs the beam through the mod's own remote event.
internal sealed record LaserKind(byte Id, uint GunId, float Range, float Width);

[HarmonyLib.HarmonyPatch]
internal static class LaserGuns
{
    /// <summary>
    /// Sender and receiver use this name to match the event, so it must be identical on every
    /// client.
    /// </summary>
    const string BeamEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.LaserBeam";
    /// <summary>
    /// These three constants are ScreenStart's offsets, in metres down, right and forward of the
    /// eye.
    /// </summary>
    const float BeamDown = 0.22f;
    const float BeamRight = 0.12f;
    const float BeamForward = 0.45f;

    internal static LaserKind Pistol = null!;
    internal static LaserKind Rifle = null!;

    internal static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        var range = config.Bind("Laser Guns", "BeamRange", 70f, "Metres the beam reaches.");
        var width = config.Bind("Laser Guns", "BeamWidth", 0.025f, "The beam's visual width.");
        // Both kinds share one range and width and differ only in their wire id and the gun id
        // that ForGun compares.
        Pistol = new(1, 1106, range.Value, width.Value);
        Rifle = new(2, 1107, range.Value, width.Value);
    }

    internal static LaserKind? ForGun(uint id)
        => id == Pistol.GunId ? Pistol : id == Rifle.GunId ? Rifle : null;

    static LaserKind? ForId(byte id)
        => id == Pistol.Id ? Pistol : id == Rifle.Id ? Rifle : null;

    internal static void Init()
    {
        // Unknown kind ids are dropped. A remote beam has a null owner, so LaserBeam cannot
        // re-trace it and shows the synced endpoints as they are.
        RemoteEvents.Register<BeamMessage>(BeamEvent, (sender, message) =>
        {
            if (ForId(message.Kind) is { } kind)
            {
                LaserBeam.Show(sender, kind, null,
                    new Vector3(message.X, message.Y, message.Z), new Vector3(message.EndX, message.EndY, message.EndZ),
                    (BeamHit)message.Hit, new Vector3(message.NormalX, message.NormalY, message.NormalZ));
            }
        });
    }

    // The laser guns draw their own beam, so the weapon's tracer feedback is muted.
    static readonly Dictionary<IntPtr, Feedback.FeedbackPlayer> mutedTracers = new();

    internal static void MuteTracer(Gear.BulletWeapon weapon)
    {
        try
        {
            var vfx = weapon.m_vfxTracer;
            if (vfx != null)
            {
                // Keyed by pointer, so muting the same tracer again just overwrites its entry.
                mutedTracers[vfx.Pointer] = vfx;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't mute a laser gun's tracer: {e.Message}");
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original DoPlay, so only registered tracers
    /// are silenced.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Feedback.FeedbackPlayer), nameof(Feedback.FeedbackPlayer.DoPlay))]
    [HarmonyLib.HarmonyPrefix]
    static bool BeforeFeedbackPlay(Feedback.FeedbackPlayer __instance)
        => !mutedTracers.ContainsKey(__instance.Pointer);

    // Fallback origin when the gun has no muzzle, just off the camera.
    internal static Vector3 ScreenStart(Vector3 eye, Vector3 aim, float forward = BeamForward)
    {
        // The cross product of up and aim is near zero when the aim is almost vertical, so world
        // right is used instead.
        var right = Vector3.Cross(Vector3.up, aim);
        if (right.sqrMagnitude < 0.001f)
        {
            right = Vector3.right;
        }
        right.Normalize();
        // This points down for a level aim. Aim (0,0,1) gives right (1,0,0) and this (0,-1,0), so
        // BeamDown lowers the start.
        var down = (-Vector3.Cross(aim, right)).normalized;
        // With the eye at the origin and a level aim of (0,0,1), the start is (0.12, −0.22, 0.45).
        return eye + aim * forward + right * BeamRight + down * BeamDown;
    }

    internal static (Vector3 start, Vector3 end, BeamHit hit, Vector3 normal, RaycastHit hitInfo) Trace(LaserKind kind, Vector3 eye, Vector3 aim, Player.PlayerAgent? owner = null, Transform? muzzle = null)
    {
        // Only the drawn start comes from the muzzle. The ray itself leaves the eye, so the hit
        // matches the crosshair.
        var start = muzzle != null ? Barrel.Start(owner, muzzle, eye, aim) : ScreenStart(eye, aim);
        if (Physics.Raycast(eye, aim, out var hit, kind.Range, LayerManager.MASK_BULLETWEAPON_RAY))
        {
            // A hit counts as an enemy only when the collider carries an enemy damage limb.
            var beamHit = hit.collider.GetComponent<Dam_EnemyDamageLimb>() != null ? BeamHit.Enemy : BeamHit.Surface;
            return (start, hit.point, beamHit, hit.normal, hit);
        }
        // On a miss the beam ends at full range, and the normal is taken as −aim.
        return (start, eye + aim * kind.Range, BeamHit.Miss, -aim, hit);
    }

    // One tick: damage a living enemy's limb, or a lock when the beam hits a surface,
    // draw the beam and sync its endpoints to everyone else. With dealDamage false
    // it only draws the beam.
    internal static void Tick(LaserKind kind, Player.PlayerAgent owner, Transform? muzzle, Vector3 eye, Vector3 aim, float damage, float staggerMulti, float precisionMulti, uint gearCategoryId, bool dealDamage = true)
    {
        var (start, end, hit, normal, hitInfo) = Trace(kind, eye, aim, owner, muzzle);
        if (!dealDamage)
        {
            // The beam is keyed by the owner's Lookup, or 0 when there is none. Draw-only ticks
            // skip the broadcast.
            LaserBeam.Show(owner.Owner != null ? owner.Owner.Lookup : 0, kind, owner, start, end, hit, normal);
            return;
        }
        // The limb must belong to a living enemy. A dead enemy's limb falls through and does no
        // damage.
        if (hit == BeamHit.Enemy
            && hitInfo.collider.GetComponent<Dam_EnemyDamageLimb>() is { } limb
            && limb.m_base?.Owner is { } enemy && enemy.Alive)
        {
            limb.BulletDamage(
                damage,
                owner.Cast<Agents.Agent>(),
                hitInfo.point,
                aim,
                hitInfo.normal,
                true,
                staggerMulti,
                precisionMulti,
                gearCategoryId);
        }
        else if (hit == BeamHit.Surface)
        {
            // Surface hits are passed on to lock damage along with the ray's point and normal.
            LockDamage.TryHit(hitInfo.collider, damage, owner.Cast<Agents.Agent>(), hitInfo.point, aim, hitInfo.normal);
        }
        LaserBeam.Show(owner.Owner != null ? owner.Owner.Lookup : 0, kind, owner, start, end, hit, normal);
        // The beam is broadcast on the non-critical channel.
        GTFO.API.NetworkAPI.InvokeEvent(BeamEvent, new BeamMessage(kind.Id, start, end, hit, normal), SNetwork.SNet_ChannelType.GameNonCritical);
    }

    /// <summary>
    /// The message holds two bytes and nine floats: start, end and normal split into components.
    /// </summary>
    readonly struct BeamMessage
    {
        public readonly byte Kind;
        public readonly byte Hit;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float EndX;
        public readonly float EndY;
        public readonly float EndZ;
        public readonly float NormalX;
        public readonly float NormalY;
        public readonly float NormalZ;

        public BeamMessage(byte kind, Vector3 start, Vector3 end, BeamHit hit, Vector3 normal)
        {
            Kind = kind;
            // BeamHit is sent as a byte and cast back on receipt.
            Hit = (byte)hit;
            (X, Y, Z) = (start.x, start.y, start.z);
            (EndX, EndY, EndZ) = (end.x, end.y, end.z);
            (NormalX, NormalY, NormalZ) = (normal.x, normal.y, normal.z);
        }
    }
}
