/*
 * Tests the CrashTestDummies core rules without the game. They cover choosing a dummy enemy from a
 * candidate pool with an optional name filter, picking spawn points inside a distance band with
 * minimum spacing, and a gate that lets one spawn begin until reset.
 */
using System.Numerics;
using GTFO.CrashTestDummies.Core;
using Xunit;

namespace Tests.Rules;

public class CrashTestDummiesCoreTests
{
    /// <summary>
    /// The pool holds entries 4 to 7 with health of 1, 0 and −5, yet Select picks Striker at 20, so
    /// all of them are passed over. Entry 8 has a null name to test filtering.
    /// </summary>
    static readonly EnemyCandidate[] Pool =
    [
        new(1, "Big", true, true, 100f),
        new(2, "Striker", true, true, 20f),
        new(3, "Shooter", true, true, 20f),
        new(4, "Tiny", false, true, 1f),
        new(5, "Ghost", true, false, 1f),
        new(6, "Zero", true, true, 0f),
        new(7, "Neg", true, true, -5f),
        new(8, null!, true, true, 50f),
    ];

    [Theory]
    [InlineData(null, 2u, false)]   // lowest health, earliest on tie, unspawnables skipped
    [InlineData("  ", 2u, false)]   // blank filter = no filter
    [InlineData("SHOOT", 3u, false)] // case-insensitive, null name tolerated
    [InlineData("tiny", 2u, true)]  // matches only an unspawnable: fallback + flag
    public void Select(string? filter, uint id, bool unmatched)
    {
        var s = DummySelector.Select(Pool, filter);
        Assert.Equal(id, s.Chosen?.Id);
        Assert.Equal(unmatched, s.FilterUnmatched);
    }

    [Fact]
    public void SelectNothingSpawnable()
        => Assert.Equal(new DummySelection(null, true), DummySelector.Select([Pool[3]], "x"));

    [Theory]
    [InlineData(9.99f, false)]
    [InlineData(10f, true)]
    [InlineData(40f, true)]
    [InlineData(40.01f, false)]
    public void PickBandInclusive(float d, bool accepted)
    {
        // A single candidate sits on the y axis at distance d from the origin. The band is 10 to
        // 40 with both ends accepted, spacing is 0 and at most 1 point is taken.
        var r = SpawnPicker.Pick([new Vector3(0, d, 0)], Vector3.Zero, 10f, 40f, 0f, 1);
        Assert.Equal(accepted, r.Count == 1);
    }

    [Fact]
    public void PickSpacingAgainstAcceptedOnly()
    {
        // 1 is too close to 0; 2 is exactly the spacing from 0 and close only to rejected 1; count stops at 2.
        Vector3[] c = [new(20, 0, 0), new(21, 0, 0), new(22, 0, 0), new(30, 0, 0)];
        Assert.Equal([0, 2], SpawnPicker.Pick(c, Vector3.Zero, 10f, 40f, 2f, 2));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void GateRefusalLeavesUnconsumed(bool modEnabled, bool isHost)
    {
        // A refused TryBegin (mod off, or not the host) does not use up the gate. The first
        // allowed call takes it, later calls fail until Reset.
        var g = new SpawnGate();
        Assert.False(g.TryBegin(modEnabled, isHost));
        Assert.True(g.TryBegin(true, true));
        Assert.False(g.TryBegin(true, true));
        g.Reset();
        Assert.True(g.TryBegin(true, true));
    }
}
