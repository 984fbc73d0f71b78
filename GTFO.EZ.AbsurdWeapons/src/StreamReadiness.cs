using System;
using BepInEx.Configuration;
using Player;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// Keeps the lasers off while the weapon slot is swapping. A swap puts a new weapon on
    /// its way without our model patches getting a say first, and a second ray started that
    /// moment bounces off the weapon that's leaving. A short settle beats reaching that setup
    /// with a gun.
    /// </summary>
    internal static partial class StreamReadiness
    {
        // What the casting weapon has to stay in hand before its beam co-operates.
        private const float SettleSeconds = 0.3f;

        private static IntPtr wieldedItem;
        private static float wieldedSince;
        private static ConfigEntry<bool> fireWhileRunning;
        private static bool lookedUp;
        private static int lastAskedFrame = -1;

        /// <summary>
        /// Nobody draws from a weapon that isn't standing, and nobody fires on the run unless
        /// firing while running is switched on.
        /// </summary>
        internal static bool Blocked(PlayerAgent player)
        {
            FirstPersonItemHolder holder = player.FPItemHolder;
            if (holder != null)
            {
                // Any count above zero blocks, whatever state the holder reports.
                if (holder.m_itemDownCounter > 0)
                {
                    return true;
                }
                FPItemStateName state = holder.m_currentState;
                if (state == FPItemStateName.PutAway || state == FPItemStateName.PutDown)
                {
                    return true;
                }
            }
            // A setting that wasn't found reads as off, so running then always blocks the beam.
            return player.Locomotion != null
                && player.Locomotion.IsRunning
                && !(FireWhileRunning()?.Value ?? false);
        }

        private static ConfigEntry<bool> FireWhileRunning()
        {
            if (lookedUp)
            {
                return fireWhileRunning;
            }
            // Set before the lookup so it runs at most once: a setting missing now isn't looked
            // for again.
            lookedUp = true;
            // The returned flag is dropped; the out value alone decides.
            _ = WelraDor.GTFO.Shared.SharedOwner.TryGetSetting(
                "WelraDor.GTFO.EZ.AbsurdMoves", "Fire On The Move", "Fire While Running Enabled", out fireWhileRunning);
            return fireWhileRunning;
        }
    }
}
