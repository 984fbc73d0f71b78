using BepInEx.Configuration;
using GameData;
using Gear;
using HarmonyLib;
using Player;
using System;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The katana dash. A fully charged swing of the katana (MeleeArchetypeData 1002) is held
/// back at its release while the player dashes along the flattened look direction
/// (<see cref="DashRunner"/>); the dash stops on contact with an enemy or a wall, or at its
/// full distance, and then the held swing is released.
/// </summary>
[HarmonyPatch]
internal static class KatanaDash
{
    /// <summary>The charge has to reach this fraction of the full charge time to count as a
    /// full dash.</summary>
    private const float FullChargeLeeway = 0.95f;

    /// <summary>Set while the dash releases the held swing, so the release passes through.</summary>
    internal static bool Releasing;

    /// <summary>
    /// Must run before any dash, since DashRunner and the prefix read these entries with the
    /// null-forgiving operator.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Distance = config.Bind("Katana", "DashDistance", 10f,
            "Metres the full-charge dash moves you (it stops sooner on contact with an enemy or a wall).");
        Seconds = config.Bind("Katana", "DashSeconds", 0.6f,
            "Seconds the full dash takes (so ~17 m/s at the defaults).");
        SlashRadius = config.Bind("Katana", "DashSlashRadius", 1.2f,
            "How close an enemy has to be to count as contact (the held swing releases).");
        SlashStagger = config.Bind("Katana", "DashSlashStagger", 3f,
            "Stagger multiplier of the fallback cut, if the held swing can't be released.");
    }

    internal static ConfigEntry<float>? Distance = null;

    internal static ConfigEntry<float>? Seconds = null;

    internal static ConfigEntry<float>? SlashRadius = null;

    internal static ConfigEntry<float>? SlashStagger = null;

    /// <summary>When the local player's current charge began, or -1 if none.</summary>
    private static float chargeStarted = -1f;

    /// <summary>Stamp when the local player's katana starts charging.</summary>
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPostfix]
    private static void AfterChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        switch (newState)
        {
            case eMeleeWeaponState.AttackChargeUpLeft:
            case eMeleeWeaponState.AttackChargeUpRight:
                // Only this archetype ID is treated as the katana; every other melee weapon is
                // ignored.
                if (__instance.MeleeArchetypeData is not { persistentID: 1002u })
                {
                    return;
                }

                // A charge begun during a dash, or by a remote player, is never stamped, so its
                // release goes through as a normal swing.
                if (__instance.Owner == null || !__instance.Owner.IsLocallyOwned || DashRunner.Active)
                {
                    return;
                }

                chargeStarted = Time.time;
                break;
        }
    }

    /// <summary>Hold a fully charged katana swing back at its release and start the dash
    /// instead; while the dash runs, every other state change is blocked.</summary>
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
    [HarmonyPrefix]
    private static bool BeforeChangeState(MeleeWeaponFirstPerson __instance, eMeleeWeaponState newState)
    {
        try
        {
            // The dash's own release goes through untouched.
            if (Releasing)
            {
                return true;
            }

            // Only the two charge-release states are intercepted; all others go to the game
            // unchanged.
            switch (newState)
            {
                case eMeleeWeaponState.AttackChargeReleaseLeft:
                case eMeleeWeaponState.AttackChargeReleaseRight:
                    break;
                default:
                    return true;
            }

            if (__instance.MeleeArchetypeData is not { persistentID: 1002u } archetype)
            {
                return true;
            }

            PlayerAgent? owner = __instance.Owner;
            if (owner == null || !owner.IsLocallyOwned)
            {
                return true;
            }

            if (DashRunner.Active)
            {
                // A further release while the dash runs is swallowed, so the held swing is
                // released only by the dash.
                return false;
            }

            // −1 means no stamped charge for this release, so it stays a normal swing.
            if (chargeStarted < 0f)
            {
                return true;
            }

            float chargeTime = Time.time - chargeStarted;
            // Reset at once so each stamp serves a single release.
            chargeStarted = -1f;

            MeleeAnimationSetDataBlock? animations =
                GameDataBlockBase<MeleeAnimationSetDataBlock>.GetBlock(archetype.MeleeAnimationSet);
            // Without an animation block the full charge is taken as 1 s: with the 0.95 leeway a
            // 0.9 s hold swings normally and a 0.96 s hold dashes.
            float fullCharge = animations?.MaxDamageChargeTime ?? 1f;

            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Katana charge released after {chargeTime:0.00} s (full charge {fullCharge:0.00} s)"
                + (chargeTime < fullCharge * FullChargeLeeway ? " - not full, a normal swing." : " - dash, swing held."));

            // Not a full charge: a normal swing.
            if (!Formulas.IsFullCharge(chargeTime, fullCharge, FullChargeLeeway))
            {
                return true;
            }

            // The look direction flattened.
            Vector3 direction = owner.FPSCamera != null ? owner.FPSCamera.Forward : owner.transform.forward;
            direction.y = 0f;
            // Looking almost straight up or down leaves no usable horizontal direction, so the
            // swing goes off normally.
            if (direction.sqrMagnitude < 0.0001f)
            {
                return true;
            }

            DashRunner.Start(owner, __instance, newState, direction.normalized,
                archetype.ChargedAttackDamage, archetype.persistentID);
            // Skipping the original ChangeState is what holds the swing back until
            // DashRunner.Finish releases it.
            return false;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Katana dash failed: {e}");
            // On any error the original state change runs, so the swing is never lost.
            return true;
        }
    }
}
