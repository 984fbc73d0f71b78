/*
 * Drives GTFO.EZ end to end inside a shared host fixture, issuing text commands to the game (drop,
 * wield, press, wait) and then reading game state, the event log, the centre-screen message and
 * the recorded network traffic. Most tests note SNet_Transport.Sent.Count before acting and
 * inspect only the packets sent after that mark, so earlier traffic never reaches an assertion.
 * Every test shares one fixture, so the constructor zeroes the dummy spawn count and Dispose
 * restores the turret pool switch, the master, player 50 and the lobby before the next test
 * starts.
 */
using BepInEx.Unity.IL2CPP;
using CellMenu;
using GameData;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests.Host;

/// <summary>
/// Tests in the "Host" collection run one after another on the same HostFixture, so any setting,
/// player or level change a test makes must be undone in Dispose or a finally block.
/// </summary>
[Collection("Host")]
public class GtfoEzTests : IDisposable
{
    private const string Guid = "WelraDor.GTFO.EZ";
    /// <summary>
    /// The handler type is reached by its full name through the plugin's assembly; its packet names
    /// (TeamNotice, Request, Result, PoolState) are what HostFixture.Sent and Packet are given
    /// below.
    /// </summary>
    private static readonly Type Net = typeof(GTFO.EZ.Plugin).Assembly.GetType("GTFO.EZ.Patches.TeamTurretNet")!;
    private readonly HostFixture host;

    public GtfoEzTests(HostFixture host)
    {
        this.host = host;
        // xUnit builds a new instance per test, so this runs before every test and keeps extra
        // dummy players out of the bot counts.
        host.Set("WelraDor.GTFO.CrashTestDummies", "Spawning", "SpawnCount", 0);
    }

    public void Dispose()
    {
        // Puts back the pool switch that PoolOffReadsNoKeyAndTheHostSaysSo turns off, so later
        // tests start with bots deploying on Shift+E.
        host.Set(Guid, "Team Turrets", "Bots Deploy On Shift+E", true);
        // Client tests make player 50 the master; the local player must be master again before
        // that player is removed.
        SNet.Master = SNet.LocalPlayer;
        // ToList copies the matching slots first, so RemovePlayer never changes the sequence being
        // walked.
        foreach (var p in SNet.Slots.Where(p => p.Lookup == 50).ToList()) SNet.RemovePlayer(p);
        host.Game.Run("leave");
    }

    /// <summary>
    /// A list snapshot, so Count, Single and Contains in one assertion all see the same set of
    /// sentries.
    /// </summary>
    private static List<SentryGunInstance> Placed() => Engine.Live<SentryGunInstance>().ToList();
    private static PlayerAgent Local => PlayerManager.GetLocalPlayerAgent()!;
    /// <summary>
    /// Bot numbers are 1-based in PlayerAgentsInLevel order: Bot(1) is ElementAt(0), and asking for
    /// more bots than exist throws.
    /// </summary>
    private static PlayerAgent Bot(int n) => PlayerManager.PlayerAgentsInLevel.Where(a => a.Owner.IsBot).ElementAt(n - 1);
    /// <summary>
    /// Backpacks are keyed by the owner's Lookup; the tests compare their Pointer values to match
    /// the same game object across separate wrapper instances.
    /// </summary>
    private static PlayerBackpack Pack(PlayerAgent a) => PlayerBackpackManager.Backpacks[a.Owner.Lookup];
    private static List<string> EventLog => GuiManager.PlayerLayer!.m_gameEventLog.Items;
    private static string? Centre => GuiManager.InteractionLayer!.TimedMessage;

    /// <summary>
    /// Shift is held across the E press and released after it, so the key reads as Shift+E rather
    /// than a plain E.
    /// </summary>
    private void ShiftE()
    {
        host.Game.Run("hold LeftShift");
        host.Game.Run("press E");
        host.Game.Run("release LeftShift");
    }

