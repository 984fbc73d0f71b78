using System;
using System.Collections.Generic;

namespace GTFO.EZ.Core;

/// <summary>
/// Pure balance math with no engine/HarmonyX dependency, so it can be unit-tested.
/// </summary>
public static class BalanceMath
{
    /// <summary>
    /// Applies a multiplier to an integer stat, rounding up (e.g. clip size, fire mode count).
    /// The product is rounded to 4 decimal places first (see <see cref="Product"/>), so float
    /// representation error cannot push a whole-number result up by a spurious extra step.
    /// </summary>
    public static int ScaleIntUp(int value, float multiplier)
    {
        // Rounding the product first keeps float error from adding a step: 30 * 1.1f is 33.0000007
        // in double, which rounds to 33.0 and stays 33 rather than ceiling to 34. A true fraction
        // still rounds up, e.g. 7 * 1.5 gives 11. The product must stay within int range for the
        // cast to give a meaningful value.
        return (int)Math.Ceiling(Product(value, multiplier));
    }

    /// <summary>
    /// Applies a multiplier to an integer stat, rounding down (e.g. per-step modifier values).
    /// Uses the same rounded product as <see cref="ScaleIntUp"/>.
    /// </summary>
    public static int ScaleIntDown(int value, float multiplier)
    {
        // Example: 7 * 0.5 gives 3.5, which floors to 3.
        return (int)Math.Floor(Product(value, multiplier));
    }

    /// <summary>
    /// Product of an int and a float, rounded to 4 decimal places. This removes float
    /// representation error (e.g. 50 * 1.1f evaluates to 55.0000012, which would otherwise
    /// round up to 56) while staying far finer than any real step of an integer stat.
    /// </summary>
    private static double Product(int value, float multiplier)
    {
        // The multiply happens in double, so only the float multiplier's own representation error
        // remains. A genuine fraction smaller than 0.00005 is also erased by this rounding.
        return Math.Round(value * (double)multiplier, 4);
    }

    /// <summary>
    /// Returns the multiplier stored under <paramref name="key"/>, or 1.0 (no change) if the key
    /// is absent.
    /// </summary>
    public static float LookupMultiplierOrDefault(IReadOnlyDictionary<string, float> table, string key)
    {
        // A missing key yields 1, so an absent entry leaves the stat unchanged.
        return table.TryGetValue(key, out var value) ? value : 1f;
    }

    /// <summary>
    /// A weapon's core-stat multiplier: total = the weapon's type-level multiplier (applies to
    /// every weapon of that shared archetype, e.g. all SMG_PDW weapons) composed with its own
    /// individual multiplier (applies to just this one weapon).
    /// </summary>
    public static float ComposeWeaponMultiplier(
        IReadOnlyDictionary<string, float> typeTable, string typeKey,
        IReadOnlyDictionary<string, float> individualTable, string individualKey)
    {
        // Example: type 1.5 and individual 2.0 give 3.0. A missing entry counts as 1, so either
        // level alone applies, and neither gives 1.
        return LookupMultiplierOrDefault(typeTable, typeKey)
             * LookupMultiplierOrDefault(individualTable, individualKey);
    }
}
