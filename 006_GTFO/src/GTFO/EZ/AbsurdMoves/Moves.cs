using System;
using BepInEx.Logging;
using HarmonyLib;
using Logger = BepInEx.Logging.Logger;
using UnityEngine;
using Player;

namespace GTFO.EZ.AbsurdMoves
{
    [HarmonyPatch(typeof(Player.PlayerLocomotion), "Update")]
    internal static class Moves
    {
        private const float StaleAfter = .5f;
        private static nint _lastLoc;
        /// <summary>
        /// Starts at -10 so the first tick is always far older than StaleAfter.
        /// </summary>
        private static float _lastTick = -10f;

        internal static bool InPlay => FocusStateManager.CurrentState == eFocusState.InLevel;

        internal static bool InAir(Player.PlayerLocomotion loc)
        {
            PlayerLocomotion.PLOC_State state = loc.m_currentStateEnum;
            return state == PlayerLocomotion.PLOC_State.Jump || state == PlayerLocomotion.PLOC_State.Fall;
        }

        internal static Vector3 FlatForward(Player.PlayerAgent agent)
        {
            Vector3 forward = agent.FPSCamera != null ? agent.FPSCamera.FlatForward : agent.transform.forward;
            forward.y = 0f;
            // When looking straight up or down the flat forward is near zero, so world forward is
            // used to keep the result a unit vector.
            return forward.sqrMagnitude > .0001f ? forward.normalized : Vector3.forward;
        }

        internal static void ResetFallStart(Player.PlayerAgent agent, Player.PlayerLocomotion loc)
        {
            // Only the game's fall state tracks where a fall began, so in any other state nothing
            // changes.
            PLOC_Fall fall = loc.CurrentState?.TryCast<PLOC_Fall>();
            if (fall != null) fall.m_startPos = agent.Position;
        }

        internal static void AllowAirSpeed(Player.PlayerLocomotion loc, float speed)
        {
            PLOC_Fall fall = loc.CurrentState?.TryCast<PLOC_Fall>();
            if (fall != null && fall.m_maxHorizontalVelocity < speed) fall.m_maxHorizontalVelocity = speed;
        }

        internal static void JumpSway(Player.PlayerAgent agent)
        {
            agent.FPItemHolder?.PlayJumpAnimation();
        }

        /// <summary>
        /// The order matters: GroundPound.Reset needs loc to restore the game's fall-damage flag,
        /// and the others clear this mod's own state.
        /// </summary>
        private static void ResetAll(Player.PlayerLocomotion loc)
        {
            GroundPound.Reset(loc);
            Mantle.Reset();
            AirMoves.Reset();
            Slide.Reset();
            HighJump.Reset();
        }
    }
}