    [Fact]
    public void ShiftEXAndZPlaceAndRecallBotTurrets()
    {
        // The local player must be in a level and holding the class gear before any turret key
        // does anything.
        host.Game.Run("drop");
        host.Game.Run("wield GearClass");
        var sent = SNet_Transport.Sent.Count;
        ShiftE();
        // Exactly one sentry appears, and it belongs to Bot 1's backpack rather than the local
        // player's.
        var first = Assert.Single(Placed());
        Assert.Equal(Pack(Bot(1)).Pointer, first.m_belongsToBackpack!.Pointer);
        // Unity's Vector3 equality is approximate, so this checks the spot 2 units ahead of the
        // player and 0.05 below it.
        Assert.True(first.transform.position == Local.transform.position + Vector3.forward * 2f + Vector3.down * 0.05f);
        Assert.True(Pack(Bot(1)).IsDeployed(InventorySlot.GearClass));
        // Three bots start in the pool; placing Bot 1's leaves the 2 the message reports.
        Assert.Contains("You placed Bot 1's turret - 2 bot turrets left", EventLog);
        // Each placement sends exactly one TeamNotice after the mark.
        Assert.Single(HostFixture.Sent(sent, Net, "TeamNotice", "GTFO.EZ.TeamTurrets.Event.v2"));

        host.Game.Run("press X");
        Assert.Equal(2, Placed().Count);
        Assert.True(Pack(Bot(2)).IsDeployed(InventorySlot.GearClass));
        // X places Bot 2's turret 1.5 units ahead instead of 2, checked within 0.1 of that point.
        Assert.Contains(Placed(), s => (s.transform.position - (Local.transform.position + Vector3.forward * 1.5f)).magnitude < 0.1f);

        host.Game.Run("press Z");
        // The recall takes time, so the test waits 0.6 s before expecting every sentry to be gone.
        host.Game.Run("wait 0.6");
        Assert.Empty(Placed());
        Assert.False(Pack(Bot(1)).IsDeployed(InventorySlot.GearClass));
        // Both recalled turrets go back to the pool, so all three bots count as available again.
        Assert.Contains("You recalled 2 bot turrets - 3 bot turrets left", EventLog);
    }

    [Fact]
    public void ToolKeyCyclesAndOwnPlacementPlacesTheSelectedBotOrHolds()
    {
        host.Game.Run("drop");
        host.Game.Run("wield GearClass");
        // SelectTool moves the selection from Bot 1 to Bot 2; the centre text shows its place as 2
        // of 3.
        host.Game.Run("press SelectTool");
        Assert.StartsWith("Turret: Bot 2's turret  [2/3]", Centre);
        host.Game.Run("press Fire"); // your own place call: the selected bot's turret goes instead
        Assert.Equal(Pack(Bot(2)).Pointer, Assert.Single(Placed()).m_belongsToBackpack!.Pointer);
        Assert.False(Pack(Local).IsDeployed(InventorySlot.GearClass));
        host.Game.Run("press Fire"); // within 0.4 s of the team placement: holds
        Assert.Single(Placed());
        // Waiting 0.5 s takes the next call past the 0.4 s hold window.
        host.Game.Run("wait 0.5");
        ShiftE(); // Shift+E places a bot turret; the same moment's own place call holds
        Assert.Equal(2, Placed().Count);
        host.Game.Run("wait 0.5");
        // This third Shift+E places the last bot turret, bringing the count to three.
        ShiftE();
        host.Game.Run("wait 0.5");
        ShiftE(); // no bot turret left: places nothing, and your own place call right after holds
        host.Game.Run("press Fire");
        // The count stays at 3 and the local sentry is never deployed, because the Fire after the
        // empty Shift+E is held too.
        Assert.Equal(3, Placed().Count);
        Assert.False(Pack(Local).IsDeployed(InventorySlot.GearClass));
    }

