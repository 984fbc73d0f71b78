/*
 * Checks the drop-skipping plugin by calling the game's ElevatorRide statics directly and reading
 * back globals, ride delay fields and the captured log. The tests cover several cases. The
 * pre-release animation is skipped. Ride delays are cut while Global.FastElevator is forced on for
 * the ride and reset when it stops. A missing current ride only warns. Phase timings are logged
 * only during a real drop. A fresh plugin copy whose target member is hidden patches nothing. Each
 * ride test ends with StopElevatorRide so the globals are reset for the next test.
 */
using System.Reflection;
using System.Runtime.Loader;
using Globals;
using HarmonyLib;
using Xunit;

namespace Tests.Host;

[Collection("Host")]
public class SkipDropTests(HostFixture host)
{
    [Fact]
    public void OpeningAnimationIsSkipped()
    {
        ElevatorRide.StartPreReleaseSequence();
        Assert.False(ElevatorRide.PreReleasePlaying);
        ElevatorRide.StopElevatorRide();
    }

    [Fact]
    public void RideIsShortenedThenFastElevatorPutBack()
    {
        // FastElevator is cleared first, so the true seen after StartElevatorRide can only come
        // from the plugin. The false after the stop then shows the plugin reset it.
        Global.FastElevator = false;
        ElevatorRide.StartPreReleaseSequence();
        ElevatorRide.StartElevatorRide();
        var ride = ElevatorRide.Current!;
        Assert.True(Global.FastElevator);
        Assert.Equal(0f, ElevatorRide.MinTimeLooping);
        // The tuple compares all three delay fields in one assert: start and engine-start delays
        // of 0, and an end duration of 0.1.
        Assert.Equal((0f, 0f, 0.1f), (ride.m_startDelay, ride.m_engineStartDelay, ride.m_endDur));
        ElevatorRide.StopElevatorRide();
        Assert.False(Global.FastElevator);
    }

    [Fact]
    public void NoCurrentRideWarnsAndCutsOnlyTheGlobals()
    {
        var mark = host.Log.Mark();
        ElevatorRide.StartElevatorRide(); // no pre-release sequence: no current ride when the prefix runs
        var ride = ElevatorRide.Current!;
        Assert.Contains(host.Log.Since(mark), l => l.Contains("ElevatorRide.Current is null - ride delays not cut."));
        Assert.True(Global.FastElevator);
        // The ride is created only after the prefix has run, so its start delay keeps the value 8
        // while the global flag is still switched.
        Assert.Equal(8f, ride.m_startDelay);
        ElevatorRide.StopElevatorRide();
    }

    [Fact]
    public void DropPhasesAreLoggedOnlyDuringADrop()
    {
        var mark = host.Log.Mark();
        host.Game.Run("drop");
        var lines = host.Log.Since(mark);
        foreach (var phase in new[] { "Released", "CommandPromptBeforeStart", "CommandPromptStart" })
            Assert.Contains(lines, l => l.StartsWith("[Info   :GTFO.SkipDrop] Drop phase " + phase + ": ") && l.EndsWith("s"));
        Assert.Contains(lines, l => l.StartsWith("[Info   :GTFO.SkipDrop] Drop took ") && l.EndsWith("s."));

        mark = host.Log.Mark();
        // Walking a ride through Released and InLevel without the "drop" command must log no phase
        // lines. Phase logging is therefore tied to a drop and not to the state changes alone.
        ElevatorRide.StartPreReleaseSequence();
        ElevatorRide.Current!.ChangeState(ElevatorRideState.Released);
        ElevatorRide.Current!.ChangeState(ElevatorRideState.InLevel);
        ElevatorRide.StopElevatorRide();
        Assert.DoesNotContain(host.Log.Since(mark), l => l.Contains("Drop phase"));
        host.Game.Run("leave");
    }

    /// <summary>A game update that renamed a member: a fresh copy of the plugin finds it missing, logs it and patches nothing.</summary>
    [Fact]
    public void MissingMemberPatchesNothing()
    {
        // The postfix count on this method is taken before the copy loads and compared afterwards.
        var target = AccessTools.Method(typeof(ElevatorRide), nameof(ElevatorRide.StartPreReleaseSequence));
        var before = Harmony.GetPatchInfo(target)!.Postfixes.Count;
        var hide = new Harmony("tests.hide-member");
        // Postfixes AccessTools.Property(Type, string) itself, so any lookup of MinTimeLooping
        // through that overload returns null, as if the property were renamed.
        hide.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Property), new[] { typeof(Type), typeof(string) }),
            postfix: new HarmonyMethod(typeof(SkipDropTests), nameof(HideMinTimeLooping)));
        // The chainloader entry under the plugin GUID is saved because loading a second copy
        // replaces it; the finally block puts it back.
        var chainloader = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins;
        var loadedInfo = chainloader["WelraDor.GTFO.SkipDrop"];
        try
        {
            // A separate AssemblyLoadContext loads a second copy of the same assembly file, so its
            // types are distinct from the copy already running.
            var copy = new AssemblyLoadContext("skipdrop-copy").LoadFromAssemblyPath(typeof(GTFO.SkipDrop.Plugin).Assembly.Location);
            var mark = host.Log.Mark();
            global::Host.PluginLoader.LoadAll(host.Root, new[] { copy.GetType("GTFO.SkipDrop.Plugin")! });
            var lines = host.Log.Since(mark);
            Assert.Contains("[Error  :GTFO.SkipDrop] Elevator members not found - game update? Drop will not be skipped.", lines);
            // No "loaded." line means the copy stopped before finishing its load.
            Assert.DoesNotContain(lines, l => l.Contains("loaded."));
            Assert.Equal(before, Harmony.GetPatchInfo(target)!.Postfixes.Count);
        }
        finally
        {
            // Only patches under this test's Harmony id are removed; the plugin's own patches
            // stay.
            hide.UnpatchAll("tests.hide-member");
            chainloader["WelraDor.GTFO.SkipDrop"] = loadedInfo;
        }
    }

    /// <summary>
    /// As a Harmony postfix, `name` binds to the original's argument of that name and `__result` by
    /// ref replaces its return value. Only MinTimeLooping lookups are nulled.
    /// </summary>
    private static void HideMinTimeLooping(string name, ref PropertyInfo? __result)
    {
        if (name == "MinTimeLooping") __result = null;
    }
}
