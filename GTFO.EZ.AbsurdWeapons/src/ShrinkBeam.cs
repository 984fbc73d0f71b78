/*
 * Drives a beam weapon that deals no direct damage: each tick shrinks whatever enemy or intact
 * door padlock the crosshair is on, then kills or breaks it with one large hit once it reaches a
 * floor scale. Tick raycasts from the eye and passes the target to Shrink or ShrinkLock, which
 * create or update entries in two static dictionaries keyed by native pointer. Pop or PopLock then
 * deals the final hit, and every tick is broadcast through Wire so other clients redraw the stream
 * and repeat the shrink in OnRemoteBeam. Regrow, given a time step, restores size once the beam
 * has been off long enough and drops finished entries, while CheckStepOn pops small enemies the
 * local player stands near and looks at. Bind must run before Init or Tick, because both read the
 * config entries.
 */
using System;
using System.Collections.Generic;
using Agents;
using BepInEx.Configuration;
using BepInEx.Logging;
using Enemies;
using Gear;
using Il2CppInterop.Runtime.Attributes;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// The Shrink Beam: a tracer that does no damage. An enemy held in its grip shrinks - model
// and movement speed - and once it reaches `MinScale` it pops. A door padlock shrinks the same
// way and breaks at `LockBreakScale`.
//
// Shrunk state lives in static tables keyed by the native pointer.
internal static class ShrinkBeam
{
    /// <summary>
    /// Both events are sent on every tick; the second uses the older message layout, which has no
    /// shooter, shrink or floor.
    /// </summary>
    private const string BeamEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.ShrinkBeam.v2";
    private const string LegacyBeamEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.ShrinkBeam";

    // How far from a remote beam's end point to look for the enemy it hit.
    private const float RemoteFindRadius = 0.6f;

    // Seconds after a pop before the entry grows back or is touched again.
    private const float PopGraceSeconds = 2f;

