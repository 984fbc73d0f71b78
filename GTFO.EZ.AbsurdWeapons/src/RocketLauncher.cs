/*
 * Fires straight-flying rockets that burst into area damage, and keeps them in step between
 * players. Launch spawns the shooter's own rocket and sends a launch message, from which the
 * handlers set up in Init spawn an ownerless replica on the receiving side. Only a rocket with an
 * owner sweeps for hits, so it alone decides where the blast is: it sends a detonate message with
 * that point and then explodes, while a replica is moved there and explodes for show. Damage is
 * applied only where the owner is set. While the launcher is held, the aim button stops aiming and
 * instead detonates one of the owner's live rockets.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using WelraDor.GTFO.Shared;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// A Quake 1-style rocket launcher: the rocket, its trail, and a splash that damages everything
/// in reach. Aiming down the sights is disabled while it is held.
/// </summary>
[HarmonyPatch]
internal static class RocketLauncher
{
    /// <summary>
    /// Config values bound in Bind; they stay null until Bind runs, so Bind must come before
    /// Launch, the legacy handler or any explosion reads them.
    /// </summary>
    internal static ConfigEntry<float> Speed = null!;
    internal static ConfigEntry<float> Lifetime = null!;
    internal static ConfigEntry<float> BlastRadius = null!;
    internal static ConfigEntry<float> BlastDamage = null!;
    internal static ConfigEntry<float> BlastEdgeFraction = null!;
    internal static ConfigEntry<float> BlastStagger = null!;
    internal static ConfigEntry<float> GunShotDelay = null!;
    internal static ConfigEntry<int> GunClipSize = null!;

    /// <summary>
    /// Launch event carrying speed and lifetime; the legacy event name is sent alongside so
    /// receivers that only know the older shape still get a rocket.
    /// </summary>
    private const string LaunchEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RocketLaunch.v2";
    private const string LegacyLaunchEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RocketLaunch";
    /// <summary>
    /// Gear category persistentID that IsRocketLauncher compares the wielded item against.
    /// </summary>
    private const uint RocketLauncherCategoryId = 1118;
    /// <summary>
    /// Per-session launch counter; only its low 24 bits go into a rocket id.
    /// </summary>
    private static uint nextId;

    /// <summary>
    /// All entries go under the "Rocket Launcher" section. With the defaults, a rocket that never
    /// hits goes about 32.7 × 10 = 327 m before it is removed.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Speed = config.Bind("Rocket Launcher", "LaunchSpeed", 32.7f, "Launch speed along the aim, m/s (Quake 1: 1000 units/s).");
        Lifetime = config.Bind("Rocket Launcher", "Lifetime", 10f, "Seconds a rocket flies before it disappears unexploded if it never hits anything (Quake 1: 10 s auto-remove).");
        BlastRadius = config.Bind("Rocket Launcher", "BlastRadius", 5.2f, "Metres the blast reaches (Quake 1: its 120-damage, half-distance falloff is searched out to 160 units).");
        BlastDamage = config.Bind("Rocket Launcher", "BlastDamage", 110f, "Damage at the blast's center (Quake 1: 110 on a direct hit, 120 at the splash's own center).");
        BlastEdgeFraction = config.Bind("Rocket Launcher", "BlastEdgeFraction", 0.33f, "Share of damage left at the blast's edge (Quake 1's falloff leaves a third at 160 units - same as the Grenade Launcher's).");
        BlastStagger = config.Bind("Rocket Launcher", "BlastStagger", 5f, "Blast stagger multiplier.");
        GunShotDelay = config.Bind("Rocket Launcher", "GunShotDelay", 0.8f, "Seconds between shots (semi-auto; Quake 1: 0.8 s).");
        GunClipSize = config.Bind("Rocket Launcher", "GunClipSize", 5, "Magazine size.");
    }

    internal static void Init()
    {
        // Replica spawn: owner null, so this rocket never sweeps for hits or deals damage, and it
        // uses the shooter's speed and lifetime from the message.
        Wire.Register<LaunchMessage>(LaunchEvent, (_, message) => RocketProjectile.Spawn(message.Id, null, new Vector3(message.X, message.Y, message.Z), new Vector3(message.DirX, message.DirY, message.DirZ), message.Speed, message.Lifetime));
        // The legacy message has no speed or lifetime, so the replica falls back to this side's
        // own config values.
        Wire.RegisterLegacy<LegacyLaunchMessage>(LegacyLaunchEvent, (_, message) => RocketProjectile.Spawn(message.Id, null, new Vector3(message.X, message.Y, message.Z), new Vector3(message.DirX, message.DirY, message.DirZ), Speed.Value, Lifetime.Value));
        RemoteEvents.Register<DetonateMessage>(DetonateEvent, (_, message) => RocketProjectile.Detonate(message.Id, new Vector3(message.X, message.Y, message.Z)));
    }

    /// <summary>
    /// Spawns the local rocket, whose owner is set, and then tells the others; both sides get the
    /// same id, position and normalized aim.
    /// </summary>
    internal static void Launch(Player.PlayerAgent owner, Vector3 position, Vector3 aim, uint gearCategoryId)
    {
        aim = aim.normalized;
        // Id = player slot in the top 8 bits, counter in the low 24. Example: slot 2 with the
        // counter reaching 5 gives 0x02000005. An owner with no Owner uses slot 0.
        var id = ((uint)(owner.Owner?.PlayerSlotIndex() ?? 0) << 24) | (++nextId & 0xFFFFFF);
        RocketProjectile.Spawn(id, owner, position, aim, Speed.Value, Lifetime.Value, gearCategoryId);
        // Hands Wire both the current event with its full payload and the legacy event with the
        // shorter one.
        Wire.Send(LaunchEvent, new LaunchMessage(id, position, aim, Speed.Value, Lifetime.Value), LegacyLaunchEvent, new LegacyLaunchMessage(id, position, aim));
    }

    /// <summary>No aiming down the launcher's sights.</summary>
    [HarmonyPatch(typeof(FirstPersonItemHolder), "UpdateAimInput")]
    [HarmonyPrefix]
    private static bool NoAiming(FirstPersonItemHolder __instance)
    {
        try
        {
            // For any other item the original aim input runs unchanged.
            if (!IsRocketLauncher(__instance.WieldedItem))
            {
                return true;
            }
            // Clearing the trigger and returning false skips the game's own UpdateAimInput, so the
            // aim button is free to act as detonate.
            __instance.ItemAimTrigger = false;
            return false;
        }
        catch (Exception)
        {
            // On any failure, let the original method run so aiming is not lost.
            return true;
        }
    }

    /// <summary>
    /// True only on the frame the aim button goes down, for the local player's own agent, in
    /// first-person focus, with the launcher wielded.
    /// </summary>
    internal static bool DetonatePressed(Player.PlayerAgent owner)
    {
        if (!owner.IsLocallyOwned)
        {
            return false;
        }
        var local = Player.PlayerManager.GetLocalPlayerAgent();
        // Comparing native pointers checks that this owner is the local player's agent itself.
        return local is not null && local.Pointer == owner.Pointer && FocusStateManager.CurrentState == eFocusState.FPS
            && IsRocketLauncher(owner.Inventory?.WieldedItem)
            && InputMapper.GetButtonDownKeyMouse(InputAction.Aim, eFocusState.FPS);
    }

    private static bool IsRocketLauncher(ItemEquippable item)
    {
        // A null or freed native object can't be read, so it counts as not a launcher.
        if (item == null || item.Pointer == IntPtr.Zero)
        {
            return false;
        }
        try
        {
            return item.GearCategoryData?.persistentID == RocketLauncherCategoryId;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static void SendDetonate(uint id, Vector3 position)
    {
        // Sent on the non-critical game channel.
        NetworkAPI.InvokeEvent(DetonateEvent, new DetonateMessage(id, position), SNet_ChannelType.GameNonCritical);
    }

    private const string DetonateEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.RocketDetonate";

    /// <summary>
    /// Wire payload: the vectors are flattened into floats, and the speed and lifetime are the
    /// shooter's.
    /// </summary>
    private readonly struct LaunchMessage(uint id, Vector3 position, Vector3 direction, float speed, float lifetime)
    {
        public readonly uint Id = id;
        public readonly float X = position.x, Y = position.y, Z = position.z;
        public readonly float DirX = direction.x, DirY = direction.y, DirZ = direction.z;
        public readonly float Speed = speed;
        public readonly float Lifetime = lifetime;
    }

    /// <summary>The older launch shape, without speed and lifetime.</summary>
    private readonly struct LegacyLaunchMessage(uint id, Vector3 position, Vector3 direction)
    {
        public readonly uint Id = id;
        public readonly float X = position.x, Y = position.y, Z = position.z;
        public readonly float DirX = direction.x, DirY = direction.y, DirZ = direction.z;
    }

    private readonly struct DetonateMessage(uint id, Vector3 position)
    {
        public readonly uint Id = id;
        public readonly float X = position.x, Y = position.y, Z = position.z;
    }
}

/// <summary>One live rocket: flies straight at a fixed speed, sheds sparks and dust, and bursts on
/// the first thing it touches.</summary>
internal sealed partial class RocketProjectile : MonoBehaviour
{
    /// <summary>
    /// Sphere-cast radius; also how far the burst point is pushed off the struck surface.
    /// </summary>
    private const float Radius = 0.15f;

    /// <summary>
    /// Seconds of rocket age between spark bursts.
    /// </summary>
    private const float SparkInterval = 0.05f;

    /// <summary>
    /// Times speed, this gives the dust spacing far from the origin: 32.7 × 0.4 ≈ 13.08 m at the
    /// default speed.
    /// </summary>
    private const float DustInterval = 0.4f;
    /// <summary>
    /// Longest distance a puff is placed behind the point where it was due.
    /// </summary>
    private const float DustBehind = 1.5f;

    /// <summary>
    /// Dust spacing within the dense range near the launch point.
    /// </summary>
    private const float DustNearSpacing = 0.75f;

    private const float DustDenseRange = 6f;

    private const float DustRampEnd = 20f;

    /// <remarks>Keeps a frame hitch - which carries the rocket meters - from bursting a clump.</remarks>
    private const int MaxDustPerFrame = 8;

    private const float FlameSize = 0.32f;
    private const float CoreSize = 0.18f;

    /// <summary>
    /// Shared by every rocket; created once in BuildFireball.
    /// </summary>
    private static Material flameMaterial;
    private static Material coreMaterial;

    private uint id;

    /// <summary>
    /// Passed to AreaDamage; replicas keep the default of 0.
    /// </summary>
    private uint gearCategoryId;

    /// <summary>
    /// Null on replicas, which turns off hit sweeps, detonate input and damage.
    /// </summary>
    private Player.PlayerAgent owner;
    private Vector3 direction;
    /// <summary>
    /// Launch point; dust placement is measured as distance from here.
    /// </summary>
    private Vector3 origin;
    private float speed;
    private float lifetime;
    private float age;
    private float nextSpark;
    /// <summary>
    /// Rocket age in seconds at which the next spark burst is due.
    /// </summary>
    private float nextDustDistance;
    /// <summary>
    /// Distance from the origin, in metres, at which the next dust puff is due.
    /// </summary>
    private float launchedAt;
    private float flickerSeed;
    private Transform flame;
    private Transform core;
    private EffectLight glow;
    /// <summary>
    /// Set by Explode so that a second call, and any later Update, does nothing.
    /// </summary>
    private bool exploded;

    /// <summary>
    /// Layers the owner's sweep can hit: damageable enemies and world geometry.
    /// </summary>
    private static int HitMask => LayerManager.MASK_ENEMY_DAMAGABLE | LayerManager.MASK_WORLD;

    public RocketProjectile(IntPtr ptr) : base(ptr)
    {
    }

    [HideFromIl2Cpp]
    internal static void Spawn(uint id, Player.PlayerAgent owner, Vector3 position, Vector3 direction, float speed, float lifetime, uint gearCategoryId = 0)
    {
        var root = new GameObject("GTFO.EZ.AbsurdWeapons Rocket");
        // The root faces along the flight direction; the fireball spheres and the light hang off
        // it.
        root.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));

        var script = root.AddComponent<RocketProjectile>();
        script.BuildFireball(root.transform);

        var glow = root.AddComponent<EffectLight>();
        glow.Color = GlowColor;
        glow.Range = 3f;
        glow.Intensity = 2.5f;
        glow.enabled = true;
        script.glow = glow;

        script.id = id;
        script.gearCategoryId = gearCategoryId;
        script.owner = owner;
        script.direction = direction.normalized;
        script.origin = position;
        script.speed = speed;
        script.lifetime = lifetime;
        script.launchedAt = Time.time;
        script.flickerSeed = UnityEngine.Random.Range(0f, 100f);
        // Registers the rocket under its id so a detonate message can find it; a repeated id
        // replaces the earlier entry.
        live[id] = script;
    }

    /// <summary>A remote detonation: the replica bursts where the shooter said the blast is.</summary>
    [HideFromIl2Cpp]
    internal static void Detonate(uint id, Vector3 position)
    {
        // A Unity-destroyed rocket compares equal to null, so a stale entry falls through to the
        // plain effect.
        if (live.TryGetValue(id, out var rocket) && rocket != null)
        {
            rocket.transform.position = position;
            rocket.Explode();
            return;
        }

        // No replica with this id, for example because it has already expired or never spawned:
        // still show the blast where the shooter put it.
        Explosion.Show(position);
    }

    private void Update()
    {
        if (exploded)
        {
            return;
        }

        try
        {
            float dt = Time.deltaTime;
            age += dt;

            // Reaching the lifetime removes the rocket with no blast and no network message;
            // replicas expire on their own timer.
            if (age >= lifetime)
            {
                Remove();
                return;
            }

            Spark();
            Dust();
            Flicker();

            var position = transform.position;
            // Every owned rocket runs this check, but detonatedFrame lets only the first one in a
            // frame act, so one press bursts one rocket, the one Oldest picks.
            if (owner != null && detonatedFrame != Time.frameCount && RocketLauncher.DetonatePressed(owner))
            {
                detonatedFrame = Time.frameCount;
                var oldest = Oldest(owner);
                if (oldest != null)
                {
                    // The detonate message is sent before exploding, so replicas burst at the same
                    // point.
                    RocketLauncher.SendDetonate(oldest.id, oldest.transform.position);
                    oldest.Explode();
                    // If this rocket was the one detonated, it has been destroyed and must not
                    // move or sweep.
                    if (oldest == this)
                    {
                        return;
                    }
                }
            }
            var step = speed * dt;

            // The nearer of the world/enemy sweep and another player's hit wins.
            if (owner != null)
            {
                // Sweeps this frame's travel distance; at 32.7 m/s and a 60 fps frame the step is
                // about 0.55 m.
                bool hit = Physics.SphereCast(position, Radius, direction, out var best, step, HitMask);
                if (ProjectileHits.OtherPlayer(position, Radius, direction, step, owner, out var playerHit)
                    && (!hit || playerHit.distance < best.distance))
                {
                    best = playerHit;
                    hit = true;
                }
                if (hit)
                {
                    // Backs the rocket's center off the surface by its radius, so the blast sits
                    // just in front of what was hit.
                    var target = best.point + best.normal * Radius;
                    transform.position = target;
                    RocketLauncher.SendDetonate(id, target);
                    Explode();
                    return;
                }
            }

            // Replicas always take this path: they fly on until a detonate message or their
            // lifetime ends them.
            transform.position = position + step * direction;
        }
        catch (Exception exception)
        {
            // Any failure in a frame logs and removes the rocket, rather than erroring on every
            // later frame.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons rocket failed: {exception.Message}");
            Remove();
        }
    }

    [HideFromIl2Cpp]
    private void Spark()
    {
        if (age < nextSpark)
        {
            return;
        }
        // Scheduled on age rather than frames, so the burst rate doesn't depend on frame rate.
        nextSpark = age + SparkInterval;

        var at = transform.position;
        // The integer Range excludes its upper bound, so each burst is 1 or 2 sparks.
        int count = UnityEngine.Random.Range(1, 3);
        for (int i = 0; i < count; i++)
        {
            var scatter = UnityEngine.Random.insideUnitSphere * 2f;
            // Thrown backward at 1–3 m/s, plus a random push of up to 2 m/s in any direction.
            var velocity = -direction * UnityEngine.Random.Range(1f, 3f) + scatter;
            FallingSpark.Spawn(at, velocity);
        }
    }

    [HideFromIl2Cpp]
    private void Dust()
    {
        // Straight-line distance from the origin; since flight is straight, this is the path
        // length.
        float traveled = Vector3.Distance(origin, transform.position);
        // Catches up on every puff the rocket has passed, but at most eight per frame.
        for (int i = 0; i < MaxDustPerFrame && traveled >= nextDustDistance; i++)
        {
            float spawnedAt = nextDustDistance;
            nextDustDistance += DustSpacing(spawnedAt);

            // placed behind the flight line, so the trail grows from the origin rather than starting apart
            float backdate = Mathf.Min(DustBehind, spawnedAt);

            try
            {
                FX_EffectSystem.FX_Manager.PlayEffect(false, FX_EffectSystem.FX_GroupName.ENEMY_IMPACT, origin + direction * (spawnedAt - backdate), Quaternion.LookRotation(-direction), false);
            }
            catch (Exception)
            {
                // If the effect call fails, stop this frame; nextDustDistance has already moved
                // on, so the next frame tries the next puff.
                return;
            }
        }
        // If the per-frame cap left puffs owed, skip them instead of carrying a backlog into later
        // frames.
        if (traveled >= nextDustDistance)
        {
            nextDustDistance = traveled;
        }
    }

    /// <summary>The near spacing up to the dense range, then lerped toward the rocket-speed spacing
    /// by the ramp's end.</summary>
    [HideFromIl2Cpp]
    private float DustSpacing(float traveled)
    {
        // At the default speed this gives 13.08 m. If it is no larger than the near spacing (speed
        // ≤ 1.875 m/s), the near spacing is always used.
        float rocketRate = speed * DustInterval;
        if (traveled <= DustDenseRange || rocketRate <= DustNearSpacing)
        {
            return DustNearSpacing;
        }
        // Mathf.Lerp clamps t. Example at the default speed: 13 m in gives t = 7/14 = 0.5, so
        // spacing is about 6.9 m; from 20 m on, it is 13.08 m.
        return Mathf.Lerp(DustNearSpacing, rocketRate, (traveled - DustDenseRange) / (DustRampEnd - DustDenseRange));
    }

    [HideFromIl2Cpp]
    private void Flicker()
    {
        // The random seed keeps rockets out of sync; the two noise samples on different axes let
        // the flame and the core pulse independently.
        float t = (age + flickerSeed) * 14f;
        float a = Mathf.PerlinNoise(t, 0.3f);
        float b = Mathf.PerlinNoise(0.7f, t * 1.3f);
        if (flame != null)
        {
            // Scales each sphere to about 85–115% of its base size; the glow follows the flame's
            // sample, at about 2 to 3 intensity.
            flame.localScale = Vector3.one * (FlameSize * (0.85f + 0.3f * a));
        }
        if (core != null)
        {
            core.localScale = Vector3.one * (CoreSize * (0.85f + 0.3f * b));
        }
        if (glow != null)
        {
            glow.Intensity = 2.5f * (0.8f + 0.4f * a);
        }
    }

    [HideFromIl2Cpp]
    private void Explode()
    {
        if (exploded)
        {
            return;
        }
        // Set and unregistered first, so a detonate message arriving later for this id only shows
        // a plain effect.
        exploded = true;
        live.Remove(id);

        var at = transform.position;
        // The position is read before the destroy call; the effect and damage use that saved
        // point.
        Destroy(gameObject);

        // Every side shows the blast; only the owner's side goes on to deal damage.
        Explosion.Show(at);

        if (owner == null)
        {
            return;
        }

        // Damage with falloff to the edge fraction and stagger, credited to the owner's agent and
        // this rocket's gear category.
        AreaDamage.Apply(at, RocketLauncher.BlastRadius.Value, RocketLauncher.BlastDamage.Value, RocketLauncher.BlastEdgeFraction.Value, RocketLauncher.BlastStagger.Value, owner.Cast<Agents.Agent>(), null, gearCategoryId);

        try
        {
            // The game's own explosion damage, bounded by its target and blocker layer masks; a
            // failure here only logs a warning, and the blast above has already been applied.
            DamageUtil.DoExplosionDamage(at, RocketLauncher.BlastRadius.Value, RocketLauncher.BlastDamage.Value, LayerManager.MASK_EXPLOSION_TARGETS, LayerManager.MASK_EXPLOSION_BLOCKERS, false, 0f);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons rocket couldn't damage nearby players: {exception.Message}");
        }
    }

    [HideFromIl2Cpp]
    private void Remove()
    {
        // Removal without a blast: expiry, or an error during Update.
        live.Remove(id);
        Destroy(gameObject);
    }

    /// <remarks>Two spheres: a translucent flame shell and a brighter core inside it.</remarks>
    [HideFromIl2Cpp]
    private void BuildFireball(Transform parent)
    {
        // Lazily created once and shared; every rocket uses the same two materials.
        if (flameMaterial == null)
        {
            flameMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                color = FlameColor,
            };
        }
        if (coreMaterial == null)
        {
            coreMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                color = CoreColor,
            };
        }

        flame = FireballShell(parent, FlameSize, flameMaterial);
        core = FireballShell(parent, CoreSize, coreMaterial);
    }

    [HideFromIl2Cpp]
    private static Transform FireballShell(Transform parent, float size, Material material)
    {
        var shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is removed so the sphere can't be struck by the rocket's own sweep or by
        // other physics queries.
        UnityEngine.Object.Destroy(shell.GetComponent<Collider>());
        // Parenting with worldPositionStays false keeps the sphere centered on the rocket at the
        // local scale set next.
        shell.transform.SetParent(parent, false);
        shell.transform.localScale = Vector3.one * size;

        var renderer = shell.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        return shell.transform;
    }

    private static readonly Color GlowColor = new(1f, 0.45f, 0.15f);
    private static readonly Color FlameColor = new(1f, 0.45f, 0.15f, 0.55f);
    private static readonly Color CoreColor = new(1f, 0.85f, 0.45f);

    /// <summary>
    /// Live rockets by id, for Detonate to look up; entries are removed in Explode and Remove.
    /// </summary>
    private static readonly Dictionary<uint, RocketProjectile> live = new();

    /// <summary>The frame a detonate press was last handled, so one press detonates one rocket.</summary>
    private static int detonatedFrame = -1;
}

/// <summary>A tiny spark the rocket throws behind it: falls under gravity and fades out.</summary>
internal sealed class FallingSpark : MonoBehaviour
{
    /// <summary>
    /// Seconds before a spark is destroyed.
    /// </summary>
    private const float Lifetime = 0.5f;
    private const float Gravity = 9.8f;

    private Vector3 velocity;
    private float age;
    private EffectLight light;

    public FallingSpark(IntPtr ptr) : base(ptr)
    {
    }

    [HideFromIl2Cpp]
    internal static void Spawn(Vector3 position, Vector3 velocity)
    {
        var root = new GameObject("GTFO.EZ.AbsurdWeapons Rocket Spark");
        root.transform.position = position;

        var spark = root.AddComponent<FallingSpark>();
        spark.velocity = velocity;

        spark.light = root.AddComponent<EffectLight>();
        spark.light.Color = SparkColor;
        spark.light.Range = 1.5f;
        spark.light.Intensity = 2f;
        spark.light.enabled = true;
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (age >= Lifetime)
        {
            Destroy(gameObject);
            return;
        }

        // Gravity is added to the velocity before the move, so a spark thrown level starts to drop
        // on its first frame.
        velocity += Vector3.down * (Gravity * Time.deltaTime);
        transform.position += velocity * Time.deltaTime;

        // Fades linearly from 2 to 0 over the lifetime; at 0.25 s the intensity is 1.
        light.Intensity = 2f * (1f - age / Lifetime);
    }

    private static readonly Color SparkColor = new(1f, 0.6f, 0.2f);
}
