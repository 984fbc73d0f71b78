/*
 * A Harmony postfix on MeleeWeaponFirstPerson.ChangeState watches one melee archetype on the
 * locally owned player. A charge-up state records the start time; a release state measures how
 * long the charge was held and, if Formulas.IsFullCharge accepts it, schedules a slam. Update
 * waits until slamAt, raycasts forward and then down to find a floor point, releases a shockwave
 * burst there and scatters debris effects. The patch and Update share state through static fields,
 * so only one slam can be pending and a newer full release replaces it. Bind must run before any
 * release, because the config entries are read there.
 */
using BepInEx.Configuration;
using FX_EffectSystem;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GTFO.EZ.AbsurdWeapons;

// The Warhammer's slam: a fully charged swing, once released, drives the hammer into the floor a moment later -
// a shockwave burst at the crater and debris scattered around it. The hook is ChangeState: the charging states
// start the clock and the release states check whether the charge was full.
[HarmonyPatch]
internal sealed class WarhammerSlam : MonoBehaviour
{
    /// <summary>
    /// Passed to Formulas.IsFullCharge together with the held time and the required time.
    /// </summary>
    private const float FullChargeLeeway = 0.95f;

    private static float releasedAt;
    private static Player.PlayerAgent owner;
    private static uint gearCategoryId;

    public WarhammerSlam(System.IntPtr ptr) : base(ptr)
    {
    }

    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPostfix]
    [HideFromIl2Cpp]
    private static void AfterChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        try
        {
            GameData.MeleeArchetypeDataBlock archetype = __instance.MeleeArchetypeData;
            // Only the archetype with this persistent ID takes part. Every other melee weapon
            // returns here.
            if (archetype == null || archetype.persistentID != 1005)
            {
                return;
            }

            Player.PlayerAgent player = __instance.Owner;
            if (player == null || !player.IsLocallyOwned)
            {
                return;
            }

            if (newState == eMeleeWeaponState.AttackChargeUpLeft || newState == eMeleeWeaponState.AttackChargeUpRight)
            {
                chargeStarted = Time.time;
                return;
            }

            if (newState != eMeleeWeaponState.AttackChargeReleaseLeft && newState != eMeleeWeaponState.AttackChargeReleaseRight)
            {
                return;
            }

            // A release without a recorded charge start, or one already measured, is ignored.
            if (chargeStarted < 0f)
            {
                return;
            }

            float heldFor = Time.time - chargeStarted;
            // Reset so that each charge is measured by only one release.
            chargeStarted = -1f;

            GameData.MeleeAnimationSetDataBlock animationSet = GameData.MeleeAnimationSetDataBlock.GetBlock(archetype.MeleeAnimationSet);
            // Uses 1.8 seconds when the animation set block can't be found.
            float requiredForFull = animationSet != null ? animationSet.MaxDamageChargeTime : 1.8f;
            if (!Formulas.IsFullCharge(heldFor, requiredForFull, FullChargeLeeway))
            {
                return;
            }

            // The slam itself lands in Update, once the swing's hit moment has passed.
            owner = player;
            gearCategoryId = archetype.persistentID;
            releasedAt = Time.time;
            slamAt = Time.time + HitDelay.Value;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Warhammer slam failed: {ex}");
        }
    }

    private void Update()
    {
        // A negative slamAt means no slam is pending.
        if (slamAt < 0f || Time.time < slamAt)
        {
            return;
        }

        slamAt = -1f;

        Player.PlayerAgent agent = owner;
        // Cleared together with slamAt before the try, so a failing slam is dropped and not tried
        // again every frame.
        owner = null;

        try
        {
            if (agent == null || !agent.Alive)
            {
                return;
            }

            // A burst already released since the swing was let go takes the slam's place.
            if (ImpactBursts.LastBurstTime >= releasedAt)
            {
                return;
            }

            // Flattened view direction: the slam lands in front of the player, not where the camera pitches.
            Vector3 forward = agent.FPSCamera != null ? agent.FPSCamera.Forward : agent.transform.forward;
            forward.y = 0f;
            // Looking straight up or down leaves almost no flat component, so the body's forward
            // is used instead.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : agent.transform.forward;

            Vector3 eye = agent.Position + Vector3.up * 1.2f;
            Vector3 probe = eye + forward * Reach.Value;
            if (Physics.Raycast(eye, forward, out RaycastHit hit, Reach.Value, LayerManager.MASK_WORLD))
            {
                // Stops 0.3 m short of a wall, so the downward probe starts outside the geometry.
                probe = hit.point - forward * 0.3f;
            }

            // Without ground within 4 m, the point falls 1.2 m below the probe, which is the
            // height of agent.Position, because the eye was set 1.2 m above it.
            Vector3 point = Physics.Raycast(probe, Vector3.down, out RaycastHit ground, 4f, LayerManager.MASK_WORLD)
                ? ground.point
                : probe + Vector3.down * 1.2f;

            ImpactBursts.Release(ImpactBurst.Shockwave, agent, point, gearCategoryId);
            SpawnDebris(point);
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Warhammer: slammed the ground at {point}.");
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Warhammer slam failed: {ex.Message}");
        }
    }

    // Dust at the slam point first, then more ground-impact bursts scattered over the debris radius.
    [HideFromIl2Cpp]
    private static void SpawnDebris(Vector3 center)
    {
        try
        {
            FX_Manager.PlayEffect(false, FX_GroupName.MarkDestructible, center + Vector3.up * 0.05f, Quaternion.LookRotation(Vector3.up));
            // A count of zero or less leaves only the dust at the centre.
            for (int i = 0; i < DebrisCount.Value; i++)
            {
                Vector2 offset = Random.insideUnitCircle * DebrisRadius.Value;
                // Each ray starts 1 m above the centre's height and reaches 2 m down, so it finds
                // floor up to 1 m above or below the centre.
                Vector3 point = Physics.Raycast(center + new Vector3(offset.x, 1f, offset.y), Vector3.down, out RaycastHit hit, 2f, LayerManager.MASK_WORLD)
                    ? hit.point
                    : center + new Vector3(offset.x, 0f, offset.y);

                FX_Manager.PlayEffect(false, FX_GroupName.MarkDestructible, point + Vector3.up * 0.05f, Quaternion.LookRotation(Vector3.up));
            }
        }
        catch (System.Exception)
        {
            // Cosmetic only.
        }
    }

    internal static ConfigEntry<float> HitDelay;
    internal static ConfigEntry<float> Reach;
    internal static ConfigEntry<float> DebrisRadius;
    internal static ConfigEntry<int> DebrisCount;

    [HideFromIl2Cpp]
    internal static void Bind(ConfigFile config)
    {
        HitDelay = config.Bind("Warhammer", "SlamDelaySeconds", 0.25f, "Seconds after a full charge is released that the hammer hits the ground (the swing's own hit moment).");
        Reach = config.Bind("Warhammer", "SlamReach", 1.8f, "Metres in front of you the slam lands.");
        DebrisRadius = config.Bind("Warhammer", "SlamDebrisRadius", 1.5f, "Metres out from the slam point the ground-impact debris and marks scatter (five times the single-point default).");
        DebrisCount = config.Bind("Warhammer", "SlamDebrisCount", 8, "How many ground-impact bursts (dust and a scorch mark each) scatter across that radius - a crater, not a bullet hole.");
    }

    /// <summary>
    /// -1 is the empty value for both timers: no charge started and no slam pending.
    /// </summary>
    private static float chargeStarted = -1f;
    private static float slamAt = -1f;
}
