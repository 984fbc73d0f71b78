/*
 * Checks the level settings sync: level tweaks are recomputed from kept vanilla values, the host
 * sends its values and mod fingerprints, and a client builds from them until a level exists and
 * returns to its own on leaving. Packets are built with LevelSettingsCodec and NetworkAPI and
 * delivered from player 50, while outgoing traffic is counted by event name and recipient after a
 * mark. Dispose resets the master and the two tweaked settings before the 1.1 s wait, so the sync
 * puts back the level values before player 50 is removed.
 */
using System.Reflection;
using GameData;
using GTFO.EZ.Core;
using SNetwork;
using Xunit;

namespace Tests.Host;

/// <summary>GTFO.EZ's level tweaks and the level settings that follow the host.</summary>
[Collection("Host")]
public class LevelSettingsSyncTests : IDisposable
{
    private const string Guid = "WelraDor.GTFO.EZ";
    /// <summary>
    /// The host's values and fingerprints travel under this event; a client's request uses the
    /// Hello event.
    /// </summary>
    private const string HostEvent = "WelraDor.GTFO.EZ.LevelSettings.Host";
    private const string HelloEvent = "WelraDor.GTFO.EZ.LevelSettings.Hello";
    private readonly HostFixture host;

    public LevelSettingsSyncTests(HostFixture host)
    {
        this.host = host;
        host.Set("WelraDor.GTFO.CrashTestDummies", "Spawning", "SpawnCount", 0);
    }

    public void Dispose()
    {
        host.Game.Run("leave");
        SNet.Master = SNet.LocalPlayer;
        host.Set(Guid, "Expedition Resources", "HealthPerZone", 1f);
        host.Set(Guid, "Artifact Spawns", "Even Odds", false);
        host.Game.Run("wait 1.1"); // the sync notices the master and the values, and puts the level values back
        foreach (var p in SNet.Slots.Where(p => p.Lookup == 50).ToList()) SNet.RemovePlayer(p);
    }

    /// <summary>
    /// One value per block in block order, so comparisons with vanilla multiples go element by
    /// element.
    /// </summary>
    private static float[] HealthPerZone() => ExpeditionBalanceDataBlock.GetAllBlocks().Select(b => b.HealthPerZone).ToArray();
    private static List<string> EventLog => GuiManager.PlayerLayer!.m_gameEventLog.Items;

