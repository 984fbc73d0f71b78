/*
 * Keeps two switches, infinite ammo and infinite health, as booleans in process-wide AppDomain
 * data through SharedOwner, so every plugin in the process reads the same value. A Harmony postfix
 * on Dam_PlayerDamageLocal.Update drives Tick. In the owning mod only, and at most once a frame,
 * Tick reads the Insert and Delete keys to flip the switches and refills ammo while that switch is
 * on. A Harmony prefix on the listed damage receivers returns AllowDamage, so a false result skips
 * the original method and the damage never lands.
 */
using Agents;
using GameData;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

internal static class InfiniteToggles
{
    private const string AmmoKey = "InfiniteAmmo";
    private const string HealthKey = "InfiniteHealth";
    /// <summary>
    /// Frame Tick last ran in. The Update postfix can fire more than once a frame if several
    /// instances update, and without this guard a key press could toggle twice and cancel itself.
    /// </summary>
    private static int _lastFrame = -1;

    /// <summary>
    /// Only these gear slots get their reserves topped up; other slots are left alone.
    /// </summary>
    private static readonly InventorySlot[] AmmoSlots =
    {
        InventorySlot.GearStandard,
        InventorySlot.GearSpecial,
        InventorySlot.GearClass
    };

    internal static bool InfiniteAmmoOn  => SharedOwner.Get(AmmoKey);
    internal static bool InfiniteHealthOn => SharedOwner.Get(HealthKey);

    // Runs once a frame, in the owning mod only.
    internal static void Tick()
    {
        // Non-owners return before touching _lastFrame, so only one plugin ever reacts to the
        // keys.
        if (Time.frameCount == _lastFrame || !SharedOwner.IsOwner) return;
        _lastFrame = Time.frameCount;

        // Insert / Delete, only while in first-person play.
        if (FocusStateManager.CurrentState == eFocusState.FPS)
        {
            if (Input.GetKeyDown(KeyCode.Insert)) Toggle(AmmoKey, "Infinite ammo");
            if (Input.GetKeyDown(KeyCode.Delete)) Toggle(HealthKey, "Infinite health");
        }

        if (InfiniteAmmoOn) Refill();
    }

    private static void Toggle(string key, string what)
    {
        // Reads the shared value and writes its inverse, so a switch set by any plugin flips
        // correctly. For example, ammo off becomes on and shows "Infinite ammo: ON".
        bool on = !SharedOwner.Get(key);
        SharedOwner.Set(key, on);
        Show(what + ": " + (on ? "ON" : "OFF"));
    }

    private static void Show(string message)
    {
        try
        {
            // Falls back to the log when no HUD target was available or the call threw.
            if (!MessageHelper.Show(message, MessageType.EventLog))
                SharedOwner.Log.LogInfo(message);
        }
        catch (Exception ex)
        {
            SharedOwner.Log.LogInfo($"{message} (no warden message: {ex.Message})");
        }
    }

    // Tops up every gear slot's reserve and the wielded weapon's clip.
    private static void Refill()
    {
        try
        {
            // Refilling needs a live local agent, so there is nothing to do while dead or before
            // spawning.
            if (!PlayerManager.TryGetLocalPlayerAgent(out var local) || local == null || !local.Alive) return;
            var storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            if (storage == null) return;

            bool changed = false;
            foreach (var slot in AmmoSlots)
            {
                var ammo = storage.GetInventorySlotAmmo(slot);
                // A slot already at its cap is skipped, so it doesn't mark storage as changed. For
                // example, 80 of 100 is set to 100.
                if (ammo == null || ammo.AmmoInPack >= ammo.AmmoMaxCap) continue;
                storage.SetAmmo(ammo.AmmoType, ammo.AmmoMaxCap);
                changed = true;
            }

            // TryCast yields null for items that aren't a BulletWeapon, so those skip the clip
            // refill.
            var wielded = local.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
            if (wielded != null && wielded.GetCurrentClip() < wielded.ClipSize)
            {
                wielded.SetCurrentClip(wielded.ClipSize);
                storage.SetClipAmmoInSlot(local.Inventory.WieldedSlot);
                changed = true;
            }

            // The UI refresh and sync flag happen only on frames where something was actually
            // refilled.
            if (!changed) return;
            storage.UpdateAllAmmoUI();
            storage.NeedsSync = true;
        }
        catch (Exception ex)
        {
            SharedOwner.Log.LogWarning("Infinite ammo: refill failed. " + ex.Message);
        }
    }

    /// <summary>False while infinite health is on and the damaged player isn't a bot.</summary>
    internal static bool AllowDamage(Dam_PlayerDamageLocal damage)
    {
        if (!InfiniteHealthOn) return true;
        try
        {
            var owner = damage.Owner;
            // A damaged agent with no owner still takes damage, and so do bots. A failure in the
            // check lets damage through.
            return owner == null || owner.Owner == null || owner.Owner.IsBot;
        }
        catch { return true; }
    }
}

[HarmonyPatch(typeof(Dam_PlayerDamageLocal))]
internal static class InfiniteToggles_Patches
{
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.Update))]
    [HarmonyPostfix]
    private static void AfterUpdate() => InfiniteToggles.Tick();

    /// <summary>
    /// ReceiveSetDead is patched too, so the player can't be killed outright while infinite health
    /// is on.
    /// </summary>
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveExplosionDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceivePushDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveFireDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveTentacleAttackDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveTentacleTrapGrabDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveParasiteTrapDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveTentacleTankGrabDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveShooterProjectileDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveParasiteDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveStickyDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveFallDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveNoAirDamage))]
    [HarmonyPatch(nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
    [HarmonyPrefix]
    private static bool BeforeDamage(Dam_PlayerDamageLocal __instance) => InfiniteToggles.AllowDamage(__instance);
}
