namespace GTFO.EZ.AbsurdItems;

/// <summary>True when this damage component is this machine's own local player, not a team-mate the patched code also runs for.</summary>
internal static class LocalPlayerDamage
{
    internal static bool IsMine(Dam_PlayerDamageLocal damage)
    {
        var owner = damage.Owner;
        // Bots are excluded, so a host's bot team-mates do not count as the local player.
        return owner != null && owner.Owner != null && !owner.Owner.IsBot;
    }
}
