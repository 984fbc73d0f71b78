using System;
using System.Collections.Generic;
using System.Text;
using Agents;
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using FX_EffectSystem;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// A borrowed game projectile flown by hand: straight ahead, or bending toward the nearest living
/// enemy in a cone if the kind is homing, or along a curve onto a locked target. The projectile's own
/// component is switched off, so it keeps its look but the flight is done here.
///
/// When it hits an enemy, the damage goes through the enemy's own damage limb, the same way a bullet
/// does. The burst flash and everything else the kind adds are spawned from here.
/// </summary>
internal sealed class SeekerProjectile : MonoBehaviour
{
    private const float HitRadius = 0.15f;
    private const float RetargetInterval = 0.2f;
    private const float FadeOutSeconds = 1f;
    private const float FlashSeconds = 0.12f;

    private static bool tintDumped;

    /// <summary>One line per tint step that's thrown, for the whole session — so a change that breaks
    /// one of them shows up once instead of once per shot.</summary>
    private static readonly HashSet<string> tintFailuresLogged = new();

    private static int HitMask =>
        LayerManager.MASK_ENEMY_DAMAGABLE | LayerManager.MASK_PROJECTILE_BLOCKERS | LayerManager.MASK_BULLETWEAPON_RAY;

    private SeekerKind kind;
    private PlayerAgent owner;
    private float damage;
    private float staggerMulti;
    private float precisionMulti;
    private uint gearCategoryId;
    private Vector3 direction;
    private Vector3 wobbleAxis;
    private float age;
    private float retargetIn;
    private float fadeLeft;
    private float wobblePhase;
    private EnemyAgent target;
    private IntPtr ignoredEnemy;
    private bool dead;

    /// <summary>Whether the projectile steers toward the nearest enemy it can see.</summary>
    private bool homing;

    private bool curving;
    private Vector3 curveStart;
    private Vector3 curveControl;
    private Vector3 curveEnd;
    private float curveProgress;
    private EnemyAgent curveTarget;

    /// <summary>The recolored copies <see cref="Tint"/> gave the projectile's meshes, so they get
    /// freed with it.</summary>
    private List<Material> tintedMaterials;

    public SeekerProjectile(IntPtr ptr) : base(ptr)
    {
    }

    private void OnDestroy()
    {
        if (tintedMaterials == null)
        {
            return;
        }

        foreach (var material in tintedMaterials)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }

