using System.Collections.Generic;
using Agents;
using BepInEx.Configuration;
using Enemies;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using LevelGeneration;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// A Shrink Ray. The beam has no bullet: each tick a raycast along the aim decides what it is
// touching, and `ShrinkStream` draws a twisting green stream from the muzzle out to that
// point. An enemy held in the beam loses size (and so speed) over time until it gibs; a door
// padlock shrinks until it breaks. Both grow back once the beam leaves them. The shrink state
// lives on the target rather than on one player, so any number of players can work on the
// same enemy, and every tick is sent to the other players.
internal static class ShrinkBeam
{
    private static ConfigEntry<float> Range = null!;
    internal static ConfigEntry<float> ShrinkPerSecond = null!;
    internal static ConfigEntry<float> RegrowDelaySeconds = null!;
    internal static ConfigEntry<float> RegrowPerSecond = null!;
    internal static ConfigEntry<float> MinScale = null!;
    internal static ConfigEntry<float> PopDamage = null!;
    internal static ConfigEntry<float> StepOnScale = null!;
    internal static ConfigEntry<float> LockBreakScale = null!;
    internal static ConfigEntry<float> StepOnRadius = null!;
    internal static ConfigEntry<float> StepOnLookConeDegrees = null!;
    internal static ConfigEntry<float> GunShotDelay = null!;
    internal static ConfigEntry<int> GunClipSize = null!;

    const string BeamEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.ShrinkBeam";
    const float RemoteFindRadius = 0.6f;
    private static readonly Color PopColor = new(0.3f, 1f, 0.4f);

    // How long after a shrunk enemy pops before its entry is cleaned up and it can
    // register as one again.
    const float PopGraceSeconds = 2.0f;

    private sealed class Shrunk
    {
        public EnemyAgent? Enemy;
        public float Scale = 1f;
        public float BaseRunSpeed;
        public Vector3 BaseScale = Vector3.one;
        public bool CapturedBase;
        public float LastHit;
        public float PoppedAt = -1f;
    }

    private sealed class ShrunkLock
    {
        public LG_WeakLockDamage? Lock;
        public Transform? Body;
        public Vector3 BaseScale;
        public float Scale = 1f;
        public float LastHit;
        public float PoppedAt = -1f;
    }

    private static readonly Dictionary<nint, Shrunk> shrunk = new();

    // Keyed by the padlock's own pointer, so each padlock keeps its own shrink state.
    private static readonly Dictionary<nint, ShrunkLock> shrunkLocks = new();

    internal static void Bind(ConfigFile config)
    {
        Range = config.Bind("Shrink Beam", "Range", 40f, "Metres the beam reaches.");
        ShrinkPerSecond = config.Bind("Shrink Beam", "ShrinkPerSecond", 0.25f,
            "Share of full size (and speed) removed per second the beam holds on an enemy.");
        RegrowDelaySeconds = config.Bind("Shrink Beam", "RegrowDelaySeconds", 1f,
            "Seconds off the beam before a shrunk enemy starts growing back.");
        RegrowPerSecond = config.Bind("Shrink Beam", "RegrowPerSecond", 0.15f,
            "Share of full size regained per second once it starts growing back.");
        MinScale = config.Bind("Shrink Beam", "MinScale", 0.45f,
            "Share of full size at which it gibs.");
        PopDamage = config.Bind("Shrink Beam", "PopDamage", 99999f,
            "Damage dealt on the pop (enough to kill anything outright).");
        StepOnScale = config.Bind("Shrink Beam", "StepOnScale", 0.7f,
            "At or below this share of full size you can step on it: get within StepOnRadius "
            + "and look down at it and it gibs.");
        LockBreakScale = config.Bind("Shrink Beam", "LockBreakScale", 0.5f,
            "Share of full size at which a shrunk door padlock breaks.");
        StepOnRadius = config.Bind("Shrink Beam", "StepOnRadius", 2f,
            "Metres from a small-enough enemy within which looking down at it steps on it.");
        StepOnLookConeDegrees = config.Bind("Shrink Beam", "StepOnLookConeDegrees", 35f,
            "How close to your crosshair a small-enough enemy has to be for you to count as "
            + "looking down at it.");
        GunShotDelay = config.Bind("Shrink Beam", "GunShotDelay", 0.08f,
            "Seconds between beam ticks (it never actually fires - the stream is trigger-driven).");
        GunClipSize = config.Bind("Shrink Beam", "GunClipSize", 100, "Magazine size.");
    }

