using BepInEx.Configuration;
using HarmonyLib;
using Player;
using System;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>Double-tapping a WASD key while holding Shift dashes quickly that way, relative to where you look - a nudge out of a homing projectile's path.
///     Applied by moving the local player through the game's own character controller (PlayerCharacterController.Move, Il2Cpp) rather than writing the transform directly, so the dash
///     collides with walls/enemies like any other movement the engine resolves itself. A fixed speed for a fixed time, one dash at a time, with a short cooldown between dashes to keep
///     double-tapping spam from chaining forever.</summary>
internal static class Dodge
{
	internal static ConfigEntry<bool> Enabled;
	internal static ConfigEntry<float> Distance;
	internal static ConfigEntry<float> Seconds;
	internal static ConfigEntry<float> CooldownSeconds;
	internal static ConfigEntry<float> DoubleTapWindowSeconds;

	internal static void Bind(ConfigFile config)
	{
		Enabled = config.Bind(
			"Dodge", "Dodge Enabled", true,
			"Turns the dodge on or off. On: hold Shift and double-tap W, A, S or D for a quick dodge that way, relative to where you look - mainly to duck out of a homing projectile's path on short notice. Moves you through the game's own character controller, so it collides with walls and enemies like any other movement. Off: the keys do nothing extra.");
		Distance = config.Bind(
			"Dodge", "Dodge Distance (meters)", 6f,
			"Meters a full dodge covers (it stops sooner if it hits a wall). Default 6.");
		Seconds = config.Bind(
			"Dodge", "Dodge Duration (seconds)", 0.25f,
			"Seconds a full dodge takes - distance / duration is the dodge speed. Default 0.25 (24 m/s at the default distance).");
		CooldownSeconds = config.Bind(
			"Dodge", "Dodge Cooldown (seconds)", 1.5f,
			"Seconds before another dodge can trigger after one starts. Default 1.5.");
		DoubleTapWindowSeconds = config.Bind(
			"Dodge", "Dodge Double-Tap Window (seconds)", 0.5f,
			"How quickly the two presses of the same direction key must land to count as a double-tap. Default 0.5.");
	}
}

/// <summary>Watches Shift + W/A/S/D double-taps (here) and drives the actual dash (DodgeRunner below) once per frame.</summary>
[HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.Update))]
internal static class DodgeHotkey_Update_Patch
{
	// Which local direction each of W/A/S/D means while held - y is forward, x is right.
	static readonly (KeyCode Key, Vector2 Local)[] DirectionKeys =
	{
		(KeyCode.W, new Vector2(0f, 1f)),
		(KeyCode.S, new Vector2(0f, -1f)),
		(KeyCode.A, new Vector2(-1f, 0f)),
		(KeyCode.D, new Vector2(1f, 0f)),
	};

	/// <summary>
	/// Indexed like DirectionKeys. Starting at -10 keeps a first press from pairing with anything
	/// inside any window under 10 s.
	/// </summary>
	static readonly float[] LastTap = { -10f, -10f, -10f, -10f };

	static bool InPlay => FocusStateManager.CurrentState == eFocusState.FPS;
	static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

	[HarmonyPostfix]
	static void Postfix()
	{
		// This patch can fire more than once in the same frame (two Dam_PlayerDamageLocal instances - only the local player's
		// matters here): bail out of a frame already handled rather than double-tick the dash or re-observe the same keypress.
		if (Time.frameCount == _lastFrame) return;
		_lastFrame = Time.frameCount;

		// Keep an in-progress dash moving even outside a held double-tap - runs before every other return below.
		DodgeRunner.Tick();

		if (!MovesToggle.Active || !Dodge.Enabled.Value || !InPlay) return;

		for (var i = 0; i < DirectionKeys.Length; i++) {
			// Shift must be down at each press. A press without Shift leaves that key's tap
			// history untouched.
			if (Input.GetKeyDown(DirectionKeys[i].Key) && ShiftHeld) {
				// Time.time is game time, so at a 0.3 time scale the 0.5 s window lasts about 1.7
				// real seconds. The dash's duration and cooldown stretch the same way.
				var dt = Time.time - LastTap[i];
				LastTap[i] = Time.time;  // always remembered, even if this press didn't go on to trigger
				if (dt <= Dodge.DoubleTapWindowSeconds.Value) {
					LastTap[i] = -10f;   // reset this direction's tap history so a third press doesn't count as yet another tap
					// The tap pair is spent even when TryStart refuses it, for example during a
					// cooldown, a running dash or a mantle.
					DodgeRunner.TryStart(DirectionKeys[i].Local);
				}
			}
		}
	}

