using BepInEx.Configuration;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>
/// Hold fire while jumping or falling. The weapon's Update only lets the
/// trigger through in ground states, so the locomotion state is flipped to
/// standing for exactly the duration of that one Update call when (and only
/// when) the local player is airborne. Restored in a finalizer so an
/// exception inside the original Update can't strand the state wrong.
/// </summary>
[HarmonyPatch(typeof(BulletWeaponArchetype), nameof(BulletWeaponArchetype.Update))]
internal static class FireMidAir
{
    internal static ConfigEntry<bool> Enabled = null!;  // turns firing in the air on or off

    // Marks that nothing was changed, so the finalizer has nothing to restore.
    private const byte Untouched = 255;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Fire On The Move", "Fire Mid-Air Enabled", true,
            "Turns firing in the air on or off. On: your guns fire while jumping or falling. Off: vanilla (the trigger does nothing until you land).");
    }

    [HarmonyPrefix]
    private static void Prefix(BulletWeaponArchetype __instance, out byte __state)
    {
        // The sentinel must differ from every real state value, since any stored value other than
        // it gets written back.
        __state = Untouched;
        if (!Enabled.Value) return;

        var locomotion = FireGate.LocalLocomotion(__instance);
        // Only the local player's own weapon, and only while airborne, has its state swapped.
        if (locomotion == null || !Moves.InAir(locomotion)) return;

        __state = (byte)locomotion.m_currentStateEnum;
        locomotion.m_currentStateEnum = PlayerLocomotion.PLOC_State.Stand;
    }

    [HarmonyFinalizer]
    private static void Finalizer(BulletWeaponArchetype __instance, byte __state)
    {
        if (__state == Untouched) return;

        // Restores even if the owner changed during Update, as long as one is still there.
        var locomotion = __instance.m_owner?.Locomotion;
        if (locomotion != null)
            locomotion.m_currentStateEnum = (PlayerLocomotion.PLOC_State)__state;
    }
}

/// <summary>
/// The local-and-mine check both FireMidAir and FireWhileRunning need before
/// overriding locomotion state around a weapon's Update.
/// </summary>
internal static class FireGate
{
    /// <summary>
    /// The owning agent's Locomotion if this weapon is held by the local
    /// player; null if the owner is null, the local agent can't be found, or
    /// the weapon belongs to anyone else. Compared by native pointer.
    /// </summary>
    internal static PlayerLocomotion? LocalLocomotion(BulletWeaponArchetype archetype)
    {
        var owner = archetype.m_owner;
        if (owner == null
            || !PlayerManager.TryGetLocalPlayerAgent(out var local)
            || local == null
            || owner.Pointer != local.Pointer)
            return null;
        return owner.Locomotion;
    }
}