    internal static void Init()
    {
        RemoteEvents.Register<BeamMessage>(BeamEvent, (sender, message) =>
        {
            var start = new Vector3(message.X0, message.Y0, message.Z0);
            var end = new Vector3(message.X1, message.Y1, message.Z1);
            ShrinkStream.Spawn(start, end, sender);

            if (message.Hit == BeamMessage.HitEnemy)
            {
                // The remote end point is matched to the nearest live enemy within
                // RemoteFindRadius, because enemy identity is not part of the message.
                var enemy = NearestEnemy(end, RemoteFindRadius);
                if (enemy != null && enemy.Alive)
                    Shrink(enemy, TickSeconds);
            }
            else if (message.Hit == BeamMessage.HitLock)
            {
                var padlock = NearestLock(end);
                if (padlock != null)
                    ShrinkLock(padlock, TickSeconds);
            }
        });
    }

    // How much time one tick of the beam represents, used for the shrink applied from a
    // remote player's tick.
    internal static float TickSeconds => Mathf.Max(0.02f, GunShotDelay.Value);

    // `applyShrink` False still draws the beam but stops what it is touching from shrinking.
    internal static void Tick(PlayerAgent owner, Vector3 eye, Vector3 aim, Transform? muzzle, float dt,
        uint gearCategoryId, bool applyShrink = true)
    {
        var start = Barrel.Start(owner, muzzle, eye, aim);
        // Lookup is reinterpreted through long to ulong; with no owner the id is 0, which
        // ShrinkStream also uses as its default source key.
        ulong sender = owner.Owner != null ? (ulong)(long)owner.Owner.Lookup : 0UL;

        // With no raycast hit the beam ends at full range in the aim direction, so the stream is
        // still drawn into empty space.
        var end = eye + aim * Range.Value;
        EnemyAgent? hit = null;
        LG_WeakLockDamage? padlockHit = null;
        if (Physics.Raycast(eye, aim, out var rayHit, Range.Value, LayerManager.MASK_BULLETWEAPON_RAY))
        {
            end = rayHit.point;
            // Only a padlock is looked for when no enemy limb was hit, so an enemy standing in
            // front of a lock always takes the beam first.
            hit = rayHit.collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (hit == null)
                padlockHit = IntactLock(rayHit.collider);
        }

        // The stream is drawn but no message is sent, so other players see nothing for these
        // ticks.
        if (!applyShrink)
        {
            ShrinkStream.Spawn(start, end, sender);
            return;
        }

        if (hit != null && hit.Alive)
        {
            var state = Shrink(hit, dt);
            // Shrink clamps Scale at MinScale, so this comparison is met exactly when the floor is
            // reached. With the defaults 0.25 per second from 1.0 to 0.45 takes 2.2 seconds of
            // holding.
            if (state.Scale <= MinScale.Value)
                Pop(owner, state, gearCategoryId);
        }
        else if (padlockHit != null)
        {
            var state = ShrinkLock(padlockHit, dt);
            if (state.Scale <= LockBreakScale.Value)
                PopLock(owner, state, rayHit.point, aim);
        }

        ShrinkStream.Spawn(start, end, sender);

        // Alive is checked again so that an enemy killed by the pop on this tick is reported as
        // HitNothing.
        byte hitKind = hit != null && hit.Alive ? BeamMessage.HitEnemy
            : padlockHit != null ? BeamMessage.HitLock : BeamMessage.HitNothing;
        NetworkAPI.InvokeEvent(BeamEvent,
            new BeamMessage(start, end, hitKind), SNetwork.SNet_ChannelType.GameNonCritical);
    }

