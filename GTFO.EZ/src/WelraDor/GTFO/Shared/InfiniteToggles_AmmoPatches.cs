/*
 * Harmony prefixes on the player's ammo storage turn any negative change to pack ammo or bullet
 * count into zero while InfiniteToggles.KeepsFull holds for that ammo type, so spending never
 * drains it.
 */
using HarmonyLib;

namespace WelraDor.GTFO.Shared;

[HarmonyPatch(typeof(Player.PlayerAmmoStorage))]
internal static class InfiniteToggles_AmmoPatches
{
    [HarmonyPatch(nameof(Player.PlayerAmmoStorage.UpdateAmmoInPack))]
    [HarmonyPrefix]
    private static void BeforeUpdateAmmo(Player.AmmoType ammoType, ref float delta)
    {
        // Only losses are cleared; a positive delta, such as a pickup, still passes through
        // unchanged.
        if (delta < 0 && InfiniteToggles.KeepsFull(ammoType)) delta = 0;
    }

    [HarmonyPatch(nameof(Player.PlayerAmmoStorage.UpdateBulletsInPack))]
    [HarmonyPrefix]
    private static void BeforeUpdateBullets(Player.AmmoType ammoType, ref int bulletCount)
    {
        if (bulletCount < 0 && InfiniteToggles.KeepsFull(ammoType)) bulletCount = 0;
    }
}
