using System;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

/// <summary>
/// Directional dodge: hold Shift and double-tap W/A/S/D to dash that way -
/// W goes where you're looking (on the flat), A/S/D relative to that - mainly
/// for getting out of a homing projectile's way on short notice. Moves you
/// through the game's own character controller and stops at walls, so you
/// still collide with everything; you're not invulnerable, just able to get
/// out of the way.
/// </summary>
internal static class Dodge
{
    internal static ConfigEntry<bool> Enabled = null!;
    /// <summary>
    /// Distance and Seconds must both be above zero or TryStart refuses the dodge.
    /// </summary>
    internal static ConfigEntry<float> Distance = null!;         // meters covered
    internal static ConfigEntry<float> Seconds = null!;          // how long the dash takes
    internal static ConfigEntry<float> CooldownSeconds = null!;  // between dodges
    internal static ConfigEntry<float> DoubleTapWindowSeconds = null!;  // how quick the two taps need to be

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Dodge", "Dodge Enabled", true,
            "Turns the dodge on or off. On: hold Shift and double-tap W, A, S or D for a quick dodge that way, relative to where you look - mainly to duck out of a homing projectile's path on short notice. Moves you through the game's own character controller, so it collides with walls and enemies like any other movement. Off: the keys do nothing extra.");
        Distance = config.Bind("Dodge", "Dodge Distance (meters)", 6.0f,
            "Meters a full dodge covers (it stops sooner if it hits a wall). Default 6.");
        Seconds = config.Bind("Dodge", "Dodge Duration (seconds)", 0.25f,
            "Seconds a full dodge takes - distance / duration is the dodge speed. Default 0.25 (24 m/s at the default distance).");
        CooldownSeconds = config.Bind("Dodge", "Dodge Cooldown (seconds)", 1.5f,
            "Seconds before another dodge can trigger after one starts. Default 1.5.");
        DoubleTapWindowSeconds = config.Bind("Dodge", "Dodge Double-Tap Window (seconds)", 0.5f,
            "How quickly the two presses of the same direction key must land to count as a double-tap. Default 0.5.");
    }
}

/// <summary>
/// Once-per-frame hook (the local player's damage-update path) that checks
/// each movement key's press - W/A/S/D - against a per-key double-tap timing
/// window while Shift is held, and kicks off the dash ticked by
/// <see cref="DodgeRunner"/>.
/// </summary>
[HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.Update))]
internal static class DodgeHotkey_Update_Patch
{
    private static readonly (KeyCode key, Vector2 dir)[] DirectionKeys =
    {
        (KeyCode.W, new Vector2(0, 1)),   // toward where the player's looking (flat/horizontal)
        (KeyCode.S, new Vector2(0, -1)),
        (KeyCode.A, new Vector2(-1, 0)),  // left
        (KeyCode.D, new Vector2(1, 0)),   // right
    };

    /// <summary>
    /// Starting at -10 puts the first press far outside any window, so a single tap never triggers.
    /// </summary>
    private static readonly float[] LastTap = { -10f, -10f, -10f, -10f };  // per-direction w/s/a/d double-tap timing

    private static int _lastFrame = -1;

    private static bool InPlay => FocusStateManager.CurrentState == eFocusState.FPS;

    private static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    [HarmonyPostfix]
    private static void Postfix()
    {
        // The postfix can run more than once a frame; without this guard a dodge would advance
        // several steps per frame.
        if (Time.frameCount == _lastFrame) return;  // once per frame even if called more than once
        _lastFrame = Time.frameCount;

        // Ticking before the enabled/focus check lets a dodge in progress finish even if the
        // setting is turned off or a menu opens.
        DodgeRunner.Tick();  // keep an in-progress dodge moving, even before the enablement check

        if (!Dodge.Enabled.Value || !InPlay) return;

        for (int ki = 0; ki < DirectionKeys.Length; ki++)
        {
            if (Input.GetKeyDown(DirectionKeys[ki].key) && ShiftHeld)
            {
                // Time.time is the scaled clock, so during bullet time the double-tap window and
                // dash both stretch in real seconds.
                var elapsed = Time.time - LastTap[ki];
                // Recording every tap means a slow first tap still arms the next one as the new
                // first tap.
                LastTap[ki] = Time.time;
                if (elapsed <= Dodge.DoubleTapWindowSeconds.Value)
                {
                    LastTap[ki] = -10f;  // consume so a third tap doesn't instantly re-trigger
                    DodgeRunner.TryStart(DirectionKeys[ki].dir);
                }
            }
        }
    }
}

