using System;
using Agents;
using Enemies;
using Gear;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// One fired tentacle: one of the game's own GPU tentacles, borrowed from its pool and drawn by the
// game's renderer. It is wiggled each frame between the cannon and its target, and "extended" 0 -> 1
// to spring out, then pulled back in. When it is fully out, it bites once at the weapon's damage.
internal sealed class TentacleLash : MonoBehaviour
{
    private static int diagnosticLashes = 5;
    private static int diagnosticDraws = 5;
    private static float lastBiteLog = -10f;
    private const float OutSeconds = 0.04f; // the tentacle springs out that fast
    private const float HangSeconds = 0.5f; // and it hangs there this long
    private const float InSeconds = 0.2f; // then retracts that fast
    private GPUCurvy curvy;
    // The control points are a long-lived il2cpp array handed to the tentacle each frame: allocated
    // with the tentacle instead of with every frame it's on screen.
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GPUC_ControlPoint> points;
    private const int FallbackPointCount = 12;
    private float sink; // how far below its spot the tentacle's base sits
    private Vector3 start;
    private Vector3 end;
    // Where on the target it strikes, relative to the target's aim point, so it follows the target as it moves.
    private Vector3 targetOffset;
    private EnemyAgent target; // null when there isn't one
    private PlayerAgent? owner;
    private float damage;
    private float staggerMulti;
    private float age;
    private float seed;
    private float planeAngle;  // each tentacle gets one plane of motion, so it swings instead of corkscrewing
    private float freqA;
    private float freqB;
    private float speedA;
    private float speedB;
    private float phaseB;
    private float sizeScale;
    private float arc;         // how far it bows out sideways
    private float pulseHz;     // how fast it breathes
    private uint gearCategoryId;
    private bool bitten;
    private bool idle;
    private bool loggedMidLash;
    private int spot = -1;

    public TentacleLash(IntPtr ptr) : base(ptr)
    {
    }

