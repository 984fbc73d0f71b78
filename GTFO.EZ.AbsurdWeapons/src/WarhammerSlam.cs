/*
 * Turns a fully charged swing of one melee archetype into a delayed ground slam. A Harmony postfix
 * on the local player's melee state changes records when charging starts. When a heavy attack
 * follows, it compares the charge time with the animation set's full-charge time, and a full
 * charge sets up one pending slam in static fields. Update, on any live instance of this
 * component, fires that slam once its time arrives. It finds a ground point in front of the
 * holder, releases a shockwave there and scatters effects around it, unless ImpactBursts recorded
 * a burst after the release. A newer full charge replaces a slam that hasn't landed yet.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using FX_EffectSystem;
using GameData;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Player;
using UnityEngine;
using Agents;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// When a fully charged warhammer swing is released, the hammer slams the ground in front of its holder a moment later, releasing a shockwave
/// and scattering debris - unless the swing already released an impact burst of its own.
/// </summary>
[HarmonyPatch]
internal sealed class WarhammerSlam : MonoBehaviour
{
    /// <summary>
    /// Set by Bind, which must run before the patch or Update reads them.
    /// </summary>
    internal static ConfigEntry<float> HitDelay = null!;
    internal static ConfigEntry<float> Reach = null!;
    internal static ConfigEntry<float> DebrisRadius = null!;
    internal static ConfigEntry<int> DebrisCount = null!;

    /// <summary>
    /// A value of -1 means no charge start has been seen since the last heavy attack.
    /// </summary>
    private static float chargeStarted = -1f;
    /// <summary>
    /// A value of -1 means no slam is pending; otherwise it is the Time.time at which it lands.
    /// </summary>
    private static float slamAt = -1f;
    private static PlayerAgent? owner;
    /// <summary>
    /// The archetype ID of the swing, passed on to ImpactBursts.Release with the shockwave.
    /// </summary>
    private static uint gearCategoryId;
    // Close enough to call it a full charge.
    private const float FullChargeLeeway = 0.95f;
    private static float releasedAt;

    public WarhammerSlam(IntPtr ptr) : base(ptr)
    {
    }

    [HideFromIl2Cpp]
    internal static void Bind(ConfigFile config)
    {
        HitDelay    = config.Bind("Warhammer", "SlamDelaySeconds", 0.25f, "Seconds after a full charge is released that the hammer hits the ground (the swing's own hit moment).");
        Reach       = config.Bind("Warhammer", "SlamReach", 1.8f, "Metres in front of you the slam lands.");
        DebrisRadius = config.Bind("Warhammer", "SlamDebrisRadius", 1.5f, "Metres out from the slam point the ground-impact debris and marks scatter (five times the single-point default).");
        DebrisCount  = config.Bind("Warhammer", "SlamDebrisCount", 8, "How many ground-impact bursts (dust and a scorch mark each) scatter across that radius - a crater, not a bullet hole.");
    }

    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPostfix]
    [HideFromIl2Cpp]
    private static void AfterChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        try
        {
            var archetype = __instance.MeleeArchetypeData;
            // Only this one archetype ID is handled; every other melee weapon returns here.
            if (archetype == null || archetype.persistentID != 1005u)
            {
                return;
            }
            var holder = ((Item)__instance).Owner;
            // Only swings by the local player are timed, so each machine slams only for its own
            // player.
            if (holder == null || !((Agents.Agent)holder).IsLocallyOwned)
            {
                return;
            }

            // Either charge stage resets the start time, so going from ChargeUp1 into ChargeUp2
            // measures from the second stage.
            if (newState == eMeleeWeaponState.ChargeUp1 || newState == eMeleeWeaponState.ChargeUp2)
            {
                chargeStarted = Time.time;
                return;
            }

            if (newState != eMeleeWeaponState.HeavyFire1 && newState != eMeleeWeaponState.HeavyFire2)
            {
                return;
            }
            if (chargeStarted < 0f)
            {
                return; // didn't see the charge start - treat it as not counted
            }
            var held = Time.time - chargeStarted;
            // Cleared at once, so a second heavy attack without a fresh charge start is not
            // counted.
            chargeStarted = -1f;

            var animSet  = GameDataBlockBase<MeleeAnimationSetDataBlock>.GetBlock(archetype.MeleeAnimationSet);
            // Falls back to 1.8 s when the archetype has no animation set block.
            var fullAt   = animSet?.MaxDamageChargeTime ?? 1.8f;
            if (!Formulas.IsFullCharge(held, fullAt, FullChargeLeeway))
            {
                return;
            }

            owner         = holder;
            gearCategoryId = archetype.persistentID;
            releasedAt    = Time.time;
            // With the default 0.25 s delay, a release at t = 10.0 slams at 10.25.
            slamAt        = Time.time + HitDelay.Value;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Warhammer slam failed: {ex}");
        }
    }

    private void Update()
    {
        if (slamAt < 0f || Time.time < slamAt)
        {
            return;
        }
        // Cleared before any work is done, so a failure below cannot make the same slam fire again
        // every frame.
        slamAt = -1f;

        var holder = owner;
        owner      = null;
        try
        {
            if (holder == null || !holder.Alive)
            {
                return;
            }
            // If the swing itself already released an impact burst since the charge was let go, that burst is this swing's ground impact.
            if (ImpactBursts.LastBurstTime >= releasedAt)
            {
                return;
            }

            var  cam     = holder.FPSCamera;
            var  forward = cam != null ? cam.Forward : holder.transform.forward;
            forward.y = 0f;
            // The look direction is flattened to horizontal. Looking almost straight up or down
            // leaves it near zero, so the body's forward is used instead.
            forward   = forward.sqrMagnitude > 0.0001f ? forward.normalized : holder.transform.forward;

            var origin = holder.Position + (Vector3.up * 1.2f);
            var end    = origin + (forward * Reach.Value);
            if (Physics.Raycast(origin, forward, out var hit, Reach.Value, LayerManager.MASK_WORLD))
            {
                // A wall within reach pulls the point back 0.3 m so the downward ray starts in
                // open air: with reach 1.8 and a wall at 1.0, the slam lands at 0.7.
                end = hit.point - (forward * 0.3f);
            }

            // The ray looks up to 4 m down. With no floor found, the point drops 1.2 m, back to
            // the height of the holder's Position, since origin was raised by 1.2.
            var ground = Physics.Raycast(end, Vector3.down, out var down, 4f, LayerManager.MASK_WORLD) ? down.point : end + (Vector3.down * 1.2f);

            ImpactBursts.Release(ImpactBurst.Shockwave, holder, ground, gearCategoryId);
            SpawnDebris(ground);

            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Warhammer: slammed the ground at {ground}.");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Warhammer slam failed: {ex.Message}");
        }
    }

    // One burst at the slam point and more scattered around it, each dropped onto the floor below, so a big hit reads as a crater.
    [HideFromIl2Cpp]
    private static void SpawnDebris(Vector3 center)
    {
        try
        {
            // The first effect marks the slam point itself, just above the ground and facing up.
            FX_Manager.PlayEffect(false, FX_GroupName.Player_ShootLight, center + (Vector3.up * 0.05f), Quaternion.LookRotation(Vector3.up), true);

            for (var i = 0; i < DebrisCount.Value; i++)
            {
                // Offsets are spread over a flat disc of DebrisRadius; with the defaults, 8 points
                // within 1.5 m.
                var offset = UnityEngine.Random.insideUnitCircle * DebrisRadius.Value;
                var point  = new Vector3(offset.x, 0f, offset.y);
                var sample = center + point;
                // Each point is dropped from 1 m above with a 2 m ray, so floors within 1 m of the
                // slam height catch it; otherwise it stays at slam height.
                var onto   = Physics.Raycast(sample + (Vector3.up * 1f), Vector3.down, out var hit, 2f, LayerManager.MASK_WORLD) ? hit.point : sample;
                FX_Manager.PlayEffect(false, FX_GroupName.Player_ShootLight, onto + (Vector3.up * 0.05f), Quaternion.LookRotation(Vector3.up), true);
            }
        }
        catch (Exception)
        {
        }
    }
}
