using BepInEx.Configuration;
using GTFO.API;
using WelraDor.GTFO.Shared;
using SNetwork;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

// Bullet time: on demand, game time slows to a crawl for a few seconds, eased in and out so the world reads as bullet time rather than as a stutter. Whoever triggers it announces the start,
// so the whole lobby enters bullet time together. Each player's cooldown runs on their own clock.
internal sealed class BulletTime : MonoBehaviour
{
	/// <summary>
	/// Il2CppInterop requires this native-pointer constructor on an injected MonoBehaviour.
	/// </summary>
	public BulletTime(IntPtr ptr) : base(ptr) {}

	/// <summary>
	/// Sent to teammates with the sender's already clamped values, so every client runs the same
	/// length and depth of slow-mo.
	/// </summary>
	readonly struct Trigger(float duration, float timeScale)
	{
		public readonly float Duration = duration;
		public readonly float TimeScale = timeScale;
	}

	/// <summary>
	/// Every client must register this exact name. A client using a different string never receives
	/// these triggers.
	/// </summary>
	const string StartEvent = "WelraDor.GTFO.EZ.AbsurdMoves.BulletTime.v2";
	const float RampIn = 0.4f;   // real seconds of easing into the slow-mo at the start...
	const float RampOut = 0.8f;  // ...and out at the end.

	static ConfigEntry<bool> featureOn;
	static ConfigEntry<KeyCode> key;
	static ConfigEntry<float> duration;
	static ConfigEntry<float> cooldown;
	static ConfigEntry<float> timeScale;
	static ConfigEntry<string> muffle;
	static ConfigEntry<string> enterSound;
	static ConfigEntry<string> exitSound;
	static ConfigEntry<string> loopStart;
	static ConfigEntry<string> loopStop;

	// Sound mix parameters captured on entry and eased toward their muffled values, so the whole world goes hollow. They return to what they were, not to defaults.
	static readonly List<(uint ID, float To, float From)> rtpcs = [];

	static float readyAt;          // real time at which the next bullet time is allowed to start
	static float startedAt = -1f;  // real time bullet time began; <0 = inactive (gates the per-frame work)
	static bool announceReady;     // a "ready" message is owed to the player once the cooldown runs out

	internal static void Bind(ConfigFile config)
	{
		featureOn = config.Bind("Bullet Time", "Enabled", true, "Turns bullet time on or off. On: tap the key to slow the whole game - everyone and everything - for a few seconds, Max Payne style.");
		key       = config.Bind("Bullet Time", "Key",             KeyCode.LeftAlt, "Starts bullet time as you let go of it. A press with another key in it (Alt+Tab, Alt+Enter) or one that loses the game focus doesn't count.");
		duration  = config.Bind("Bullet Time", "DurationSeconds", 5f,              "How long bullet time lasts, in real seconds.");
		cooldown  = config.Bind("Bullet Time", "CooldownSeconds", 10f,             "Real seconds after bullet time ends before it can start again.");
		timeScale = config.Bind("Bullet Time", "TimeScale",       0.3f,            "How fast the game runs during bullet time (1 = normal, 0.3 = under a third).");
		muffle     = config.Bind("Bullet Time", "SoundMuffle",  "SOUND_EFFECT_MUFFLE=100, GAME_MENU_MUFFLE=100", "The game's Wwise mix parameters (NAME=value, comma-separated) pushed during bullet time for the hollow, underwater sound; each goes back to what it was after. Empty = no muffle.");
		enterSound = config.Bind("Bullet Time", "EnterSound",   "STINGER_LOW_BOOM",              "Played as bullet time starts (a deep boom). Empty = silent.");
		exitSound  = config.Bind("Bullet Time", "ExitSound",    "COMBAT_FADING_PULSE_LEVEL_1",   "Played as bullet time ends. Empty = silent.");
		loopStart  = config.Bind("Bullet Time", "LoopSound",     "ENEMYHEARTBEATLOOP",            "A loop under bullet time (a slow heartbeat). Empty = none.");
		loopStop   = config.Bind("Bullet Time", "LoopStopSound", "ENEMYHEARTBEATLOOPEND",         "Stops the loop.");
	}

