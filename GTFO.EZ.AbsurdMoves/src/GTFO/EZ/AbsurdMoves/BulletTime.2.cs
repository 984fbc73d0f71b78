using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>
/// Bullet time: tap a key and the whole game slows to a crawl for a few seconds,
/// with sounds muffled, a low boom as it starts and a heartbeat loop under it.
/// The tap is sent to the other players so their games slow along; each
/// machine runs the effect on its own clock. Solo works too.
/// </summary>
internal sealed class BulletTime : MonoBehaviour
{
    /// <summary>
    /// Empty payload: the event's arrival is the whole message, so the field only gives the struct
    /// a size to serialize.
    /// </summary>
    private readonly struct Trigger { public readonly byte Unused; }

    private static ConfigEntry<bool>? featureOn;
    private static ConfigEntry<KeyCode>? key;
    private static ConfigEntry<float>? duration;
    private static ConfigEntry<float>? cooldown;
    private static ConfigEntry<float>? timeScale;
    private static ConfigEntry<string>? muffle;
    private static ConfigEntry<string>? enterSound;
    private static ConfigEntry<string>? exitSound;
    private static ConfigEntry<string>? loopStart;
    private static ConfigEntry<string>? loopStop;

    private const string StartEvent = "WelraDor.GTFO.EZ.AbsurdMoves.BulletTime";
    private const float RampIn = 0.4f, RampOut = 0.8f;

    /// <summary>
    /// One entry per muffle parameter: its Wwise id, the value pushed at full strength, and the
    /// value read at start that End puts back.
    /// </summary>
    private static readonly List<(uint id, float strong, float normal)> rtpcs = [];

    private static float readyAt;
    private static bool announceReady;
    /// <summary>
    /// startedAt below zero means idle; baseFixedDelta below zero means no clock has been captured
    /// yet, so RestoreClock leaves the physics step alone.
    /// </summary>
    private static float startedAt = -1f, baseFixedDelta = -1f, baseTimeScale = 1f;
    private static bool Active => startedAt >= 0f;

    internal static void Bind(ConfigFile config)
    {
        featureOn = config.Bind("Bullet Time", "Enabled", true,
            "Turns bullet time on or off. On: tap the key to slow the whole game - everyone and everything - for a few seconds, Max Payne style.");
        key = config.Bind("Bullet Time", "Key", KeyCode.LeftAlt,
            "Starts bullet time as you let go of it. A press with another key in it (Alt+Tab, Alt+Enter) or one that loses the game focus doesn't count.");
        duration = config.Bind("Bullet Time", "DurationSeconds", 5f,
            "How long bullet time lasts, in real seconds.");
        cooldown = config.Bind("Bullet Time", "CooldownSeconds", 10f,
            "Real seconds after bullet time ends before it can start again.");
        timeScale = config.Bind("Bullet Time", "TimeScale", 0.3f,
            "How fast the game runs during bullet time (1 = normal, 0.3 = under a third).");
        muffle = config.Bind("Bullet Time", "SoundMuffle", "SOUND_EFFECT_MUFFLE=100, GAME_MENU_MUFFLE=100",
            "The game's Wwise mix parameters (NAME=value, comma-separated) pushed during bullet time for the hollow, underwater sound; each goes back to what it was after. Empty = no muffle.");
        enterSound = config.Bind("Bullet Time", "EnterSound", "STINGER_LOW_BOOM",
            "Played as bullet time starts (a deep boom). Empty = silent.");
        exitSound = config.Bind("Bullet Time", "ExitSound", "COMBAT_FADING_PULSE_LEVEL_1",
            "Played as bullet time ends. Empty = silent.");
        loopStart = config.Bind("Bullet Time", "LoopSound", "ENEMYHEARTBEATLOOP",
            "A loop under bullet time (a slow heartbeat). Empty = none.");
        loopStop = config.Bind("Bullet Time", "LoopStopSound", "ENEMYHEARTBEATLOOPEND",
            "Stops the loop.");
    }

