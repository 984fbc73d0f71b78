/*
 * Knockback slides, kept per enemy in one static table, are moved frame by frame by Update. Start
 * records or replaces an enemy's slide. Update eases each slide forward along the navmesh and
 * warps the agent there. If a navmesh raycast stops short, the slide ends at that point, and if
 * real world geometry stands just ahead, the unspent distance becomes slam damage on the nearest
 * limb. A slide also ends when the enemy dies, the remaining distance gets tiny, it outlives the
 * configured time, the enemy is off the navmesh, or a step throws. Finished keys are removed only
 * after the loop.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Agents;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// Knockback hits: the enemy slides out along the bullet direction. The slide moves the
/// enemy by warping its navmesh agent each frame. If a wall blocks the path it stops
/// there and takes the slam damage.
internal sealed class KnockbackSlides : MonoBehaviour
{
    /// <summary>
    /// An area mask of -1 sets every bit, so navmesh samples and raycasts accept every area.
    /// </summary>
    const int AllAreas = -1;

    sealed class Slide
    {
        public Enemies.EnemyAgent? Enemy;
        public Vector3 Direction;
        public float Remaining;
        public float Age;
        public float SlamDamagePerMeter;
        public Player.PlayerAgent? Attacker;
        public uint GearCategoryId;
    }

    /// <summary>
    /// Keyed by the enemy's native pointer, so a new knockback on an enemy already sliding replaces
    /// its slide and resets its age.
    /// </summary>
    static readonly Dictionary<IntPtr, Slide> slides = new();

    public KnockbackSlides(IntPtr ptr) : base(ptr)
    {
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void Start(Enemies.EnemyAgent enemy, Vector3 direction, float distance, float slamDamagePerMeter = 0f, Player.PlayerAgent? attacker = null, uint gearCategoryId = 0)
    {
        // The direction is normalized so that step and Remaining are both in metres.
        slides[enemy.Pointer] = new Slide
        {
            Enemy = enemy,
            Direction = direction.normalized,
            Remaining = distance,
            SlamDamagePerMeter = slamDamagePerMeter,
            Attacker = attacker,
            GearCategoryId = gearCategoryId,
        };
    }

    void Update()
    {
        if (slides.Count == 0)
        {
            return;
        }

        // Keys are gathered here and removed after the foreach, because removing from the
        // dictionary while enumerating it would throw.
        var finished = new List<IntPtr>();
        foreach (var (key, slide) in slides)
        {
            try
            {
                var enemy = slide.Enemy;
                slide.Age += Time.deltaTime;
                // The 0.02 m floor is needed because the exponential step below never brings
                // Remaining to exactly zero.
                if (enemy == null || !enemy.Alive || slide.Remaining < 0.02f || slide.Age > Knockback.MaxSeconds.Value)
                {
                    finished.Add(key);
                    continue;
                }

                // Each frame covers a fixed fraction of the distance left, so the slide starts
                // fast and decelerates. For example, Remaining 4, Sharpness 10 and deltaTime 0.016
                // give 4 × (1 − e^−0.16) ≈ 0.59 m.
                var step = slide.Remaining * (1f - Mathf.Exp(-Knockback.Sharpness.Value * Time.deltaTime));
                var from = enemy.Position;
                var to = from + slide.Direction * step;

                // The enemy must be within 1 m of the navmesh for the navmesh raycast to have a
                // start point.
                if (!UnityEngine.AI.NavMesh.SamplePosition(from, out var start, 1f, AllAreas))
                {
                    finished.Add(key);
                    continue;
                }

                // A wall between the enemy and the target: stop at it and take the slam.
                if (UnityEngine.AI.NavMesh.Raycast(start.position, to, out var navHit, AllAreas))
                {
                    to = navHit.position;
                    // The slam uses the distance the slide still had to cover past the stop point.
                    // For example, 4 m remaining with the hit 1.5 m away passes 2.5 m.
                    var slamDamage = Formulas.SlamDamage(
                        slide.Remaining - Vector3.Distance(start.position, navHit.position),
                        slide.SlamDamagePerMeter,
                        Knockback.SlamFreeMeters.Value);
                    // A navmesh raycast also stops at plain navmesh edges, so the physics check
                    // confirms there is solid world ahead before dealing damage.
                    if (slamDamage > 0f && WallAhead(navHit.position, slide.Direction))
                    {
                        Slam(enemy, navHit.position, slide.Direction, slamDamage, slide.Attacker, slide.GearCategoryId);
                    }

                    // A zero remaining distance makes the next frame's 0.02 check finish the
                    // slide.
                    slide.Remaining = 0f;
                }
                else
                {
                    slide.Remaining -= step;
                }

                // Warp the navmesh agent to the new spot.
                if (UnityEngine.AI.NavMesh.SamplePosition(to, out var landed, 1f, AllAreas))
                {
                    // If no navmesh point lies within 1 m of the target, the enemy stays where it
                    // is this frame.
                    enemy.AI.NavmeshAgentWarp(landed.position);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons knockback slide failed: {e.Message}");
                finished.Add(key);
            }
        }

        foreach (var key in finished)
        {
            slides.Remove(key);
        }
    }

    /// <summary>
    /// The ray starts 1 m above the stop point, so it clears the floor, and looks 1.2 m onward
    /// along the slide.
    /// </summary>
    static bool WallAhead(Vector3 stop, Vector3 direction)
        => Physics.Raycast(stop + Vector3.up, direction, 1.2f, LayerManager.MASK_WORLD);

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    static void Slam(Enemies.EnemyAgent enemy, Vector3 wallPoint, Vector3 direction, float damage, Player.PlayerAgent? attacker, uint gearCategoryId)
    {
        // When no attacker was passed to Start, the local player is credited with the damage.
        var wielder = attacker != null ? attacker : Player.PlayerManager.GetLocalPlayerAgent();
        if (wielder == null)
        {
            return;
        }

        // The hit lands on the limb nearest the wall point.
        var limb = ChainLightning.NearestLimb(enemy, wallPoint);
        if (limb == null)
        {
            return;
        }

        var point = limb.transform.position;
        // The slide direction is the hit direction and its reverse is the surface normal, and the
        // stagger comes from config with a multiplier of 1.
        limb.BulletDamage(
            damage,
            wielder.Cast<Agents.Agent>(),
            point,
            direction,
            -direction,
            false,
            Knockback.SlamStagger.Value,
            1f,
            gearCategoryId);

        try
        {
            // The combat effect sits 0.3 m past the limb, facing back along the slide.
            FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.COMBAT, point + direction * 0.3f, Quaternion.LookRotation(-direction), false);
        }
        catch (Exception)
        {
            // The dent is flavor; the damage above is the hit.
        }

        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {enemy.name} slammed into a wall for {damage:0} damage.");
    }
}
