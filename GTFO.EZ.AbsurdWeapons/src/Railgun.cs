using System;
using System.Collections.Generic;
using Agents;
using BepInEx.Configuration;
using Enemies;
using GTFO.API;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The Railgun: a piercing slug. Every enemy along the line of fire takes the
/// shot's damage once, weak-spot locks run along the line up to the first
/// wall, and every wall the slug passes throws sparks. Damage and locks are
/// dealt directly here, the way ChainLightning deals its chains.
/// </summary>
internal static class Railgun
{
    /// <summary>
    /// How far the piercing slug travels, in metres.
    /// </summary>
    internal static ConfigEntry<float> Range;

    /// <summary>
    /// Where the visual beam starts: a margin past the screen start point.
    /// </summary>
    private const float BeamStartAhead = 1.2f;

    /// <summary>
    /// How far past the first wall the locks still reach.
    /// </summary>
    private const float LockSlack = 0.2f;

    internal static void Bind(ConfigFile config)
    {
        // This one value limits the damage ray, the lock length and the drawn beam.
        Range = config.Bind("Railgun", "PenetrationRange", 1000f,
            "Metres the piercing slug reaches, through every enemy and wall on the way.");
    }

    /// <summary>
    /// A received shot is only drawn here. Damage is never dealt from a message; it comes only from
    /// the shooter's Fire.
    /// </summary>
    internal static void Init() =>
        RemoteEvents.Register<ShotMessage>(ShotEvent, (_, message) =>
        {
            var start = new Vector3(message.X, message.Y, message.Z);
            var end = new Vector3(message.EndX, message.EndY, message.EndZ);

            RailBeam.Spawn(start, end);
            // Sparks are traced from the shooter's eye, not the beam start.
            WallSparks(new Vector3(message.EyeX, message.EyeY, message.EyeZ), end);
        });

    /// <summary>
    /// Network event that lets the other players draw a shot's beam and sparks.
    /// </summary>
    private const string ShotEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RailShot";

    /// <summary>
    /// One shot: full railgun damage to every enemy on the line, and weak-spot
    /// locks along it down to the first wall the shot reaches.
    /// </summary>
    internal static void Fire(PlayerAgent owner, Vector3 eye, Vector3 aim,
                              float damage, float staggerMulti,
                              float precisionMulti, uint gearCategoryId)
    {
        // Every hit along the line, nearest first. One hit per enemy:
        // colliders are per limb and a hole drilled through should not
        // count twice.
        var hits = new List<RaycastHit>(
            Physics.RaycastAll(eye, aim, Range.Value, LayerManager.MASK_ENEMY_DAMAGABLE));
        // RaycastAll returns hits in no set order. Sorting nearest first makes the first limb met
        // on each enemy the one struck.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));

        var struck = new HashSet<nint>();
        foreach (var hit in hits)
        {
            // The limb component is looked up on the hit collider itself, not on its parents.
            var limb = hit.collider.GetComponent<Dam_EnemyDamageLimb>();
            var enemy = limb?.m_base?.Owner;
            if (limb == null || enemy == null || !enemy.Alive) continue;
            // Add fails for an enemy already struck, so its further limbs are skipped.
            if (!struck.Add(enemy.Pointer)) continue;

            limb.BulletDamage(damage, owner.Cast<Agent>(), hit.point, aim, hit.normal,
                              true, staggerMulti, precisionMulti, gearCategoryId);
        }

        // The locks run to the first wall (with a sliver of slack) and stop
        // there, so no weak spot shines through rock.
        var axisHit = Physics.Raycast(eye, aim, out var wall, Range.Value, LayerManager.MASK_WORLD);
        // For a wall at 12 m the locks reach 12.2 m. With no wall they run the full range, and the
        // Min keeps the slack from pushing past it.
        var lockLength = axisHit ? Mathf.Min(Range.Value, wall.distance + LockSlack) : Range.Value;
        LockDamage.Line(eye, aim, lockLength, damage,
                        owner.Cast<Agent>());

        // Bolt: the same screen-space offset the lasers use, pushed ahead,
        // so the slug leaves from the gun rather than your face. The slug
        // flies the full range.
        var start = LaserGuns.ScreenStart(eye, aim, 0.45f) + aim * BeamStartAhead;
        // The end always sits at full range, past any walls, because the slug pierces them.
        var end = eye + aim * Range.Value;
        RailBeam.Spawn(start, end);
        // Sparks are traced from the eye, the same line the receiving handler uses.
        WallSparks(eye, end);

        NetworkAPI.InvokeEvent(ShotEvent,
                               new ShotMessage(start, end, eye),
                               SNet_ChannelType.GameNonCritical);
    }

    /// <summary>
    /// Sparks on every wall between the two points.
    /// </summary>
    private static void WallSparks(Vector3 from, Vector3 to)
    {
        // Sparks are cosmetic. A failure is only logged, so Fire still goes on to send the network
        // event.
        try
        {
            var direction = to - from;
            foreach (var wall in Physics.RaycastAll(from, direction.normalized,
                                                    direction.magnitude, LayerManager.MASK_WORLD))
            {
                FX_EffectSystem.FX_Manager.PlayEffect(false,
                    FX_EffectSystem.FX_GroupName.Hit_WEAPON_Environment, wall.point,
                    Quaternion.LookRotation(wall.normal), true);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons railgun sparks failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Where the beam starts and ends. The eye rides along for the sparks.
    /// </summary>
    private readonly struct ShotMessage
    {
        /// <summary>
        /// Sender and receiver share this layout, so the fields have to stay in the same order on
        /// both.
        /// </summary>
        public readonly float X, Y, Z, EndX, EndY, EndZ, EyeX, EyeY, EyeZ;

        public ShotMessage(Vector3 start, Vector3 end, Vector3 eye)
        {
            X = start.x; Y = start.y; Z = start.z;
            EndX = end.x; EndY = end.y; EndZ = end.z;
            EyeX = eye.x; EyeY = eye.y; EyeZ = eye.z;
        }
    }
}
