/*
 * Adds a charged high jump. Each frame spent in the Crouch state adds to a timer, and once it
 * reaches the charge time a flashing light appears above the player. Pressing Jump then launches
 * them straight up with the velocity needed for the configured height. Leaving crouch, or turning
 * the move off, clears the charge and the light. After a launch, the fall start point is reset
 * every airborne frame until the player touches down.
 */
using BepInEx.Configuration;
using UnityEngine;
using Player;

namespace GTFO.EZ.AbsurdMoves
{
    internal static class HighJump
    {
        internal static ConfigEntry<bool> Enabled = null;
        internal static ConfigEntry<float> ChargeSeconds = null;
        internal static ConfigEntry<float> Height = null;

        private static readonly Color FlashColor = new Color(1f, 1f, 1f);
        private const float FlashHz = 8f;

        /// <summary>
        /// Continuous crouch time; it goes back to zero whenever the state is anything but Crouch.
        /// </summary>
        private static float _crouchedFor;
        private static bool _launched;

        private static GameObject _flash;
        private static EffectLight _light;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind<bool>("High Jump", "High Jump Enabled", true,
                "Turns the high jump on or off. On: stay crouched on the ground until you start to flash, " +
                "then press Jump to launch straight up. The landing takes no fall damage.");
            ChargeSeconds = config.Bind<float>("High Jump", "Charge Time (seconds)", 1f,
                "How long you stay crouched before you flash and the high jump is ready.");
            Height = config.Bind<float>("High Jump", "Height (meters)", 10f,
                "How high the high jump launches you.");
        }

        /// <summary>
        /// The charge time is floored at 0.1 s, so a zero or negative setting still needs a brief
        /// crouch.
        /// </summary>
        internal static bool Ready => _crouchedFor >= Mathf.Max(.1f, ChargeSeconds.Value);

        internal static void Reset()
        {
            _crouchedFor = 0f;
            _launched = false;
            SetFlash(null, false);
        }

        internal static void Tick(Player.PlayerAgent agent, Player.PlayerLocomotion loc)
        {
            if (_launched)
            {
                // While the launch is airborne the fall start follows the player, and touching
                // down ends the launch.
                if (Moves.InAir(loc)) Moves.ResetFallStart(agent, loc);
                else _launched = false;
            }

            if (!Enabled.Value || loc.m_currentStateEnum != PlayerLocomotion.PLOC_State.Crouch)
            {
                _crouchedFor = 0f;
                SetFlash(agent, false);
                return;
            }

            _crouchedFor += Time.deltaTime;
            SetFlash(agent, Ready);
            if (!Ready || !Moves.InPlay || !InputMapper.GetButtonDown.Invoke(InputAction.Jump, eFocusState.InLevel)) return;

            _crouchedFor = 0f;
            SetFlash(agent, false);
            _launched = true;
            loc.ChangeState(PlayerLocomotion.PLOC_State.Jump, false);
            float height = Mathf.Max(.5f, Height.Value);
            // Velocity from v = sqrt(2gh): with a gravity magnitude of 9.81 and a height of 10 m,
            // the launch speed is about 14 m/s.
            loc.m_verticalVelocity = Vector3.up * Mathf.Sqrt(2f * Physics.gravity.magnitude * height);
            Moves.ResetFallStart(agent, loc);
            Moves.JumpSway(agent);
        }

        /// <summary>
        /// Lazily builds one light object that survives level loads, rebuilding it if either part
        /// has been destroyed. Turning the flash off only disables the light.
        /// </summary>
        private static void SetFlash(Player.PlayerAgent agent, bool on)
        {
            if (!on || agent == null)
            {
                if (_light != null) _light.enabled = false;
                return;
            }

            if (_flash == null || _light == null)
            {
                _flash = new GameObject("GTFO.EZ.AbsurdMoves High Jump Flash");
                Object.DontDestroyOnLoad(_flash);
                _light = _flash.AddComponent<EffectLight>();
                _light.Color = FlashColor;
                _light.Range = 4f;
            }

            _flash.transform.position = agent.Position + (Vector3.up * 1.2f);
            // Square wave at FlashHz: the light is at intensity 3 for the first half of each 1/8 s
            // cycle and off for the second half.
            _light.Intensity = Mathf.Repeat(Time.time * FlashHz, 1f) < .5f ? 3f : 0f;
            _light.enabled = true;
        }
    }
}
