/*
 * Pulls the player up onto a ledge. When airborne with forward held, FindLedge checks for a
 * near-vertical wall, a walkable top between MinLedgeHeight and eye level plus margin, room to
 * stand there and headroom above. A hit starts a timed move: straight up to just above the ledge
 * top, then forward onto it, driven through the character controller each frame with velocities
 * zeroed. The held item is lowered through the item holder's down counter for the duration and
 * raised again by Reset. Mantling never starts during a ground pound.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Player;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace GTFO.EZ.AbsurdMoves
{
    internal static class Mantle
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Seconds;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<float> EyeMargin;

        /// <summary>
        /// The ledge top must be at least this far above the feet.
        /// </summary>
        private const float MinLedgeHeight = .6f;
        /// <summary>
        /// How far past the wall face the landing point sits.
        /// </summary>
        private const float OntoTop = .6f;
        private const float StandRadius = .35f;
        private const float StandHeight = 1.8f;
        private const float FallbackEyeHeight = 1.6f;

        private static bool _mantling;
        private static float _startedAt;
        private static Vector3 _from;
        private static Vector3 _edge;
        private static Vector3 _to;
        /// <summary>
        /// The item holder whose down counter was raised, kept so exactly one matching decrement
        /// follows.
        /// </summary>
        private static FirstPersonItemHolder _loweredOn;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind<bool>("Mantling", "Mantling Enabled", true,
                "Turns mantling on or off. On: jump at a ledge while holding forward and, if its top is no higher " +
                "than your eyes and there's room to stand on it, you're pulled up on top.");
            Seconds = config.Bind<float>("Mantling", "Mantle Duration (seconds)", .35f,
                "How long the pull-up takes.");
            Reach = config.Bind<float>("Mantling", "Ledge Reach (meters)", .8f,
                "How close the ledge's face must be in front of you.");
            EyeMargin = config.Bind<float>("Mantling", "Eye Level Margin (meters)", .1f,
                "How far above eye level a ledge top can still be grabbed. 0 = strictly at or below your eyes.");
        }

        internal static bool Active => _mantling;

        internal static void Reset()
        {
            _mantling = false;
            RaiseGun();
        }

        internal static void Tick(Player.PlayerAgent agent, Player.PlayerLocomotion loc)
        {
            if (_mantling)
            {
                Step(agent, loc);
                return;
            }

            if (!Enabled.Value || Seconds.Value <= 0f || GroundPound.Active || !Moves.InPlay ||
                !Moves.InAir(loc)) return;
            // Forward must be held at least halfway on the movement axis.
            if (InputMapper.GetAxis.Invoke(InputAction.MoveVertical, eFocusState.InLevel) < .5f) return;
            if (!FindLedge(agent, out Vector3 top, out Vector3 forward)) return;

            _mantling = true;
            _startedAt = Time.time;
            _from = agent.transform.position;
            // The first target is straight above the start, just over the ledge top, so the player
            // rises before moving forward.
            _edge = new Vector3(_from.x, top.y + .05f, _from.z);
            _to = top + (forward * .05f) + (Vector3.up * .05f);
            LowerGun(agent);
            // Stepping once right away moves the player in the same frame the mantle starts.
            Step(agent, loc);
        }

        private static void Step(Player.PlayerAgent agent, Player.PlayerLocomotion loc)
        {
            try
            {
                if (!agent.Alive || Seconds.Value <= 0f)
                {
                    Reset();
                    return;
                }

                float progress = Mathf.Clamp01((Time.time - _startedAt) / Seconds.Value);
                const float Part = .6f;
                // The first 60% of the duration is the rise and the rest is the move onto the top,
                // each eased with SmoothStep. With 0.35 s, the rise takes 0.21 s.
                Vector3 point = progress < Part
                    ? Vector3.Lerp(_from, _edge, Mathf.SmoothStep(0f, 1f, progress / Part))
                    : Vector3.Lerp(_edge, _to, Mathf.SmoothStep(0f, 1f, (progress - Part) / (1f - Part)));
                // Moving by a delta through the controller keeps its collision in play, unlike
                // setting the position directly.
                agent.PlayerCharacterController?.Move(point - agent.transform.position);
                loc.m_verticalVelocity = Vector3.zero;
                loc.m_horizontalVelocity = Vector3.zero;
                Moves.ResetFallStart(agent, loc);
                if (progress >= 1f) Reset();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves mantle failed: {ex.Message}");
                Reset();
            }
        }

        private static void LowerGun(Player.PlayerAgent agent)
        {
            FirstPersonItemHolder itemHolder = agent.FPItemHolder;
            // The guard stops a second mantle from raising the counter again before the gun has
            // been raised.
            if (itemHolder == null || _loweredOn != null) return;
            itemHolder.m_itemDownCounter++;
            _loweredOn = itemHolder;
        }

        private static void RaiseGun()
        {
            FirstPersonItemHolder itemHolder = _loweredOn;
            // The field is cleared first, so repeated Reset calls decrement at most once, and the
            // count never drops below zero.
            _loweredOn = null;
            if (itemHolder == null) return;
            try
            {
                if (!itemHolder.WasCollected)
                    itemHolder.m_itemDownCounter = Mathf.Max(0, itemHolder.m_itemDownCounter - 1);
            }
            catch (Exception)
            {
            }
        }

        private static bool FindLedge(Player.PlayerAgent agent, out Vector3 top, out Vector3 forward)
        {
            top = Vector3.zero;
            forward = Moves.FlatForward(agent);
            Vector3 position = agent.Position;

            // Implausible eye heights outside 0.5–3 m fall back to 1.6 m.
            float eyeHeight = agent.EyePosition.y - position.y;
            if (eyeHeight < .5f || eyeHeight > 3f) eyeHeight = FallbackEyeHeight;

            // The wall ray starts 0.6 m above the feet and reaches Reach forward. A mostly
            // horizontal normal is needed, so slopes and floors are rejected.
            if (!Physics.Raycast(position + (Vector3.up * .6f), forward, out RaycastHit wall, Reach.Value,
                    LayerManager.MASK_WORLD)) return false;
            if (Mathf.Abs(wall.normal.y) > .35f) return false;

            float maxTopHeight = eyeHeight + EyeMargin.Value;
            // The probe starts 0.3 m past the wall face, just above the highest allowed top, and
            // casts down to 0.55 m above the feet. With eye 1.6 and margin 0.1, it starts at 1.75
            // and the ray is 1.2 m long.
            Vector3 probe = position + (forward * (wall.distance + .3f)) + (Vector3.up * (maxTopHeight + .05f));
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit surface,
                    maxTopHeight + .05f - MinLedgeHeight + .05f, LayerManager.MASK_WORLD)) return false;
            // The top must be walkable, with a normal at least 0.7 up, and lie between 0.6 m and
            // the maximum height.
            if (surface.normal.y < .7f) return false;
            float topHeight = surface.point.y - position.y;
            if (topHeight < MinLedgeHeight || topHeight > maxTopHeight) return false;

            Vector3 landing = position + (forward * (wall.distance + OntoTop));
            landing.y = surface.point.y;
            // A standing capsule from 0.4 m to 1.45 m above the landing point must hit no world
            // geometry.
            if (Physics.CheckCapsule(landing + (Vector3.up * .4f), landing + (Vector3.up * (StandHeight - StandRadius)),
                    StandRadius, LayerManager.MASK_WORLD)) return false;

            // The space above the head must stay clear for the rise, up to 0.2 m beyond the ledge
            // height.
            if (Physics.Raycast(position + (Vector3.up * (eyeHeight - .1f)), Vector3.up, topHeight + .2f,
                    LayerManager.MASK_WORLD)) return false;

            top = landing;
            return true;
        }
    }
}