/// <summary>
/// Performs one dodge: captures a direction (local-space: <c>x</c> = right,
/// <c>y</c> = look-forward, both on the flat plane), then spreads the move
/// across its duration via <see cref="Tick"/> (called once per frame by
/// <see cref="DodgeHotkey_Update_Patch"/>) so it moves through the character
/// controller's collision every frame and stops cleanly at walls rather than
/// teleporting. One at a time.
/// </summary>
internal static class DodgeRunner
{
    private static float _cooldownUntil;
    private static PlayerAgent? _player;
    private static Vector3 _direction;
    private static float _timeLeft;

    private const float WallProbeRadius = 0.3f;  // roughly the player's capsule radius
    private const float WallSkin = 0.15f;        // stop a touch short of where the probe hit

    /// <summary>
    /// Starts a dodge in the given local-space direction unless on cooldown,
    /// dead, already mid-dodge, mid-mantle or mid-ground-pound (those own the
    /// character controller then - a dodge's moves would fight them).
    /// </summary>
    internal static void TryStart(Vector2 local)
    {
        // _player being non-null marks a dodge in progress; the cooldown check is skipped only
        // once it clears.
        if (_player != null || Time.time < _cooldownUntil || Mantle.Active || GroundPound.Active) return;
        if (Dodge.Seconds.Value <= 0f || Dodge.Distance.Value <= 0f) return;

        try
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var agent) || agent == null || !agent.Alive) return;
            var fwd = agent.FPSCamera != null ? agent.FPSCamera.FlatForward : agent.transform.forward;
            var right = agent.FPSCamera != null ? agent.FPSCamera.FlatRight : agent.transform.right;
            var world = fwd * local.y + right * local.x;
            // Guards against a degenerate look direction, which normalized would turn into a zero
            // vector.
            if (world.sqrMagnitude < 0.0001f) return;

            _player = agent;
            _direction = world.normalized;
            _timeLeft = Dodge.Seconds.Value;
            // Cooldown counts from the start of the dash, not its end.
            _cooldownUntil = Time.time + Dodge.CooldownSeconds.Value;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Dodge: couldn't start. {ex}");
            _player = null;
        }
    }

    /// <summary>
    /// Advances the dodge a frame's worth, if one's active - called every
    /// frame from <see cref="DodgeHotkey_Update_Patch"/>, even with Dodge
    /// disabled, so an in-progress one always finishes. Casts ahead for a wall
    /// first (world-geometry layer) so the move stops short of it rather than
    /// pushing through.
    /// </summary>
    internal static void Tick()
    {
        if (_player == null) return;
        try
        {
            if (!_player.Alive) { _player = null; return; }

            // The final frame is clipped to the time left, so the total moved never exceeds
            // Distance: e.g. 0.25 s at 24 m/s covers 6 m.
            var dt = Mathf.Min(Time.deltaTime, _timeLeft);
            _timeLeft -= dt;

            var origin = _player.Position;
            var speed = Dodge.Distance.Value / Dodge.Seconds.Value;
            var moveDistance = speed * dt;
            // Cast from one unit above the feet and a skin further than the step, so a wall just
            // past this frame's move still stops it short.
            var hasWall = Physics.SphereCast(origin + Vector3.up, WallProbeRadius, _direction,
                out var wallHit, moveDistance + WallSkin, LayerManager.MASK_WORLD);
            // A hit closer than the skin yields zero movement rather than a backward step.
            if (hasWall) moveDistance = Mathf.Max(0f, wallHit.distance - WallSkin);

            _player.PlayerCharacterController?.Move(_direction * moveDistance);

            // Any wall hit ends the dodge at once, even with time left.
            if (hasWall || _timeLeft <= 0f) _player = null;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Dodge: step failed. {ex}");
            _player = null;
        }
    }
}
