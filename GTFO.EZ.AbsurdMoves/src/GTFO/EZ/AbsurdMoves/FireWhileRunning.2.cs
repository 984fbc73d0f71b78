using BepInEx.Configuration;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>
/// Hold fire while sprinting without slowing down: flip
/// <c>PlayerLocomotion.IsRunning</c> to false for exactly the duration of one
/// weapon's Update call so the fire-gate lets it shoot, then restore it in a
/// finalizer so an exception inside the original Update can't strand it false
/// (which would cancel sprinting).
/// </summary>
[HarmonyPatch(typeof(BulletWeaponArchetype), nameof(BulletWeaponArchetype.Update))]
internal static class FireWhileRunning
{
    internal static ConfigEntry<bool> Enabled = null!;  // turns firing while sprinting on or off

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Fire On The Move", "Fire While Running Enabled", true,
            "Turns firing while sprinting on or off. On: your guns fire while you sprint, without slowing you down. Off: vanilla (the trigger does nothing while sprinting).");
    }

    [HarmonyPrefix]
    private static void Prefix(BulletWeaponArchetype __instance, out bool __state)
    {
        __state = false;
        if (!Enabled.Value) return;

        var locomotion = FireGate.LocalLocomotion(__instance);
        // Only a flag this prefix itself cleared is later restored, so a player not running is
        // never set to running.
        if (locomotion == null || !locomotion.IsRunning) return;

        __state = true;
        locomotion.IsRunning = false;
    }

    [HarmonyFinalizer]
    private static void Finalizer(BulletWeaponArchetype __instance, bool __state)
    {
        // The finalizer runs even when Update throws, so sprinting is never left cancelled.
        if (!__state) return;

        var locomotion = __instance.m_owner?.Locomotion;
        if (locomotion != null)
            locomotion.IsRunning = true;
    }
}
