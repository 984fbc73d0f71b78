/*
 * Host-side tests for the dummy-spawning plugin. The constructor sets a known config: 10
 * Striker_Hibernate dummies, a cap of 300, and ambient spawning and cleanup off. Each test adjusts
 * that config, drops into a level and waits past the spawn delay before counting. Drop records
 * enemies that appear during the drop as the level's own, and Enemies leaves them out, so counts
 * cover only what the plugin spawned. Log lines read since a mark show which branch the plugin
 * took, and Dispose restores the local player as master and leaves the level.
 */
using System.Reflection;
using Enemies;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace Tests.Host;

[Collection("Host")]
public class CrashTestDummiesTests : IDisposable
{
    /// <summary>
    /// The plugin GUID that host.Set uses to find this plugin's config.
    /// </summary>
    private const string Guid = "WelraDor.GTFO.CrashTestDummies";
    private readonly HostFixture host;

    /// <summary>
    /// xUnit builds a new instance for every test, so these keys are reset before each one. Dispose
    /// does not restore them.
    /// </summary>
    public CrashTestDummiesTests(HostFixture host)
    {
        this.host = host;
        Set("Spawning", "SpawnCount", 10);
        Set("Spawning", "EnemyNameFilter", "Striker_Hibernate");
        Set("General", "MaxTotalEnemies", 300);
        Set("Ambient", "AmbientSpawnEnabled", false);
        Set("Cleanup", "CleanupEnabled", false);
    }

    public void Dispose()
    {
        SNet.Master = SNet.LocalPlayer;
        host.Game.Run("leave");
    }

    private void Set<T>(string section, string key, T value) => host.Set(Guid, section, key, value);
    /// <summary>
    /// Enemies the level itself placed. It grows with every Drop within one test and starts empty
    /// in the next.
    /// </summary>
    private readonly HashSet<EnemyAgent> levelOwn = new();
    private List<EnemyAgent> Enemies() => EnemyAgent.All.Where(e => !levelOwn.Contains(e)).ToList();

    /// <summary>The drop; the enemies the level itself holds are left out of the counts.</summary>
    private void Drop()
    {
        var before = EnemyAgent.All.ToList();
        host.Game.Run("drop");
        // Whatever appeared during the drop, before the spawn delay ran out, belongs to the level,
        // not to the plugin.
        levelOwn.UnionWith(EnemyAgent.All.Except(before));
    }

    [Fact]
    public void LevelStartScatterSpawnsHiddenSpacedDummiesInTheBand()
    {
        Set("Spawning", "EnemyNameFilter", "striker_hib"); // a new filter: the choice is made (and logged) afresh
        var mark = host.Log.Mark();
        Drop();
        host.Game.Run("wait 1");
        Assert.Empty(Enemies()); // SpawnDelaySeconds not over yet
        // Three seconds in, all 10 dummies must be standing.
        host.Game.Run("wait 2");
        var enemies = Enemies();
        Assert.Equal(10, enemies.Count);
        var player = PlayerManager.GetLocalPlayerAgent()!;
        foreach (var e in enemies)
        {
            var d = Vector3.Distance(e.transform.position, player.transform.position);
            // Each dummy stands 10 to 100 m from the player.
            Assert.InRange(d, 10f, 100f);
            Assert.Equal("Striker_Hibernate", e.name);
            // Each dummy is more than 70 degrees off the camera's view direction, measured from
            // the eye, so none spawns in sight.
            Assert.True(Vector3.Angle(player.FPSCamera.transform.forward, e.transform.position - player.EyePosition) > 70f);
            // Every pair of dummies is at least 3 m apart.
            Assert.All(enemies.Where(o => o != e), o => Assert.True(Vector3.Distance(o.transform.position, e.transform.position) >= 3f));
        }
        var lines = host.Log.Since(mark);
        Assert.Contains(lines, l => l.Contains("CrashTestDummies: dummy type is 'Striker_Hibernate' (id 1, max health 20)."));
        Assert.Contains(lines, l => l.Contains("CrashTestDummies: spawning 10x 'Striker_Hibernate' (Hibernate)."));
        Assert.Contains(lines, l => l.Contains("CrashTestDummies: done spawning (10/300 of the population cap alive)."));
    }