	internal static void Init()
	{
		RemoteEvents.Register<Trigger>(StartEvent, (sender, trigger) => {
			try {
				// Begin returns false while a bullet time is already running, so a trigger that
				// lands mid bullet time is dropped without an announcement. A teammate's trigger
				// skips only the cooldown.
				if (Begin(trigger.Duration, trigger.TimeScale, fromTeammate: true))
					AnnounceTrigger(sender);
			} catch (Exception e) {
				Plugin.Logger.LogError($"{Moves.ModTag} teammate's bullet time failed: {e}");
				// On failure, any half-started bullet time is ended so the clock isn't left
				// slowed. A second failure there is swallowed.
				try { if (Active) End(); } catch (Exception) {}
			}
		});
	}

	static bool Active => startedAt >= 0f;

	/// <summary>Ends whatever bullet time is running right now. No-op when none is running.</summary>
	internal static void ForceEnd() { if (Active) End(); }

	void Update()
	{
		try {
			if (GameStateManager.CurrentStateName == eGameStateName.InLevel) {
				if (KeyTapped() && Begin(duration.Value, timeScale.Value)) {
					// Sends the clamped activeDuration/activeScale rather than the raw settings,
					// so teammates match this client exactly.
					NetworkAPI.InvokeEvent(StartEvent, new Trigger(activeDuration, activeScale), SNet_ChannelType.GameNonCritical);
					// Lookup 0 is passed when there is no local player.
					AnnounceTrigger(SNet.LocalPlayer != null ? SNet.LocalPlayer.Lookup : 0);
				}
				// The ready check runs only while no bullet time is active. End is what sets
				// announceReady.
				if (Active) Tick();
				// The ready message, once the cooldown has run out.
				else if (announceReady && Time.unscaledTime >= readyAt) {
					announceReady = false;
					if (featureOn.Value)
						MessageHelper.Show("Bullet time ready", MessageType.EventLog, 5f);
				}
			} else {
				if (Active) End();  // out of the level - never leave slow-mo (or its looping sound) running into nothing
				// This runs after End, which has just set a cooldown, so that cooldown is wiped as
				// well.
				readyAt = 0f;       // nobody's bullet time should carry into the next level
				armed = false; announceReady = false;
			}
		} catch (Exception e) {
			Plugin.Logger.LogError($"{Moves.ModTag} bullet time failed: {e}");
			if (Active) End();
		}
	}

	void OnDestroy() { if (Active) RestoreClock(); }  // shutting the mod off mid-slow-mo must not strand the time scale

	// --- The trigger: the key tapped - pressed and let go with no other key pressed in between and without the game losing focus. armed is set on press and spent either way. ---

	static bool armed;

	static bool KeyTapped()
	{
		// Leaving FPS focus or the window disarms. A press begun in a menu or before an alt-tab
		// can never complete a tap.
		if (!MovesToggle.Active || !featureOn.Value || FocusStateManager.CurrentState != eFocusState.FPS || !Application.isFocused) {
			armed = false;
			return false;
		}

		// The key's own press must be checked first. anyKeyDown is also true on that frame, and in
		// the other order the key would disarm itself.
		if (Input.GetKeyDown(key.Value))
			armed = true;
		else if (armed && Input.anyKeyDown)
			armed = false;

		if (!armed || !Input.GetKeyUp(key.Value))
			return false;
		armed = false;
		return true;
	}

	void OnApplicationFocus(bool focused) { if (!focused) armed = false; }  // a hold that straddles an alt-tab must start the next round clean

	static void AnnounceTrigger(ulong lookup)
	{
		var line = $"Bullet time - triggered by {MovesToggle.PlayerName(lookup)}";
		if (!MessageHelper.Show(line, MessageType.EventLog, 5f))
			Plugin.Logger.LogInfo($"{Moves.ModTag}: {line}");
	}

	// --- Bullet time proper (every client runs its own copy) ---

