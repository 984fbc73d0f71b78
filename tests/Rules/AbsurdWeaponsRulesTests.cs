/*
 * Pure rule tests for the AbsurdWeapons helpers, run without the game: index cycling with
 * wrap-around, area damage falloff, slam damage from unspent metres, and gear JSON rewriting.
 */
using GTFO.EZ.AbsurdWeapons;
using Xunit;

namespace Tests;

public class AbsurdWeaponsRulesTests
{
    /// <summary>
    /// Worked case: index 2 stepped by +1 in 3 items gives 3, which wraps to 0. An index of -1
    /// means not in the list: +1 lands on 0 and -1 lands on 2.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 3, 1)]
    [InlineData(2, 1, 3, 0)]   // wraps forwards
    [InlineData(0, -1, 3, 2)]  // wraps backwards
    [InlineData(-1, 1, 3, 0)]  // not in the list: starts at the end stepped towards
    [InlineData(-1, -1, 3, 2)]
    public void CycleIndexWraps(int current, int step, int count, int expected)
        => Assert.Equal(expected, Formulas.CycleIndex(current, step, count));

    /// <summary>
    /// Falloff runs from 1 at the centre to the edge share at the radius. Halfway (5 of 10) gives 1
    /// − 0.5 × (1 − 0.25) = 0.625. Results are compared to 4 decimal places.
    /// </summary>
    [Theory]
    [InlineData(0f, 10f, 0.25f, 1f)]
    [InlineData(5f, 10f, 0.25f, 0.625f)]
    [InlineData(20f, 10f, 0.25f, 0.25f)] // beyond the rim: the edge share
    [InlineData(3f, 0f, 0.25f, 1f)]      // no radius: full damage
    public void AreaFalloffRunsFromCentreToEdge(float distance, float radius, float edge, float expected)
        => Assert.Equal(expected, Formulas.AreaFalloff(distance, radius, edge), 4);

    /// <summary>
    /// Worked case: 12 unspent metres minus 4 free leaves 8, and 8 × 5 = 40. At or below the free
    /// amount, or at 0 per metre, the damage is 0.
    /// </summary>
    [Theory]
    [InlineData(12f, 5f, 4f, 40f)]
    [InlineData(4f, 5f, 4f, 0f)]  // only the free metres spent
    [InlineData(12f, 0f, 4f, 0f)] // switched off
    public void SlamDamagePaysForUnspentMetresBeyondTheFreeOnes(float unspent, float perMeter, float free, float expected)
        => Assert.Equal(expected, Formulas.SlamDamage(unspent, perMeter, free));

    [Fact]
    public void GearJsonRewriteChangesOnlyTheMatchingCategoryAndTheNames()
    {
        const string json = "{\"Name\":\"Old\",\"Comps\":{\"a\":{\"c\":2,\"v\":12},\"b\":{\"c\":3,\"v\":1}},\"publicName\":{\"data\":\"Old\"}}";
        Assert.Null(GearJson.Rewrite(json, 1, 1101, "New")); // 1 must not match 12
        // The new name holds quotes and a literal "$1". Both must come out JSON-escaped in Name
        // and publicName, with "$1" kept as written.
        var rewritten = GearJson.Rewrite(json, 12, 1101, "A \"$1\" gun")!;
        Assert.Equal(1101u, GearJson.CategoryId(rewritten));
        // Component "b" (c 3) still holds v 1, so only the matched component's value was replaced.
        Assert.Equal(1u, GearJson.Component(rewritten, 3));
        Assert.Contains("\"Name\":\"A \\\"$1\\\" gun\"", rewritten);
        Assert.Contains("\"publicName\":{\"data\":\"A \\\"$1\\\" gun\"}", rewritten);
    }
}
