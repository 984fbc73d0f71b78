using BepInEx.Unity.IL2CPP.Utils.Collections;
using System;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

/// <summary>
/// Insert/Delete on the death screen switch infinite health and infinite ammo. The switches live in the
/// process, so every mod of the family reads the same value; the owner runs the keys, the refills and
/// the team sync. Ammo refills the local player's reserves, consumable and wielded clip, the bots' on
/// the host, and deployed sentries twice a second. Health blocks damage to players. Sync failures are
/// logged once when the sync API is missing, and otherwise at most every few seconds.
/// </summary>
internal static class InfiniteToggles
{
    internal const string AmmoKey = "InfiniteAmmo";
    internal const string HealthKey = "InfiniteHealth";
    private const float SentryRefillSeconds = 0.5f;
    private const float SyncErrorLogSeconds = 10f;
    private static bool _ammoWasOn;
    private static float _nextSentryRefill;
    private static bool _syncMissing;
    private static float _nextSyncError;

    internal static bool InfiniteAmmoOn => SharedOwner.Get(AmmoKey);
    internal static bool InfiniteHealthOn => SharedOwner.Get(HealthKey);

    internal static void Tick()
    {
        // The frame guard makes Tick run at most once per frame however often it is called.
        // Non-owners return here, so keys and refills are handled by a single copy.
        if (Time.frameCount == _lastFrame || !SharedOwner.IsOwner) return;
        _lastFrame = Time.frameCount;
        Sync(InfiniteSync.Tick);

        if (FocusStateManager.CurrentState == eFocusState.Dead)
        {
            if (Input.GetKeyDown(KeyCode.Insert)) Press(HealthKey);
            if (Input.GetKeyDown(KeyCode.Delete)) Press(AmmoKey);
        }

        var ammoOn = InfiniteAmmoOn;
        if (ammoOn)
        {
            // Switching ammo on first fills every magazine, the bots' too on the host.
            if (!_ammoWasOn) TopOffClips();
            Refill();
        }
        _ammoWasOn = ammoOn;
    }

    internal static string Name(string key) => key == HealthKey ? "Infinite health" : "Infinite ammo";
    internal static string OnOff(bool on) => on ? "ON" : "OFF";

    private static void Press(string key)
    {
        // The local value flips before sync is tried, so a failed sync still leaves the switch
        // changed in this game.
        var on = !SharedOwner.Get(key);
        SharedOwner.Set(key, on);
        if (!Sync(() => InfiniteSync.Pressed(key, on)))
            Show($"{Name(key)}: {OnOff(on)} - team sync unavailable, only you have it");
    }

    private static bool Sync(Action action)
    {
        // Once the API is found missing, sync is never tried again in this process.
        if (_syncMissing) return false;
        try { action(); return true; }
        catch (Exception e) when (IsMissingApi(e))
        {
            _syncMissing = true;
            SharedOwner.Log.LogWarning($"Infinite health/ammo can't reach teammates (GTFO-API missing) - only this game gets it. {e.Message}");
        }
        catch (Exception e)
        {
            // Other failures are retried on every call but logged at most once per 10 seconds.
            if (Time.unscaledTime >= _nextSyncError)
            {
                _nextSyncError = Time.unscaledTime + SyncErrorLogSeconds;
                SharedOwner.Log.LogWarning($"Infinite health/ammo team sync failed (will retry). {e}");
            }
        }
        return false;
    }

    private static bool IsMissingApi(Exception e) => e switch
    {
        System.IO.FileNotFoundException or System.IO.FileLoadException or TypeLoadException or MissingMemberException => true,
        TypeInitializationException { InnerException: { } inner } => IsMissingApi(inner),
        _ => false,
    };

    internal static void Show(string message)
    {
        try { MessageHelper.Show(message, MessageType.EventLog, 5f); }
        catch (Exception e)
        {
            // The message is logged on both paths. On this one it carries the reason the warden
            // message failed.
            SharedOwner.Log.LogInfo($"{message} (no warden message: {e.Message})");
            return;
        }
        SharedOwner.Log.LogInfo(message);
    }

    /// <summary>Whether infinite ammo keeps this kind of ammo full: the three weapon reserves and the
    /// consumable, while infinite ammo is on.</summary>
    internal static bool KeepsFull(Player.AmmoType type) =>
        type is Player.AmmoType.Standard or Player.AmmoType.Special or Player.AmmoType.Class
             or Player.AmmoType.CurrentConsumable && InfiniteAmmoOn;

    static readonly Player.InventorySlot[] AmmoSlots = { Player.InventorySlot.GearStandard, Player.InventorySlot.GearSpecial, Player.InventorySlot.GearClass };
    private static int _lastFrame = -1;