    [HideFromIl2Cpp]
    internal static void Spawn(Vector3 start, int spot, Vector3 end, Vector3 targetOffset, EnemyAgent target,
        PlayerAgent? owner, float damage, float staggerMulti, uint gearCategoryId)
    {
        var roll = UnityEngine.Random.value;
        var type = roll < 0.55f ? GPUCurvyType.Type1 : roll < 0.85f ? GPUCurvyType.Type2 : GPUCurvyType.Type3;
        var sink = type switch
        {
            GPUCurvyType.Type2 => 0.1f,
            GPUCurvyType.Type1 => 0f,
            _ => InSeconds,
        };
        // When the first pick fails, the sink is reset to zero because the fallback is always Type
        // 1, which sits level with its spot.
        if (!GPUCurvyManager.TryAllocateGPUCurvy(type, out var curvy) || curvy == null)
        {
            sink = 0f;

            // none of that type free: fall back on Type 1
            if (type != GPUCurvyType.Type1)
                GPUCurvyManager.TryAllocateGPUCurvy(GPUCurvyType.Type1, out curvy);
        }
        // Reaching here means neither the rolled type nor the Type 1 fallback was free; the spot
        // is handed back so it isn't held by a lash that never existed.
        if (curvy == null)
        {
            Plugin.Logger.LogWarning("GTFO.EZ.AbsurdWeapons: no free tentacle to lash with (the game's tentacle pool gave none).");
            TentacleCannon.FreeSpot(spot);
            return;
        }
        // The diagnostic counters are static and only count down, so these logs stop after the
        // first few lashes for the whole session.
        if (TentacleCannon.DiagnosticShots >= 0 && diagnosticLashes-- > 0)
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons tentacle allocated: id {curvy.GPUC_ID}, {curvy.m_pointCount} control points, visible {curvy.IsVisible}, from {start} to {end}.");
        var holder = new GameObject("GTFO.EZ.AbsurdWeapons Tentacle Lash");
        var lash = holder.AddComponent<TentacleLash>();
        lash.curvy = curvy;
        lash.points = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GPUC_ControlPoint>(curvy.m_pointCount > 1 ? curvy.m_pointCount : FallbackPointCount);
        lash.spot = spot;
        lash.sink = sink;
        lash.start = start + Vector3.down * lash.sink;
        lash.end = end;
        lash.targetOffset = targetOffset;
        lash.target = target;
        // A lash spawned without a target is marked idle once and stays that way, even though end
        // is still clamped and drawn.
        lash.idle = target == null;
        lash.owner = owner;
        lash.damage = damage;
        lash.staggerMulti = staggerMulti;
        lash.gearCategoryId = gearCategoryId;
        lash.seed = UnityEngine.Random.value * 10f;
        lash.planeAngle = UnityEngine.Random.Range(-20f, 20f) + (UnityEngine.Random.value < 0.5f ? 0f : 180f);
        lash.freqA = UnityEngine.Random.Range(1.5f, 5f);
        lash.freqB = UnityEngine.Random.Range(2f, 7f);
        // Each sign is picked independently, so the two wiggles can travel the same way or against
        // each other along the body.
        lash.speedA = UnityEngine.Random.Range(10f, 30f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        lash.speedB = UnityEngine.Random.Range(8f, 26f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        lash.phaseB = UnityEngine.Random.value * Mathf.PI * 2f;
        lash.sizeScale = UnityEngine.Random.Range(0.7f, 1.3f);
        lash.arc = UnityEngine.Random.Range(-0.3f, 0.3f);
        lash.pulseHz = UnityEngine.Random.Range(3f, 9f);
        // Drawing once at extend 0 puts valid control points on the tentacle before its first
        // Update, so it never shows stale positions from its last user.
        lash.Draw(0f);
    }

    private void Update()
    {
        try
        {
            age += Time.deltaTime;
            // The whole lash lasts 0.04 + 0.5 + 0.2 = 0.74 seconds, after which the object is
            // destroyed and OnDestroy returns the tentacle.
            if (age >= OutSeconds + HangSeconds + InSeconds)
            {
                Destroy(gameObject);
                return;
            }
            // where it springs out and snaps back in: 0 is in, 1 is fully out
            float progress;
            // For example, at age 0.64 the retract has run 0.1 of its 0.2 seconds, so progress is
            // 0.5.
            if (age < OutSeconds)
                progress = age / OutSeconds;
            else if (age < OutSeconds + HangSeconds)
                progress = 1f;
            else
                progress = 1f - (age - OutSeconds - HangSeconds) / InSeconds;

            // Keep planted at its spot by the cannon this moment, so a move doesn't leave the
            // tentacle dangling from the old shot.
            var fps = owner != null ? owner.FPSCamera : null;
            if (spot >= 0 && fps != null)
                start = TentacleCannon.SpotPosition(spot, fps.Position, fps.Forward) + Vector3.down * sink;

            // …and chase the target while it's still alive; when it dies (or wasn't there to begin
            // with) it hangs out at where it was last seen.
            if (target != null && target.Alive)
                end = target.AimTarget.position + targetOffset;
            var maximum = TentacleCannon.Reach;
            // The clamp keeps the tentacle within the cannon's reach even when the target runs
            // off; bites also land at this clamped end.
            if ((end - start).sqrMagnitude > maximum * maximum)
                end = start + (end - start).normalized * maximum;

            // The moment it is fully out is when the hit lands: one bite, exactly once.
            if (!bitten && age >= OutSeconds)
            {
                bitten = true;
                var local = PlayerManager.GetLocalPlayerAgent();
                // The last argument is true only when the lash belongs to the local player,
                // comparing native pointers rather than managed wrappers.
                Sounds.Play(Sounds.TentacleBite.Value, end, owner != null && local != null && owner.Pointer == local.Pointer);
                Bite();
            }

            Draw(Mathf.Clamp01(progress));
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons tentacle lash failed: {e.Message}");
            // Any failure destroys the lash, so OnDestroy still frees its spot and returns the
            // tentacle instead of leaking it.
            Destroy(gameObject);
        }
    }

    // Rewrites the control points for everything between here and there, works out how far out it's
    // allowed to be drawn, and has the renderer do the rest of the actual drawing this frame.
    [HideFromIl2Cpp]
    private void Draw(float extend)
    {
        if (curvy == null)
            return;
        var span = end - start;
        var length = span.magnitude;
        var dir = length > 0.001f ? span / length : Vector3.forward;
        // falls back on the world's right when it points straight up or down
        var right = Vector3.Cross(Vector3.up, dir);
        if (right.sqrMagnitude < 0.001f)
            right = Vector3.right;
        right = Quaternion.AngleAxis(planeAngle, dir) * right.normalized;
        var up = Vector3.Cross(dir, right);
        // its width breathes in and out, and it writhes wider when it has nothing to chase
        var pulse = 0.65f + 0.35f * Mathf.Sin(age * pulseHz * Mathf.PI * 2f + seed);
        // With a 10 m span, chasing caps at 0.45 (10 × 0.05 = 0.5), idle at 0.3; then size and
        // pulse scale that down or up.
        var amplitude = (idle ? Mathf.Min(0.3f, length * 0.07f) : Mathf.Min(0.45f, length * 0.05f)) * sizeScale * pulse;
        var count = points.Length;
        // how many of them bow out into across its own length: everything between, but neither end
        var usableCount = count >= 4 ? count - 3 : 0;
        for (var i = 0; i < count; i++)
        {
            // its position along itself, 0 at its base and 1 at its tip (or an even spread, if its
            // count is too small to have anything in between)
            var t = usableCount > 0
                ? (i - 1) / (float)usableCount
                : (count > 1 ? i / (float)(count - 1) : 0f);
            // the bow out is zero at both ends, so it always meets its own base and its own tip correctly
            var blend = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
            var clockHz = idle ? 1.35f : 1f; // wiggles faster when there's nothing to chase
            var wiggleA = Mathf.Sin(t * Mathf.PI * freqA - age * speedA * clockHz + seed);
            var wiggleB = Mathf.Sin(t * Mathf.PI * freqB - age * speedB * clockHz + phaseB);
            var point = start
                + span * t
                + up * (wiggleA * 1.4f * amplitude * blend)
                + right * ((wiggleB * 0.25f + arc) * amplitude * blend);
            points[i] = new GPUC_ControlPoint { pos = point };
        }
        curvy.m_isVisible = true; // the renderer won't draw anything it isn't switched on for
        curvy.FeedControlPositions(points);
        curvy.FeedSettings(extend, 1f, right);
        curvy.CalculateEndPointsAndUpdateGPU();
        // Logged once per lash, and only while the shared static budget lasts.
        if (!loggedMidLash && age >= OutSeconds && diagnosticDraws-- > 0)
        {
            loggedMidLash = true;
            Vector3 head = default, tail = default, normal = default;
            curvy.GetHeadPos(extend, ref head, ref normal);
            curvy.GetHeadPos(0f, ref tail, ref normal);
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons tentacle mid-lash: visible {curvy.IsVisible}, head at {head}, tail at {tail}, {count} control points, start {start}, end {end}, extend {extend:0.##}, body tiles {curvy.CurrentBodyTileCount}.");
        }
    }

    private void OnDestroy()
    {
        // The spot is freed before the curvy check, because a lash always owns its spot even when
        // it has no tentacle.
        TentacleCannon.FreeSpot(spot);
        spot = -1;
        if (curvy == null)
            return;
        try
        {
            GPUCurvyManager.DeallocateGPUCurvy(curvy); // stops drawing it and gives it back to the pool
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't return a tentacle: {e.Message}");
        }
        // Clearing the field makes a second OnDestroy, or a late Draw, do nothing.
        curvy = null;
    }

    // One hit: whatever ended up under where the tip came to rest, at the weapon's damage and
    // stagger multiplier.
    [HideFromIl2Cpp]
    private void Bite()
    {
        // Without an owner no hit is dealt at all, since the damage calls need someone to credit.
        if (owner == null)
            return;
        // An explicit target is bitten even if it has wandered away from the tip, as long as it is
        // still alive.
        var trophy = target;
        if (trophy == null)
        {
            // no target: whatever enemy is actually under the tip
            foreach (var col in Physics.OverlapSphere(end, 0.6f, LayerManager.MASK_ENEMY_DAMAGABLE))
            {
                trophy = col.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
                if (trophy != null)
                    break;
            }
        }
        if (trophy == null)
        {
            // no enemy there at all: damage whatever is around the tip
            LockDamage.Radius(end, 0.5f, damage, owner);
            return;
        }
        // A dead target ends the bite here, with no fallback area damage.
        if (!trophy.Alive)
            return;
        // The enemy's limb nearest the tip, damaged directly.
        var limb = ChainLightning.NearestLimb(trophy, end);
        if (limb == null)
        {
            return;
        }
        var before = limb.m_health;
        // The hit direction runs from the tentacle's base to its tip.
        var direction = (end - start).normalized;
        limb.BulletDamage(damage, owner, end, direction, -direction, false, staggerMulti, 1f, gearCategoryId);
        // Bite logs are rate-limited to one every half second across all lashes.
        if (Time.time - lastBiteLog > 0.5f)
        {
            lastBiteLog = Time.time;
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Tentacle Cannon bite: {trophy.name} limb health {before:0.#} -> {limb.m_health:0.#} (dealt {damage:0.#}).");
        }
    }
}
