using System;
using BepInEx.Configuration;
using Gear;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Local infinite ammo toggle, plus the ammo helpers the stream weapons share.
internal static class InfiniteAmmo
{
    // How long a full magazine lasts of sustained fire.
    internal static ConfigEntry<float> MagazineSeconds = null!;

    private static float owed;
    private static IntPtr owedGun;

    internal static bool On => WelraDor.GTFO.Shared.InfiniteToggles.InfiniteAmmoOn;

    internal static void Bind(ConfigFile config)
    {
        MagazineSeconds = config.Bind("Ammo", "MagazineSeconds", 10f,
            "The lasers, Chain Lightning, Shrink Beam and Tentacle Cannon spend ammo by how long the " +
            "trigger is held: a full magazine lasts this many seconds of sustained fire. " +
            "The stream guns (all but the Tentacle Cannon) never reload - an empty magazine is refilled " +
            "straight from the reserve.");
    }

    // Whether the given player can start sustained stream fire with the wielded gun: always with
    // infinite ammo on, otherwise when the clip or the backpack reserve for the wielded slot has ammo.
    internal static bool HasStreamAmmo(PlayerAgent player)
    {
        if (On)
        {
            return true;
        }
        // This is null when nothing is wielded or the wielded item isn't a BulletWeapon, and that
        // counts as no ammo.
        var gun = player.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
        var ammo = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        if (gun == null || ammo == null)
        {
            return false;
        }
        if (gun.GetCurrentClip() > 0)
        {
            return true;
        }
        // The clip is empty at this point, so fire can start only if the reserve for the wielded
        // slot holds bullets.
        InventorySlotAmmo? reserve = ammo.GetInventorySlotAmmo(player.Inventory.WieldedSlot);
        return reserve != null && ammo.GetBulletsInPack(reserve.AmmoType) > 0;
    }

    // Spends the wielded stream gun's clip by the time fire is held: a full clip per
    // MagazineSeconds, the fraction of a round owed to the next call on the same gun. Armed, an
    // empty clip is refilled from the reserve with no reload. False when nothing is left.
    internal static bool Drain(PlayerAgent player, float seconds, bool armed)
    {
        if (On)
        {
            return true;
        }
        var gun = player.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
        if (gun == null)
        {
            return false;
        }
        if (gun.Pointer != owedGun)
        {
            owedGun = gun.Pointer;
            owed = 0f;
        }
        owed += seconds * gun.ClipSize / Mathf.Max(0.01f, MagazineSeconds.Value);
        int spend = (int)owed;
        owed -= spend;
        int clip = gun.GetCurrentClip();
        if (clip <= 0 && armed)
        {
            clip = Refill(player, gun);
        }
        if (clip <= 0)
        {
            return false;
        }
        if (spend > 0)
        {
            SetClip(gun, clip - spend);
        }
        else if (clip != gun.GetCurrentClip())
        {
            SetClip(gun, clip);
        }
        return true;
    }

    // Moves up to a clip's worth of rounds from the wielded slot's reserve; the rounds moved.
    private static int Refill(PlayerAgent player, BulletWeapon gun)
    {
        PlayerAmmoStorage? storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        InventorySlotAmmo? reserve = storage?.GetInventorySlotAmmo(player.Inventory.WieldedSlot);
        if (storage == null || reserve == null)
        {
            return 0;
        }
        int rounds = Mathf.Min(gun.ClipSize, storage.GetBulletsInPack(reserve.AmmoType));
        if (rounds > 0)
        {
            storage.UpdateBulletsInPack(reserve.AmmoType, -rounds);
        }
        return rounds;
    }

    // Set a clip the way the game does (SetCurrentClip, then the backpack display and its
    // sync flag), clamped to the weapon's own magazine size.
    internal static void SetClip(BulletWeapon gun, int clip)
    {
        PlayerAmmoStorage? storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        PlayerAgent owner = gun.Owner;
        PlayerAgent? local = PlayerManager.GetLocalPlayerAgent();
        // The backpack display is only touched when the gun belongs to the local player. For any
        // other owner, or without a backpack, only the clip is set.
        InventorySlotAmmo? reserve = owner != null && local != null
            && owner.Pointer == local.Pointer
            ? storage?.GetInventorySlotAmmo(owner.Inventory.WieldedSlot)
            : null;
        if (storage == null || reserve == null)
        {
            // The clip is clamped to 0..ClipSize, e.g. 40 on a 30-round magazine sets 30, and -5
            // sets 0.
            gun.SetCurrentClip(Mathf.Clamp(clip, 0, gun.ClipSize));
            return;
        }
        Show(gun, storage, reserve, clip);
    }

    private static void Show(BulletWeapon gun, PlayerAmmoStorage storage,
        InventorySlotAmmo reserve, int clip)
    {
        clip = Mathf.Clamp(clip, 0, gun.ClipSize);
        // SetCurrentClip is skipped when the clip already matches, but the display and the sync
        // flag are refreshed on every call.
        if (gun.GetCurrentClip() != clip)
        {
            gun.SetCurrentClip(clip);
        }
        storage.UpdateSlotAmmoUI(reserve, clip);
        storage.NeedsSync = true; // pushes the UI values back out
    }
}
