/*
 * Runs after the game's locomotion Update and ticks every move in a fixed order for the local
 * human player only, skipping bots and remote players. It also holds the helpers the moves share:
 * air-state tests, flat facing, fall-start reset, air speed cap and jump sway. Ground pound ticks
 * before mantle, so a pound started this frame is already seen by Mantle.Tick through
 * GroundPound.Active.
 */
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
        /// <summary>The mod's name in its log lines.</summary>
        internal const string ModTag = Plugin.NAME;

        /// <summary>
        /// A gap longer than this between ticks counts as a break, such as a pause or load, and
        /// resets everything.
        /// </summary>
        private const float StaleAfter = .5f;
        /// <summary>
        /// Pointer of the last locomotion seen; a different one means a new player object.
        /// </summary>
        private static nint _lastLoc;
        /// <summary>
        /// Starts far in the past, so the very first tick is treated as stale.
        /// </summary>
        private static float _lastTick = -10f;

        /// <summary>
        /// The per-frame driver, for the local human player's locomotion only. A new locomotion (a new level) or a
        /// stale tick resets every move and switches the moves off; then the hotkey, then each move while on.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Player.PlayerLocomotion __instance)
        {
            Player.PlayerAgent agent = __instance.m_owner;
            if (!__instance.LocallyOwned || agent == null || agent.Owner == null || agent.Owner.IsBot) return;

            if (__instance.Pointer != _lastLoc || Time.time - _lastTick > StaleAfter)
            {
                ResetAll(__instance);
                MovesToggle.ResetForLevel();
            }
            _lastLoc = __instance.Pointer;
            _lastTick = Time.time;

            MovesToggle.Tick(__instance);
            if (!MovesToggle.Active) return;
            GroundPound.Tick(agent, __instance);
            Mantle.Tick(agent, __instance);
            AirMoves.Tick(agent, __instance);
            Slide.Tick(agent, __instance);
            HighJump.Tick(agent, __instance);
        }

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
            // Looking straight up or down leaves no flat direction, so world forward is used
            // instead.
            return forward.sqrMagnitude > .0001f ? forward.normalized : Vector3.forward;
        }

        internal static void ResetFallStart(Player.PlayerAgent agent, Player.PlayerLocomotion loc)
        {
            // Acts only when the current state is the fall state; otherwise it does nothing.
            PLOC_Fall fall = loc.CurrentState?.TryCast<PLOC_Fall>();
            if (fall != null) fall.m_startPos = agent.Position;
        }

        internal static void AllowAirSpeed(Player.PlayerLocomotion loc, float speed)
        {
            PLOC_Fall fall = loc.CurrentState?.TryCast<PLOC_Fall>();
            // Only raises the fall state's horizontal speed cap and never lowers it.
            if (fall != null && fall.m_maxHorizontalVelocity < speed) fall.m_maxHorizontalVelocity = speed;
        }

        internal static void JumpSway(Player.PlayerAgent agent)
        {
            agent.FPItemHolder?.PlayJumpAnimation();
        }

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
