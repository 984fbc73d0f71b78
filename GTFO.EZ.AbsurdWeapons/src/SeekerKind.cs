/*
 * Holds the seeker projectile templates and maps ids to them. Bind reads config to build Plasma
 * and Hive, while Shard is fixed in code. ForGun maps a gun id to a template, and ForId maps a
 * template's byte Id back to it. Bind must run before ForId, because ForId reads Plasma.Id and
 * Hive.Id and throws a NullReferenceException while they are still null.
 */
using BepInEx.Configuration;

using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// What makes one seeker projectile different from another. A template,
    /// not the flying object.
    /// </summary>
    internal sealed record SeekerKind(byte Id, ProjectileType Projectile)
    {
        private const float TurnBoost = 11f;

        internal float Speed { get; init; }

        /// <summary>
        /// Defaults to true. Plasma turns it off, while Hive and Shard keep the default.
        /// </summary>
        internal bool Homing { get; init; } = true;

        internal bool SmartLock { get; init; }
        internal float LockConeDegrees { get; init; }
        internal float LockRange { get; init; }
        internal int MaxLocks { get; init; }
        /// <summary>
        /// Hive sets this to the same 0.4 as the default. Plasma and Shard inherit it.
        /// </summary>
        internal float CurveBend { get; init; } = 0.4f;

        internal float TurnDegreesPerSecond { get; init; }
        internal float Lifetime { get; init; }
        internal float SearchRange { get; init; }
        internal float SearchConeDegrees { get; init; }

        internal float LaunchSeconds { get; init; }

        internal float SpreadDegrees { get; init; }

        internal float WobbleDegrees { get; init; }
        internal float WobbleHz { get; init; }
        internal float BlastRadius { get; init; }
        internal float BlastDamage { get; init; }
        internal float BlastStagger { get; init; }

        internal Color FlashColor { get; init; }
        internal float FlashRange { get; init; }
        /// <summary>
        /// Only Plasma overrides this, raising it to 7. Hive and Shard keep 3.
        /// </summary>
        internal float FlashIntensity { get; init; } = 3f;

        internal bool Sparks { get; init; }

        /// <summary>
        /// None of the three templates sets this, so it stays null and SplitCount stays 0.
        /// </summary>
        internal SeekerKind SplitInto { get; init; }
        internal int SplitCount { get; init; }

        internal float OwnDamage { get; init; }
        /// <summary>
        /// The config text describes a hit as DamageScale x 1dDamageDie. With the defaults of 5 and
        /// 8, that gives 5 to 40 per hit.
        /// </summary>
        internal int DamageDie { get; init; }
        internal float DamageScale { get; init; }

        internal Color Tint { get; init; }

        /// <summary>
        /// Each entry's Value is read once, when the record is built. A later config change leaves
        /// the templates as they are. Calling Bind again replaces Plasma and Hive with new
        /// instances.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            const string plasma = "Plasma Guns";
            ConfigEntry<float> speed = config.Bind(plasma, "BallSpeed", 57.2f, "Plasma ball speed, m/s (twice Doom's 28.6).");
            ConfigEntry<int> damageDie = config.Bind(
                plasma,
                "DamageDie",
                8,
                "Each hit rolls DamageScale x 1dDamageDie.");
            ConfigEntry<float> ballScale = config.Bind(
                plasma,
                "DamageScale",
                5f,
                "Each hit rolls DamageScale x 1dDamageDie.");
            ConfigEntry<float> blastRadius = config.Bind(plasma, "BlastRadius", 1.75f, "Metres of the small shock on impact.");
            ConfigEntry<float> blastDamage = config.Bind(plasma, "BlastDamage", 6f, "Damage at the shock's center.");
            ConfigEntry<float> blastStagger = config.Bind(plasma, "BlastStagger", 3f, "Shock stagger multiplier.");
            // Id 1 has to stay distinct from Hive's 2 and Shard's 3, because ForId returns the
            // first template whose Id matches.
            Plasma = new SeekerKind(1, ProjectileType.TargetingSmall)
            {
                Speed = speed.Value,
                Homing = false,
                Lifetime = 6f,
                DamageDie = damageDie.Value,
                DamageScale = ballScale.Value,
                Tint = new Color(0.3f, 0.55f, 1f),
                BlastRadius = blastRadius.Value,
                BlastDamage = blastDamage.Value,
                BlastStagger = blastStagger.Value,
                FlashColor = ElectricBlue,
                FlashRange = 4f,
                FlashIntensity = 7f,
                Sparks = true
            };

            const string hive = "Hive Guns";
            ConfigEntry<float> roundSpeed = config.Bind(hive, "RoundSpeed", 45f, "Round speed, m/s.");
            ConfigEntry<float> turnRate = config.Bind(hive, "TurnRate", 1500f, "How fast a homing round can turn, degrees/second.");
            ConfigEntry<float> lockCone = config.Bind(hive, "LockConeDegrees", 35f, "Cone around the crosshair that locks count as nearby.");
            ConfigEntry<float> lockRange = config.Bind(hive, "LockRange", 60f, "Metres a lock can be picked up from.");
            ConfigEntry<int> maxLocks = config.Bind(hive, "MaxLocks", 6, "How many enemies it cycles locks between.");
            Hive = new SeekerKind(2, ProjectileType.Seeker)
            {
                Speed = roundSpeed.Value,
                Lifetime = 3f,
                TurnDegreesPerSecond = turnRate.Value,
                SearchRange = 50f,
                SearchConeDegrees = 120f,
                SmartLock = true,
                LockConeDegrees = lockCone.Value,
                LockRange = lockRange.Value,
                MaxLocks = maxLocks.Value,
                CurveBend = 0.4f,
                FlashColor = new Color(1f, 0.55f, 0.25f),
                FlashRange = 3f
            };
        }

        /// <summary>
        /// Static initializers run in textual order, so this has to stay above Shard. If it moved
        /// below, Shard would read the default all-zero Color for its FlashColor.
        /// </summary>
        private static readonly Color ElectricBlue = new(0.45f, 0.75f, 1f);

        // The thrown family. Not one member of ForGun, so it resolves only
        // through ForId.
        internal static readonly SeekerKind Shard = new(3, ProjectileType.Seeker)
        {
            Speed = 30f,
            Lifetime = 2.5f,
            LaunchSeconds = 0.08f,
            SpreadDegrees = 70f,
            TurnDegreesPerSecond = 1320f * 3.5f,
            SearchRange = 20f,
            SearchConeDegrees = 180f,
            OwnDamage = 8f,
            BlastRadius = 1.5f,
            BlastDamage = 4f,
            BlastStagger = 3f,
            FlashColor = ElectricBlue,
            FlashRange = 3f
        };

        // Null until Bind runs.
        internal static SeekerKind Plasma = null;
        internal static SeekerKind Hive = null;

        /// <summary>
        /// Gun ids 1101 and 1105 map to Plasma, and 1102 and 1104 map to Hive. Any other id gives
        /// null. Before Bind runs, the known ids also give null.
        /// </summary>
        internal static SeekerKind ForGun(uint id) => id switch
        {
            1101 or 1105 => Plasma,
            1102 or 1104 => Hive,
            _ => null
        };

        /// <summary>
        /// Checks Plasma, then Hive, then Shard, and returns the first match. A byte that matches
        /// none of them gives null.
        /// </summary>
        internal static SeekerKind ForId(byte id)
        {
            if (id == Plasma.Id)
            {
                return Plasma;
            }

            if (id == Hive.Id)
            {
                return Hive;
            }

            if (id == Shard.Id)
            {
                return Shard;
            }

            return null;
        }
    }
}