    [Fact]
    public void AFailedPlacementIsAnnouncedAndCoolsTheBotDown()
    {
        host.Game.Run("drop");
        host.Game.Run("wield GearClass");
        // The bot's slot item is kept so its Instance can be put back once the failure is shown.
        var item = Pack(Bot(1)).Slots[InventorySlot.GearClass];
        var sentry = item.Instance;
        item.Instance = null; // not carrying a sentry: the host's placement fails
        var sent = SNet_Transport.Sent.Count;
        // The request arrives from player 50 and names Bot 1 by its owner's Lookup, so the host
        // runs its own placement path for it.
        SNet_Transport.Deliver(50, HostFixture.Packet(Net, "Request", "GTFO.EZ.TeamTurrets.Request.v2",
            ("Kind", 1), ("Id", 7), ("Bot", Bot(1).Owner.Lookup), ("Rw", 1f)));
        Assert.Contains("Bot 1's turret couldn't be placed - out of the pool for 5 s", EventLog);
        // The failure also goes back as a Result packet, whose Reason field is read through the
        // accessor that Sent returns.
        Assert.Equal((byte)3, HostFixture.Sent(sent, Net, "Result", "GTFO.EZ.TeamTurrets.Result.v2").Single()("Reason"));
        // Restoring the sentry lets Bot 1 place again once its time out of the pool ends.
        item.Instance = sentry;
        ShiftE();
        Assert.Equal(Pack(Bot(2)).Pointer, Assert.Single(Placed()).m_belongsToBackpack!.Pointer); // Bot 1 sits out
        // After the 5 s cooldown Bot 1 is back in the pool, so the next Shift+E can pick its
        // turret.
        host.Game.Run("wait 5");
        ShiftE();
        Assert.Contains(Placed(), s => s.m_belongsToBackpack!.Pointer == Pack(Bot(1)).Pointer);
    }

    [Fact]
    public void AClientAsksTheHostAndSaysWhenNoAnswerComes()
    {
        // With player 50 as master, the local game is a client and must ask the host for
        // placements.
        SNet.Master = SNet.AddPlayer(50, "Host", false);
        host.Game.Run("drop");
        host.Game.Run("wield GearClass");
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("press Fire"); // the host's pool not known yet: your own place call holds
        Assert.Empty(Placed());
        // No Request goes out while the pool is unknown.
        Assert.Empty(HostFixture.Sent(sent, Net, "Request", "GTFO.EZ.TeamTurrets.Request.v2"));
        // The PoolState lists three bots by Lookup in Bot0 to Bot2, with Count giving how many
        // fields to read.
        SNet_Transport.Deliver(50, HostFixture.Packet(Net, "PoolState", "GTFO.EZ.TeamTurrets.State.v2",
            ("Seq", 1), ("Flags", 1), ("Count", 3), ("Bot0", Bot(1).Owner.Lookup), ("Bot1", Bot(2).Owner.Lookup), ("Bot2", Bot(3).Owner.Lookup)));
        sent = SNet_Transport.Sent.Count;
        // As a client, Shift+E sends a Request and places nothing locally.
        ShiftE();
        Assert.Empty(Placed());
        var request = SNet_Transport.Sent.Skip(sent).Single(p => GTFO.API.NetworkAPI.Unpack(p.Bytes).EventName == "GTFO.EZ.TeamTurrets.Request.v2");
        // The request is addressed to the master, player 50, rather than broadcast.
        Assert.Equal(50UL, request.To!.Lookup);
        // No Result is delivered, so just past 5 s the client reports the missing answer for the
        // bot it asked about.
        host.Game.Run("wait 5.1");
        Assert.Equal("No answer from the host about Bot 1's turret", Centre);
    }

    [Fact]
    public void PoolOffReadsNoKeyAndTheHostSaysSo()
    {
        host.Set(Guid, "Team Turrets", "Bots Deploy On Shift+E", false);
        host.Game.Run("drop");
        host.Game.Run("wield GearClass");
        var sent = SNet_Transport.Sent.Count;
        // With the pool off, neither Shift+E nor X places anything.
        ShiftE();
        host.Game.Run("press X");
        Assert.Empty(Placed());
        // Every PoolState sent after the mark carries Flags 0.
        Assert.All(HostFixture.Sent(sent, Net, "PoolState", "GTFO.EZ.TeamTurrets.State.v2"), s => Assert.Equal((byte)0, s("Flags")));
    }

