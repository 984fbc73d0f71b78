using HarmonyLib;
using Player;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

/// <summary>
/// Infinite ammo (Insert) and infinite health (Delete). Present in every full-featured build, but only
/// the instance that owns the shared keys acts on the hotkeys and the refill.
/// </summary>
internal static class InfiniteToggles
{
    private const string AmmoKey = "InfiniteAmmo";
    private const string HealthKey = "InfiniteHealth";

    /// <summary>
    /// Every Dam_PlayerDamageLocal instance's Update calls Tick. This frame stamp makes Tick act
    /// once per frame, so one key press toggles once, not once per instance.
    /// </summary>
    private static int _lastFrame = -1;

    internal static bool InfiniteAmmoOn => SharedOwner.Get(AmmoKey);
    internal static bool InfiniteHealthOn => SharedOwner.Get(HealthKey);

    internal static void Tick()
    {
        // Non-owners return before stamping the frame, so they never read keys or refill.
        if (Time.frameCount == _lastFrame || !SharedOwner.IsOwner) return;
        _lastFrame = Time.frameCount;

        // Hotkeys only count in first-person play, while the refill below runs in any focus state.
        if (FocusStateManager.CurrentState == eFocusState.FPS)
        {
            if (Input.GetKeyDown(KeyCode.Insert)) Toggle(AmmoKey, "Infinite ammo");
            if (Input.GetKeyDown(KeyCode.Delete)) Toggle(HealthKey, "Infinite health");
        }

        if (InfiniteAmmoOn) Refill();
    }

    private static void Toggle(string key, string what)
    {
        // Flips the shared value rather than a local field, so the result follows whatever any
        // copy last stored.
        var value = !SharedOwner.Get(key);
        SharedOwner.Set(key, value);
        Show($"{what}: {(value ? "ON" : "OFF")}");
    }

    private static void Show(string message)
    {
        // The game's event log when it is up; the plugin log otherwise.
        try { if (!MessageHelper.Show(message, MessageType.EventLog, MessageHelper.DefaultSeconds)) SharedOwner.Log.LogInfo(message); }
        catch (Exception exception) { SharedOwner.Log.LogInfo($"{message} (no warden message: {exception.Message})"); }
    }

    private static readonly InventorySlot[] AmmoSlots = { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass };

    private static void Refill()
    {
        try
        {
            // Only a living local player is refilled.
            if (!PlayerManager.TryGetLocalPlayerAgent(out var agent) || agent == null || !agent.Alive) return;

            var storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            if (storage == null) return;

            var changed = false;

            // The standard / special / class pools straight to their caps.
            foreach (var slot in AmmoSlots)
            {
                var ammo = storage.GetInventorySlotAmmo(slot);
                // Full pools are skipped so `changed` stays false when nothing was done. The UI
                // update and sync below then run only after a real change.
                if (ammo == null || ammo.AmmoInPack >= ammo.AmmoMaxCap) continue;

                storage.SetAmmo(ammo.AmmoType, ammo.AmmoMaxCap);
                changed = true;
            }

            // Pool ammo only reaches the magazine on a reload, so top up the wielded gun's clip directly.
            var wielded = agent.Inventory?.WieldedItem?.TryCast<Gear.BulletWeapon>();
            if (wielded != null && wielded.GetCurrentClip() < wielded.ClipSize)
            {
                wielded.SetCurrentClip(wielded.ClipSize);
                storage.SetClipAmmoInSlot(agent.Inventory!.WieldedSlot); // refreshes the on-screen counter
                changed = true;
            }

            if (!changed) return;

            storage.UpdateAllAmmoUI();
            storage.NeedsSync = true;
        }
        catch (Exception exception) { SharedOwner.Log.LogWarning($"Infinite ammo: refill failed. {exception.Message}"); }
    }

    /// <summary>
    /// False while infinite health is on and the damage belongs to a human player; bots keep taking
    /// damage. True whenever the owner can't be read.
    /// </summary>
    internal static bool AllowDamage(Dam_PlayerDamageLocal damage)
    {
        if (!InfiniteHealthOn) return true;

        try
        {
            var owner = damage.Owner;
            // A missing owner at any level lets the damage through, so an unresolved owner never
            // makes anyone invulnerable.
            return owner == null || owner.Owner == null || owner.Owner.IsBot; // bots keep their own health
        }
        catch (Exception) { return true; }
    }
}

// Update drives the hotkeys and the refill; every receive path is dropped while infinite health is on.
[HarmonyPatch(typeof(Dam_PlayerDamageLocal))]
internal static class InfiniteToggles_Patches
{
    /// <summary>
    /// Used as a per-frame hook; Tick's frame stamp keeps several instances from acting twice in
    /// one frame.
    /// </summary>
    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    private static void AfterUpdate() => InfiniteToggles.Tick();

    /// <summary>
    /// A prefix returning false skips the original method, so the hit, including ReceiveSetDead,
    /// never applies.
    /// </summary>
    [HarmonyPatch("ReceiveBulletDamage")]
    [HarmonyPatch("ReceiveExplosionDamage")]
    [HarmonyPatch("ReceiveMeleeDamage")]
    [HarmonyPatch("ReceivePushDamage")]
    [HarmonyPatch("ReceiveFireDamage")]
    [HarmonyPatch("ReceiveTentacleAttackDamage")]
    [HarmonyPatch("ReceiveTentacleTrapGrabDamage")]
    [HarmonyPatch("ReceiveParasiteTrapDamage")]
    [HarmonyPatch("ReceiveTentacleTankGrabDamage")]
    [HarmonyPatch("ReceiveShooterProjectileDamage")]
    [HarmonyPatch("ReceiveParasiteDamage")]
    [HarmonyPatch("ReceiveStickyDamage")]
    [HarmonyPatch("ReceiveFallDamage")]
    [HarmonyPatch("ReceiveNoAirDamage")]
    [HarmonyPatch("ReceiveSetDead")]
    [HarmonyPrefix]
    private static bool BeforeDamage(Dam_PlayerDamageLocal __instance) => InfiniteToggles.AllowDamage(__instance);
}