	static int _lastFrame = -1;
}

/// <summary>Logic for actually moving the local player through the game's own character controller over a few frames -
///     kept separate from the hook patch.</summary>
internal static class DodgeRunner
{
	const float WallProbeRadius = 0.3f;
	// Keeps the rim of the character's collider a hair short of whatever it's about to hit.
	const float WallSkin = 0.15f;

	static PlayerAgent _player;
	static Vector3 _direction;
	static float _timeLeft;
	static float _cooldownUntil;

	/// <summary>Drops the dash in progress, if any.</summary>
	internal static void Cancel() => _player = null;

	internal static void TryStart(Vector2 local)
	{
		// Only one dash runs at a time, and the cooldown counts from the start of the previous
		// dash.
		if (_player != null || Time.time < _cooldownUntil) return;
		if (Mantle.Active || GroundPound.Active) return;  // don't fight the mantle/pound's own CC write this frame
		// Both must be positive because Tick divides the distance by the duration.
		if (Dodge.Seconds.Value <= 0f || Dodge.Distance.Value <= 0f) return;

		try {
			if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var player) || player == null || !player.Alive) return;

			// Camera-relative directions, flattened to the ground plane - forward/right together are what WASD normally means
			// with the mouse.
			var look = player.FPSCamera != null ? player.FPSCamera.FlatForward : player.transform.forward;
			var right = player.FPSCamera != null ? player.FPSCamera.FlatRight : player.transform.right;
			var direction = look * local.y + right * local.x;
			// A near-zero vector has no usable direction to normalize.
			if (direction.sqrMagnitude < 1e-4f) return;

			_player = player;
			_direction = direction.normalized;
			_timeLeft = Dodge.Seconds.Value;
			_cooldownUntil = Time.time + Dodge.CooldownSeconds.Value;
		} catch (Exception e) {
			Plugin.Logger.LogWarning($"Dodge: couldn't start. {e}");
			_player = null;
		}
	}

	internal static void Tick()
	{
		if (_player == null) return;

		try {
			if (!_player.Alive) { _player = null; return; }

			// Clamping the last step to the time left makes a full dash cover exactly Distance.
			// For example, 6 m over 0.25 s at 0.1 s frames moves 2.4, 2.4, then 1.2 m.
			var dt = Mathf.Min(Time.deltaTime, _timeLeft);
			_timeLeft -= dt;

			var origin = _player.Position;
			var speed = Dodge.Distance.Value / Dodge.Seconds.Value;
			var step = speed * dt;

			// Pull the dash in just shy of whatever solid geometry it would otherwise drive into (a SphereCast straight along the dash).
			var walled = Physics.SphereCast(origin + Vector3.up, WallProbeRadius, _direction, out var hit, step + WallSkin, LayerManager.MASK_WORLD);
			if (walled) step = Mathf.Max(0f, hit.distance - WallSkin);

			_player.PlayerCharacterController?.Move(_direction * step);

			// Stop the instant something solid is in the way as well as at the end of the duration - a dash that hit a wall
			// won't keep grinding into it.
			if (walled || _timeLeft <= 0f) _player = null;
		} catch (Exception e) {
			Plugin.Logger.LogWarning($"Dodge: step failed. {e}");
			_player = null;
		}
	}
}
