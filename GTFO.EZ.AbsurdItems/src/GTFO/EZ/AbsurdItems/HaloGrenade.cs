/*
 * Simulates thrown frag and plasma grenades as one component per grenade, and mirrors them across
 * players through three network events: throw, stick and detonate. The thrower's copy, with owner
 * set, checks enemy hits, sends its sticks and detonation, and applies damage. Remote copies, with
 * owner null, run the same flight and fuse code for light, sound and the blast visual only. The
 * static live map ties each message's id to its local copy, and selfDetonated records remote
 * copies whose own fuse ran out first. Init must run before grenades are exchanged; ClearAll drops
 * every copy and mark.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GTFO.API;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using WelraDor.GTFO.Shared;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

internal sealed class HaloGrenade : MonoBehaviour
{
    /// <summary>
    /// Names registered in Init and passed to Send; every client routes the three message types by
    /// these same strings.
    /// </summary>
    private const string ThrowEvent = "WelraDor.GTFO.EZ.AbsurdItems.GrenadeThrow";
    private const string StickEvent = "WelraDor.GTFO.EZ.AbsurdItems.GrenadeStick";
    private const string DetonateEvent = "WelraDor.GTFO.EZ.AbsurdItems.GrenadeDetonate";

    // How much later remote copies promote a missing grenade fuse.
    // Detonation messages stay immediate; this only bounds stale throw copies.
    private const float RemoteGraceSeconds = 0.75f;

    /// <summary>
    /// Fixed physics step; Update turns frame time into whole steps of this size, so flight doesn't
    /// depend on frame rate.
    /// </summary>
    private const float TickSeconds = 1f / 30f;

    /// <summary>
    /// Per-client throw counter; only its low 24 bits go into an id, so after 16,777,215 throws the
    /// low part repeats.
    /// </summary>
    private static uint nextId;
    /// <summary>
    /// Copies not yet exploded, keyed by the shared id; Spawn adds, and Explode, Update's failure
    /// path and ClearAll remove.
    /// </summary>
    private static readonly Dictionary<uint, HaloGrenade> live = new();
    /// <summary>
    /// Ids of remote copies that exploded on their own fuse; OnDetonate removes the id when the
    /// thrower's message arrives, so no second blast is shown.
    /// </summary>
    private static readonly HashSet<uint> selfDetonated = new();
    private static Material? glowMaterial;

    private uint id;
    private GrenadeKind kind;
    // Null on remote copies - those never hurt anyone, they're just light and sound.
    private Player.PlayerAgent owner;
    private Vector3 position;
    /// <summary>
    /// Position before the latest physics tick; Update interpolates the rendered position between
    /// this and position.
    /// </summary>
    private Vector3 previous;
    private Vector3 velocity;
    private Vector3 spinAxis;
    private float age;
    /// <summary>
    /// Frame time left over that hasn't yet filled a whole tick.
    /// </summary>
    private float tickTime;
    private float spinSpeed;
    /// <summary>
    /// Stays at -1 until the first ground bounce; the frag fuse and flash timing count from it, and
    /// it is set only once.
    /// </summary>
    private float groundBounceAge = -1f;
    private float nextFlash;
    private float lastBounceSound;
    /// <summary>
    /// Stays at -1 until the grenade sticks to a wall or limb; any value of 0 or more halts the
    /// flight simulation and starts the plasma fuse.
    /// </summary>
    private float restAge = -1f;
    /// <summary>
    /// Set when a frag settles on the ground; stops ticking like restAge does.
    /// </summary>
    private bool resting;
    private bool exploded;
    private bool lit;
    private Dam_EnemyDamageLimb? stuckLimb;
    private Enemies.EnemyAgent? stuckEnemy;
    /// <summary>
    /// Stick point in the limb's local space, so it moves with the limb.
    /// </summary>
    private Vector3 stuckOffset;
    private EffectLight light = null!;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap a native object as this injected
    /// component.
    /// </summary>
    public HaloGrenade(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// HaloGrenades works with System.Numerics vectors, so positions, velocities and normals are
    /// converted at each call into it.
    /// </summary>
    [HideFromIl2Cpp] internal static System.Numerics.Vector3 ToNumerics(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
    [HideFromIl2Cpp] internal static UnityEngine.Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Plasma glows blue, frag red; Spawn uses this for the glow light.
    /// </summary>
    [HideFromIl2Cpp]
    internal static UnityEngine.Color FlashColor(GrenadeKind kind) => kind == GrenadeKind.Plasma
        ? new UnityEngine.Color(0.25f, 0.55f, 1f)
        : new UnityEngine.Color(1f, 0.05f, 0.05f);
    // Must be called before the events are needed. Game Restart skips the game's load path,
    // so registration is guarded per event.
    [HideFromIl2Cpp]
    internal static void Init()
    {
        // A failure is logged and swallowed, so the game runs on with grenades that stay local.
        try
        {
            if (!NetworkAPI.IsEventRegistered(ThrowEvent))
            {
                // A remote throw spawns a copy with a null owner, so it never deals damage; its id
                // lets later stick and detonate messages find it.
                RemoteEvents.Register<ThrowMessage>(ThrowEvent, (_, m) =>
                    Spawn(m.Id, (GrenadeKind)m.Kind, null, new UnityEngine.Vector3(m.X, m.Y, m.Z), new UnityEngine.Vector3(m.VelX, m.VelY, m.VelZ)));
            }

            if (!NetworkAPI.IsEventRegistered(StickEvent))
            {
                RemoteEvents.Register<StickMessage>(StickEvent, (_, m) => OnStick(m));
            }

            if (!NetworkAPI.IsEventRegistered(DetonateEvent))
            {
                RemoteEvents.Register<DetonateMessage>(DetonateEvent,
                    (_, m) => OnDetonate(m.Id, new UnityEngine.Vector3(m.X, m.Y, m.Z)));
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems couldn't register the grenade network events - teammates won't see your grenades: {ex.Message}");
        }
    }

    [HideFromIl2Cpp]
    private static void Send<T>(string name, T message) where T : struct
    {
        try
        {
            // Never send custom events outside a lobby.
            if (!SNet.IsInLobby)
            {
                return;
            }

            // Errors are logged as warnings and swallowed, so a failed send never interrupts the
            // throw, stick or blast that called it.
            NetworkAPI.InvokeEvent(name, message, SNet_ChannelType.GameNonCritical);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't send {name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Thrown by this client's own key: play it locally, exactly as every copy of it plays, and
    /// tell everyone else. One code path for the thrower and every teammate - that's what keeps
    /// two copies in agreement.
    /// </summary>
    [HideFromIl2Cpp]
    internal static void ThrowLocal(GrenadeKind kind, Player.PlayerAgent owner, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity)
    {
        // Slot in the top byte, so two throwers at the same moment can't mint the same id.
        uint id = (uint)(((owner.Owner != null ? owner.Owner.PlayerSlotIndex() : 0) & 0xFF) << 24) | (++nextId & 0x00FFFFFF);
        // Example: slot 2 on its fifth throw gives (2 << 24) | 5 = 33554437. Spawning first means
        // the local copy exists even when Send returns early outside a lobby.
        Spawn(id, kind, owner, position, velocity);
        Send(ThrowEvent, new ThrowMessage(id, kind, position, velocity));
    }

    [HideFromIl2Cpp]
    private static void Spawn(uint id, GrenadeKind kind, Player.PlayerAgent? owner, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity)
    {
        // A known id is ignored, so a repeated throw never spawns a second copy.
        if (live.ContainsKey(id))
        {
            return; // a local and remote throw can arrive out of order
        }

        var go = new GameObject("GTFO.EZ.AbsurdItems " + Grenades.Of(kind).Name);
        go.transform.position = position;
        GrenadeModel.Build(go.transform, kind);

        var grenade = go.AddComponent<HaloGrenade>();
        grenade.id = id;
        grenade.kind = kind;
        // Remote copies store null here; FuseDone, Tick and Explode branch on it.
        grenade.owner = owner!;
        grenade.position = grenade.previous = position;
        grenade.velocity = velocity;
        // Spin is visual only and picked locally, so copies on different clients spin differently.
        grenade.spinAxis = UnityEngine.Random.onUnitSphere;
        grenade.spinSpeed = UnityEngine.Random.Range(360f, 900f);

        var glowObject = new GameObject("Glow");
        glowObject.transform.SetParent(go.transform, false);
        grenade.light = glowObject.AddComponent<EffectLight>();
        grenade.light.Color = FlashColor(kind);
        grenade.light.Range = kind == GrenadeKind.Plasma ? 3f : 2.5f;
        // Starts dark; Glow sets the intensity on every frame until the grenade explodes.
        grenade.light.Intensity = 0f;
        grenade.light.enabled = true;

        live[id] = grenade;
    }

    [HideFromIl2Cpp]
    internal static void ClearAll()
    {
        // The null check skips components Unity has already destroyed.
        foreach (var grenade in live.Values)
        {
            if (grenade != null)
            {
                Destroy(grenade.gameObject);
            }
        }

        // Both collections are emptied together, so no id from before the clear matches a later
        // message.
        live.Clear();
        selfDetonated.Clear();
    }

    [HideFromIl2Cpp]
    private static void OnStick(StickMessage message)
    {
        var point = new UnityEngine.Vector3(message.X, message.Y, message.Z);
        // Messages for unknown or already exploded copies are dropped; such a copy goes on with
        // its own flight.
        if (!live.TryGetValue(message.Id, out var grenade) || grenade == null || grenade.exploded)
        {
            return;
        }

        // OnEnemy 0 marks a wall stick at the sent point.
        if (message.OnEnemy == 0)
        {
            grenade.StickToWorld(point);
            return;
        }

        // The enemy is matched by GlobalID near the point, and the limb index must fit this
        // client's limb array; otherwise the copy sticks at the point in the world.
        Enemies.EnemyAgent? enemy = FindEnemy(message.Enemy, point);
        if (enemy?.Damage?.DamageLimbs is { } limbs && message.Limb >= 0 && message.Limb < limbs.Length
            && limbs[message.Limb] != null)
        {
            grenade.StickToLimb(enemy, limbs[message.Limb], new UnityEngine.Vector3(message.LX, message.LY, message.LZ));
            return;
        }

        grenade.StickToWorld(point);
    }

    [HideFromIl2Cpp]
    private static Enemies.EnemyAgent? FindEnemy(ushort globalId, UnityEngine.Vector3 near)
    {
        // Only colliders within 3 m of the sent point are searched; if the enemy has moved farther
        // by the time the message is handled, null is returned.
        foreach (var c in Physics.OverlapSphere(near, 3f, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            var agent = c.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (agent != null && agent.GlobalID == globalId)
            {
                return agent;
            }
        }

        return null;
    }

    /// <summary>The thrower's detonation arrived: blow up the local copy here.</summary>
    [HideFromIl2Cpp]
    private static void OnDetonate(uint id, UnityEngine.Vector3 position)
    {
        // A live copy is moved to the thrower's blast point first, so every client shows the blast
        // where the thrower's did; fromMessage keeps it out of selfDetonated.
        if (live.TryGetValue(id, out var grenade) && grenade != null)
        {
            grenade.position = position;
            grenade.transform.position = position;
            grenade.Explode(fromMessage: true);
            return;
        }

        // Remove both tests and clears the mark, so each self-detonated id absorbs one message;
        // the message carries no kind, hence the frag visual below.
        if (!selfDetonated.Remove(id))
        {
            Explosion.Show(position, GrenadeKind.Frag); // nobody's copy was here - still show it
            if (SNet.IsMaster)
            {
                GrenadePanic.End(id); // nobody's copy was here to do it - we are everyone
            }
        }
        // This copy's own fuse already ran out and lit it.
        else if (SNet.IsMaster)
        {
            GrenadePanic.End(id);
        }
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
            // The fuse is checked before any movement, so a due grenade explodes where it last
            // stood.
            if (FuseDone())
            {
                Explode();
                return;
            }

            // A limb-stuck grenade follows the limb; a wall-stuck or resting one doesn't move and
            // only glows.
            if (stuckLimb != null)
            {
                FollowLimb();
            }
            else if (!resting && restAge < 0f)
            {
                tickTime += dt;
                // At most 8 ticks run per frame and the rest stays in tickTime. Example: a 0.05 s
                // frame with nothing left over runs one 0.0333 s tick and keeps 0.0167 s.
                int ticks = 0;
                while (tickTime >= TickSeconds && ticks++ < 8 && !exploded)
                {
                    tickTime -= TickSeconds;
                    previous = position;
                    Tick(TickSeconds);
                }

                if (exploded)
                {
                    return;
                }

                // With 0.0167 s left over, blend is 0.5, halfway between the last two tick
                // positions; once stopped, blend 1 shows the exact position.
                float blend = resting || restAge >= 0f ? 1f : Mathf.Clamp01(tickTime / TickSeconds);
                transform.position = Vector3.Lerp(previous, position, blend);
                if (!resting && restAge < 0f)
                {
                    transform.Rotate(spinAxis, spinSpeed * dt, Space.World);
                }
            }

            Glow();
        }
        catch (Exception ex)
        {
            // Catch inside Update: a grenade that fails is removed instead of failing every frame.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems grenade failed: {ex.Message}");
            // Setting exploded makes later frames return at the top even before Destroy takes
            // effect.
            exploded = true;
            live.Remove(id);
            Destroy(gameObject);
        }
    }

    [HideFromIl2Cpp]
    private bool FuseDone()
    {
        // Local time isn't the thrower's time, once the thrower has been around.
        float fuseAge = owner != null ? age : age - RemoteGraceSeconds;

        // Plasma's fuse counts from restAge, frag's from groundBounceAge. On a remote copy at age
        // 3.0, the fuse sees 2.25.
        return kind == GrenadeKind.Plasma
            ? HaloGrenades.PlasmaFuseDone(fuseAge, restAge, Grenades.PlasmaStuckFuseSeconds.Value, 1.3f)
            : HaloGrenades.FragFuseDone(fuseAge, groundBounceAge);
    }

    [HideFromIl2Cpp]
    private void Tick(float dt)
    {
        // Only the new velocity from Step is kept; position is advanced below by sweeping, so
        // walls can stop it.
        velocity = ToUnity(HaloGrenades.Step(ToNumerics(position), ToNumerics(velocity), HaloGrenades.Gravity, dt).Item2);

        // Sub-ticks carry only the time not yet travelled: consuming the whole tick each pass
        // counts a bounce twice and doubles the energy loss.
        float remaining = dt;
        // At most three bounces are resolved per tick; whatever time is left after the third is
        // dropped.
        for (int bounce = 0; bounce < 3 && remaining > 0f && !exploded && !resting && restAge < 0f; bounce++)
        {
            Vector3 step = velocity * remaining;
            float stepLength = step.magnitude;
            if (stepLength < 0.0001f)
            {
                return;
            }

            Vector3 direction = step / stepLength;
            const float ProjectileRadius = 0.08f;

            // The grenade is swept as a 0.08 m sphere along this step; limit is how far it gets
            // before a wall.
            bool hitsWorld = Physics.SphereCast(position, ProjectileRadius, direction, out RaycastHit world, stepLength, LayerManager.MASK_WORLD);
            float limit = hitsWorld ? world.distance : stepLength;

            // Only the thrower's copy hits enemies, and only when the enemy is nearer than any
            // wall on the same step.
            if (owner != null
                && Physics.SphereCast(position, ProjectileRadius, direction, out RaycastHit enemy, stepLength, LayerManager.MASK_ENEMY_DAMAGABLE)
                && (!hitsWorld || enemy.distance < limit))
            {
                var limb = enemy.collider?.GetComponent<Dam_EnemyDamageLimb>();
                Enemies.EnemyAgent? agent = limb?.m_base?.Owner;
                if (limb != null && agent != null && agent.Alive)
                {
                    position = enemy.point;
                    if (kind == GrenadeKind.Frag)
                    {
                        transform.position = position;
                        Explode();
                        return; // a blast where it lands, not on the limb
                    }

                    StickLocalToEnemy(agent, limb, enemy.point);
                    return;
                }
            }

            if (!hitsWorld)
            {
                position += step;
                return;
            }

            // The point is pushed off the surface by the radius plus 0.01 m, so the next cast
            // doesn't start inside it.
            position = world.point + world.normal * (ProjectileRadius + 0.01f);
            // Example: a wall hit 30% along the step leaves 70% of remaining for the bounce.
            remaining *= 1f - Mathf.Clamp01(world.distance / stepLength);

            // Plasma sticks on any wall hit. Remote copies also stick where their own flight
            // lands; the thrower's message then moves them to its point.
            if (kind == GrenadeKind.Plasma)
            {
                StickToWorld(position);
                if (owner != null)
                {
                    Send(StickEvent, new StickMessage(id, false, 0, -1, position, default));
                }

                return;
            }

            Vector3 normal = world.normal;
            velocity = ToUnity(HaloGrenades.Bounce(ToNumerics(velocity), ToNumerics(normal)));
            // Each bounce keeps 70% of the spin.
            spinSpeed *= 0.7f;

            // Only the first ground bounce starts the frag timer.
            if (HaloGrenades.IsGround(normal.y) && groundBounceAge < 0f)
            {
                groundBounceAge = age;
            }

            // The bounce sound plays only above 2 m/s, and at most once per 0.1 s.
            if (velocity.magnitude > 2f && age - lastBounceSound > 0.1f)
            {
                lastBounceSound = age;
                Sounds.Play(Sounds.HandGrenadeBounce.Value, world.point);
            }

            // Setting previous too keeps the interpolation from sliding back once resting.
            if (HaloGrenades.IsGround(normal.y) && velocity.magnitude < 0.6f)
            {
                resting = true;
                velocity = default;
                transform.position = previous = position;
            }
        }
    }

    /// <summary>
    /// A plasma grenade has landed on an enemy: this client asked for it, the fuse is running
    /// everywhere, and the blast happens wherever it's still stuck when it's due.
    /// </summary>
    [HideFromIl2Cpp]
    private void StickLocalToEnemy(Enemies.EnemyAgent enemy, Dam_EnemyDamageLimb limb, UnityEngine.Vector3 point)
    {
        // An index of -1 means the limb isn't in the enemy's array; teammates then get a wall
        // stick at the point instead.
        var offset = limb.transform.InverseTransformPoint(point);
        int index = LimbIndex(enemy, limb);

        StickToLimb(enemy, limb, offset);
        if (index >= 0)
        {
            Send(StickEvent, new StickMessage(id, true, enemy.GlobalID, index, point, offset));
        }
        else
        {
            Send(StickEvent, new StickMessage(id, false, 0, -1, point, default));
        }
    }

    [HideFromIl2Cpp]
    private static int LimbIndex(Enemies.EnemyAgent enemy, Dam_EnemyDamageLimb limb)
    {
        Il2CppReferenceArray<Dam_EnemyDamageLimb>? limbs = enemy.Damage?.DamageLimbs;
        if (limbs == null)
        {
            return -1;
        }

        for (int i = 0; i < limbs.Length; i++)
        {
            if (limbs[i] != null && limbs[i].Pointer == limb.Pointer)
            {
                return i;
            }
        }

        return -1;
    }

    [HideFromIl2Cpp]
    private void StickToLimb(Enemies.EnemyAgent enemy, Dam_EnemyDamageLimb limb, UnityEngine.Vector3 offset)
    {
        // Only the first stick sets restAge, so a later stick doesn't restart the plasma fuse.
        if (restAge < 0f)
        {
            restAge = age;
        }

        stuckEnemy = enemy;
        stuckLimb = limb;
        stuckOffset = offset;
        velocity = default;
        FollowLimb();
        Sounds.Play(Sounds.HandGrenadeBounce.Value, transform.position);
        // Only the host begins the panic. With a 2 s stuck fuse the length is 2 + 1.3 + 0.75 + 1 =
        // 5.05 s.
        if (SNet.IsMaster)
        {
            // Release the enemy and its idle wander even if this grenade never leaves cling.
            GrenadePanic.Begin(enemy, id, Grenades.PlasmaStuckFuseSeconds.Value + 1.3f + RemoteGraceSeconds + 1f);
        }
    }

    [HideFromIl2Cpp]
    private void StickToWorld(UnityEngine.Vector3 at)
    {
        // A grenade already clinging to an enemy isn't wall-stuck if a late world message
        // arrives: FollowLimb mutates position from the limb again on the next tick.
        if (stuckLimb != null)
        {
            return;
        }

        if (restAge < 0f)
        {
            restAge = age;
        }

        // Setting previous too stops the next frame interpolating from a position before the
        // stick.
        position = previous = at;
        velocity = default;
        transform.position = at;
        Sounds.Play(Sounds.HandGrenadeBounce.Value, at);
    }

    [HideFromIl2Cpp]
    private void FollowLimb()
    {
        if (stuckLimb == null)
        {
            return;
        }

        try
        {
            // With no transform, the last position is kept. If reading it throws, stuckLimb is
            // cleared; restAge is already set, so the grenade stays put.
            var t = stuckLimb.transform;
            if (t == null)
            {
                return;
            }

            position = previous = t.TransformPoint(stuckOffset);
            transform.position = position;
        }
        catch (Exception)
        {
            stuckLimb = null; // what it was stuck to is gone
        }
    }

    [HideFromIl2Cpp]
    private void Glow()
    {
        // Plasma: stick time, or the current age while still flying, plus the stuck fuse. Frag:
        // 0.5 s after the first ground bounce, or 6 s before one. Either is at least 1.3 s; a
        // bounce at 2.0 gives 2.5.
        float ready = kind == GrenadeKind.Plasma
            ? Mathf.Max(1.3f, (restAge >= 0f ? restAge : age) + Grenades.PlasmaStuckFuseSeconds.Value)
            : Mathf.Max(1.3f, groundBounceAge >= 0f ? groundBounceAge + 0.5f : 6f);
        float progress = Mathf.Clamp01(age / Mathf.Max(0.01f, ready));

        light.transform.position = transform.position + Vector3.up * 0.1f;
        if (kind == GrenadeKind.Plasma)
        {
            // Pulses faster as the fuse runs down.
            float pulse = 0.5f + 0.5f * Mathf.Sin(age * Mathf.Lerp(10f, 40f, progress));
            light.Intensity = 2f + 3f * pulse;
            return;
        }

        // A frag flash turns on at each nextFlash and off once 45% of its interval has passed;
        // while lit, intensity grows from 3 to 6 with progress.
        float interval = Formulas.GrenadeFlashInterval(age, ready);
        if (age >= nextFlash)
        {
            nextFlash = age + interval;
            lit = true;
            // Vanilla's target beep, skipped once the flashes come faster than 0.12 s apart.
            if (interval > 0.12f)
            {
                CellSound.Post(AK.EVENTS.DEPLOYER_BEEP_TARGET_ACQUIRED, transform.position);
            }
        }
        else if (lit && age >= nextFlash - interval * 0.55f)
        {
            lit = false;
        }

        light.Intensity = lit ? 3f + 3f * progress : 0f;
    }

    [HideFromIl2Cpp]
    internal static Material GlowMaterial()
    {
        if (glowMaterial != null)
        {
            return glowMaterial;
        }

        // Built once and cached, so every caller shares one material.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");

        return glowMaterial = new Material(shader)
        {
            color = new UnityEngine.Color(0.35f, 0.7f, 1f, 1f)
        };
    }

    [HideFromIl2Cpp]
    private void Explode(bool fromMessage = false)
    {
        // The exploded flag makes the blast run once per copy, whether it comes from the fuse, a
        // hit or a message.
        if (exploded)
        {
            return;
        }

        exploded = true;
        // Leaving live first sends any later message for this id down OnDetonate's no-copy path.
        live.Remove(id);

        // The position is read before Destroy removes the object.
        UnityEngine.Vector3 at = transform.position;
        Destroy(gameObject);
        Explosion.Show(at, kind); // every copy shows the blast

        if (SNet.IsMaster)
        {
            GrenadePanic.End(id); // the host's frame is everyone's - release now, whoever's local
        }

        if (owner == null)
        {
            if (!fromMessage)
            {
                selfDetonated.Add(id);
            }

            return; // a teammate's grenade: lit it, but the damage is theirs to report
        }

        // The thrower's exact point goes out, and remote copies move there before they blast.
        Send(DetonateEvent, new DetonateMessage(id, at));

        try
        {
            Agents.Agent source = owner.Cast<Agents.Agent>();

            // The limb may already be gone - it was killed while the grenade was sticking.
            if (kind == GrenadeKind.Plasma && stuckLimb != null && stuckEnemy != null && stuckEnemy.Alive)
            {
                // Points from the blast toward the limb, or straight up when the two coincide.
                Vector3 outward = (stuckLimb!.transform.position - at).sqrMagnitude > 0.0001f
                    ? (stuckLimb.transform.position - at).normalized : Vector3.up;
                // The adapter's normal contract: explosive damage type, and [out] is the travel
                // direction - the same (dir, -dir) pair a bullet passes itself.
                stuckLimb.BulletDamage(Grenades.PlasmaStuckDamage.Value, source, at, outward, -outward,
                    false, Grenades.Plasma.BlastStagger.Value, 1f, Grenades.Plasma.ItemId);
            }

            // A stuck plasma deals its direct limb damage above, then the same area blast as any
            // other grenade.
            Blast(kind, at, source);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdItems grenade blast failed: {ex.Message}");
        }
    }

    [HideFromIl2Cpp]
    internal static void Blast(GrenadeKind kind, UnityEngine.Vector3 at, Agents.Agent source)
    {
        GrenadeType type = Grenades.Of(kind);
        // The blast radii come from HaloGrenades; only the falloff differs by kind.
        float falloff = kind == GrenadeKind.Plasma ? 0.25f : 0.375f;

        AreaDamage.Apply(at, HaloGrenades.BlastInnerRadius, HaloGrenades.BlastOuterRadius,
            type.BlastDamage.Value, falloff, type.BlastStagger.Value, source, type.ItemId);
    }

    /// <summary>
    /// These fields, in this order, are the message's content on every client; the kind travels as
    /// a byte.
    /// </summary>
    private readonly struct ThrowMessage
    {
        public readonly uint Id;
        public readonly byte Kind;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float VelX;
        public readonly float VelY;
        public readonly float VelZ;

        public ThrowMessage(uint id, GrenadeKind kind, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity)
        {
            Id = id;
            Kind = (byte)kind;
            X = position.x;
            Y = position.y;
            Z = position.z;
            VelX = velocity.x;
            VelY = velocity.y;
            VelZ = velocity.z;
        }
    }

    /// <summary>
    /// Wall sticks send OnEnemy 0, Enemy 0, Limb -1 and a zero offset; LX to LZ hold the limb-local
    /// offset.
    /// </summary>
    private readonly struct StickMessage
    {
        public readonly uint Id;
        public readonly byte OnEnemy;
        public readonly ushort Enemy;
        public readonly int Limb;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float LX;
        public readonly float LY;
        public readonly float LZ;

        public StickMessage(uint id, bool onEnemy, ushort enemy, int limb, UnityEngine.Vector3 position, UnityEngine.Vector3 offset)
        {
            Id = id;
            OnEnemy = (byte)(onEnemy ? 1 : 0);
            Enemy = enemy;
            Limb = limb;
            X = position.x;
            Y = position.y;
            Z = position.z;
            LX = offset.x;
            LY = offset.y;
            LZ = offset.z;
        }
    }

    /// <summary>
    /// Carries no kind, so OnDetonate shows a frag blast when no local copy exists.
    /// </summary>
    private readonly struct DetonateMessage
    {
        public readonly uint Id;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public DetonateMessage(uint id, UnityEngine.Vector3 position)
        {
            Id = id;
            X = position.x;
            Y = position.y;
            Z = position.z;
        }
    }
}
