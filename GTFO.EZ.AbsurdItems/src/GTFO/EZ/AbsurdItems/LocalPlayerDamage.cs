/*
 * Reports whether player damage belongs to a present, non-bot player.
 */
using Player;

namespace GTFO.EZ.AbsurdItems;

internal static class LocalPlayerDamage
{
    internal static bool IsMine(Dam_PlayerDamageLocal damage)
    {
        PlayerAgent owner = damage.Owner;
        return owner != null && owner.Owner != null && !owner.Owner.IsBot;
    }
}
