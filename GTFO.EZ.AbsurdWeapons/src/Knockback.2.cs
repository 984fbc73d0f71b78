using Agents;
using BepInEx.Configuration;
using Enemies;
using GTFO.API;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Knockback for the absurd weapons: slides an enemy along a direction. The host runs the
/// slide itself; a client sends the request to the host, which finds the enemy by its
/// reference or, failing that, the nearest live enemy at the sent position.
/// </summary>
internal static class Knockback
{
    /// <summary>
    /// The host and every client must register the same event name for requests to arrive.
    /// </summary>
    private const string KnockEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.Knockback";

    /// <summary>Ease-out rate of a slide.</summary>
    internal static ConfigEntry<float>? Sharpness;

    /// <summary>A slide never runs past this many seconds however far it asked to go.</summary>
    internal static ConfigEntry<float>? MaxSeconds;

    /// <summary>Slides ending within this many metres of their full distance take no
    /// wall-slam damage.</summary>
    internal static ConfigEntry<float>? SlamFreeMeters;

    /// <summary>Stagger multiplier of a wall slam.</summary>
    internal static ConfigEntry<float>? SlamStagger;

    internal static void Bind(ConfigFile config)
    {
        Sharpness = config.Bind("Knockback", "Sharpness", 14f,
            "How quickly a slide covers its distance (ease-out rate).");

        MaxSeconds = config.Bind("Knockback", "MaxSeconds", 0.6f,
            "A slide is cut short after this many seconds regardless.");

        SlamFreeMeters = config.Bind("Knockback", "SlamFreeMeters", 1f,
            "Slides ending within this of their full distance take no wall-slam damage.");

        SlamStagger = config.Bind("Knockback", "SlamStagger", 3f,
            "Stagger multiplier of a wall slam.");
    }

    /// <summary>Host side: act on slide requests from clients.</summary>
    internal static void Init()
    {
        RemoteEvents.Register<KnockMessage>(KnockEvent, static (ulong sender, KnockMessage message) =>
        {
            // Only the host acts on a request; malformed ones are dropped before any lookup.
            if (!SNet.IsMaster || !IsWellFormed(message))
            {
                return;
            }

            // The enemy itself if the reference resolves here, else the nearest live enemy
            // at the position that came with the request.
            EnemyAgent? enemy = message.Enemy.TryGet(out EnemyAgent? found) && found != null
                ? found
                : EnemyNear(new Vector3(message.X, message.Y, message.Z));

            if (enemy != null && enemy.Alive)
            {
                KnockbackSlides.Start(enemy,
                    new Vector3(message.DirX, 0f, message.DirZ).normalized,
                    message.Distance, message.SlamDamagePerMeter, PlayerFor(sender),
                    message.GearCategoryId);
            }
        });
    }

    /// <summary>
    /// Slide an enemy along the flattened direction: directly on the host, through a request
    /// to the host otherwise.
    /// </summary>
    internal static void Push(EnemyAgent enemy, Vector3 direction, float distance,
        float slamDamagePerMeter = 0f, PlayerAgent? attacker = null, uint gearCategoryId = 0)
    {
        // A dead enemy or a distance of zero or less sends nothing and starts nothing.
        if (enemy == null || !enemy.Alive || distance <= 0f)
        {
            return;
        }

        direction.y = 0f;
        // A length under 0.01 after flattening, as when pushing straight up or down, is dropped.
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        direction.Normalize();

        if (SNet.IsMaster)
        {
            KnockbackSlides.Start(enemy, direction, distance, slamDamagePerMeter, attacker, gearCategoryId);
        }
        else
        {
            // The client sends no attacker; the host derives it from the sender instead.
            NetworkAPI.InvokeEvent(KnockEvent,
                new KnockMessage(enemy, direction, distance, slamDamagePerMeter, gearCategoryId),
                SNet_ChannelType.GameNonCritical);
        }
    }

    /// <summary>
    /// Returns the first player whose owner has this lookup, or null if none matches.
    /// </summary>
    internal static PlayerAgent? PlayerFor(ulong lookup)
    {
        Il2CppSystem.Collections.Generic.List<PlayerAgent>.Enumerator players =
            PlayerManager.PlayerAgentsInLevel.GetEnumerator();
        while (players.MoveNext())
        {
            PlayerAgent player = players.Current;
            if (player != null && player.Owner != null && player.Owner.Lookup == lookup)
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>Whether a received request holds finite values, a positive distance, a
    /// non-negative slam damage and a usable direction, as <see cref="Push"/> sends them.</summary>
    private static bool IsWellFormed(KnockMessage message)
    {
        // Rejects NaN and infinities in every field, including the position used by the fallback
        // lookup, and applies the same direction threshold as Push.
        return float.IsFinite(message.X) && float.IsFinite(message.Y) && float.IsFinite(message.Z)
            && float.IsFinite(message.DirX) && float.IsFinite(message.DirZ)
            && float.IsFinite(message.Distance) && message.Distance > 0f
            && float.IsFinite(message.SlamDamagePerMeter) && message.SlamDamagePerMeter >= 0f
            && (message.DirX * message.DirX) + (message.DirZ * message.DirZ) >= 0.0001f;
    }

    private static EnemyAgent? EnemyNear(Vector3 position)
    {
        EnemyAgent? best = null;
        // Starts at MaxValue so the first live enemy found always becomes the best.
        float bestDistanceSq = float.MaxValue;

        foreach (Collider hit in Physics.OverlapSphere(position, 2f, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            EnemyAgent? owner = hit.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (owner == null || !owner.Alive)
            {
                continue;
            }

            // Measured from the enemy's own position, not the collider's, so several limbs of one
            // enemy compare equally.
            float distanceSq = (owner.Position - position).sqrMagnitude;
            if (distanceSq < bestDistanceSq)
            {
                bestDistanceSq = distanceSq;
                best = owner;
            }
        }

        return best;
    }

    /// <summary>
    /// The slide request. The position is where the sender saw the enemy, for the host's
    /// fallback lookup.
    /// </summary>
    private readonly struct KnockMessage
    {
        public readonly pEnemyAgent Enemy;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float DirX;
        public readonly float DirZ;
        public readonly float Distance;
        public readonly float SlamDamagePerMeter;
        public readonly uint GearCategoryId;

        /// <summary>
        /// Only X and Z of the direction are sent, since Push has already flattened it.
        /// </summary>
        public KnockMessage(EnemyAgent enemy, Vector3 direction, float distance,
            float slamDamagePerMeter, uint gearCategoryId)
        {
            SlamDamagePerMeter = slamDamagePerMeter;
            GearCategoryId = gearCategoryId;

            pEnemyAgent envelope = default;
            envelope.Set(enemy);
            Enemy = envelope;

            // The enemy's position at send time, which the host searches around if the reference
            // fails.
            Vector3 position = enemy.Position;
            X = position.x;
            Y = position.y;
            Z = position.z;
            DirX = direction.x;
            DirZ = direction.z;
            Distance = distance;
        }
    }
}
