namespace GTFO.EZ.Core;

/// <summary>
/// Rebalances the three artifact weights, optionally averaging them first and then scaling each by
/// its own multiplier.
/// </summary>
public static class ArtifactOdds
{
    /// <summary>
    /// With 'even', the three base artifact weights are averaged first; then
    /// each is scaled by its multiplier. Results stay as floats.
    /// </summary>
    public static (float Muted, float Bold, float Aggressive) Rebalance(float muted, float bold, float aggressive,
        bool even, float mutedMultiplier, float boldMultiplier, float aggressiveMultiplier)
    {
        if (even)
        {
            // Averaging keeps the total weight: 3, 6 and 9 become 6, 6 and 6 before the
            // multipliers apply.
            var avg = (muted + bold + aggressive) / 3f;
            aggressive = avg;
            bold = avg;
            muted = avg;
        }

        // The multipliers act after averaging. With even set, only unequal multipliers make the
        // weights differ.
        return (muted * mutedMultiplier, bold * boldMultiplier, aggressive * aggressiveMultiplier);
    }
}
