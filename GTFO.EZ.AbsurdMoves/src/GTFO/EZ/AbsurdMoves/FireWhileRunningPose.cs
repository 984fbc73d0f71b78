using Gear;
using HarmonyLib;
using IL2CPP = Il2CppInterop.Runtime.InteropTypes;
using Player;
using System;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

// The shot patch above leaves the first-person model in the run pose. While a gun is held and fired during a sprint, this client's own first-person holder has IsRunning cleared, the run
// inertia zeroed and the run weight eased down, so the gun looks raised. Cosmetic only (first-person model of the local player) - nothing networked is involved.
[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.Update))]
internal static class FireWhileRunningPose
{
	const float RaisedFor = 0.6f;   // long enough past a tap to cover the held ADS-windup-then-fire beat
	const float RaiseRate = 6f;     // how much run weight drops per second while raised

	static float _lastTrigger = -10f;
	static bool _raised;

	[HarmonyPrefix]
	static void Prefix(FirstPersonItemHolder __instance)
	{
		try {
			var owner = __instance.m_owner;
			// Only the local, human player's own holder.
			if (owner is not { IsLocallyOwned: true } || owner.Owner?.IsBot != false) return;

			var loco = owner.Locomotion;
			var sprinting = loco?.m_currentStateEnum == PlayerLocomotion.PLOC_State.Run;

			if (!MovesToggle.Active || !FireWhileRunning.Enabled.Value)
			{
				// If the feature is switched off mid-raise, IsRunning is put back once so the
				// holder isn't left in the raised pose.
				if (_raised && sprinting) __instance.IsRunning = true;
				_raised = false;
				return;
			}

			// Outside a sprint, the holder is left entirely to the game.
			if (!sprinting) { _raised = false; return; }

			var isGun = __instance.WieldedItem?.TryCast<BulletWeapon>() != null;
			if (isGun && Moves.InPlay && InputMapper.GetButton.Invoke(InputAction.Fire, eFocusState.FPS))
				_lastTrigger = Time.time;

			// Uses game time: a shot at t = 10 keeps the gun raised until t = 10.6.
			var raised = isGun && Time.time - _lastTrigger < RaisedFor;
			__instance.IsRunning = !raised;
			_raised = raised;

			if (!raised) return;

			// Prefix, before the holder's own Update body runs - so it blends from these values this same frame.
			__instance.RunInertia = 0f;
			// At 6 per second, a run weight of 1 reaches 0 in about 0.17 s.
			__instance.m_runWeight = Mathf.MoveTowards(__instance.m_runWeight, 0f, Time.deltaTime * RaiseRate);
		} catch (Exception e) {
			Plugin.Logger.LogWarning($"{Moves.ModTag} sprint-fire pose failed: {e.Message}");
		}
	}
}
