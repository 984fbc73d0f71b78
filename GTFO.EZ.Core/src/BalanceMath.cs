using System.Collections.Generic;

namespace GTFO.EZ.Core;

public static class BalanceMath
{
    /// <summary>
    /// Rounds up after the 4-place round. 10 * 1.1f comes out as 11.0000002 in double, which rounds
    /// to 11, so the ceiling is 11 and not 12.
    /// </summary>
    public static int ScaleIntUp(int value, float multiplier)
        => ToInt(System.Math.Ceiling(Product(value, multiplier)));

    /// <summary>
    /// Rounds down after the 4-place round. 10 * 0.7f comes out as 6.99999988, which rounds to 7,
    /// so the floor is 7 and not 6.
    /// </summary>
    public static int ScaleIntDown(int value, float multiplier)
        => ToInt(System.Math.Floor(Product(value, multiplier)));

    /// <summary>
    /// Saturates instead of wrapping. int.MaxValue * 2f gives int.MaxValue, not a negative number.
    /// </summary>
    private static int ToInt(double value)
        => value >= int.MaxValue
            ? int.MaxValue
            : value <= int.MinValue ? int.MinValue : (int)value;

    /// <summary>
    /// Computes value * multiplier with pinned round-then-cast semantics:
    /// round to 4 decimal places first so float noise like 159 * 1.1 = a hair
    /// under 175 resolves before the ceiling/floor step.
    /// Double precision so large int * small float stays exact.
    /// </summary>
    private static double Product(int value, float multiplier)
        => System.Math.Round(value * (double)multiplier, 4);

    /// <summary>
    /// A missing key yields 1, which leaves the stat unchanged.
    /// </summary>
    public static float LookupMultiplierOrDefault(IReadOnlyDictionary<string, float> table, string key)
        => table.TryGetValue(key, out var multiplier) ? multiplier : 1f;

    /// <summary>
    /// Composes two multiplier tables for one weapon. A type row and an
    /// individual row both targeting the same stat multiply together.
    /// </summary>
    public static float ComposeWeaponMultiplier(
        IReadOnlyDictionary<string, float> typeTable,
        string typeKey,
        IReadOnlyDictionary<string, float> individualTable,
        string individualKey)
        => LookupMultiplierOrDefault(typeTable, typeKey)
            * LookupMultiplierOrDefault(individualTable, individualKey);
}