    private static void TopOffClips()
    {
        try
        {
            Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage?.FillAllClips();
            // Bots' magazines are filled only on the host.
            if (!SNetwork.SNet.IsMaster) return;
            foreach (var agent in Player.PlayerManager.PlayerAgentsInLevel)
            {
                if (IsBot(agent) && Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack))
                    backpack?.AmmoStorage?.FillAllClips();
            }
        }
        catch (Exception e) { SharedOwner.Log.LogWarning($"Infinite ammo: couldn't fill every magazine. {e.Message}"); }
    }

    /// <summary>Apply infinite ammo to the local player, on the host to every bot, and every so often to
    /// the deployed sentries.</summary>
    private static void Refill()
    {
        try
        {
            if (Player.PlayerManager.TryGetLocalPlayerAgent(out var localPlayer) && localPlayer != null && localPlayer.Alive)
                Refill(localPlayer, Player.PlayerBackpackManager.LocalBackpack, true);

            if (SNetwork.SNet.IsMaster)
            {
                foreach (var agent in Player.PlayerManager.PlayerAgentsInLevel)
                {
                    if (IsBot(agent) && agent.Alive && Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack))
                        Refill(agent, backpack, false);
                }
            }

            // Unscaled time keeps the half-second spacing whatever the time scale. At 60 fps the
            // sentry scan runs about every 30 frames instead of every frame.
            if (Time.unscaledTime >= _nextSentryRefill)
            {
                _nextSentryRefill = Time.unscaledTime + SentryRefillSeconds;
                RefillSentries();
            }
        }
        catch (Exception e) { SharedOwner.Log.LogWarning($"Infinite ammo: refill failed. {e.Message}"); }
    }

    private static bool IsBot(Player.PlayerAgent agent) => agent != null && agent.Owner != null && agent.Owner.IsBot;

    /// <summary>Fill the weapon reserves, the consumable and the wielded weapon's clip. Only the local
    /// player's ammo display is refreshed; any change is marked for sync.</summary>
    private static void Refill(Player.PlayerAgent player, Player.PlayerBackpack backpack, bool isLocal)
    {
        var storage = backpack?.AmmoStorage;
        if (backpack == null || storage == null) return;

        var changed = false;
        foreach (var slot in AmmoSlots)
        {
            var ammo = storage.GetInventorySlotAmmo(slot);
            // Slots already at cap are left alone, so NeedsSync is set only on a real change.
            if (ammo == null || ammo.AmmoInPack >= ammo.AmmoMaxCap) continue;
            storage.SetAmmo(ammo.AmmoType, ammo.AmmoMaxCap);
            changed = true;
        }

        var consumable = storage.ConsumableAmmo;
        if (consumable != null && consumable.AmmoInPack < consumable.AmmoMaxCap
            && backpack.TryGetBackpackItem(Player.InventorySlot.Consumable, out var item) && item != null)
        {
            storage.SetAmmo(Player.AmmoType.CurrentConsumable, consumable.AmmoMaxCap);
            changed = true;
        }

        var weapon = player.Inventory?.WieldedItem?.TryCast<Gear.BulletWeapon>();
        if (weapon != null && weapon.GetCurrentClip() < weapon.ClipSize)
        {
            weapon.SetCurrentClip(weapon.ClipSize);
            // After the weapon's own clip is set, the storage records the new count for the
            // wielded slot.
            storage.SetClipAmmoInSlot(player.Inventory.WieldedSlot);
            changed = true;
        }

        if (!changed) return;
        // Only the local player's display is refreshed. Bots only get the sync flag.
        if (isLocal) storage.UpdateAllAmmoUI();
        storage.NeedsSync = true;
    }

    /// <summary>Rearm every deployed sentry to its full capacity.</summary>
    private static void RefillSentries()
    {
        foreach (var raw in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<SentryGunInstance>()))
        {
            var sentry = raw?.TryCast<SentryGunInstance>();
            if (sentry == null) continue;
            var max = sentry.AmmoMaxCap;
            // Sentries reporting a cap of zero or less are skipped.
            if (max > 0f && sentry.Ammo < max) sentry.Ammo = max;
        }
    }

    /// <summary>
    /// Whether a player may take this damage: always while infinite health is off; while it is on, only
    /// when the damage has no owning player. A failed check lets the damage through.
    /// </summary>
    internal static bool AllowDamage(Dam_PlayerDamageLocal damage)
    {
        if (!InfiniteHealthOn) return true;
        // Damage with an owning player gets through even while infinite health is on, and so does
        // damage whose owner can't be read.
        try { return damage.Owner == null; }
        catch (Exception) { return true; }
    }
}
