using BepInEx.Configuration;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

// Firing in the air. BulletWeaponArchetype.Update doesn't fire while the local player's locomotion is in an airborne state, so for the length of that call the state reads as standing,
// and the finalizer puts the real one back.
[HarmonyPatch(typeof(BulletWeaponArchetype), nameof(BulletWeaponArchetype.Update))]
internal static class FireMidAir
{
	internal static ConfigEntry<bool> Enabled;
	const byte Untouched = 255;  // no locomotion state is 255, so it can mark "nothing changed" for the finalizer

	internal static void Bind(ConfigFile config)
	{
		Enabled = config.Bind("Fire On The Move", "Fire Mid-Air Enabled", true, "Turns firing in the air on or off. On: your guns fire while jumping or falling. Off: vanilla (the trigger does nothing until you land).");
	}

	// Update reads the locomotion state to decide whether to fire; it reads as standing for the length of the call, and the finalizer puts the truth back for everything after.
	[HarmonyPrefix]
	static void Prefix(BulletWeaponArchetype __instance, out byte __state)
	{
		// Untouched tells the finalizer that the prefix changed nothing, so it must not write.
		__state = Untouched;
		if (!MovesToggle.Active || !Enabled.Value) return;

		var loco = FireGate.LocalLocomotion(__instance);
		if (loco == null || !Moves.InAir(loco)) return;

		// The real state is saved before the swap. The finalizer restores it even if Update
		// throws, and needs no ownership check because only the local player's gear ever gets a
		// saved state.
		__state = (byte)loco.m_currentStateEnum;
		loco.m_currentStateEnum = PlayerLocomotion.PLOC_State.Stand;
	}

	[HarmonyFinalizer]
	static void Finalizer(BulletWeaponArchetype __instance, byte __state)
	{
		if (__state == Untouched) return;
		var loco = __instance.m_owner?.Locomotion;
		if (loco != null) loco.m_currentStateEnum = (PlayerLocomotion.PLOC_State)__state;
	}
}