    [Fact]
    public void SentriesPassThroughBulletsAndEachOther()
    {
        host.Game.Run("drop");
        // Both sentries sit on the +z line at 5 and 8, inside the 20-unit rays cast below.
        var a = SentryGunInstance.Spawn(new Vector3(0, 0, 5), Quaternion.identity, null);
        var b = SentryGunInstance.Spawn(new Vector3(0, 0, 8), Quaternion.identity, null);
        // Rays from 0.5 above the origin pass both sentries under the bullet mask and the sentry
        // mask alike.
        Assert.False(Physics.Raycast(new Vector3(0, 0.5f, 0), Vector3.forward, 20f, LayerManager.MASK_BULLETWEAPON_RAY));
        Assert.False(Physics.Raycast(new Vector3(0, 0.5f, 0), Vector3.forward, 20f, LayerManager.MASK_SENTRYGUN_RAY));
        // The one trigger collider sits on the interaction layer.
        Assert.Equal(LayerManager.LAYER_INTERACTION, a.GetComponentsInChildren<Collider>().Single(c => c.isTrigger).gameObject.layer);
        // The solid colliders of the two sentries are registered as an ignored pair, so sentries
        // do not collide with each other.
        Assert.Contains((a.GetComponentsInChildren<Collider>().First(c => !c.isTrigger), b.GetComponentsInChildren<Collider>().First(c => !c.isTrigger)), Physics.IgnoredPairs);
        // With the setting off, a third sentry at z = 11, still within the 20-unit ray, makes the
        // bullet ray hit; the finally block switches it back on.
        host.Set(Guid, "Sentries", "Sentries Pass Through", false);
        try
        {
            SentryGunInstance.Spawn(new Vector3(0, 0, 11), Quaternion.identity, null);
            Assert.True(Physics.Raycast(new Vector3(0, 0.5f, 0), Vector3.forward, 20f, LayerManager.MASK_BULLETWEAPON_RAY));
        }
        finally { host.Set(Guid, "Sentries", "Sentries Pass Through", true); }
    }

    [Fact]
    public void SentryHandlingAndReviveAreScaledOncePerObject()
    {
        host.Game.Run("drop");
        var sentry = (SentryGunFirstPerson)Pack(Local).Slots[InventorySlot.GearClass].Instance!;
        var revive = Local.GetComponent<Interact_Revive>()!;
        // Both durations are read after drop, when the scaling has already run once.
        Assert.Equal(0.75f, sentry.m_deployPickupInteractionDuration);
        Assert.Equal(4f, revive.InteractDuration);
        sentry.Setup(null!); // set up again with nothing new: not scaled a second time
        revive.Setup(); // the game's own value again: scaled again
        Assert.Equal(4f, revive.InteractDuration);
        Assert.Equal(0.75f, sentry.m_deployPickupInteractionDuration);
    }

    [Fact]
    public void FogClearingSphereGrowsAroundThePlayer()
    {
        host.Game.Run("drop");
        // One second into the level the fog sphere exists and has started growing.
        host.Game.Run("wait 1");
        var sphere = Assert.Single(FogSphereAllocator.Allocated);
        // The sphere is centred one unit above the player.
        Assert.True(sphere.Position == Local.transform.position + Vector3.up);
        var range = sphere.Range;
        host.Game.Run("wait 2");
        // 20 units over 10 s is 2 per second, so 2 s adds 4, checked within 0.1.
        Assert.InRange(sphere.Range - range, 3.9f, 4.1f); // 5 to 25 over 10 s
        Assert.Equal(-2f, sphere.Density); // the level's own Fog Repeller
        host.Game.Run("wait 8");
        // After 11 s in all, past the 10 s ramp, the range stays at its 25 cap.
        Assert.Equal(25f, sphere.Range);
    }

    [Fact]
    public void FullAmmoOnDropFillsOncePerLevelBotsToo()
    {
        host.Game.Run("drop");
        // Both packs are lowered to 10 and the clip to 1 before the refill runs, one of them on a
        // bot.
        Pack(Local).AmmoStorage.SetAmmo(AmmoType.Standard, 10f);
        Pack(Bot(1)).AmmoStorage.SetAmmo(AmmoType.Special, 10f);
        var clip = (Gear.BulletWeapon)Local.Inventory.WieldedItem!;
        clip.SetCurrentClip(1);
        // A short wait lets the refill on drop run.
        host.Game.Run("wait 0.1");
        Assert.Equal(100f, Pack(Local).AmmoStorage.StandardAmmo.AmmoInPack);
        Assert.Equal(100f, Pack(Bot(1)).AmmoStorage.SpecialAmmo.AmmoInPack);
        Assert.Equal(clip.ClipSize, clip.GetCurrentClip());
        // A second drain in the same level is not refilled, since the fill happens only once per
        // level.
        Pack(Local).AmmoStorage.SetAmmo(AmmoType.Standard, 10f);
        host.Game.Run("wait 0.1");
        Assert.Equal(10f, Pack(Local).AmmoStorage.StandardAmmo.AmmoInPack);
    }