        tintedMaterials = null;
    }

    /// <param name="lockTarget">Enemy to curve toward; the flight bends to his chest, not a fixed point,
    /// so walking away mid-curve can't miss. If he's dead mid-flight, a homing kind falls back to its
    /// normal search and any other keeps flying to where he was last.</param>
    /// <param name="lockPoint">Fixed point in space to curve toward instead of a target, used when
    /// <paramref name="lockTarget"/> is null.</param>
    [HideFromIl2Cpp]
    internal static void Spawn(SeekerKind kind, Vector3 position, Vector3 direction, PlayerAgent owner,
        float damage, float staggerMulti, float precisionMulti, uint gearCategoryId,
        IntPtr ignoredEnemy = default, EnemyAgent lockTarget = null, Vector3? lockPoint = null)
    {
        // The spread is applied before the projectile is spawned, so its first rotation, the
        // wobble axis and the curve's control point all use the jittered direction.
        direction = Spread(direction.normalized, kind.SpreadDegrees);

        var projectile = ProjectileManager.SpawnProjectileType(kind.Projectile, position,
            Quaternion.LookRotation(direction));
        if (projectile == null)
        {
            return;
        }

        // The projectile's own component is fired so it sets itself up, its sound is stopped, and it
        // stays disabled so it doesn't fly the projectile itself. Caught, because the projectile still
        // flies without it.
        var projectileBase = projectile.GetComponent<ProjectileBase>();
        if (projectileBase != null)
        {
            // Disabled both before and after OnFire, so it never gets a frame to fly the
            // projectile itself, even if OnFire turns it back on or throws halfway.
            projectileBase.enabled = false;
            try
            {
                projectileBase.OnFire(null);
                projectileBase.m_soundPlayer?.Stop();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning(
                    $"GTFO.EZ.AbsurdWeapons couldn't fully silence a borrowed projectile: {exception.Message}");
            }

            projectileBase.enabled = false;
        }

        // A tint with zero alpha means no tint: the prefab keeps its own colors and no material
        // copies are made.
        List<Material> tintedMaterials = kind.Tint.a > 0f ? Tint(projectile, kind.Tint) : null;
        var seeker = projectile.AddComponent<SeekerProjectile>();
        seeker.tintedMaterials = tintedMaterials;
        seeker.kind = kind;
        seeker.owner = owner;
        // A kind's own damage wins over the damage passed in; non-positive multipliers fall back
        // to 1.
        seeker.damage = kind.OwnDamage > 0f ? kind.OwnDamage : damage;
        seeker.staggerMulti = staggerMulti > 0f ? staggerMulti : 1f;
        seeker.precisionMulti = precisionMulti > 0f ? precisionMulti : 1f;
        seeker.gearCategoryId = gearCategoryId;
        seeker.direction = direction;
        seeker.ignoredEnemy = ignoredEnemy;
        seeker.wobbleAxis = Vector3.Cross(direction, Random.onUnitSphere).normalized;
        seeker.wobblePhase = Random.value * Mathf.PI * 2f;
        // The first target search waits until the launch time has run out. Update doesn't steer
        // before LaunchSeconds anyway.
        seeker.retargetIn = kind.LaunchSeconds;
        seeker.homing = kind.Homing;

        // Locked shot: fly a curve from the muzzle to the target instead of a straight shot that has to
        // track him. The control point lies on the line out of the muzzle, a share of the distance
        // ahead — so the shot leaves straight, then arcs around. The target is followed in flight, so
        // walking sideways doesn't make the curve miss.
        Vector3? lockAt = lockTarget != null ? lockTarget.AimTarget.position : lockPoint;
        if (lockAt != null)
        {
            seeker.curving = true;
            seeker.curveTarget = lockTarget;
            seeker.curveStart = position;
            seeker.curveEnd = lockAt.Value;

            // Worked example: muzzle 10 m from the target with CurveBend 0.5 puts the control
            // point 5 m straight ahead of the muzzle.
            seeker.curveControl = position +
                                  direction * (Vector3.Distance(position, lockAt.Value) * kind.CurveBend);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dead)
        {
            fadeLeft -= dt;
            if (fadeLeft <= 0f)
            {
                Destroy(gameObject);
            }

            return;
        }

        age += dt;
        // Lifetime is checked before flight, so a curving shot that never connects also dies when
        // its time is up.
        if (age >= kind.Lifetime)
        {
            Die();
            return;
        }

        if (curving)
        {
            FlyCurve(dt);
            return;
        }

        if (homing && age >= kind.LaunchSeconds)
        {
            // A lost or dead target is dropped right away. The search runs only every
            // RetargetInterval seconds, because each one is an overlap query plus a line check per
            // candidate.
            if (target == null || !target.Alive)
            {
                target = null;
                retargetIn -= dt;
                if (retargetIn <= 0f)
                {
                    retargetIn = RetargetInterval;
                    target = FindTarget();
                }
            }

            if (target != null)
            {
                Vector3 to = (target.AimTarget.position - transform.position).normalized;

                direction = Vector3
                    .RotateTowards(direction, to, kind.TurnDegreesPerSecond * Mathf.Deg2Rad * dt, 0f)
                    .normalized;
            }
        }

        Vector3 heading = direction;
        // The wobble is used only while nothing is locked on, so a homing shot flies clean once it
        // has a target. It changes this frame's heading but not the stored direction, so the
        // wobble doesn't build up over frames.
        if (kind.WobbleDegrees > 0f && target == null)
        {
            heading = Quaternion.AngleAxis(
                          Mathf.Sin(age * kind.WobbleHz * Mathf.PI * 2f + wobblePhase) * kind.WobbleDegrees,
                          wobbleAxis) * direction;
        }

        Vector3 from = transform.position;
        float step = kind.Speed * dt;
        Vector3 next = from + heading * step;

        // The sphere cast covers the whole step from the current spot, so a fast shot can't pass
        // through a thin enemy or wall between two frames.
        if (Physics.SphereCast(from, HitRadius, heading, out RaycastHit hit, step, HitMask))
        {
            transform.position = hit.point;
            Impact(hit, heading);
            Die();
            return;
        }

        transform.SetPositionAndRotation(next, Quaternion.LookRotation(heading));
    }

    /// <summary>
    /// Moves along a quadratic Bezier from the muzzle to the target (control point ahead of the
    /// muzzle, so the shot leaves forward before it arcs around). A sphere cast along each step counts
    /// an enemy or a wall in the way as a hit. The target is followed while the curve is running — the
    /// curve's end is moved to where he is now.
    /// </summary>
    [HideFromIl2Cpp]
    private void FlyCurve(float dt)
    {
        if (curveTarget != null)
        {
            if (curveTarget.Alive)
            {
                curveEnd = curveTarget.AimTarget.position;
            }
            else if (homing)
            {
                // A homing shot goes back to hunting for someone else right away; any other shot
                // keeps flying to where its target was last.
                curving = false;
                curveTarget = null;
                target = null;
                retargetIn = 0f;
                // Returns without moving this frame. retargetIn of 0 makes the next Update search
                // at once, and curving is off, so it never comes back here.
                return;
            }
        }

        // The rough length is the sum of the two control legs, which is never shorter than the
        // curve itself. So the shot moves a little slower than Speed on tight bends. The 0.5 floor
        // keeps the division away from zero when the target is right at the muzzle.
        float arm = Mathf.Max(0.5f,
            Vector3.Distance(curveStart, curveControl) + Vector3.Distance(curveControl, curveEnd));

        // The parameter advances by how far this frame's step travels along the curve's rough length,
        // so the shot moves at its own speed in metres per second.
        curveProgress = Mathf.Min(1f, curveProgress + kind.Speed * dt / arm);

        float rest = 1f - curveProgress;
        Vector3 position =
            rest * rest * curveStart +
            2f * rest * curveProgress * curveControl +
            curveProgress * curveProgress * curveEnd;

        Vector3 from = transform.position;
        Vector3 step = position - from;
        // A zero step would give no heading and an invalid LookRotation, so a tiny forward step is
        // used instead. This happens when the moved end point cancels the frame's progress.
        if (step.sqrMagnitude < 1e-6f)
        {
            step = direction * 0.001f;
        }

        Vector3 heading = step.normalized;
        if (!Physics.SphereCast(from, HitRadius, heading, out RaycastHit hit, step.magnitude, HitMask))
        {
            direction = heading;
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(heading));
            if (curveProgress >= 1f)
            {
                // The end of the curve was reached without a hit: fly on straight from here.
                curving = false;
            }

            return;
        }

        transform.position = hit.point;
        Impact(hit, heading);
        Die();
    }

    [HideFromIl2Cpp]
    private void Impact(RaycastHit hit, Vector3 heading)
    {
        var limb = hit.collider.GetComponent<Dam_EnemyDamageLimb>();
        EnemyAgent enemy = limb?.m_base?.Owner;

        if (kind.FlashRange > 0f)
        {
            // A touch back along the heading, so the light sits in front of the surface it hit.
            BurstFlash.Spawn(hit.point - heading * 0.3f, kind.FlashColor,
                kind.FlashRange, kind.FlashIntensity, FlashSeconds);
        }

        if (kind.Sparks)
        {
            try
            {
                FX_Manager.PlayEffect(false, FX_GroupName.Bullethit_Flesh, hit.point,
                    Quaternion.LookRotation(hit.normal), false);
            }
            catch (Exception)
            {
                // The sparks are only a look; the hit goes on without them.
            }
        }

        if (owner != null)
        {
            Agent source = owner.Cast<Agent>();
            // Only a live enemy takes bullet damage. A limb of an enemy that is already dead gets
            // nothing here, but the blast below still goes off.
            if (limb != null && enemy != null && enemy.Alive)
            {
                var roll = RollDamage();

                limb.BulletDamage(roll, source, hit.point, heading, hit.normal, true, staggerMulti,
                    precisionMulti, gearCategoryId);
            }
            else if (limb == null)
            {
                // A collider with no enemy limb is passed on as a possible lock or object hit.
                LockDamage.TryHit(hit.collider, RollDamage(), source, hit.point, heading, hit.normal);
            }

            if (kind.BlastRadius > 0f)
            {
                // The blast center is lifted off the surface along the normal, so the area check
                // doesn't start inside the wall. The enemy that was hit goes along with it.
                AreaDamage.Apply(
                    hit.point + hit.normal * HitRadius, kind.BlastRadius, kind.BlastDamage, 0.4f,
                    kind.BlastStagger, source, enemy, gearCategoryId);
            }
        }

        // Splitting needs an enemy behind the hit collider, so a wall or an object never splits
        // the shot.
        if (kind.SplitInto != null && enemy != null)
        {
            for (var i = 0; i < kind.SplitCount; i++)
            {
                // Each child starts a little back from the hit point and heads back the way the
                // shot came, so it leaves the enemy instead of hitting him again. The hit enemy is
                // passed as ignoredEnemy, which keeps the children's target search off him.
                // Children get damage 0, so they use their own kind's OwnDamage or die roll.
                Spawn(kind.SplitInto, hit.point - heading * 0.4f, -heading, owner, 0f,
                    staggerMulti, precisionMulti, gearCategoryId, ignoredEnemy: enemy.Pointer);
            }
        }
    }

    [HideFromIl2Cpp]
    private float RollDamage()
    {
        // No die: the projectile's own damage.
        if (kind.DamageDie <= 0)
        {
            return damage;
        }

        // Worked example: DamageDie 6 with DamageScale 2.5 gives 2.5, 5 … 15. The upper bound of
        // the int Random.Range is exclusive, hence the +1.
        return kind.DamageScale * Random.Range(1, kind.DamageDie + 1);
    }

    [HideFromIl2Cpp]
    private EnemyAgent FindTarget()
    {
        Vector3 origin = transform.position;
        EnemyAgent best = null;
        // Starting the best angle at the cone's half-width means only enemies inside the cone can
        // win. Among those, the one closest to the current heading wins, not the nearest one.
        float bestAngle = kind.SearchConeDegrees;

        foreach (Collider collider in Physics.OverlapSphere(origin, kind.SearchRange,
                     LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            EnemyAgent candidate = collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            // An enemy has many limb colliders, so the same enemy turns up more than once.
            // Skipping the current best saves redoing its line check.
            if (candidate == null || !candidate.Alive || candidate == best ||
                candidate.Pointer == ignoredEnemy)
            {
                continue;
            }

            Vector3 point = candidate.AimTarget.position;
            float angle = Vector3.Angle(direction, point - origin);
            // A candidate is kept only if world geometry doesn't block the line to its aim point.
            if (angle >= bestAngle || Physics.Linecast(origin, point, LayerManager.MASK_WORLD))
            {
                continue;
            }

            best = candidate;
            bestAngle = angle;
        }

        return best;
    }

    /// <summary>
    /// Makes the prefab take <paramref name="color"/>: tints its light and its trails, then recolors
    /// every color property of every non-trail renderer's own material copy, so the tint can't leak
    /// into the prefab itself. Returns the copies for <see cref="OnDestroy"/> to free. Every step is
    /// separately caught, so a recolor that throws can't stop the spawn.
    /// </summary>
    private static List<Material> Tint(GameObject go, Color color)
    {
        var copies = new List<Material>();

        TintStep("light", () =>
        {
            var targeting = go.GetComponent<ProjectileTargeting>();
            if (targeting != null && targeting.m_light != null)
            {
                targeting.m_light.Color = color;
            }
        });

        TintStep("trails", () =>
        {
            foreach (TrailRenderer trail in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = color;
                trail.endColor = new Color(color.r, color.g, color.b, 0f);
            }
        });

        TintStep("materials", () =>
        {
            // Shader and property names are dumped only for the first tinted projectile in the
            // session.
            StringBuilder dump = tintDumped ? null : new StringBuilder("GTFO.EZ.AbsurdWeapons projectile tint: ");

            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Trails were already colored by startColor and endColor, so their materials are
                // left as they are.
                if (renderer == null || renderer.TryCast<TrailRenderer>() != null)
                {
                    continue;
                }

                // Renderer.material hands back the renderer's own copy, so the shared material is
                // left alone.
                Material material = renderer.material;
                if (material == null)
                {
                    continue;
                }

                // The copy is recorded before the recolor, so if a later property throws,
                // OnDestroy still frees it.
                copies.Add(material);

                Shader shader = material.shader;
                dump?.Append($"[{renderer.name} shader '{(shader != null ? shader.name : "?")}':");

                // Every color property is set, whatever the shader calls it; emissive and glow ones
                // get double strength.
                for (int i = 0, count = shader != null ? shader.GetPropertyCount() : 0; i < count; i++)
                {
                    if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        continue;
                    }

                    string name = shader.GetPropertyName(i);
                    Color current = material.GetColor(name);
                    dump?.Append($" {name}={current}");

                    bool emissive = name.IndexOf("emis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0;

                    // The shader's own alpha is kept for each property, so a tint can't make an
                    // opaque part see-through.
                    material.SetColor(name,
                        new Color(color.r, color.g, color.b, current.a) * (emissive ? 2f : 1f));
                }

                dump?.Append("] ");
            }

            if (dump != null)
            {
                tintDumped = true;
                Plugin.Logger.LogInfo(dump.ToString());
            }
        });

        return copies;
    }

    private static void TintStep(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // One line per tint step per session, not one per shot.
            if (tintFailuresLogged.Add(step))
            {
                Plugin.Logger.LogWarning(
                    $"GTFO.EZ.AbsurdWeapons couldn't tint a projectile's {step} (further failures not logged): {exception}");
            }
        }
    }

    /// <summary>
    /// Jitters <paramref name="forward"/> by a random angle of up to <paramref name="degrees"/> on each
    /// of two axes perpendicular to it. A spread of 0 or less comes back unchanged.
    /// </summary>
    private static Vector3 Spread(Vector3 forward, float degrees)
    {
        if (degrees <= 0f)
        {
            return forward;
        }

        Vector2 offset = Random.insideUnitCircle * degrees;
        Vector3 across = Vector3.Cross(Vector3.up, forward);
        if (across.sqrMagnitude < 0.001f)
        {
            across = Vector3.right; // forward is straight up or down: any side will do
        }

        across.Normalize();

        // across is sideways, tilt is the local up. Together with forward they make an orthonormal
        // frame, so the jitter goes up to degrees on each axis. Because the offset comes from
        // inside the unit circle, the combined tilt stays within about that many degrees.
        Vector3 tilt = Vector3.Cross(forward, across);
        return (Quaternion.AngleAxis(offset.x, tilt) * Quaternion.AngleAxis(offset.y, across) * forward)
            .normalized;
    }

    [HideFromIl2Cpp]
    private void Die()
    {
        // The object stays alive for FadeOutSeconds, so trails and stopped particles can fade out
        // naturally. Meshes and lights go off at once.
        dead = true;
        fadeLeft = FadeOutSeconds;
        foreach (ParticleSystem particle in GetComponentsInChildren<ParticleSystem>())
        {
            particle.Stop();
        }

        foreach (MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>())
        {
            mesh.enabled = false;
        }

        foreach (Light light in GetComponentsInChildren<Light>())
        {
            light.enabled = false;
        }

        var targeting = GetComponent<ProjectileTargeting>();
        if (targeting != null && targeting.m_light != null)
        {
            targeting.m_light.enabled = false;
        }
    }
}
