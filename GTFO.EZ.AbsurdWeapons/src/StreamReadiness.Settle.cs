using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    internal static partial class StreamReadiness
    {
        /// <summary>
        /// True once the wielded item has been in hand SettleSeconds. The first driver to ask in a
        /// frame notes a change of item; the others that frame read the same answer.
        /// </summary>
        internal static bool IsSettled(PlayerAgent player)
        {
            var item = player.Inventory?.WieldedItem;
            IntPtr pointer = item != null ? item.Pointer : IntPtr.Zero;
            if (lastAskedFrame != Time.frameCount)
            {
                lastAskedFrame = Time.frameCount;
                if (pointer != wieldedItem)
                {
                    wieldedItem = pointer;
                    wieldedSince = Time.time;
                }
            }
            return pointer != IntPtr.Zero && Time.time - wieldedSince >= SettleSeconds;
        }
    }
}
