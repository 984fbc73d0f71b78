using BepInEx.Configuration;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves
{
    // Crouching while sprinting kicks off a slide: a burst of horizontal speed in the direction you were running that
    // eases off over the configured duration. While sliding, the local player's movement keys are ignored, so you can
    // look and shoot anywhere. Leaving crouch, turning the slide off, running out of time or hitting a wall ends it.
    internal static class Slide
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> Seconds;

        private const float WallProbeRadius = 0.3f; // radius of the sphere probed ahead for walls
        private const float WallSkin = 0.15f;       // stop this far short of the surface so the slide doesn't wedge in

        private static PlayerLocomotion.PLOC_State _lastState;
        private static bool _sliding;
        private static Vector3 _direction;   // horizontal, unit; fixed once the slide starts
        private static float _startSpeed;
        private static float _startedAt;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Slide", "Slide Enabled", true,
                "Turns the slide on or off. On: crouch while sprinting to slide on in the direction you were running - holding your speed, then easing to a stop - while you look and shoot anywhere. Standing up, jumping or hitting a wall ends it.");
            Speed = config.Bind("Slide", "Slide Start Speed (m/s)", 9.0f,
                "Speed the slide starts at (more if you were already faster).");
            Seconds = config.Bind("Slide", "Slide Duration (seconds)", 1.2f,
                "How long a slide lasts. Speed holds near the start speed early on and drops off toward the end; a slide covers about two thirds of start speed x duration (7 m at the defaults).");
        }

        internal static bool Active => _sliding;

        internal static void Reset()
        {
            _sliding = false;
            // Starting from Stand means the first crouch after a reset can't count as a
            // sprint-to-crouch step.
            _lastState = PlayerLocomotion.PLOC_State.Stand;
        }

        internal static void Tick(PlayerAgent agent, PlayerLocomotion loc)
        {
            PlayerLocomotion.PLOC_State state = loc.m_currentStateEnum;
            // Reads last frame's state and records this one before any early return, so only the
            // exact Run-to-Crouch frame can start a slide.
            bool wasRunning = _lastState == PlayerLocomotion.PLOC_State.Run;
            _lastState = state;

            if (!_sliding)
            {
                // The slide starts on the frame you step from running into crouching.
                if (!Enabled.Value || !wasRunning || state != PlayerLocomotion.PLOC_State.Crouch || Seconds.Value <= 0.0f) return;

                Vector3 horizVel = loc.HorizontalVelocity;
                horizVel.y = 0.0f;
                // A squared speed of 0.25 is 0.5 m/s; slower than that, the direction comes from
                // where the player faces.
                _direction = horizVel.sqrMagnitude > 0.25f ? horizVel.normalized : Moves.FlatForward(agent);
                // Never slower than the current run: running at 10 m/s with the default 9 starts
                // at 10.
                _startSpeed = Mathf.Max(Speed.Value, horizVel.magnitude);
                loc.ResetExternalPushForce();          // nobody else's pushing while you're doing this
                loc.m_horizontalVelocity = Vector3.zero; // strafe blend settles to idle now that keys are ignored
                _startedAt = Time.time;
                _sliding = true;
            }

            // t runs from 0 to 1 over the slide; 0.6 s into a 1.2 s slide, t = 0.5 and speed is
            // 0.75 of the start speed.
            float t = (Time.time - _startedAt) / Seconds.Value;
            // Also checked on the starting frame, so a slide can end the same frame it began.
            if (!Enabled.Value || state != PlayerLocomotion.PLOC_State.Crouch || t >= 1.0f)
            {
                _sliding = false; // you stood up/jumped/config changed: normal game movement take it from here
                return;
            }

            // `1 - t^2` keeps you at nearly the start speed early in the slide, then lets it fall off,
            // integrating to about (2/3)*start*duration.
            float dist = _startSpeed * (1.0f - t * t) * Time.deltaTime;

            // Probe ahead for walls and stop just short of any that's within this frame's distance.
            bool blocked = Physics.SphereCast(
                agent.Position + Vector3.up * 0.5f, WallProbeRadius, _direction, out RaycastHit hit, dist + WallSkin, LayerManager.MASK_WORLD);
            // Clamped at zero so a wall already inside the skin never moves the player backwards.
            if (blocked) dist = Mathf.Max(0.0f, hit.distance - WallSkin);

            agent.PlayerCharacterController?.Move(_direction * dist);
            if (blocked) _sliding = false; // the wall stopped you: the slide's over
        }

        // While sliding, the locally owned, non-bot player's movement keys are ignored.
        [HarmonyPatch(typeof(PlayerLocomotion), nameof(PlayerLocomotion.GetInputMoveVector))]
        private static class IgnoreMoveKeys
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerLocomotion __instance, ref Vector3 __result)
            {
                // Only the local player's own input is zeroed; remote players and bots keep
                // theirs.
                if (!_sliding || __instance.LocallyOwned == false) return;
                PlayerAgent owner = __instance.m_owner;
                if (owner != null && owner.Owner != null && owner.Owner.IsBot == false) __result = Vector3.zero;
            }
        }
    }
}