    [Fact]
    public void ControlDefaultsAreAppliedOnceAndTheFlagSaved()
    {
        Assert.True(CellSettingsManager.BoolValues[eCellSettingID.Controls_UseSprintToggle]);
        Assert.True(CellSettingsManager.BoolValues[eCellSettingID.Controls_InverseStandOnJump]);
        Assert.False(CellSettingsManager.BoolValues[eCellSettingID.Comms_UseToggle]);
        // The config file records that the defaults were applied.
        Assert.Contains("Control Defaults Applied = true", File.ReadAllText(host.Plugin(Guid).Config.ConfigFilePath));
        var saves = CellSettingsManager.Saves;
        // The user's own change followed by a rerun of PostSetup must neither save again nor
        // overwrite it, because the saved flag skips the defaults.
        CellSettingsManager.SetBoolValue(eCellSettingID.Controls_UseAimToggle, false);
        CellSettingsManager.PostSetup();
        Assert.Equal(saves, CellSettingsManager.Saves);
        Assert.False(CellSettingsManager.BoolValues[eCellSettingID.Controls_UseAimToggle]);
        // Puts the aim toggle back for later tests.
        CellSettingsManager.SetBoolValue(eCellSettingID.Controls_UseAimToggle, true);
    }

    [Fact]
    public void EasterEggNoticeOnTheHeaderOnceAndInTheWardenIntel()
    {
        // The expected text is whatever the config holds, so the test does not depend on its
        // wording.
        host.Plugin(Guid).Config.TryGetEntry<string>("Easter Egg", "Message", out var entry);
        var message = entry.Value;
        CM_PageRundown_New.Current!.UpdateHeaderText();
        // The message sits under RUNDOWN at half size.
        Assert.Equal($"<b>RUNDOWN</b><br><size=50%>{message}</size>", CM_PageRundown_New.Current.m_textRundownHeader.text);
        host.Game.Run("drop");
        // The intel notice appears only after 91 s in the level.
        host.Game.Run("wait 91");
        Assert.Equal(message, GuiManager.PlayerLayer!.m_wardenIntel.Text);
        Assert.True(GuiManager.PlayerLayer.m_wardenIntel.Visible);
    }

    [Fact]
    public void TerminalPingFindsAnItemAnywhereWhenOn()
    {
        host.Game.Run("drop");
        var door = (LG_GenericTerminalItem)LG_LevelInteractionManager.Current!.m_terminalItemsByKeyString["SEC_DOOR_12"];
        host.Game.Run("terminal PING SEC_DOOR_12");
        Assert.Equal(0, door.Pings); // the setting is off by default
        host.Set(Guid, "Terminal", "Experimental Global Terminal Ping", true);
        try
        {
            // The lower-case key and the -x flag still find SEC_DOOR_12.
            host.Game.Run("terminal ping -x sec_door_12");
            Assert.Equal(1, door.Pings);
            // The ping reaches both the terminal ping and the locator beacon at the door's
            // position.
            Assert.Equal((door.transform.position, 12u), GuiManager.TerminalPing);
            Assert.Equal((door.transform.position, 12u), GuiManager.LocatorBeacon);
            var mark = host.Log.Mark();
            // An unknown key logs a sample of the known keys so the user can correct it.
            host.Game.Run("terminal PING NOPE_1");
            Assert.Contains(host.Log.Since(mark), l => l.Contains("key \"NOPE_1\" not found. Sample known keys: TERMINAL_301, SEC_DOOR_12, RESOURCES_105"));
        }
        finally { host.Set(Guid, "Terminal", "Experimental Global Terminal Ping", false); }
    }

