using System;
using BepInEx.Configuration;
using AGearCategoryDataBlock = GameData.GearCategoryDataBlock;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Shared by the hold-fire drivers: firing is refused while the wielded
// item is being put away or holstered, and while the player is
// running unless the fire-while-running setting allows it.
internal static class StreamReadiness
{
    const float SettleSeconds = 0.3f;

    static nint wieldedItem;
    static float wieldedSince;
    static int lastAskedFrame = -1;
    static ConfigEntry<bool> fireWhileRunning;
    static bool lookedUp;

    internal static bool Blocked(PlayerAgent player)
    {
        var holder = player.FPItemHolder;

        if (holder != null)
        {
            // A nonzero down counter means the item is already on its way down, so firing is
            // refused even before the state switch reaches Unwield.
            if (holder.m_itemDownCounter > 0)
                return true;

            switch (holder.m_currentState)
            {
                case FPItemStateName.Unwield:
                case FPItemStateName.Unwielded:
                    return true;
            }
        }

        // A missing setting counts as not allowed, so running then always blocks firing.
        return player.Locomotion != null && player.Locomotion.IsRunning && FireWhileRunning()?.Value != true;
    }

    // Looked up once, at first use rather than at plugin load.
    static ConfigEntry<bool> FireWhileRunning()
    {
        if (lookedUp)
            return fireWhileRunning;

        // Set before the lookup, so a failed lookup is not retried each frame and the null result
        // stays cached.
        lookedUp = true;
        SharedOwner.TryGetSetting("WelraDor.GTFO.EZ.AbsurdMoves", "Fire On The Move", "Fire While Running Enabled", out fireWhileRunning);
        return fireWhileRunning;
    }
}