    /// <summary>
    /// The fingerprints come from the plugin's non-public static Local method, called through
    /// reflection.
    /// </summary>
    private static List<ModFingerprint> MyFingerprints()
        => (List<ModFingerprint>)typeof(GTFO.EZ.Plugin).Assembly.GetType("GTFO.EZ.Patches.ModFingerprints")!
            .GetMethod("Local", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    /// <summary>What a host whose GTFO.EZ differs only in the given values sends.</summary>
    private static byte[] HostValues(params (string Key, float Value)[] values)
    {
        var mods = MyFingerprints();
        // The with expression copies the first fingerprint with its SettingsHash raised by one, so
        // the host's settings read as different from the local ones.
        mods[0] = mods[0] with { SettingsHash = mods[0].SettingsHash + 1 };
        return GTFO.API.NetworkAPI.Packet(HostEvent, LevelSettingsCodec.EncodeHost(mods, values.Select(v => new LevelSetting(v.Key, v.Value)).ToList()));
    }

    /// <summary>
    /// Passing to as null counts only packets with no To, since a set To always has a Lookup that
    /// never equals null.
    /// </summary>
    private static int Sent(int since, string eventName, ulong? to = null)
        => SNet_Transport.Sent.Skip(since).Count(p => GTFO.API.NetworkAPI.Unpack(p.Bytes).EventName == eventName && p.To?.Lookup == to);

    [Fact]
    public void LevelTweaksApplyOnTheVanillaValuesAndNeverStack()
    {
        // The start-up log must report a positive count; the pattern [1-9]\d* rejects 0.
        Assert.Contains(host.Log.Since(0), l => System.Text.RegularExpressions.Regex.IsMatch(l, @"GTFO\.EZ: [1-9]\d* vanilla level values kept for the host/client level settings sync\."));
        var vanilla = HealthPerZone();
        var artifacts = ArtifactDistributionDataBlock.GetAllBlocks()[0];
        host.Set(Guid, "Expedition Resources", "HealthPerZone", 2f);
        host.Set(Guid, "Artifact Spawns", "Even Odds", true);
        // Changed settings are applied on a timer, so each change is followed by a wait just over
        // a second.
        host.Game.Run("wait 1.1");
        Assert.Equal(vanilla.Select(v => v * 2f), HealthPerZone());
        // Even Odds sets all three artifact weights to the same value, 2.
        Assert.Equal((2f, 2f, 2f), (artifacts.BasicWeight, artifacts.SpecializedWeight, artifacts.AdvancedWeight));
        host.Set(Guid, "Expedition Resources", "HealthPerZone", 3f);
        host.Game.Run("wait 1.1");
        Assert.Equal(vanilla.Select(v => v * 3f), HealthPerZone()); // from the vanilla values, not on top of the last tweak
    }

    [Fact]
    public void TheHostBroadcastsInTheLobbyAndAnswersAHelloDirectly()
    {
        SNet.AddPlayer(50, "Remote", false);
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("wait 10.5");
        // At one broadcast every 5 s, a 10.5 s wait yields 2 or 3 depending on where the timer
        // starts.
        Assert.InRange(Sent(sent, HostEvent), 2, 3); // every 5 s
        sent = SNet_Transport.Sent.Count;
        host.Set(Guid, "Expedition Resources", "HealthPerZone", 2f);
        host.Game.Run("wait 0.1");
        Assert.Equal(1, Sent(sent, HostEvent)); // at once when they change

        var theirs = MyFingerprints();
        // A SettingsHash of 1 marks the remote's settings as different from the host's.
        theirs[0] = theirs[0] with { SettingsHash = 1 };
        sent = SNet_Transport.Sent.Count;
        SNet_Transport.Deliver(50, GTFO.API.NetworkAPI.Packet(HelloEvent, LevelSettingsCodec.EncodeHello(theirs)));
        // The hello gets one reply addressed only to player 50.
        Assert.Equal(1, Sent(sent, HostEvent, to: 50));
        Assert.Contains(EventLog, l => l.StartsWith("Remote: GTFO.EZ:") && l.EndsWith(" - their game uses your GTFO.EZ level settings"));

        host.Game.Run("drop"); // a built level: the host stops re-sending
        sent = SNet_Transport.Sent.Count;
        // Six seconds is longer than one broadcast interval, yet nothing is sent once a level is
        // built.
        host.Game.Run("wait 6");
        Assert.Equal(0, Sent(sent, HostEvent));
    }

    [Fact]
    public void AClientBuildsFromTheHostsValuesAndGoesBackToItsOwn()
    {
        var vanilla = HealthPerZone();
        SNet.Master = SNet.AddPlayer(50, "Host", false);
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("wait 0.1");
        // Once player 50 is master, the client sends its hello to it within 0.1 s.
        Assert.Equal(1, Sent(sent, HelloEvent, to: 50));
        var mark = host.Log.Mark();
        // An unknown key is included to show it is skipped without harm.
        var values = HostValues(("Expedition Resources/HealthPerZone", 2f), ("Expedition Resources/Nope", 5f));
        SNet_Transport.Deliver(50, values);
        // The same packet delivered twice logs the change only once.
        SNet_Transport.Deliver(50, values);
        var lines = host.Log.Since(mark);
        Assert.Single(lines, l => l.Contains("Level settings sync: [Expedition Resources/HealthPerZone] 1 -> host's 2"));
        // A setting the host left out keeps the client's own value.
        Assert.Contains(lines, l => l.Contains("the host didn't send [Expedition Resources/WeaponAmmoPerZone] - your own value stays."));
        Assert.Equal(vanilla.Select(v => v * 2f), HealthPerZone()); // before the level is built

        host.Game.Run("drop");
        // A change from the host after drop is noted in the event log, and the built level keeps
        // the values it was built with.
        SNet_Transport.Deliver(50, HostValues(("Expedition Resources/HealthPerZone", 3f)));
        host.Game.Run("wait 1.1");
        Assert.Contains("The host's GTFO.EZ level settings changed after this level was built - they apply from the next level", EventLog);
        Assert.Equal(vanilla.Select(v => v * 2f), HealthPerZone());

        host.Game.Run("leave");
        SNet.Master = SNet.LocalPlayer;
        mark = host.Log.Mark();
        host.Game.Run("wait 1.1");
        // Once the host is gone, the client logs its return to its own settings and the level
        // values go back to vanilla.
        Assert.Contains(host.Log.Since(mark), l => l.Contains("no longer in that host's lobby - back to your own level settings."));
        Assert.Equal(vanilla, HealthPerZone());
    }

    [Fact]
    public void AClientWarnsWhenTheHostSentNothingOrSomethingUnreadable()
    {
        SNet.Master = SNet.AddPlayer(50, "Host", false);
        host.Game.Run("wait 0.1");
        SNet_Transport.Deliver(50, GTFO.API.NetworkAPI.Packet(HostEvent, new byte[] { 9, 9, 9 }));
        // Garbage delivered twice still gives a single warning.
        SNet_Transport.Deliver(50, GTFO.API.NetworkAPI.Packet(HostEvent, new byte[] { 9, 9, 9 }));
        Assert.Single(EventLog, l => l.StartsWith("The host's GTFO.EZ is a version whose level settings this one can't read"));

        SNet.Master = SNet.AddPlayer(51, "Other host", false); // a new lobby, whose host sends nothing
        try
        {
            host.Game.Run("wait 0.1");
            // A level built with no values from this host gets the warning.
            host.Game.Run("drop");
            Assert.Contains(EventLog, l => l.StartsWith("No level settings came from the host's GTFO.EZ"));
        }
        finally { SNet.RemovePlayer(SNet.Slots.Single(p => p.Lookup == 51)); }
    }

    [Fact]
    public void AbsurdItemsLevelSettingsTravelAndReachItsHostHook()
    {
        SNet.AddPlayer(50, "Remote", false);
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("wait 5.1"); // the lobby's heartbeat
        // The last host packet in the heartbeat is decoded to see which settings it carries.
        var payload = SNet_Transport.Sent.Skip(sent).Select(p => GTFO.API.NetworkAPI.Unpack(p.Bytes)).Last(p => p.EventName == HostEvent).Payload;
        Assert.True(LevelSettingsCodec.TryDecodeHost(payload, out _, out var hosts));
        // Keys from other plugins take the form plugin name, bar, section/key; AbsurdItems' loot
        // and stim settings travel, but its Sounds section does not.
        Assert.Contains(hosts, s => s.Key == "GTFO.EZ.AbsurdItems|Loot/Kit Loot (%)");
        Assert.Contains(hosts, s => s.Key == "GTFO.EZ.AbsurdItems|Stim Pack/Stim Pack Enabled");
        Assert.DoesNotContain(hosts, s => s.Key.StartsWith("GTFO.EZ.AbsurdItems|Sounds/"));

        var table = ConsumableDistributionDataBlock.GetBlock("Consumables_Default")!;
        var own = table.SpawnsPerZone;
        SNet.Master = SNet.Slots.Single(p => p.Lookup == 50);
        host.Game.Run("wait 0.1");
        // The host's Kit Loot value takes effect on the client's consumable table at once.
        SNet_Transport.Deliver(50, HostValues(("GTFO.EZ.AbsurdItems|Loot/Kit Loot (%)", 55f)));
        Assert.True(GTFO.EZ.AbsurdItems.HostLevelSettings.Active);
        Assert.True(table.SpawnsPerZone > own); // the host's 55% Kit Loot, not its own 20%
        SNet.Master = SNet.LocalPlayer;
        // With the local player master again, the timed check drops the host's values and the
        // table returns to its own count.
        host.Game.Run("wait 1.1");
        Assert.False(GTFO.EZ.AbsurdItems.HostLevelSettings.Active); // back to its own with the lobby
        Assert.Equal(own, table.SpawnsPerZone);

        var plugins = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins;
        var items = plugins["WelraDor.GTFO.EZ.AbsurdItems"];
        // With AbsurdItems' entry removed from the loaded plugins, the client looks as if it lacks
        // that plugin.
        plugins.Remove("WelraDor.GTFO.EZ.AbsurdItems"); // a client without AbsurdItems
        try
        {
            var mods = MyFingerprints();
            var index = mods.FindIndex(m => m.Name == "GTFO.EZ.AbsurdItems");
            mods[index] = new ModFingerprint("GTFO.EZ.AbsurdItems", true, 5, 7);
            SNet.Master = SNet.Slots.Single(p => p.Lookup == 50);
            host.Game.Run("wait 0.1");
            // An empty settings list means only the fingerprints matter to the warning.
            SNet_Transport.Deliver(50, GTFO.API.NetworkAPI.Packet(HostEvent, LevelSettingsCodec.EncodeHost(mods, new List<LevelSetting>())));
            Assert.Contains(EventLog, l => l.StartsWith("GTFO.EZ.AbsurdItems: installed for the host but not here") && l.EndsWith(" - your level may differ from the host's"));
        }
        finally { plugins["WelraDor.GTFO.EZ.AbsurdItems"] = items; }
    }
}