    [Fact]
    public void ALootTableWithEveryWeightDisabledSpawnsNothing()
    {
        // AbsurdItems' kits fill every table at start-up; with them off, a reapply puts the vanilla tables back.
        var mark = host.Log.Mark();
        // The block is fetched first so its SpawnsPerZone can be checked both while the kits are
        // off and after they are back.
        var none = ConsumableDistributionDataBlock.GetBlock("Consumables_None")!;
        host.Set("WelraDor.GTFO.EZ.AbsurdItems", "Loot", "Consumables Are Kits", false);
        try
        {
            // The reapply happens on a timer, so the test waits just over a second.
            host.Game.Run("wait 1.1");
            Assert.Equal(0, none.SpawnsPerZone);
            Assert.Equal(4, ConsumableDistributionDataBlock.GetBlock("Consumables_Default")!.SpawnsPerZone);
            // Only tables whose items are all disabled get zero spawns; the default table keeps 4.
            Assert.Contains("[Info   :GTFO.EZ] Loot: 1 consumable table(s) with every item disabled spawn nothing.", host.Log.Since(mark));
        }
        finally
        {
            host.Set("WelraDor.GTFO.EZ.AbsurdItems", "Loot", "Consumables Are Kits", true);
            // Waiting again lets the kits refill the tables before the final assertion.
            host.Game.Run("wait 1.1");
        }
        Assert.NotEqual(0, none.SpawnsPerZone); // the kits are back on it
    }

    [Fact]
    public void AClientFollowsTheHostsSwitchesAndAsksForItsPresses()
    {
        // The shared toggle sync type is looked up by name, as its packets are.
        var shared = typeof(GTFO.EZ.Plugin).Assembly.GetType("WelraDor.GTFO.Shared.InfiniteSync")!;
        SNet.Master = SNet.AddPlayer(50, "Host", false);
        try
        {
            host.Game.Run("drop");
            host.Game.Run("wait 0.1");
            // A host State with Flags 2 turns infinite ammo on for the whole team.
            SNet_Transport.Deliver(50, HostFixture.Packet(shared, "State", "WelraDor.GTFO.InfiniteToggles.State.v2", ("Version", 2), ("Flags", 2)));
            // The flag lives in AppDomain data, where every plugin in the process can read it.
            Assert.True(AppDomain.CurrentDomain.GetData("WelraDor.GTFO.InfiniteAmmo") is true);
            Assert.Contains("Infinite ammo: ON for the whole team", EventLog);
            host.Game.Run("fall 30");
            var sent = SNet_Transport.Sent.Count;
            // As a client, Insert sends a Request to the host instead of switching locally.
            host.Game.Run("press Insert");
            var request = HostFixture.Sent(sent, shared, "Request", "WelraDor.GTFO.InfiniteToggles.Request.v2").Single();
            Assert.Equal((byte)1, request("Key"));
            Assert.Equal((byte)1, request("On"));
        }
        finally
        {
            // Both AppDomain flags are cleared so later tests do not run with infinite ammo or
            // health.
            AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteAmmo", false);
            AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteHealth", false);
        }
    }

    [Fact]
    public void TheHostNamesATeammateWithoutTheMod()
    {
        // Player 50 sends no fingerprints, so the host counts it as lacking the mod.
        SNet.AddPlayer(50, "Remote", false);
        try
        {
            host.Game.Run("drop");
            host.Game.Run("fall 30");
            // Delete switches infinite ammo on as host, and the message names Remote as the
            // teammate left out.
            host.Game.Run("press Delete");
            Assert.Contains("Infinite ammo: ON for the whole team - except Remote (GTFO.* mod missing/outdated)", EventLog);
        }
        finally { AppDomain.CurrentDomain.SetData("WelraDor.GTFO.InfiniteAmmo", false); }
    }

    [Fact]
    public void MasterSwitchOffLoadsNothing()
    {
        var mark = host.Log.Mark();
        // The copy loads with the master switch off in its config.
        var (plugin, _, before, after) = host.LoadCopy(typeof(GTFO.EZ.Plugin), "ez-off", HostFixture.SwitchedOff);
        // Only the master switch is bound; no other config entry is created.
        Assert.Single(plugin.Config.Keys);
        // The state captured before and after the load is equal, so loading changed nothing.
        Assert.Equal(before, after);
        Assert.Contains("[Info   :GTFO.EZ] GTFO.EZ is switched off in its config ([0. Mod] Enabled) - not loading.", host.Log.Since(mark));
    }
}