    [HideFromIl2Cpp]
    private static Shrunk Shrink(EnemyAgent enemy, float dt)
    {
        if (!shrunk.TryGetValue(enemy.Pointer, out var state))
        {
            state = new Shrunk
            {
                Enemy = enemy,
                BaseScale = enemy.transform.localScale
            };
            shrunk[enemy.Pointer] = state;
        }

        // LastHit is refreshed even after a pop, so a beam held on a popped enemy keeps delaying
        // its regrow.
        state.LastHit = Time.time;

        // Already popped - left as it is for the grace window until cleanup removes it.
        if (state.PoppedAt >= 0f)
            return state;

        // The enemy's locomotion speed at the moment it is first hit, which the shrink
        // scales down from.
        if (!state.CapturedBase)
        {
            // The read is guarded so a failing locomotion still marks the base as captured.
            // BaseRunSpeed then stays 0, and Apply leaves speed alone while still scaling the
            // transform.
            try
            {
                var locomotion = enemy.Locomotion;
                state.BaseRunSpeed = locomotion != null ? locomotion.m_maxMovementSpeed : 0f;
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons shrink beam couldn't read "
                    + $"{enemy.name}'s base speed: {ex.Message}");
            }

            state.CapturedBase = true;
        }

        // Scale never drops below MinScale. For example, 0.6 minus 0.25 times 0.08 gives 0.58.
        state.Scale = Mathf.Max(MinScale.Value, state.Scale - ShrinkPerSecond.Value * dt);
        Apply(state);
        return state;
    }

    // Scales the enemy's transform and its movement speed by the current shrink.
    [HideFromIl2Cpp]
    private static void Apply(Shrunk state)
    {
        var enemy = state.Enemy;
        if (enemy == null)
            return;

        try
        {
            enemy.transform.localScale = state.BaseScale * state.Scale;

            var locomotion = enemy.Locomotion;
            if (locomotion != null && state.BaseRunSpeed > 0f)
                locomotion.m_maxMovementSpeed = state.BaseRunSpeed * state.Scale;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning(
                $"GTFO.EZ.AbsurdWeapons shrink beam couldn't resize {enemy.name}: {ex.Message}");
        }
    }

    [HideFromIl2Cpp]
    private static void Pop(PlayerAgent owner, Shrunk state, uint gearCategoryId)
    {
        // Once PoppedAt is set, further pops in the same grace window are ignored, both from beam
        // ticks and from step-on.
        if (state.PoppedAt >= 0f)
            return;

        state.PoppedAt = Time.time;
        var enemy = state.Enemy;
        try
        {
            // The null-forgiving operator is used because a null Enemy throws into the catch below
            // and is logged there.
            var point = enemy!.AimTarget.position;
            PopEffect(point);

            // A normal kill through the game's own damage path, rather than deleting the
            // agent.
            var limb = ChainLightning.NearestLimb(enemy, point);
            // Vector3.down is passed as the hit direction so the blow reads as coming from above.
            limb?.BulletDamage(PopDamage.Value, owner.Cast<Agent>(), point,
                Vector3.up, Vector3.down, false, 10f, 1f, gearCategoryId);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError(
                $"GTFO.EZ.AbsurdWeapons shrink beam pop failed: {ex.Message}");
        }
    }

    // A green flash and the pop sound at the given point.
    private static void PopEffect(Vector3 point)
    {
        BurstFlash.Spawn(point, PopColor, 5f, 8f, 0.3f);
        Sounds.Play(Sounds.ShrinkPop.Value, point, true);
    }

    // A weak lock with health left; one already at zero health is ignored.
    [HideFromIl2Cpp]
    private static LG_WeakLockDamage? IntactLock(Collider collider)
    {
        var padlock = collider.GetComponentInParent<LG_WeakLockDamage>();
        // Padlocks at zero health are skipped, so a broken lock never takes a new shrink entry.
        return padlock != null && padlock.Health > 0f ? padlock : null;
    }

    // A small region rather than an exact hit point, since the reported beam end lands a
    // little beside the lock.
    [HideFromIl2Cpp]
    private static LG_WeakLockDamage? NearestLock(Vector3 point)
    {
        // A layer mask of -1 with triggers included matches any collider; the first intact lock
        // found is used, not the closest.
        foreach (var collider in Physics.OverlapSphere(point, 0.3f, -1, QueryTriggerInteraction.Collide))
        {
            var padlock = IntactLock(collider);
            if (padlock != null)
                return padlock;
        }

        return null;
    }

    [HideFromIl2Cpp]
    private static ShrunkLock ShrinkLock(LG_WeakLockDamage padlock, float dt)
    {
        if (!shrunkLocks.TryGetValue(padlock.Pointer, out var state))
        {
            // The lock's own model if it has one, otherwise the damage component's transform.
            var body = padlock.m_lock != null ? padlock.m_lock.transform : padlock.transform;
            // BaseScale is captured only on the first hit, so every later scale is relative to the
            // size before any shrink.
            state = new ShrunkLock { Lock = padlock, Body = body, BaseScale = body.localScale };
            shrunkLocks[padlock.Pointer] = state;
        }

        state.LastHit = Time.time;

        // Already broken - left as it is until cleanup removes it.
        if (state.PoppedAt >= 0f)
            return state;

        // LockBreakScale is the floor here, so the default break takes 2 seconds of beam: 1.0
        // minus 0.5, divided by 0.25.
        state.Scale = Mathf.Max(LockBreakScale.Value, state.Scale - ShrinkPerSecond.Value * dt);
        state.Body!.localScale = state.BaseScale * state.Scale;
        return state;
    }

    [HideFromIl2Cpp]
    private static void PopLock(PlayerAgent owner, ShrunkLock state, Vector3 point, Vector3 direction)
    {
        if (state.PoppedAt >= 0f)
            return;

        state.PoppedAt = Time.time;
        try
        {
            // Back to full size before the game's own breakdown takes over.
            state.Body!.localScale = state.BaseScale;
            PopEffect(point);
            // A normal hit through the game's own weak-lock damage path, so the lock breaks
            // the same way a bullet-broken lock does.
            LockDamage.Hit(state.Lock!, PopDamage.Value, owner.Cast<Agent>(), point, direction, -direction);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError(
                $"GTFO.EZ.AbsurdWeapons shrink beam lock pop failed: {ex.Message}");
        }
    }

    // Regrows whatever is no longer touched by the beam, called once per frame.
    internal static void Regrow(float dt)
    {
        // Locks are regrown before the early return below, so they still regrow when no enemies
        // are tracked.
        RegrowLocks(dt);

        if (shrunk.Count == 0)
            return;

        List<nint>? remove = null;
        foreach (var (pointer, state) in shrunk)
        {
            // Dead or destroyed enemies are dropped without a size restore.
            if (state.Enemy == null || !state.Enemy.Alive)
            {
                (remove ??= new List<nint>()).Add(pointer);
                continue;
            }

            // Still in its grace window after popping - left untouched.
            if (state.PoppedAt >= 0f)
            {
                if (Time.time - state.PoppedAt < PopGraceSeconds)
                    continue;

                // Grace window passed and it is still alive - it can shrink and pop again.
                state.PoppedAt = -1f;
            }

            if (Time.time - state.LastHit < RegrowDelaySeconds.Value)
                continue;

            // With the defaults, regrowing from 0.45 to 1.0 takes about 3.7 seconds once the 1
            // second delay has passed.
            state.Scale = Mathf.Min(1f, state.Scale + RegrowPerSecond.Value * dt);
            Apply(state);

            // An entry is removed only at full size, so a later hit starts again from a fresh
            // capture.
            if (state.Scale >= 1f)
                (remove ??= new List<nint>()).Add(pointer);
        }

        if (remove != null)
        {
            foreach (var pointer in remove)
                shrunk.Remove(pointer);
        }
    }

    // Regrows shrunk padlocks the beam has left, and drops those that are gone or broken.
    private static void RegrowLocks(float dt)
    {
        if (shrunkLocks.Count == 0)
            return;

        List<nint>? remove = null;
        foreach (var (pointer, state) in shrunkLocks)
        {
            if (state.Lock == null || state.Body == null)
            {
                (remove ??= new List<nint>()).Add(pointer);
                continue;
            }

            if (state.PoppedAt >= 0f)
            {
                // Cleaned up once the lock is down to zero health or the grace window passed.
                if (state.Lock.Health <= 0f || Time.time - state.PoppedAt >= PopGraceSeconds)
                    (remove ??= new List<nint>()).Add(pointer);
                continue;
            }

            // Broken some other way while shrunk - restore its size, show the pop and
            // drop it.
            if (state.Lock.Health <= 0f)
            {
                try
                {
                    state.Body.localScale = state.BaseScale;
                    PopEffect(state.Body.position);
                }
                catch (System.Exception ex)
                {
                    Plugin.Logger.LogWarning(
                        $"GTFO.EZ.AbsurdWeapons shrink beam couldn't pop a teammate's lock: {ex.Message}");
                }

                (remove ??= new List<nint>()).Add(pointer);
                continue;
            }

            if (Time.time - state.LastHit < RegrowDelaySeconds.Value)
                continue;

            state.Scale = Mathf.Min(1f, state.Scale + RegrowPerSecond.Value * dt);
            state.Body.localScale = state.BaseScale * state.Scale;

            if (state.Scale >= 1f)
                (remove ??= new List<nint>()).Add(pointer);
        }

        if (remove != null)
        {
            foreach (var pointer in remove)
                shrunkLocks.Remove(pointer);
        }
    }

    // Pops any small enough enemy the local player stands near and looks at, checked per
    // frame and only while in first-person gameplay.
    internal static void CheckStepOn()
    {
        if (shrunk.Count == 0)
            return;

        var local = PlayerManager.GetLocalPlayerAgent();
        if (local == null || !local.Alive)
            return;

        if (FocusStateManager.CurrentState != eFocusState.FPS)
            return;

        var fps = local.FPSCamera;
        if (fps == null)
            return;

        List<Shrunk>? toPop = null;
        foreach (var state in shrunk.Values)
        {
            // Entries already popped are skipped, which stops the same enemy from being stepped on
            // again.
            if (state.PoppedAt >= 0f || state.Scale > StepOnScale.Value)
                continue;

            var enemy = state.Enemy;
            if (enemy == null || !enemy.Alive)
                continue;

            var toTarget = enemy.transform.position - fps.Position;
            // Distance is measured from the player's position, but the look angle is measured from
            // the camera.
            if (Vector3.Distance(local.Position, enemy.transform.position) > StepOnRadius.Value)
                continue;

            if (Vector3.Angle(fps.Forward, toTarget) > StepOnLookConeDegrees.Value)
                continue;

            (toPop ??= new List<Shrunk>()).Add(state);
        }

        if (toPop == null)
            return;

        foreach (var state in toPop)
            Pop(local, state, 1119U);
    }

    [HideFromIl2Cpp]
    private static EnemyAgent? NearestEnemy(Vector3 point, float radius)
    {
        EnemyAgent? best = null;
        float bestSqr = float.MaxValue;

        foreach (var collider in Physics.OverlapSphere(point, radius,
                     LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            var limb = collider.GetComponent<Dam_EnemyDamageLimb>();
            var enemy = limb?.m_base?.Owner;
            if (enemy == null || !enemy.Alive)
                continue;

            // The enemy is ranked by its AimTarget position, not by the collider that was hit, so
            // several limbs of one enemy give the same distance.
            float sqr = (enemy.AimTarget.position - point).sqrMagnitude;
            if (sqr < bestSqr)
            {
                best = enemy;
                bestSqr = sqr;
            }
        }

        return best;
    }

    /// <summary>
    /// All fields are plain floats and a byte, so the struct can be sent as a flat value through
    /// NetworkAPI.
    /// </summary>
    private readonly struct BeamMessage
    {
        public const byte HitNothing = 0;
        public const byte HitEnemy = 1;
        public const byte HitLock = 2;

        public readonly float X0, Y0, Z0;
        public readonly float X1, Y1, Z1;
        public readonly byte Hit;

        public BeamMessage(Vector3 start, Vector3 end, byte hit)
        {
            X0 = start.x; Y0 = start.y; Z0 = start.z;
            X1 = end.x; Y1 = end.y; Z1 = end.z;
            Hit = hit;
        }
    }
}