    /// <summary>
    /// All entries live in the "Shrink Beam" section, and the code reads each one through .Value at
    /// every use, so a changed value takes effect on the next tick.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Range = config.Bind("Shrink Beam", "Range", 40f, "Metres the beam reaches.");
        // Example: at 0.25 per second, an enemy at full size needs 0.55 / 0.25 = 2.2 seconds of
        // steady beam to reach the default MinScale of 0.45.
        ShrinkPerSecond = config.Bind("Shrink Beam", "ShrinkPerSecond", 0.25f,
            "Share of full size (and speed) removed per second the beam holds on an enemy.");
        RegrowDelaySeconds = config.Bind("Shrink Beam", "RegrowDelaySeconds", 1f,
            "Seconds off the beam before a shrunk enemy starts growing back.");
        // Example: an enemy left at scale 0.5 waits 1 second and then needs 0.5 / 0.15 ≈ 3.3
        // seconds to return to full size.
        RegrowPerSecond = config.Bind("Shrink Beam", "RegrowPerSecond", 0.15f,
            "Share of full size regained per second once it starts growing back.");
        MinScale = config.Bind("Shrink Beam", "MinScale", 0.45f,
            "Share of full size at which it gibs.");
        PopDamage = config.Bind("Shrink Beam", "PopDamage", 99999f,
            "Damage dealt on the pop (enough to kill anything outright).");
        // With the defaults, step-on works from 0.7 down to the 0.45 floor; CheckStepOn applies
        // this limit.
        StepOnScale = config.Bind("Shrink Beam", "StepOnScale", 0.7f,
            "At or below this share of full size you can step on it: get within StepOnRadius and look down at it and it gibs.");
        LockBreakScale = config.Bind("Shrink Beam", "LockBreakScale", 0.5f,
            "Share of full size at which a shrunk door padlock breaks.");
        StepOnRadius = config.Bind("Shrink Beam", "StepOnRadius", 2f,
            "Metres from a small-enough enemy within which looking down at it steps on it.");
        StepOnLookConeDegrees = config.Bind("Shrink Beam", "StepOnLookConeDegrees", 35f,
            "How close to your crosshair a small-enough enemy has to be for you to count as looking down at it.");
        // TickSeconds clamps this to at least 0.02 seconds.
        GunShotDelay = config.Bind("Shrink Beam", "GunShotDelay", 0.08f,
            "Seconds between beam ticks (it never actually fires - the stream is trigger-driven).");
        GunClipSize = config.Bind("Shrink Beam", "GunClipSize", 100, "Magazine size.");
    }

    internal static void Init()
    {
        // The message's shooter and the network sender both go to Wire.Actor, and its result is
        // the shooter id used to draw the stream.
        Wire.Register<BeamMessage>(BeamEvent, delegate(ulong sender, BeamMessage message)
        {
            OnRemoteBeam(Wire.Actor(message.Shooter, sender),
                new Vector3(message.X0, message.Y0, message.Z0),
                new Vector3(message.X1, message.Y1, message.Z1),
                message.Hit, message.Shrink, message.Floor);
        });

        // Legacy messages carry no shrink or floor, so this client rebuilds them from its own
        // config: one tick's worth of shrink (0.25 × 0.08 = 0.02 with the defaults), and a floor
        // chosen by hit kind. The network sender id serves as the shooter.
        Wire.RegisterLegacy<LegacyBeamMessage>(LegacyBeamEvent, delegate(ulong sender, LegacyBeamMessage message)
        {
            OnRemoteBeam(sender,
                new Vector3(message.X0, message.Y0, message.Z0),
                new Vector3(message.X1, message.Y1, message.Z1),
                message.Hit, ShrinkPerSecond.Value * TickSeconds,
                message.Hit == BeamMessage.HitLock ? LockBreakScale.Value : MinScale.Value);
        });
    }

    /// <summary>
    /// Remote ticks only call Shrink and ShrinkLock, which clamp at the floor. Pop and PopLock run
    /// only from the shooter's own Tick or from CheckStepOn. The target is found again near the end
    /// point because the message carries positions, not object references.
    /// </summary>
    private static void OnRemoteBeam(ulong shooter, Vector3 start, Vector3 end, byte hit, float shrink, float floor)
    {
        ShrinkStream.Spawn(start, end, shooter);

        if (hit == BeamMessage.HitEnemy)
        {
            // If no live enemy limb lies within 0.6 m of the end point, the remote tick draws the
            // stream and shrinks nothing.
            EnemyAgent enemy = NearestEnemy(end, RemoteFindRadius);
            if (enemy != null && enemy.Alive) Shrink(enemy, shrink, floor);
        }
        else if (hit == BeamMessage.HitLock)
        {
            LG_WeakLockDamage padlock = NearestLock(end);
            if (padlock != null) ShrinkLock(padlock, shrink, floor);
        }
    }

    /// <summary>
    /// Per-enemy record. Scale is the share of BaseScale currently applied, and BaseScale is the
    /// localScale captured at the first hit. BaseRunSpeed is read only once, so speed is always
    /// scaled from the unshrunk value and never compounds.
    /// </summary>
    private sealed class Shrunk
    {
        public EnemyAgent Enemy;
        public float BaseRunSpeed;
        /// <summary>
        /// This flag is set even when reading the speed threw. BaseRunSpeed then stays 0, and Apply
        /// skips the speed change.
        /// </summary>
        public bool CapturedBase;

        /// <summary>
        /// Time.time of the latest tick on this enemy, from a local or a remote beam. Regrow waits
        /// RegrowDelaySeconds after this.
        /// </summary>
        public float LastHit;
        public float Scale = 1f;
        public Vector3 BaseScale = Vector3.one;

        // Set once it has popped - for `PopGraceSeconds` after that it neither shrinks nor regrows.
        public float PoppedAt = -1f;
    }

    // One per shrunk door padlock.
    private sealed class ShrunkLock
    {
        public LG_WeakLockDamage Lock;
        /// <summary>
        /// Body is the m_lock transform when one exists, otherwise the padlock's own transform.
        /// BaseScale is Body's localScale at the first hit.
        /// </summary>
        public Transform Body;
        public Vector3 BaseScale;

        public float LastHit;
        public float Scale = 1f;
        /// <summary>
        /// -1 means not broken; any non-negative value is the Time.time of the pop.
        /// </summary>
        public float PoppedAt = -1f;
    }

    // ---- Configuration -------------------------------------------------------------------

    private static ConfigEntry<float> Range;
    internal static ConfigEntry<float> ShrinkPerSecond;
    internal static ConfigEntry<float> RegrowDelaySeconds;
    internal static ConfigEntry<float> RegrowPerSecond;
    internal static ConfigEntry<float> MinScale;
    internal static ConfigEntry<float> PopDamage;
    internal static ConfigEntry<float> StepOnScale;
    internal static ConfigEntry<float> LockBreakScale;
    internal static ConfigEntry<float> StepOnRadius;
    internal static ConfigEntry<float> StepOnLookConeDegrees;
    internal static ConfigEntry<float> GunShotDelay;
    internal static ConfigEntry<int> GunClipSize;

    private static readonly Color PopColor = new Color(0.3f, 1f, 0.4f);

    // ---- State ---------------------------------------------------------------------------

    // Keyed by the enemy's native pointer.
    private static readonly Dictionary<nint, Shrunk> shrunk = new Dictionary<nint, Shrunk>();

    // Same key as `shrunk`, for padlocks.
    private static readonly Dictionary<nint, ShrunkLock> shrunkLocks = new Dictionary<nint, ShrunkLock>();

    // ---- Firing --------------------------------------------------------------------------

    internal static float TickSeconds => Mathf.Max(0.02f, GunShotDelay.Value);

    // ---- Shrinking -----------------------------------------------------------------------

    // One beam tick: shrink the enemy the crosshair is on, otherwise the padlock it is on.
    internal static void Tick(PlayerAgent owner, Vector3 eye, Vector3 aim, Transform muzzle, float dt, uint gearCategoryId, bool applyShrink = true)
    {
        // The beam's end is where it hits; with nothing hit it is as far as it reaches.
        Vector3 start = Barrel.Start(owner, muzzle, eye, aim);
        // The shooter's lobby actor id.
        ulong shooter = owner.Owner != null ? owner.Owner.Lookup : 0UL;
        // The hit test runs from the eye, but the stream is drawn from the barrel start. With
        // nothing hit, the end lies a full Range along aim, for example 40 m.
        Vector3 end = eye + aim * Range.Value;
        EnemyAgent enemy = null;
        LG_WeakLockDamage padlock = null;

        RaycastHit hit;
        // Only the first collider on the bullet-weapon mask counts. An enemy limb takes priority,
        // and a padlock among the parents is checked only when no enemy was found.
        if (Physics.Raycast(eye, aim, out hit, Range.Value, LayerManager.MASK_BULLETWEAPON_RAY))
        {
            end = hit.point;
            enemy = hit.collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (enemy == null) padlock = IntactLock(hit.collider);
        }

        // Visual only: the stream is drawn, nothing shrinks.
        if (!applyShrink)
        {
            ShrinkStream.Spawn(start, end, shooter);
            return;
        }

        // Scaling by dt keeps the rate per second independent of tick length. With dt 0.08 and
        // 0.25 per second, each tick removes 0.02.
        float amount = ShrinkPerSecond.Value * dt;

        if (enemy != null && enemy.Alive)
        {
            // Shrink clamps at MinScale, so the comparison becomes true on the tick that reaches
            // the floor. Pop then sets PoppedAt, so later ticks do not pop again.
            Shrunk state = Shrink(enemy, amount, MinScale.Value);
            if (state.Scale <= MinScale.Value) Pop(owner, state, gearCategoryId);

            if (!SNet.IsMaster) NetPresence.WarnIfHostLacksMod("the Shrink Beam's slowdown");
        }
        else if (padlock != null)
        {
            ShrunkLock state = ShrinkLock(padlock, amount, LockBreakScale.Value);
            // hit.point is valid here because padlock is only assigned inside the raycast branch.
            if (state.Scale <= LockBreakScale.Value) PopLock(owner, state, hit.point, aim);
        }

        ShrinkStream.Spawn(start, end, shooter);

        // Read after the shrink: an enemy this tick popped goes out as a miss.
        byte kind = enemy != null && enemy.Alive
            ? BeamMessage.HitEnemy
            : padlock != null ? BeamMessage.HitLock : BeamMessage.HitNothing;
        // For HitNothing this still sends MinScale, but receivers shrink nothing for that kind.
        float floor = kind == BeamMessage.HitLock ? LockBreakScale.Value : MinScale.Value;

        // The amount sent is this tick's dt-based amount, so remote clients shrink the target by
        // the same share as the shooter.
        Wire.Send(BeamEvent, new BeamMessage(start, end, kind, shooter, amount, floor),
            LegacyBeamEvent, new LegacyBeamMessage(start, end, kind));
    }

    [HideFromIl2Cpp]
    private static Shrunk Shrink(EnemyAgent enemy, float amount, float floor)
    {
        Shrunk state;
        // The first hit creates the entry. Whatever localScale the enemy has then becomes its full
        // size.
        if (!shrunk.TryGetValue(enemy.Pointer, out state))
        {
            state = new Shrunk { Enemy = enemy, BaseScale = enemy.transform.localScale };
            shrunk[enemy.Pointer] = state;
        }

        // LastHit is refreshed even on a popped entry, which also delays regrowth after the grace
        // period.
        state.LastHit = Time.time;

        // Once it has popped, don't write its scale.
        if (state.PoppedAt >= 0f) return state;

        // A failed read is logged once, and the flag is still set, so it is not retried.
        if (!state.CapturedBase)
        {
            try
            {
                EnemyLocomotion locomotion = enemy.Locomotion;
                state.BaseRunSpeed = locomotion != null ? locomotion.m_maxMovementSpeed : 0f;
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons shrink beam couldn't read {enemy.name}'s base speed: {exception.Message}");
            }

            state.CapturedBase = true;
        }

        // Example: at Scale 0.47, an amount of 0.02 gives max(0.45, 0.45) = 0.45, and 0.05 gives
        // max(0.45, 0.42) = 0.45, so the scale never drops below the floor.
        state.Scale = Mathf.Max(floor, state.Scale - amount);
        Apply(state);
        return state;
    }

    [HideFromIl2Cpp]
    private static void Apply(Shrunk state)
    {
        EnemyAgent enemy = state.Enemy;
        if (enemy == null) return;

        try
        {
            // Example: a base of (1,1,1) at scale 0.6 becomes (0.6,0.6,0.6). A base run speed of 4
            // at scale 0.5 becomes 2.
            enemy.transform.localScale = state.BaseScale * state.Scale;

            EnemyLocomotion locomotion = enemy.Locomotion;
            if (locomotion != null && state.BaseRunSpeed > 0f)
            {
                locomotion.m_maxMovementSpeed = state.BaseRunSpeed * state.Scale;
            }
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons shrink beam couldn't resize {enemy.name}: {exception.Message}");
        }
    }

    // The pop: the effect, then a killing hit on the limb nearest its aim point.
    [HideFromIl2Cpp]
    private static void Pop(PlayerAgent owner, Shrunk state, uint gearCategoryId)
    {
        // Only the first call per pop acts; both Tick and CheckStepOn can reach here.
        if (state.PoppedAt >= 0f) return;
        state.PoppedAt = Time.time;

        EnemyAgent enemy = state.Enemy;
        try
        {
            // If NearestLimb returns null, no damage is dealt, but the effect still plays and
            // PoppedAt stays set.
            Vector3 point = enemy.AimTarget.position;
            PopEffect(point);

            ChainLightning.NearestLimb(enemy, point)?.BulletDamage(
                PopDamage.Value,
                owner.Cast<Agent>(),
                point,
                Vector3.up,
                Vector3.down,
                false,
                10f,
                1f,
                gearCategoryId);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons shrink beam pop failed: {exception.Message}");
        }
    }

    // A burst of light and the pop sound.
    private static void PopEffect(Vector3 point)
    {
        BurstFlash.Spawn(point, PopColor, 5f, 8f, 0.3f);
        Sounds.Play(Sounds.ShrinkPop.Value, point, true);
    }

    // ---- Padlocks (door locks) -----------------------------------------------------------

    // The padlock among the collider's parents, if it still has health.
    [HideFromIl2Cpp]
    private static LG_WeakLockDamage IntactLock(Collider collider)
    {
        // GetComponentInParent checks the collider's own object and then its parents. The health
        // test rejects locks that are already broken.
        LG_WeakLockDamage padlock = collider.GetComponentInParent<LG_WeakLockDamage>();
        return padlock != null && padlock.Health > 0f ? padlock : null;
    }

    // The first intact padlock close to a remote beam's end.
    [HideFromIl2Cpp]
    private static LG_WeakLockDamage NearestLock(Vector3 point)
    {
        // Searches every layer (mask -1), including trigger colliders, within a fixed 0.3 m. The
        // first match in the order OverlapSphere returns wins.
        foreach (Collider collider in Physics.OverlapSphere(point, 0.3f, -1, QueryTriggerInteraction.Collide))
        {
            LG_WeakLockDamage candidate = IntactLock(collider);
            if (candidate != null) return candidate;
        }

        return null;
    }

    [HideFromIl2Cpp]
    private static ShrunkLock ShrinkLock(LG_WeakLockDamage padlock, float amount, float floor)
    {
        ShrunkLock state;
        if (!shrunkLocks.TryGetValue(padlock.Pointer, out state))
        {
            Transform body = padlock.m_lock != null ? padlock.m_lock.transform : padlock.transform;
            state = new ShrunkLock { Lock = padlock, Body = body, BaseScale = body.localScale };
            shrunkLocks[padlock.Pointer] = state;
        }

        state.LastHit = Time.time;

        // Like `Shrink` - once it broke, its scale is left alone.
        if (state.PoppedAt >= 0f) return state;

        // Same clamp as for enemies, but only Body's scale changes.
        state.Scale = Mathf.Max(floor, state.Scale - amount);
        state.Body.localScale = state.BaseScale * state.Scale;
        return state;
    }

    // The pop - its size restored first, then a real break through `LockDamage.Hit`.
    [HideFromIl2Cpp]
    private static void PopLock(PlayerAgent owner, ShrunkLock state, Vector3 point, Vector3 direction)
    {
        if (state.PoppedAt >= 0f) return;
        state.PoppedAt = Time.time;

        try
        {
            // The hit is aimed along direction at point, with its negation as the second vector.
            state.Body.localScale = state.BaseScale;
            PopEffect(point);
            LockDamage.Hit(state.Lock, PopDamage.Value, owner.Cast<Agent>(), point, direction, -direction);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons shrink beam lock pop failed: {exception.Message}");
        }
    }

    // ---- Regrowth ------------------------------------------------------------------------

    // Grows shrunk enemies back once the beam has left them; dead ones are dropped.
    internal static void Regrow(float dt)
    {
        // Locks are processed first, even when no enemy is shrunk.
        RegrowLocks(dt);
        if (shrunk.Count == 0) return;

        List<nint> regrown = null;
        foreach (KeyValuePair<nint, Shrunk> entry in shrunk)
        {
            Shrunk state = entry.Value;
            // Destroyed or dead enemies are dropped without their scale being restored.
            if (state.Enemy == null || !state.Enemy.Alive)
            {
                (regrown ?? (regrown = new List<nint>())).Add(entry.Key);
                continue;
            }

            // Popped but still alive: wait out the grace, then treat it as shrunk again.
            if (state.PoppedAt >= 0f)
            {
                // Example: popped at t = 10, the entry is skipped until t = 12. Then PoppedAt
                // resets to -1 and the normal rules apply. Pop normally kills, so this path only
                // matters for an enemy that survived it.
                if (Time.time - state.PoppedAt < PopGraceSeconds) continue;
                state.PoppedAt = -1f;
            }

            // Example: last hit at 5.0 with a delay of 1 means growth starts at 6.0.
            if (Time.time - state.LastHit < RegrowDelaySeconds.Value) continue;

            state.Scale = Mathf.Min(1f, state.Scale + RegrowPerSecond.Value * dt);
            Apply(state);

            // Reaching full size removes the entry, so the next hit captures BaseScale and the
            // base speed afresh.
            if (state.Scale >= 1f) (regrown ?? (regrown = new List<nint>())).Add(entry.Key);
        }

        if (regrown == null) return;
        // Removal waits until the loop ends, because changing a Dictionary during foreach throws.
        foreach (nint key in regrown) shrunk.Remove(key);
    }

    // The padlock counterpart of `Regrow`. A lock broken by anyone else gets its size back
    // and the pop effect.
    private static void RegrowLocks(float dt)
    {
        if (shrunkLocks.Count == 0) return;

        List<nint> finished = null;
        foreach (KeyValuePair<nint, ShrunkLock> entry in shrunkLocks)
        {
            ShrunkLock state = entry.Value;
            // A destroyed lock or body drops the entry.
            if (state.Lock == null || state.Body == null)
            {
                (finished ?? (finished = new List<nint>())).Add(entry.Key);
                continue;
            }

            if (state.PoppedAt >= 0f)
            {
                // After this client's own pop, the entry stays until the lock's health reaches 0
                // or the grace period passes. PopLock already restored the size.
                if (state.Lock.Health <= 0f || Time.time - state.PoppedAt >= PopGraceSeconds)
                {
                    (finished ?? (finished = new List<nint>())).Add(entry.Key);
                }
                continue;
            }

            // A lock at 0 health that this client never popped gets its size back and one effect,
            // then it is dropped so the effect does not repeat.
            if (state.Lock.Health <= 0f)
            {
                try
                {
                    state.Body.localScale = state.BaseScale;
                    PopEffect(state.Body.position);
                }
                catch (Exception exception)
                {
                    Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons shrink beam couldn't pop a teammate's lock: {exception.Message}");
                }
                (finished ?? (finished = new List<nint>())).Add(entry.Key);
                continue;
            }

            if (Time.time - state.LastHit < RegrowDelaySeconds.Value) continue;

            // Same regrowth as for enemies, but only Body's scale changes.
            state.Scale = Mathf.Min(1f, state.Scale + RegrowPerSecond.Value * dt);
            state.Body.localScale = state.BaseScale * state.Scale;

            if (state.Scale >= 1f) (finished ?? (finished = new List<nint>())).Add(entry.Key);
        }

        if (finished == null) return;
        foreach (nint key in finished) shrunkLocks.Remove(key);
    }

    // Pops every shrunk enemy that is small enough, within `StepOnRadius` of the local player
    // and within `StepOnLookConeDegrees` of where the camera looks.
    internal static void CheckStepOn()
    {
        if (shrunk.Count == 0) return;

        PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
        if (local == null || !local.Alive) return;
        // Step-on only works in the first-person focus state.
        if (FocusStateManager.CurrentState != eFocusState.FPS) return;

        FPSCamera cam = local.FPSCamera;
        if (cam == null) return;

        List<Shrunk> stepped = null;
        foreach (Shrunk state in shrunk.Values)
        {
            // Example: an enemy at scale 0.72 with StepOnScale 0.7 is skipped.
            if (state.PoppedAt >= 0f || state.Scale > StepOnScale.Value) continue;
            if (state.Enemy == null || !state.Enemy.Alive) continue;

            Vector3 point = state.Enemy.transform.position;
            // Distance is measured from the player's position, and the angle from the camera's
            // position and forward. With the defaults, an enemy 1.5 m away and 20° off the forward
            // direction pops.
            if (Vector3.Distance(local.Position, point) > StepOnRadius.Value) continue;
            if (Vector3.Angle(cam.Forward, point - cam.Position) > StepOnLookConeDegrees.Value) continue;

            (stepped ?? (stepped = new List<Shrunk>())).Add(state);
        }

        if (stepped == null) return;
        // The local player is the owner of the killing hit, and a fixed gear category is passed
        // in.
        foreach (Shrunk state in stepped) Pop(local, state, 1119u);
    }

    // The nearest *live* enemy with a limb within `radius` of `point`.
    [HideFromIl2Cpp]
    private static EnemyAgent NearestEnemy(Vector3 point, float radius)
    {
        EnemyAgent best = null;
        float bestDistance = float.MaxValue;

        foreach (Collider collider in Physics.OverlapSphere(point, radius, LayerManager.MASK_ENEMY_DAMAGABLE))
        {
            EnemyAgent candidate = collider.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (candidate == null || !candidate.Alive) continue;

            // Candidates are ranked by the squared distance from their AimTarget to the point, not
            // by the collider's position. Several limbs of one enemy simply yield the same
            // candidate again.
            float distance = (candidate.AimTarget.position - point).sqrMagnitude;
            if (distance >= bestDistance) continue;

            best = candidate;
            bestDistance = distance;
        }

        return best;
    }

    // ---- The shared stream message -------------------------------------------------------

    private readonly struct BeamMessage
    {
        /// <summary>
        /// These hit codes are shared by both message layouts.
        /// </summary>
        public const byte HitNothing = 0;
        public const byte HitEnemy = 1;
        public const byte HitLock = 2;

        public readonly ulong Shooter;
        public readonly float X0, Y0, Z0;
        public readonly float X1, Y1, Z1;

        // The share of full size this tick removes, and the size it stops at.
        public readonly float Shrink;
        public readonly float Floor;

        public readonly byte Hit;

        /// <summary>
        /// Each vector is stored as three floats; Hit is the kind that Tick computed after the
        /// shrink.
        /// </summary>
        public BeamMessage(Vector3 start, Vector3 end, byte hit, ulong shooter, float shrink, float floor)
        {
            Shooter = shooter;
            X0 = start.x; Y0 = start.y; Z0 = start.z;
            X1 = end.x; Y1 = end.y; Z1 = end.z;
            Shrink = shrink;
            Floor = floor;
            Hit = hit;
        }
    }

    // The message sent on the older event, without shooter, shrink or floor.
    private readonly struct LegacyBeamMessage
    {
        public readonly float X0, Y0, Z0;
        public readonly float X1, Y1, Z1;
        public readonly byte Hit;

        public LegacyBeamMessage(Vector3 start, Vector3 end, byte hit)
        {
            X0 = start.x; Y0 = start.y; Z0 = start.z;
            X1 = end.x; Y1 = end.y; Z1 = end.z;
            Hit = hit;
        }
    }
}
