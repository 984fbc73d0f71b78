using System.Numerics;
using GTFO.EZ.AbsurdItems;
using Xunit;

namespace Tests.Rules;

public class AbsurdItemsRulesTests
{
    [Theory]
    [InlineData(1.2f, 0.2f, false)] // landed early: never before 1.3 s
    [InlineData(1.3f, 0.2f, true)]
    [InlineData(1.4f, 1.0f, false)] // half a second after the first ground bounce
    [InlineData(1.5f, 1.0f, true)]
    [InlineData(5.9f, -1f, false)] // never landed: 6 s
    [InlineData(6.0f, -1f, true)]
    public void FragFuse(float age, float groundBounceAge, bool done) => Assert.Equal(done, HaloGrenades.FragFuseDone(age, groundBounceAge));

    [Theory]
    [InlineData(5f, -1f, false)] // unstuck: never
    [InlineData(1.2f, 0.2f, false)] // stuck early: not before 1.3 s after the throw
    [InlineData(1.3f, 0.2f, true)]
    [InlineData(1.7f, 0.9f, false)] // the stuck fuse
    [InlineData(1.8f, 0.9f, true)]
    public void PlasmaFuse(float age, float restAge, bool done) => Assert.Equal(done, HaloGrenades.PlasmaFuseDone(age, restAge, 0.9f, 1.3f));

    [Fact]
    public void FlightAndBounce()
    {
        var (p, v) = HaloGrenades.Step(Vector3.Zero, new Vector3(0, 0, 15), HaloGrenades.Gravity, 0.5f);
        Assert.Equal(new Vector3(0, -9.81f * 0.5f, 15), v);
        Assert.Equal(new Vector3(0, -9.81f * 0.25f, 7.5f), p);
        Assert.Equal(new Vector3(7f, 4f, 0f), HaloGrenades.Bounce(new Vector3(10, -10, 0), Vector3.UnitY));
        Assert.Equal(new Vector3(1, 1, 0), HaloGrenades.Bounce(new Vector3(1, 1, 0), Vector3.UnitY)); // leaving the surface
        Assert.Equal(15f, HaloGrenades.LaunchVelocity(new Vector3(0, 3, 4)).Length(), 4);
        Assert.True(HaloGrenades.IsGround(1f) && !HaloGrenades.IsGround(0f));
    }

    [Fact]
    public void PickupCountIsTheSameForASeedAndSpansTheRange()
    {
        var counts = Enumerable.Range(0, 200).Select(seed => Formulas.GrenadePickupCount(seed, 2, 5)).ToList();
        Assert.Equal(counts, Enumerable.Range(0, 200).Select(seed => Formulas.GrenadePickupCount(seed, 2, 5)));
        Assert.Equal(new[] { 2, 3, 4, 5 }, counts.Distinct().Order());
        Assert.Equal(4, Formulas.GrenadePickupCount(123, 4, 2)); // a max below the min counts as the min
    }
}