    [Fact]
    public void UnmatchedFilterFallsBackToTheWeakestAndCapHolds()
    {
        Set("Spawning", "EnemyNameFilter", "NoSuchEnemy");
        Set("General", "MaxTotalEnemies", 4);
        var mark = host.Log.Mark();
        Drop();
        host.Game.Run("wait 3");
        // SpawnCount asks for 10, but the cap of 4 limits the spawn to 4.
        Assert.Equal(4, Enemies().Count);
        var lines = host.Log.Since(mark);
        Assert.Contains(lines, l => l.Contains("no enemy matched filter 'NoSuchEnemy', falling back to the weakest enemy by max health."));
        Assert.Contains(lines, l => l.Contains("dummy type is 'Striker_Hibernate'")); // the disabled, weaker Scout is never chosen
    }

    [Fact]
    public void AClientSpawnsNothing()
    {
        // A remote master makes the local game a client, and a client must spawn nothing.
        SNet.Master = SNet.AddPlayer(77, "Host", false);
        try
        {
            Drop();
            host.Game.Run("wait 3");
            Assert.Empty(Enemies());
        }
        finally { SNet.RemovePlayer(SNet.Slots.Single(p => p.Lookup == 77)); }
    }

    [Fact]
    public void AlarmDoorAmbushesItsFarSideOnceAndIgnoresRecalls()
    {
        Set("Spawning", "SpawnCount", 0);
        Set("Ambush", "AmbushCount", 6);
        Drop();
        host.Game.Run("wait 3");
        var door = Builder.SecurityDoors.Single();
        // The call with true spawns nothing. The first call with false spawns the 6, and a repeat
        // with false adds none.
        door.OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Open }, true);
        host.Game.Run("wait 1");
        Assert.Empty(Enemies());
        var mark = host.Log.Mark();
        door.OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Open }, false);
        host.Game.Run("wait 1");
        Assert.Equal(6, Enemies().Count);
        Assert.Contains(host.Log.Since(mark), l => l.Contains("alarm door opened - ambushing the far side near"));
        door.OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Open }, false);
        host.Game.Run("wait 1");
        Assert.Equal(6, Enemies().Count);
    }

    [Fact]
    public void AlarmDoorWithoutFarSideSpawnsNothing()
    {
        Set("Spawning", "SpawnCount", 0);
        Drop();
        var door = Builder.SecurityDoors.Single();
        // Without the gate's link there is no far side, so the plugin logs that and spawns
        // nothing.
        door.Gate.m_linksTo = null!;
        var mark = host.Log.Mark();
        door.OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Open }, false);
        host.Game.Run("wait 3");
        Assert.Empty(Enemies());
        Assert.Contains(host.Log.Since(mark), l => l.Contains("alarm door opened but no far-side node was found - nothing spawned."));
    }

    [Fact]
    public void AmbientTopsUpEachIntervalAndTheLastLevelsLoopEnds()
    {
        Set("Spawning", "SpawnCount", 0);
        Set("Ambient", "AmbientSpawnEnabled", true);
        Set("Ambient", "AmbientIntervalSeconds", 0f); // floored to 1 s
        Set("Ambient", "AmbientCountMin", 2);
        Set("Ambient", "AmbientCountMax", 2);
        Drop();
        host.Game.Run("leave"); // within the spawn delay: that sequence starts no loop
        Drop();
        host.Game.Run("wait 2.1"); // the initial scatter (none) after 2 s
        Assert.Empty(Enemies());
        host.Game.Run("wait 1");
        // With a 1 s interval and a count of exactly 2, each second adds two dummies: 2, then 4.
        Assert.Equal(2, Enemies().Count);
        host.Game.Run("wait 1");
        Assert.Equal(4, Enemies().Count);
        host.Game.Run("leave");
        Drop();
        host.Game.Run("wait 3.1");
        Assert.Equal(2, Enemies().Count); // one loop: this level's
        // Switching ambient spawning off stops the loop: the count stays at 2.
        Set("Ambient", "AmbientSpawnEnabled", false);
        host.Game.Run("wait 2");
        Assert.Equal(2, Enemies().Count);
    }

    [Fact]
    public void CleanupRecyclesOnlyOldUntouchedDummies()
    {
        Set("Spawning", "SpawnCount", 5);
        Set("Cleanup", "CleanupEnabled", true);
        Set("Cleanup", "CleanupCheckIntervalSeconds", 1f);
        Set("Cleanup", "CleanupAfterSeconds", 3f);
        Drop();
        host.Game.Run("wait 2.5");
        var enemies = Enemies();
        Assert.Equal(5, enemies.Count);
        // One dummy turned aggressive and one slightly damaged count as touched. Only the three
        // untouched dummies older than 3 s are recycled.
        enemies[0].AI.Mode = Agents.AgentMode.Agressive;
        enemies[1].Damage.Health -= 1f;
        var mark = host.Log.Mark();
        host.Game.Run("wait 5");
        // Ordering by e == enemies[1] puts false first, so the survivors compare in the order
        // enemies[0], enemies[1].
        Assert.Equal(new[] { enemies[0], enemies[1] }, Enemies().OrderBy(e => e == enemies[1]).ToArray());
        Assert.Contains(host.Log.Since(mark), l => l.Contains("CrashTestDummies: recycled 3 forgotten dummies (2 still alive)."));
    }

    [Fact]
    public void ANewLevelBuildRearmsTheGateAndTracking()
    {
        Set("Spawning", "SpawnCount", 3);
        var left = host.Log.Mark();
        Drop();
        host.Game.Run("wait 1");
        host.Game.Run("leave"); // within the spawn delay: that level's spawn never comes
        Drop();
        host.Game.Run("wait 3");
        Assert.Equal(3, Enemies().Count);
        Assert.DoesNotContain(host.Log.Since(left), l => l.Contains("no course node"));
        Set("General", "MaxTotalEnemies", 3);
        new GS_InLevel().Enter(); // entering again without a new build: the gate holds
        host.Game.Run("wait 3");
        Assert.Equal(3, Enemies().Count);
        var mark = host.Log.Mark();
        Drop(); // a new build while the last level's dummies still stand
        host.Game.Run("wait 3");
        // Three new dummies join the three still standing, and the log reports 3 of a cap of 3
        // alive.
        Assert.Equal(6, Enemies().Count);
        Assert.Contains(host.Log.Since(mark), l => l.Contains("done spawning (3/3 of the population cap alive)."));
    }

    [Fact]
    public void MasterSwitchOffLoadsNothingAndAnOldGeneralSwitchCarriesOver()
    {
        // Two saved configs are tried: the fixture's switched-off form and an old [General]
        // Enabled = false. Both must load only the master switch, write Enabled = false under it,
        // and drop the [General] section.
        foreach (var saved in new[] { HostFixture.SwitchedOff, "[General]\nEnabled = false\n" })
        {
            // The copy's name includes the saved text's length, so the two configs load under
            // different names.
            var (plugin, cfg, before, after) = host.LoadCopy(typeof(GTFO.CrashTestDummies.Plugin), "switch-" + saved.Length, saved);
            Assert.Equal(new[] { "0. Mod/Enabled" }, plugin.Config.Keys.Select(k => k.Section + "/" + k.Key));
            Assert.Contains("Enabled = false", File.ReadAllText(cfg));
            Assert.DoesNotContain("[General]", File.ReadAllText(cfg));
            Assert.Equal(before, after);
        }
    }
}
