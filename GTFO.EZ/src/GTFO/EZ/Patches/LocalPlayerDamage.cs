using Agents;
using Player;

namespace GTFO.EZ.Patches
{
    internal static class LocalPlayerDamage
    {
        /// <summary>Matches the vanilla non-bot player path instead of treating a missing owner as local.</summary>
        internal static bool IsMine(Dam_PlayerDamageLocal damage)
        {
            PlayerAgent owner = ((Dam_PlayerDamageBase)damage).Owner;
            // Damage with no owner, an owner without an Owner, or a bot owner never counts as the
            // local player's.
            return owner != null && owner.Owner != null && !owner.Owner.IsBot;
        }
    }
}
