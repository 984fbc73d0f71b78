/*
 * Pushes enemies back along a flattened, normalized direction. On the host, Push starts a slide in
 * KnockbackSlides at once. On a client, it packs the enemy reference, the enemy's position, the
 * horizontal direction, the distance, the slam damage and the gear category into a message, and
 * sends it to the master under both the v2 and the legacy event names. The host's receivers,
 * registered by Init, pass each request to OnRequest. OnRequest resolves the enemy from the sent
 * reference or from its position, and resolves the attacker from a player lookup.
 */
using System;
using Agents;
using BepInEx.Configuration;
using Enemies;
using SNetwork;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Knockback for stream weapons: enemies are slid back over time rather than shoved once. Slides
// are the host's; on a client the push is sent to the host as a request.
internal static class Knockback
{
    // The v2 request carries the attacker's lookup; the legacy event is still received from
    // players running the older version.
    private const string KnockEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.Knockback.v2";
    private const string LegacyKnockEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.Knockback";

    internal static ConfigEntry<float> Sharpness = null!;
    internal static ConfigEntry<float> MaxSeconds = null!;
    internal static ConfigEntry<float> SlamFreeMeters = null!;
    internal static ConfigEntry<float> SlamStagger = null!;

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

    // Registers the receivers for knock requests sent from clients to the host.
    internal static void Init()
    {
        // For v2 requests, the attacker player comes from the lookup that Wire.Actor derives from
        // the message's attacker field and the sender.
        Wire.Register<KnockMessage>(KnockEvent, (sender, message) =>
            OnRequest(message.Knock, PlayerFor(Wire.Actor(message.Attacker, sender))));
        // Legacy requests carry no attacker field, so the sending player counts as the attacker.
        Wire.RegisterLegacy<LegacyKnockMessage>(LegacyKnockEvent, (sender, message) => OnRequest(message, PlayerFor(sender)));
    }

    private static void OnRequest(LegacyKnockMessage message, PlayerAgent? attacker)
    {
        // Only the host runs slides, so a request that reaches a non-host is ignored.
        if (!SNet.IsMaster) return;
        // When the sent enemy reference can't be resolved, the host takes the living enemy nearest
        // the position the client saw. If there is none, nothing happens.
        EnemyAgent? enemy = (message.Enemy.TryGet(out EnemyAgent? sent) && sent != null) ? sent : EnemyNear(new Vector3(message.X, message.Y, message.Z));
        // The direction is rebuilt on the horizontal plane from the two components that were sent.
        if (enemy != null)
            KnockbackSlides.Start(enemy, new Vector3(message.DirX, 0f, message.DirZ), message.Distance,
                message.SlamDamagePerMeter, attacker, message.GearCategoryId);
    }

    internal static void Push(EnemyAgent enemy, Vector3 direction, float distance,
        float slamDamagePerMeter = 0f, PlayerAgent? attacker = null, uint gearCategoryId = 0u)
    {
        // Dead or null enemies and non-positive distances are dropped before anything is sent or
        // started.
        if (enemy == null || !enemy.Alive || distance <= 0f) return;
        direction.y = 0f;
        // A purely vertical direction such as (0, 1, 0) is zero once flattened, so it pushes
        // nothing.
        if (direction.sqrMagnitude < 0.0001f) return;
        direction.Normalize();
        if (SNetwork.SNet.IsMaster)
        {
            KnockbackSlides.Start(enemy, direction, distance, slamDamagePerMeter, attacker, gearCategoryId);
            return;
        }
        // Without a known master, the push is dropped.
        SNet_Player? master = SNetwork.SNet.Master;
        if (master == null) return;
        var legacy = new LegacyKnockMessage(enemy, direction, distance, slamDamagePerMeter, gearCategoryId);
        Wire.SendTo(master, KnockEvent, new KnockMessage(legacy, Wire.LookupOf(attacker)),
            LegacyKnockEvent, legacy);
        NetPresence.WarnIfHostLacksMod("knockback");
    }

    // The player in the level whose owner has the given lookup, if any.
    internal static PlayerAgent? PlayerFor(ulong lookup)
    {
        // Returns the first player whose owner has the lookup, or null when no player in the level
        // matches.
        foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null && player.Owner != null && player.Owner.Lookup == lookup)
            {
                return player;
            }
        }
        return null;
    }

    private static EnemyAgent? EnemyNear(Vector3 position)
    {
        EnemyAgent? best = null;
        float bestSqr = float.MaxValue;
        // Distance is measured to the enemy's position, not to the collider. For enemies whose
        // limbs overlap the 2 m sphere at 1.5 m and 0.8 m, the 0.8 m one wins.
        foreach (Collider collider in Physics.OverlapSphere(position, 2f, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            EnemyAgent? enemy = collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (enemy == null || !enemy.Alive) continue;
            float sqr = (enemy.Position - position).sqrMagnitude;
            if (sqr < bestSqr) { bestSqr = sqr; best = enemy; }
        }
        return best;
    }

    private readonly struct KnockMessage
    {
        public readonly ulong Attacker;
        public readonly LegacyKnockMessage Knock;
        public KnockMessage(LegacyKnockMessage knock, ulong attacker) { Knock = knock; Attacker = attacker; }
    }

    private readonly struct LegacyKnockMessage
    {
        public readonly pEnemyAgent Enemy;
        public readonly float X, Y, Z, DirX, DirZ, Distance, SlamDamagePerMeter;
        public readonly uint GearCategoryId;
        public LegacyKnockMessage(EnemyAgent enemy, Vector3 direction, float distance, float slamDamagePerMeter, uint gearCategoryId)
        {
            // The enemy reference and its raw position are both sent, so the host can fall back to
            // a search by position.
            Enemy = new pEnemyAgent { }; Enemy.Set(enemy);
            Vector3 position = enemy.Position;
            X = position.x; Y = position.y; Z = position.z;
            // Only x and z are sent, because Push has already zeroed y.
            DirX = direction.x; DirZ = direction.z;
            Distance = distance; SlamDamagePerMeter = slamDamagePerMeter;
            GearCategoryId = gearCategoryId;
        }
    }
}
