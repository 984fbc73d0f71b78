/*
 * Damages an enemy hit by a shot and then jumps to the nearest living, unstruck enemies in reach,
 * each strike scaled down by JumpFalloff. The resulting path is drawn locally and broadcast so
 * every copy of the mod draws the same bolt. Fire finds its first target by raycast, falling back
 * to SeekerGuns' cone search, and hands non-enemy hits to LockDamage. Pulse starts from a bare
 * point instead. Both pick targets through NextTarget and NearestLimb, then end in Send. Bind must
 * run before either, because the config entries start null, and Init registers the receiver for
 * remote bolts.
 */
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

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// A shot that leaps on from what it hits: up to a config-set number of jumps on to
    /// other enemies in range, each weaker than the last.
    /// </summary>
    internal static class ChainLightning
    {
        /// <summary>
        /// Also fixes the message size: a path holds a start point, the first strike and up to
        /// MaxJumps jumps, so 5 + 2 = 7 points, matching BoltMessage's seven coordinate triples.
        /// </summary>
        internal const int MaxJumps = 5;

        /// <summary>
        /// Filled by Bind and read by Fire, Pulse and NextTarget, so Bind has to run before any
        /// bolt is fired.
        /// </summary>
        private static ConfigEntry<int> Jumps = null!;
        private static ConfigEntry<float> Range = null!;
        private static ConfigEntry<float> AssistConeDegrees = null!;
        private static ConfigEntry<float> JumpRange = null!;
        private static ConfigEntry<float> JumpFalloff = null!;
        private static ConfigEntry<float> StaggerMulti = null!;

        private const string BoltEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.ChainLightning";
        private const float BoltForward = 0.9f;

        internal const float TickSeconds = 0.08f;

        internal static void Bind(ConfigFile config)
        {
            Range = config.Bind("Chain Lightning Gun", "Range", 40f, "Metres the first strike reaches.");
            AssistConeDegrees = config.Bind("Chain Lightning Gun", "AssistConeDegrees", 6f, "A near-miss within this cone still finds a first target.");
            JumpRange = config.Bind("Chain Lightning Gun", "JumpRange", 8f, "Metres each jump can reach the next enemy.");
            JumpFalloff = config.Bind("Chain Lightning Gun", "JumpFalloff", 0.75f, "Share of the previous strike's damage each jump does.");
            StaggerMulti = config.Bind("Chain Lightning Gun", "StaggerMulti", 2f, "Stagger multiplier per strike.");
            // AcceptableValueRange keeps the setting in 0..MaxJumps, and Fire clamps it again
            // before use.
            Jumps = config.Bind("Chain Lightning Gun", "Jumps", MaxJumps,
                new ConfigDescription($"How many times a bolt leaps on to another enemy after the first strike (at most {MaxJumps}). 0 strikes one enemy only.", new AcceptableValueRange<int>(0, MaxJumps)));
        }

        internal static void Init()
        {
            // Every other copy draws the bolt it is told about, fire and forget.
            RemoteEvents.Register<BoltMessage>(BoltEvent, static (sender, message) =>
            {
                // The struck flag arrives as a byte, and the sender is passed as the source so the
                // loop and crackle sounds are keyed per firing player.
                LightningBolt.Spawn(message.Points(), message.Struck != 0, sender);
            });
        }

        /// <summary>The first strike and everything it jumps to, drawn as one bolt.</summary>
        internal static void Fire(PlayerAgent owner, Vector3 eye, Vector3 aim, float damage, uint gearCategoryId, Transform? muzzle = null)
        {
            // The first path point is only where the bolt is drawn from, at the barrel or the
            // screen; the hit test below still uses eye and aim.
            var path = new List<Vector3> { muzzle != null ? Barrel.Start(owner, muzzle, eye, aim) : LaserGuns.ScreenStart(eye, aim, BoltForward) };
            var struck = new HashSet<IntPtr>();
            EnemyAgent? current = null;
            Dam_EnemyDamageLimb? limb = null;
            // Used as the end point when nothing is hit, so a clean miss still draws a bolt of the
            // full Range along the aim.
            Vector3 point = eye + aim * Range.Value;

            // The raycast comes first; a near miss falls back to the seeker's cone below.
            if (Physics.Raycast(eye, aim, out RaycastHit hit, Range.Value, LayerManager.MASK_BULLETWEAPON_RAY))
            {
                point = hit.point;
                limb = hit.collider.GetComponent<Dam_EnemyDamageLimb>();
                current = limb?.m_base?.Owner;

                // LockDamage is tried only when the collider has no enemy limb owner; if it
                // reports a hit, the bolt stops there and is sent as not striking enemies.
                if (current == null && LockDamage.TryHit(hit.collider, damage, owner.Cast<Agent>(), hit.point, aim, hit.normal))
                {
                    // A lock was hit - nothing jumps off it.
                    path.Add(point);
                    Send(path, owner, false);
                    return;
                }
            }

            if (current == null)
            {
                // The first entry FindLocks returns becomes the target, and its AimTarget stands
                // in for the missed hit point.
                List<EnemyAgent> locks = SeekerGuns.FindLocks(eye, aim, AssistConeDegrees.Value, Range.Value);
                if (locks.Count > 0)
                {
                    current = locks[0];
                    limb = NearestLimb(current, current.AimTarget.position);
                    point = current.AimTarget.position;
                }
            }

            // A miss, or a target already dead, draws the bolt to the end point without dealing
            // damage.
            if (current == null || limb == null || !current.Alive)
            {
                path.Add(point);
                Send(path, owner, false);
                return;
            }

            float strike = damage;

            // The loop runs up to jumps + 1 times, the first strike plus its jumps. With Jumps 2,
            // damage 100 and falloff 0.75, the strikes deal 100, 75 and 56.25.
            int jumps = Mathf.Clamp(Jumps.Value, 0, MaxJumps);
            for (int jump = 0; jump <= jumps && current != null && limb != null; jump++)
            {
                // The enemy is marked before NextTarget runs, so it can't be picked again within
                // the same bolt.
                struck.Add(current!.Pointer);
                Vector3 from = path[path.Count - 1];
                // If the last point and the strike are within 1 cm of each other (sqrMagnitude
                // 1e-4), the aim direction is used instead of normalizing a near-zero vector.
                Vector3 direction = (point - from).sqrMagnitude > 1e-4f ? (point - from).normalized : aim;
                limb.BulletDamage(strike, owner.Cast<Agent>(), point, direction, -direction, false,
                    StaggerMulti.Value, 1f, gearCategoryId);
                path.Add(point);

                strike *= JumpFalloff.Value;
                current = NextTarget(point, struck);
                if (current == null)
                {
                    break;
                }
                point = current.AimTarget.position;
                limb = NearestLimb(current, point);
            }

            Send(path, owner, true);
        }

        /// <summary>
        /// A bolt with no gun behind it, leaping from a point to the nearest enemy in range
        /// and on from there. Returns false when nothing was in reach.
        /// </summary>
        internal static bool Pulse(PlayerAgent owner, Vector3 from, float range, float damage, int jumps, uint gearCategoryId)
        {
            var struck = new HashSet<IntPtr>();
            // The range argument widens or narrows only this first hop; the later hops fall back
            // to JumpRange.
            EnemyAgent? current = NextTarget(from, struck, range);
            if (current == null)
            {
                // When nothing is in reach, nothing is drawn or sent.
                return false;
            }

            var path = new List<Vector3> { from };
            float strike = damage;
            // Unlike Fire, jumps isn't clamped here; BoltMessage still carries at most seven
            // points.
            for (int jump = 0; jump <= jumps && current != null; jump++)
            {
                Vector3 point = current.AimTarget.position;
                Dam_EnemyDamageLimb? limb = NearestLimb(current, point);
                if (limb == null)
                {
                    break;
                }
                struck.Add(current.Pointer);
                Vector3 direction = (point - path[path.Count - 1]).normalized;
                limb.BulletDamage(strike, owner.Cast<Agent>(), point, direction, -direction, false,
                    StaggerMulti.Value, 1f, gearCategoryId);
                path.Add(point);
                strike *= JumpFalloff.Value;
                current = NextTarget(point, struck);
            }
            // The path is longer than its start point only if at least one strike landed, which is
            // what marks the bolt as having struck enemies.
            Send(path, owner, path.Count > 1);
            return true;
        }

        private static void Send(List<Vector3> path, PlayerAgent owner, bool struckEnemies)
        {
            // Drawn locally at once with the owner's Lookup as the sound source, or 0 without one,
            // then broadcast on the non-critical channel.
            LightningBolt.Spawn(path.ToArray(), struckEnemies, owner.Owner != null ? owner.Owner.Lookup : 0UL);
            NetworkAPI.InvokeEvent(BoltEvent, new BoltMessage(path, struckEnemies), SNet_ChannelType.GameNonCritical);
        }

        /// <summary>
        /// The nearest living, not yet struck enemy in reach with no world geometry in the way.
        /// </summary>
        private static EnemyAgent? NextTarget(Vector3 from, HashSet<IntPtr> struck, float? range = null)
        {
            float reach = range ?? JumpRange.Value;
            EnemyAgent? best = null;
            float bestDistance = float.MaxValue;

            // One enemy can show up through several limb colliders. The repeats measure the same
            // AimTarget distance, and the >= test below skips them.
            foreach (Collider collider in Physics.OverlapSphere(from, reach, LayerManager.MASK_ENEMY_DAMAGABLE))
            {
                EnemyAgent? enemy = collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
                if (enemy == null || !enemy.Alive || struck.Contains(enemy.Pointer))
                {
                    continue;
                }
                Vector3 point = enemy.AimTarget.position;
                float distance = Vector3.Distance(from, point);
                // The distance test comes first, so the world linecast is only paid for a
                // candidate closer than the best so far.
                if (distance >= bestDistance || Physics.Linecast(from, point, LayerManager.MASK_WORLD))
                {
                    continue;
                }
                best = enemy;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// The limb a strike lands on - the one nearest where it arrived.
        /// </summary>
        internal static Dam_EnemyDamageLimb? NearestLimb(EnemyAgent enemy, Vector3 point)
        {
            Dam_EnemyDamageLimb? best = null;
            float bestDistance = float.MaxValue;
            foreach (Dam_EnemyDamageLimb limb in enemy.GetComponentsInChildren<Dam_EnemyDamageLimb>())
            {
                // Squared distance is enough for ranking. An enemy with no limbs yields null,
                // which ends the chain in both Fire and Pulse.
                float distance = (limb.transform.position - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = limb;
                }
            }
            return best;
        }

        /// <summary>
        /// Carries the path as a count plus seven fixed coordinate triples, a fixed-size layout
        /// handed to NetworkAPI.
        /// </summary>
        private readonly struct BoltMessage
        {
            public readonly byte Count, Struck;
            public readonly float X0, Y0, Z0, X1, Y1, Z1, X2, Y2, Z2, X3, Y3, Z3, X4, Y4, Z4, X5, Y5, Z5, X6, Y6, Z6;

            public BoltMessage(List<Vector3> path, bool struckEnemies)
            {
                // Longer paths are cut to seven points: a nine-point path arrives as its first
                // seven.
                Count = (byte)Math.Min(path.Count, MaxJumps + 2);
                Struck = (byte)(struckEnemies ? 1 : 0);
                // Slots past the end of the path are filled with zero vectors, and Count tells the
                // receiver to ignore them.
                Vector3 c0 = P(path, 0), c1 = P(path, 1), c2 = P(path, 2), c3 = P(path, 3), c4 = P(path, 4), c5 = P(path, 5), c6 = P(path, 6);
                X0 = c0.x; Y0 = c0.y; Z0 = c0.z; X1 = c1.x; Y1 = c1.y; Z1 = c1.z;
                X2 = c2.x; Y2 = c2.y; Z2 = c2.z; X3 = c3.x; Y3 = c3.y; Z3 = c3.z;
                X4 = c4.x; Y4 = c4.y; Z4 = c4.z; X5 = c5.x; Y5 = c5.y; Z5 = c5.z;
                X6 = c6.x; Y6 = c6.y; Z6 = c6.z;
            }

            public Vector3[] Points()
            {
                var all = new[] { new Vector3(X0, Y0, Z0), new Vector3(X1, Y1, Z1), new Vector3(X2, Y2, Z2), new Vector3(X3, Y3, Z3), new Vector3(X4, Y4, Z4), new Vector3(X5, Y5, Z5), new Vector3(X6, Y6, Z6) };
                // Only Count points come back; with fewer than two, LightningBolt.Spawn returns
                // without drawing.
                var result = new Vector3[Math.Min(Count, all.Length)];
                Array.Copy(all, result, result.Length);
                return result;
            }

            private static Vector3 P(List<Vector3> path, int i) => i < path.Count ? path[i] : Vector3.zero;
        }
    }
}