    /// <summary>
    /// Listens for a teammate who started bullet time (they tap the key on
    /// their machine; this machine slows along).
    /// </summary>
    internal static void Init()
    {
        RemoteEvents.Register<Trigger>(StartEvent, (_, _) =>
        {
            try { Begin(fromTeammate: true); }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdMoves teammate's bullet time failed: {ex}");
                // Undo a half-started effect so a failure can't leave this machine slowed down.
                try { if (Active) End(); } catch (Exception) { /* teardown is best effort */ }
            }
        });
    }

    private void Update()
    {
        try
        {
            // Leaving the level ends any running effect and clears cooldown, armed key and the
            // pending ready notice, so the next level starts fresh.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                if (Active) End();
                readyAt = 0f;
                armed = false;
                announceReady = false;
                return;
            }
            // Only a local tap that actually began is broadcast; a tap refused by cooldown or an
            // already running effect sends nothing.
            if (KeyTapped() && Begin())
            {
                GTFO.API.NetworkAPI.InvokeEvent(StartEvent, new Trigger(), SNetwork.SNet_ChannelType.GameNonCritical);
            }
            if (Active) Tick();
            else if (announceReady && Time.unscaledTime >= readyAt)
            {
                announceReady = false;
                if (featureOn!.Value) MessageHelper.Show("Bullet time ready", MessageType.EventLog, 5f);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdMoves bullet time failed: {ex}");
            // Any failure mid-tick ends the effect, so the clock and mix are put back rather than
            // left slowed.
            if (Active) End();
        }
    }

    /// <summary>
    /// Puts the clock back if this component goes away while bullet time is
    /// still running, so the game isn't left slowed down.
    /// </summary>
    private void OnDestroy()
    {
        if (Active) RestoreClock();
    }

    // --- triggering ---

    private static bool armed; // only these presses count - no Alt+Tab, no uninvited slow motion

    private static bool KeyTapped()
    {
        // Outside first-person play or without window focus, a pending press is dropped, so a key
        // released after a menu or Alt+Tab never fires.
        if (!featureOn!.Value || FocusStateManager.CurrentState != eFocusState.FPS || !Application.isFocused)
        {
            armed = false;
            return false;
        }
        if (Input.GetKeyDown(key!.Value)) armed = true;
        else if (armed && Input.anyKeyDown) armed = false; // another key in the chord - Alt+Tab, Alt+Enter
        // Fires on release, not press, so a chord can still cancel it before it counts.
        if (!armed || !Input.GetKeyUp(key.Value)) return false;
        armed = false;
        return true;
    }

    private void OnApplicationFocus(bool focused)
    {
        if (!focused) armed = false;
    }

    /// <summary>
    /// Starts the effect, subject to this machine's cooldown. A teammate's
    /// start (<paramref name="fromTeammate"/>) plays here without our
    /// cooldown - they pay their own.
    /// </summary>
    private static bool Begin(bool fromTeammate = false)
    {
        // A teammate's start skips our cooldown but not the Active check, so an overlapping remote
        // start while running is ignored.
        if (Active || (!fromTeammate && Time.unscaledTime < readyAt)) return false;

        startedAt = Time.unscaledTime;
        // A paused clock (zero) would make the later divide by baseTimeScale fail, so it falls
        // back to 1.
        baseTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
        baseFixedDelta = Time.fixedDeltaTime;
        // Remember each muffle parameter's current value so it can be put back.
        rtpcs.Clear();
        foreach (var spec in muffle!.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = spec.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                var id = AkSoundEngine.GetIDFromString(kv[0]);
                // A pair without '=' or with a non-numeric value is skipped silently; e.g. "A=100,
                // B" pushes only A.
                rtpcs.Add((id, value, CellSound.GetGlobalRTPCValue(id)));
            }
        }
        var agent = Player.PlayerManager.GetLocalPlayerAgent();
        if (agent != null) Sounds.Play(enterSound!.Value, agent.Position);
        return true;
    }

    /// <summary>0..1 blend: eased in over the first RampIn seconds, out over
    /// the last RampOut.</summary>
    private static float Strength(float elapsed)
    {
        // The run is never shorter than both ramps: with RampIn 0.4 and RampOut 0.8, a duration of
        // 0.5 still runs 1.2 s.
        var length = Mathf.Max(duration!.Value, RampIn + RampOut);
        if (elapsed < RampIn) return Mathf.SmoothStep(0f, 1f, elapsed / RampIn);
        // Example with duration 5: from 4.2 s the blend eases from 1 down to 0 at 5.0 s.
        if (elapsed > length - RampOut) return Mathf.SmoothStep(0f, 1f, (length - elapsed) / RampOut);
        return 1f;
    }

    private static void Tick()
    {
        var elapsed = Time.unscaledTime - startedAt;
        // Measured in unscaled time, so the slowed clock doesn't stretch the effect itself.
        if (elapsed >= Mathf.Max(duration!.Value, RampIn + RampOut))
        {
            End();
            return;
        }
        var s = Strength(elapsed);
        // Fade in (and back out) rather than snapping.
        var scale = baseTimeScale * Mathf.Lerp(1f, Mathf.Clamp(timeScale!.Value, 0.05f, 1f), s);
        Time.timeScale = scale;
        // Scale the physics step with the clock so collisions stay sane at any speed.
        Time.fixedDeltaTime = baseFixedDelta * scale / baseTimeScale;
        // Muffle parameters follow the same blend.
        foreach (var (id, strong, normal) in rtpcs)
            CellSound.SetGlobalRTPCValue(id, Mathf.Lerp(normal, strong, s));

        var local = Player.PlayerManager.GetLocalPlayerAgent();
        if (local != null) LoopSounds.Touch("bullet-time", loopStart!.Value, loopStop!.Value, local.Position);
    }

    private static void RestoreClock()
    {
        Time.timeScale = baseTimeScale;
        if (baseFixedDelta > 0f) Time.fixedDeltaTime = baseFixedDelta;
    }

    private static void End()
    {
        RestoreClock();
        foreach (var (id, _, normal) in rtpcs) CellSound.SetGlobalRTPCValue(id, normal);
        rtpcs.Clear();
        startedAt = -1f;
        // Cooldown counts from the end, so with defaults a new start is allowed 5 + 10 = 15 s
        // after the last one began.
        readyAt = Time.unscaledTime + cooldown!.Value;
        announceReady = true;
        // Only play the exit sound while still in the level.
        if (GameStateManager.CurrentStateName == eGameStateName.InLevel)
        {
            var local = Player.PlayerManager.GetLocalPlayerAgent();
            if (local != null) Sounds.Play(exitSound!.Value, local.Position);
        }
    }
}
