/*
 * Sets a melee weapon's animator speed after every state change. Light attack states get the baked
 * light speed, charged release and hit states get the baked charged speed, and any other state
 * resets it to 1. Speeds are looked up by the archetype's persistentID in a table that only Baked
 * fills.
 */
using Gear;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace GTFO.EZ.AbsurdWeapons;

// Melee swing speed per weapon: during the light and charged attack states the weapon's animator
// runs at the baked speeds, otherwise at normal speed.
[HarmonyPatch]
internal static class SwordTempo
{
    // per weapon (light, charged) speeds, set through Baked, read on every state change
    private static readonly Dictionary<uint, (float light, float charged)> baked = new();
    
    /// <summary>
    /// Gives 1 when the category has no settings; otherwise it returns WeaponSettings.Or applied to
    /// the configured and built-in light speeds.
    /// </summary>
    internal static float SpeedFor(uint id)
    {
        var settings = WeaponSettings.ForCategory(id);
        if (settings == null) return 1f;
        return WeaponSettings.Or(settings.LightAttackSpeed, settings.BuiltInLightAttackSpeed);
    }

    internal static float ChargedSpeedFor(uint id)
    {
        var settings = WeaponSettings.ForCategory(id);
        if (settings == null) return 1f;
        return WeaponSettings.Or(settings.ChargedAttackSpeed, settings.BuiltInChargedAttackSpeed);
    }

    /// <summary>
    /// A later call for the same id overwrites the earlier pair.
    /// </summary>
    internal static void Baked(uint id, float light, float charged) => baked[id] = (light, charged);

    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPostfix]
    private static void AfterChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState,
        bool __runOriginal)
    {
        // Skips the change when a prefix cancelled the original ChangeState.
        if (!__runOriginal) return;
        try
        {
            uint id = __instance.MeleeArchetypeData?.persistentID ?? 0;
            if (!baked.TryGetValue(id, out var tempo)) return;
            var (light, charged) = tempo;
            // A (1, 1) pair would set 1 in every state, so the write is skipped.
            if (light == 1f && charged == 1f) return;
            var animator = __instance.WeaponAnimator;
            if (animator == null) return;
            // With a baked pair of (1.5, 0.8), AttackHitLeft gives 1.5, AttackChargeHitRight gives
            // 0.8, and any other state gives 1.
            animator.speed = newState switch
            {
                eMeleeWeaponState.AttackMissLeft or eMeleeWeaponState.AttackMissRight
                or eMeleeWeaponState.AttackHitLeft or eMeleeWeaponState.AttackHitRight => light,
                eMeleeWeaponState.AttackChargeReleaseLeft or eMeleeWeaponState.AttackChargeReleaseRight
                or eMeleeWeaponState.AttackChargeHitLeft or eMeleeWeaponState.AttackChargeHitRight => charged,
                _ => 1f,
            };
        }
        catch (Exception ex) { Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons sword tempo failed: {ex.Message}"); }
    }
}
