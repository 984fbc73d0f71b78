using System;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>
/// FireWhileRunning lets a running player shoot without slowing down, but
/// the first-person item holder still lowers the weapon into its run pose.
/// While a shot was fired recently (held trigger, or within a short hold
/// after), the sprint flag is withheld from the holder and its run weight
/// decays off, so the gun stays raised. The flag returns once you stop
/// firing; movement and speed follow the locomotion state, not this flag.
/// </summary>
[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.Update))]
internal static class FireWhileRunningPose
{
    /// <summary>Seconds after the last trigger press that the weapon stays
    /// raised, so short gaps between bursts don't flip the pose.</summary>
    private const float RaisedFor = 0.6f;

    /// <summary>
    /// Run weight falls at 6 per second, so from 1 it reaches 0 in about 0.17 s.
    /// </summary>
    private const float RaiseRate = 6f;

    /// <summary>
    /// Starts far in the past so the gun isn't treated as recently fired at load.
    /// </summary>
    private static float _lastTrigger = -10f;

    [HarmonyPrefix]
    private static void Prefix(FirstPersonItemHolder __instance)
    {
        try
        {
            if (!FireWhileRunning.Enabled.Value) return;
            var owner = __instance.m_owner;
            // Only a locally owned human player's holder is touched; bots and other players keep
            // their normal pose.
            if (owner == null || !owner.IsLocallyOwned || owner.Owner == null || owner.Owner.IsBot) return;
            var locomotion = owner.Locomotion;
            // Outside the run state the holder's flag is left alone, so it returns to normal once
            // you stop sprinting.
            if (locomotion == null || locomotion.m_currentStateEnum != PlayerLocomotion.PLOC_State.Run) return;
            var isGun = __instance.WieldedItem?.TryCast<BulletWeapon>() != null;

            if (isGun && Moves.InPlay && InputMapper.GetButton(InputAction.Fire, eFocusState.FPS)) _lastTrigger = Time.time;
            // Example: with RaisedFor 0.6, releasing the trigger at 10.0 keeps the gun raised
            // until 10.6.
            var raised = isGun && Time.time - _lastTrigger < RaisedFor;

            __instance.IsRunning = !raised;
            if (!raised) return;

            // While raised, keep the run pose from building up and ease its
            // weight down.
            __instance.RunInertia = 0f;
            __instance.m_runWeight = Mathf.MoveTowards(__instance.m_runWeight, 0f, Time.deltaTime * RaiseRate);
        }
        catch (Exception ex)
        {
            // Logs only the message, because this runs every frame and a repeating failure would
            // flood the log.
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves sprint-fire pose failed: {ex.Message}");
        }
    }
}
