using BepInEx.Configuration;
using Gear;
using HarmonyLib;

namespace GTFO.EZ.AbsurdMoves;

// Firing while sprinting. BulletWeaponArchetype.Update doesn't fire while the owner's locomotion reports IsRunning, so the flag is cleared for the length of that call and the finalizer
// sets it again.
[HarmonyPatch(typeof(BulletWeaponArchetype), nameof(BulletWeaponArchetype.Update))]
internal static class FireWhileRunning
{
	internal static ConfigEntry<bool> Enabled;

	internal static void Bind(ConfigFile config)
	{
		Enabled = config.Bind("Fire On The Move", "Fire While Running Enabled", true, "Turns firing while sprinting on or off. On: your guns fire while you sprint, without slowing you down. Off: vanilla (the trigger does nothing while sprinting).");
	}

	[HarmonyPrefix]
	static void Prefix(BulletWeaponArchetype __instance, out bool __state)
	{
		// False means this call left IsRunning alone, so the finalizer must not touch it.
		__state = false;
		if (!MovesToggle.Active || !Enabled.Value) return;

		var loco = FireGate.LocalLocomotion(__instance);
		if (loco == null || !loco.IsRunning) return;

		__state = true;
		// The finalizer sets it back, and it runs even if Update throws.
		loco.IsRunning = false;
	}

	[HarmonyFinalizer]
	static void Finalizer(BulletWeaponArchetype __instance, bool __state)
	{
		if (!__state) return;
		var loco = __instance.m_owner?.Locomotion;
		if (loco != null) loco.IsRunning = true;
	}
}