	/// <summary>Starts this client's bullet time. Returns false when it's already running, or inside the cooldown (a teammate's trigger overrides our cooldown - if two players burn theirs in the
	///     same second, both bullet times should happen, not one).</summary>
	static bool Begin(float seconds, float scale, bool fromTeammate = false)
	{
		// A teammate's trigger bypasses the cooldown but never a running bullet time, so the
		// captured mix values are never replaced by already-muffled ones.
		if (Active || (!fromTeammate && Time.unscaledTime < readyAt)) return false;

		// The 1.2 s minimum equals RampIn + RampOut (0.4 + 0.8), so the two ramps never overlap. A
		// non-finite scale falls back to 1: full length, no slowdown.
		activeDuration = (float.IsFinite(seconds) ? Mathf.Clamp(seconds, 1.2f, 60f) : 1.2f);
		activeScale    = (float.IsFinite(scale) ? Mathf.Clamp(scale, 0.05f, 1f) : 1f);
		startedAt      = Time.unscaledTime;
		baseTimeScale  = Time.timeScale > 0f ? Time.timeScale : 1f;  // never "restore" into a stopped clock
		baseFixedDelta = Time.fixedDeltaTime;

		// Capture the mix parameters as they stand right now and mark the targets - Tick eases each toward its mark, End walks them back to wherever they were.
		rtpcs.Clear();
		// Entries look like "NAME=value". The value is parsed with the invariant culture, so "0.5"
		// reads the same on any locale. Entries without "=" or with an unparsable value are
		// skipped.
		foreach (var pair in muffle.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
			var kv = pair.Split('=', 2, StringSplitOptions.TrimEntries);
			if (kv.Length == 2 && float.TryParse(kv[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var to))
				rtpcs.Add((AkSoundEngine.GetIDFromString(kv[0]), to, CellSound.GetGlobalRTPCValue(AkSoundEngine.GetIDFromString(kv[0]))));
		}

		if (Player.PlayerManager.GetLocalPlayerAgent() is { } me)
			Sounds.Play(enterSound.Value, me.Position);
		return true;
	}

	// 1 = full slow-mo; eases in over RampIn, out over RampOut so it never pops.
	static float Strength(float elapsed)
	{
		float length = activeDuration;  // the length fixed at the start, so a mid-game config change can't bend the curve
		// With a 5 s duration, elapsed 0.2 gives SmoothStep at 0.5 = 0.5. Elapsed 4.6 gives (5 -
		// 4.6) / 0.8 = 0.5, so also 0.5. Anything in between gives 1.
		if (elapsed < RampIn) return Mathf.SmoothStep(0f, 1f, elapsed / RampIn);
		if (elapsed > length - RampOut) return Mathf.SmoothStep(0f, 1f, (length - elapsed) / RampOut);
		return 1f;
	}

	static void Tick()
	{
		var elapsed  = Time.unscaledTime - startedAt;
		// Elapsed is unscaled time, so the duration is in real seconds whatever the slowed clock
		// does.
		if (elapsed >= activeDuration) { End(); return; }
		var strength = Strength(elapsed);
		// Relative to the scale found at the start: base 1, scale 0.3 and strength 0.5 give
		// Lerp(1, 0.3, 0.5) = 0.65.
		var scaled   = baseTimeScale * Mathf.Lerp(1f, activeScale, strength);
		// Example: a 0.02 fixed step at scaled 0.3 becomes 0.006, keeping the same number of
		// physics steps per real second.
		Time.timeScale      = scaled;
		// fixedDeltaTime must scale with timeScale or the engine runs FixedUpdate catch-up every frame.
		Time.fixedDeltaTime = baseFixedDelta * scaled / baseTimeScale;

		// Strength is 0 at both ends, so each parameter starts and finishes at its captured value.
		foreach (var (ID, to, from) in rtpcs)
			CellSound.SetGlobalRTPCValue(ID, Mathf.Lerp(from, to, strength));

		// The heartbeat loop, kept going at your position.
		var me = Player.PlayerManager.GetLocalPlayerAgent();
		if (me != null)
			LoopSounds.Touch("bullet-time", loopStart.Value, loopStop.Value, me.Position);
	}

	static void RestoreClock()
	{
		Time.timeScale = baseTimeScale;
		// Skips the write while baseFixedDelta still holds its initial -1.
		if (baseFixedDelta > 0f) Time.fixedDeltaTime = baseFixedDelta;
	}

	static void End()
	{
		RestoreClock();

		foreach (var (ID, _, from) in rtpcs)
			CellSound.SetGlobalRTPCValue(ID, from);
		rtpcs.Clear();

		startedAt = -1f;
		// The cooldown counts in real seconds from the end of bullet time, not from its start.
		readyAt   = Time.unscaledTime + cooldown.Value;
		announceReady = true;

		// The exit sound plays only inside the level, so ending on the way out is silent.
		if (GameStateManager.CurrentStateName == eGameStateName.InLevel && Player.PlayerManager.GetLocalPlayerAgent() is { } me)
			Sounds.Play(exitSound.Value, me.Position);
	}

	static float baseFixedDelta = -1f, baseTimeScale = 1f;
	static float activeDuration = 5f, activeScale = 0.3f;
}
