using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using FX_EffectSystem;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// The airborne rocket. It flies straight, trails sparks and dust, and explodes on contact
// or when its owner presses detonate. It burns out quietly once its lifetime runs out.
internal sealed partial class RocketProjectile : MonoBehaviour
{
    public RocketProjectile(IntPtr ptr) : base(ptr) { }

    // Local rockets by trigger id, so the owner's detonation packet can find its own.
    private static readonly Dictionary<uint, RocketProjectile> live = new();

    // Every rocket fuse keys off the same button in the same frame; take one detonation, not all.
    private static int detonatedFrame = -1;

    private const float Radius = 0.15f;

    // Sparks draw 1 or 2 of these per emit.
    private const float SparkInterval = 0.05f;

    // Dust puffs land this far behind the point they were queued for.
    private const float DustInterval = 0.4f;
    private const float DustBehind = 1.5f;

    // Spacing stays at DustNearSpacing within DustDenseRange, then ramps linearly out to
    // DustRampEnd toward the flight's own travel per DustInterval.
    private const float DustNearSpacing = 0.75f;
    private const float DustDenseRange = 6f;
    private const float DustRampEnd = 20f;

    // Cap spawns per frame so a framerate hitch doesn't dump all remaining puffs at once.
    private const int MaxDustPerFrame = 8;

    private static readonly Color GlowColor = new(1f, 0.45f, 0.15f);
    private static readonly Color FlameColor = new(1f, 0.45f, 0.15f, 0.55f);
    private static readonly Color CoreColor = new(1f, 0.85f, 0.45f);
    private const float FlameSize = 0.32f;
    private const float CoreSize = 0.18f;

    // One shared material per colour, created on first use.
    private static Material? flameMaterial;
    private static Material? coreMaterial;

    // Enemies and world geometry. Other players are tested separately.
    private static int HitMask =>
        LayerManager.MASK_ENEMY_DAMAGABLE | LayerManager.MASK_WORLD;

    private uint id;
    // The launcher the owner fired with, credited for the blast damage.
    private uint gearCategoryId;
    private PlayerAgent? owner;
    private Vector3 direction;
    private Vector3 origin;
    private float age;
    private float nextSpark;
    private float nextDustDistance;
    private float launchedAt;
    private float flickerSeed;
    private Transform? flame;
    private Transform? core;
    private EffectLight? glow;
    private bool exploded;

