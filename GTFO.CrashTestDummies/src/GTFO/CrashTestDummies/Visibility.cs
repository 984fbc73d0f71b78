using Player;
using UnityEngine;

namespace GTFO.CrashTestDummies;

/// <summary>
///     The player-visibility test: a spot is only eligible when <b>no</b> alive player has line of sight to it.
/// </summary>
internal static class Visibility
{
    /// <summary>
    ///     True when no alive player both faces the point within the view half-angle AND holds direct line of sight
    ///     (a ray from their eye to the point).
    /// </summary>
    public static bool IsHiddenFromAllPlayers(Vector3 point, float viewHalfAngleDegrees)
    {
        var players = PlayerManager.PlayerAgentsInLevel;
        if (players == null)
        {
            // With no player list nothing can see the point, so every spot counts as hidden.
            return true;
        }

        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player == null || !player.Alive)
            {
                // Dead players do not block spawns, even if their camera faces the spot.
                continue;
            }

            var camera = player.FPSCamera;
            if (camera == null)
            {
                continue;
            }

            var eye = player.EyePosition;
            var toPoint = point - eye;

            // Gate 1 - view cone: within the half-angle around the camera's forward direction.
            if (Vector3.Angle(camera.transform.forward, toPoint) > viewHalfAngleDegrees)
            {
                // Outside the cone this player cannot see the point; the other players are still
                // checked.
                continue;
            }

            // Gate 2 - line of sight: nothing blocks the ray from the eye to the point.
            if (!Physics.Linecast(eye, point))
            {
                return false;
            }
        }

        return true;
    }
}
