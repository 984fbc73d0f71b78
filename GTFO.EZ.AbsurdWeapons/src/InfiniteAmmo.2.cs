using BepInEx.Configuration;
using Gear;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Ammo handling for the stream guns: the shared infinite-ammo toggle, the magazine tuning,
/// and setting a gun's magazine through the game's ammo UI and backpack sync.
/// </summary>
internal static class InfiniteAmmo
{
    internal static ConfigEntry<float>? MagazineSeconds;

    private static float owed;
    private static nint owedGun;

    /// <summary>Whether infinite ammo is switched on (the shared toggle).</summary>
    internal static bool On => InfiniteToggles.InfiniteAmmoOn;

    /// <summary>The magazine tuning.</summary>
    internal static void Bind(ConfigFile config)
    {
        MagazineSeconds = config.Bind("Ammo", "MagazineSeconds", 10f,
            "The lasers, Chain Lightning, Shrink Beam and Tentacle Cannon spend ammo by how long the trigger is held: a full magazine lasts this many seconds of sustained fire. The stream guns (all but the Tentacle Cannon) never reload - an empty magazine is refilled straight from the reserve.");
    }

    /// <summary>Whether the player has bullets left for the wielded gun - in its magazine or
    /// its reserve - or infinite ammo is on.</summary>
    internal static bool HasStreamAmmo(PlayerAgent player)
    {
        if (On)
        {
            return true;
        }

        BulletWeapon? gun = player.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
        // The reserve always comes from the local backpack, whoever the player passed in is.
        PlayerAmmoStorage? storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        if (gun == null || storage is null)
        {
            return false;
        }

        // A loaded magazine is enough; the reserve is looked at only once the magazine is empty.
        if (gun.GetCurrentClip() > 0)
        {
            return true;
        }

        InventorySlotAmmo? ammo = storage.GetInventorySlotAmmo(player.Inventory!.WieldedSlot);
        return ammo is not null && storage.GetBulletsInPack(ammo.AmmoType) > 0;
    }

    /// <summary>Set a gun's magazine and, for the local player's own gun, push the change
    /// through the game's ammo UI and backpack sync.</summary>
    internal static void SetClip(BulletWeapon gun, int clip)
    {
        PlayerAmmoStorage? storage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
        PlayerAgent? owner = gun.Owner;
        // Slot ammo is fetched only when the gun's owner is the local player, compared by native
        // pointer; any other owner leaves ammo null and takes the plain path below.
        InventorySlotAmmo? ammo = owner != null
            && PlayerManager.GetLocalPlayerAgent() is { } local
            && owner.Pointer == local.Pointer
                ? storage?.GetInventorySlotAmmo(owner.Inventory.WieldedSlot)
                : null;

        if (storage is null || ammo is null)
        {
            // No UI available: just set the clip.
            gun.SetCurrentClip(Mathf.Clamp(clip, 0, gun.ClipSize));
            return;
        }

        Show(gun, storage, ammo, clip);
    }

    private static void Show(BulletWeapon gun, PlayerAmmoStorage storage, InventorySlotAmmo reserve, int clip)
    {
        // Clamped to 0..ClipSize: asking for 40 on a 30-round gun sets 30, and −5 sets 0.
        clip = Mathf.Clamp(clip, 0, gun.ClipSize);
        if (gun.GetCurrentClip() != clip)
        {
            gun.SetCurrentClip(clip);
        }

        // The UI refresh and the sync flag happen even when the clip was already at the value.
        storage.UpdateSlotAmmoUI(reserve, clip);
        storage.NeedsSync = true;
    }
}