    // HideFromIl2CppAttribute keeps interop off these.
    [HideFromIl2CppAttribute]
    internal static void Spawn(uint id, PlayerAgent owner, Vector3 position, Vector3 direction,
        uint gearCategoryId = 0)
    {
        GameObject go = new("GTFO.EZ.AbsurdWeapons Rocket");
        // LookRotation needs a non-zero direction. The fireball faces the direction of flight.
        go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));

        RocketProjectile rocket = go.AddComponent<RocketProjectile>();
        rocket.BuildFireball(go.transform);

        // A glow that lasts the whole flight.
        EffectLight glow = go.AddComponent<EffectLight>();
        glow.Color = GlowColor;
        glow.Range = 3f;
        glow.Intensity = 2.5f;
        glow.enabled = true;

        rocket.glow = glow;
        rocket.id = id;
        rocket.gearCategoryId = gearCategoryId;
        rocket.owner = owner;
        rocket.direction = direction.normalized;
        rocket.origin = position;
        rocket.launchedAt = Time.time;
        // A random seed gives each rocket its own flicker phase, so rockets fired together don't
        // pulse in sync.
        rocket.flickerSeed = UnityEngine.Random.Range(0f, 100f);
        // Reusing an id overwrites the earlier entry, and that rocket can then no longer be
        // detonated by packet.
        live[id] = rocket;
    }

    // The owner's rocket went off. The packet's position is where the rocket was at that moment,
    // not where it is stepping to now, so jump there first.
    [HideFromIl2CppAttribute]
    internal static void Detonate(uint id, Vector3 position)
    {
        // The Unity null check also catches an entry whose GameObject has already been destroyed.
        if (live.TryGetValue(id, out RocketProjectile? rocket) && rocket != null)
        {
            rocket.transform.position = position;
            rocket.Explode();
        }
        else
        {
            // The rocket is already gone here: still show the explosion.
            Explosion.Show(position);
        }
    }

    private void Update()
    {
        if (exploded) return;

        try
        {
            float dt = Time.deltaTime;
            age += dt;

            // Lifetime is read every frame, so changing the config affects rockets already in
            // flight.
            if (age >= RocketLauncher.Lifetime.Value)
            {
                Remove();
                return;
            }

            Spark();
            Dust();
            Flicker();

            Vector3 from = transform.position;

            // The owner's detonate button blows the oldest of their rockets, once per frame.
            if (owner != null && detonatedFrame != Time.frameCount && RocketLauncher.DetonatePressed(owner))
            {
                detonatedFrame = Time.frameCount;
                RocketProjectile? fuse = Oldest(owner);
                if (fuse != null)
                {
                    RocketLauncher.SendDetonate(fuse.id, fuse.transform.position);
                    fuse.Explode();
                    // If the fuse was a different rocket, this one keeps flying and moving this
                    // frame.
                    if (fuse == this) return;
                }
            }

            float step = RocketLauncher.Speed.Value * dt;

            // Only a rocket with an owner collides. One without an owner keeps flying until its
            // lifetime runs out.
            if (owner != null)
            {
                // World and enemies first, then the other players; the nearer hit wins.
                bool blocked = Physics.SphereCast(from, Radius, direction, out RaycastHit wall, step, HitMask);
                // Other players sit outside HitMask and are tested on their own. Their hit
                // replaces the sphere cast only when no wall was hit or the player is nearer.
                if (ProjectileHits.OtherPlayer(from, Radius, direction, step, owner, out RaycastHit player)
                    && (!blocked || player.distance < wall.distance))
                {
                    wall = player;
                    blocked = true;
                }

                if (blocked)
                {
                    // Back the position off by the sphere's radius, or the explosion spawns
                    // inside the surface the rocket hit.
                    Vector3 at = wall.point + wall.normal * Radius;
                    transform.position = at;
                    RocketLauncher.SendDetonate(id, at);
                    Explode();
                    return;
                }
            }

            transform.position = from + direction * step;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons rocket failed: {ex.Message}");
            Remove();
        }
    }

    // Every SparkInterval, one or two sparks thrown backwards off the flame, each falling and
    // cooling on its own.
    [HideFromIl2CppAttribute]
    private void Spark()
    {
        if (age < nextSpark) return;
        nextSpark = age + SparkInterval;

        Vector3 at = transform.position;
        int count = UnityEngine.Random.Range(1, 3);
        for (int i = 0; i < count; i++)
        {
            Vector3 launch = UnityEngine.Random.insideUnitSphere * 2f;
            Vector3 wind = -direction * UnityEngine.Random.Range(1f, 3f) + launch;
            FallingSpark.Spawn(at, wind);
        }
    }

    // Vanilla impact dust puffs laid along the flight path behind the rocket, spaced by
    // DustSpacing and facing back towards the launch.
    [HideFromIl2CppAttribute]
    private void Dust()
    {
        float traveled = Vector3.Distance(origin, transform.position);
        int spawned = 0;
        while (spawned < MaxDustPerFrame && traveled >= nextDustDistance)
        {
            float spot = nextDustDistance;
            nextDustDistance += DustSpacing(spot);
            // Never behind the launch point.
            float behind = Mathf.Min(DustBehind, spot);
            try
            {
                Vector3 impact = origin + direction * (spot - behind);
                FX_EffectSystem.FX_Manager.PlayEffect(
                    false, FX_GroupName.StandardImpact, impact, Quaternion.LookRotation(-direction), false);
            }
            catch (Exception) { return; }
            spawned++;
        }

        // Skip spots the rocket has already passed, so they don't pile up against the cap.
        if (traveled >= nextDustDistance) nextDustDistance = traveled;
    }

    // DustNearSpacing within DustDenseRange, then a linear approach to one DustInterval's
    // travel at DustRampEnd.
    private static float DustSpacing(float traveled)
    {
        float cap = RocketLauncher.Speed.Value * DustInterval;
        // Below DustDenseRange the spacing is flat. If one interval's travel is no wider than
        // DustNearSpacing, it stays flat everywhere, so the lerp never shrinks the spacing. At
        // speed 20, cap is 8; at 13 travelled, t = (13 - 6) / 14 = 0.5, giving 0.75 + 0.5 * 7.25 =
        // 4.375.
        if (traveled <= DustDenseRange || cap <= DustNearSpacing) return DustNearSpacing;
        // Lerp clamps t to 0..1, so beyond DustRampEnd the spacing holds at cap.
        return Mathf.Lerp(DustNearSpacing, cap, (traveled - DustDenseRange) / (DustRampEnd - DustDenseRange));
    }

    // Two Perlin channels over (age, flickerSeed): the flame and the core each scale
    // independently between 85% and 115%, and the glow pulses with the flame.
    [HideFromIl2CppAttribute]
    private void Flicker()
    {
        // The 14x factor sets the flicker rate in noise units per second of age.
        float t = (age + flickerSeed) * 14f;
        float outer = Mathf.PerlinNoise(t, 0.3f);
        float inner = Mathf.PerlinNoise(0.7f, t * 1.3f);

        if (flame != null)
            flame.localScale = Vector3.one * (FlameSize * (0.85f + 0.3f * outer));
        if (core != null)
            core.localScale = Vector3.one * (CoreSize * (0.85f + 0.3f * inner));

        if (glow != null)
            glow.Intensity = 2.5f * (0.8f + DustInterval * outer);
    }

    // Impact and detonation both land here: shows the blast and deals the area damage.
    [HideFromIl2CppAttribute]
    private void Explode()
    {
        if (exploded) return;
        // Set before anything else so a second call from impact or a packet in the same frame does
        // nothing.
        exploded = true;

        // Off the registry right away, since the GameObject is destroyed below.
        live.Remove(id);

        Vector3 at = transform.position;
        // Destroy is deferred to the end of the frame, so transform.position stays readable, but
        // it is read first anyway.
        Destroy(gameObject);
        Explosion.Show(at);

        // Only a rocket with an owner deals damage.
        if (owner == null) return;
        // Enemies take damage through AreaDamage, credited to the owner and the launcher's gear
        // category.
        AreaDamage.Apply(at, RocketLauncher.BlastRadius.Value, RocketLauncher.BlastDamage.Value,
            RocketLauncher.BlastEdgeFraction.Value, RocketLauncher.BlastStagger.Value,
            owner.Cast<Agents.Agent>(), null, gearCategoryId);

        // Players in the blast are hurt by the vanilla explosion damage.
        try
        {
            DamageUtil.DoExplosionDamage(
                at,
                RocketLauncher.BlastRadius.Value,
                RocketLauncher.BlastDamage.Value,
                LayerManager.MASK_EXPLOSION_TARGETS,
                LayerManager.MASK_EXPLOSION_BLOCKERS,
                false,
                0f
            );
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons rocket couldn't damage nearby players: {ex.Message}");
        }
    }

    // Removes without an explosion: the rocket never reached anything.
    [HideFromIl2CppAttribute]
    private void Remove()
    {
        // Runs on lifetime expiry and on errors. It leaves exploded false, but Destroy stops
        // further Updates.
        live.Remove(id);
        Destroy(gameObject);
    }

    // Two coloured spheres: an outer flame and a hot core.
    [HideFromIl2CppAttribute]
    private void BuildFireball(Transform parent)
    {
        // Materials are static and never destroyed, so every rocket shares them for the whole
        // session.
        if (flameMaterial == null)
            flameMaterial = new Material(Shader.Find("Sprites/Default")) { color = FlameColor };
        if (coreMaterial == null)
            coreMaterial = new Material(Shader.Find("Sprites/Default")) { color = CoreColor };

        flame = FireballShell(parent, FlameSize, flameMaterial);
        core = FireballShell(parent, CoreSize, coreMaterial);
    }

    [HideFromIl2CppAttribute]
    private static Transform FireballShell(Transform parent, float size, Material material)
    {
        GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The primitive's collider is removed so the rocket's own shells can't block its sphere
        // cast or the cast of other rockets.
        Destroy(shell.GetComponent<Collider>());
        shell.transform.SetParent(parent, false);
        shell.transform.localScale = Vector3.one * size;

        Renderer renderer = shell.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = material;
            // No shadows are cast or received, which keeps the glowing shells from darkening
            // themselves.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        return shell.transform;
    }
}
