/*
 * Checks the AbsurdItems plugin end to end in the shared host. Each test starts in a freshly
 * dropped level with the dummy spawners switched off. It acts through host.Game.Run commands,
 * direct calls on game objects and delivered packets, then asserts on health, config values,
 * spawned objects, the event log and the packets recorded in SNet_Transport.Sent. Network checks
 * note the count of sent packets before acting and read only what came after. Dispose undoes the
 * settings a test may change and leaves the level, because the fixture and static game state
 * outlive each test. LoadCopy loads a second copy of the plugin under its own root, so config
 * handling can be tested without disturbing the loaded one.
 */
using Agents;
using AIGraph;
using BepInEx.Unity.IL2CPP;
using Enemies;
using GameData;
using GTFO.API;
using GTFO.EZ.AbsurdItems;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests.Host;

/// <summary>
/// Tests in the "Host" collection run one at a time and share the HostFixture passed to the
/// constructor. So each test must leave the level and the settings as it found them.
/// </summary>
[Collection("Host")]
public class AbsurdItemsTests : IDisposable
{
    /// <summary>
    /// This is the plugin's id. It names its config sections for host.Set, and it is the key of its
    /// entry in IL2CPPChainloader.Instance.Plugins.
    /// </summary>
    private const string Guid = "WelraDor.GTFO.EZ.AbsurdItems";
    private readonly HostFixture host;

    public AbsurdItemsTests(HostFixture host)
    {
        this.host = host;
        // xUnit builds a new instance for every test, so this runs before each one. With no
        // dummies spawning, the only enemies are the ones a test spawns itself, and health
        // assertions stay exact.
        host.Set("WelraDor.GTFO.CrashTestDummies", "Spawning", "SpawnCount", 0);
        host.Set("WelraDor.GTFO.CrashTestDummies", "Ambient", "AmbientSpawnEnabled", false);
        host.Game.Run("drop");
    }

    public void Dispose()
    {
        // The frag test lowers MaxCarried to 3. Since host.Set outlives the test, the value is put
        // back to 20 here.
        host.Set(Guid, "Frag Grenade", "MaxCarried", 20);
        // This clears host level settings that HostValuesDriveGrenadePickupsUntilCleared sets, in
        // case that test failed before its own Clear.
        HostLevelSettings.Clear();
        host.Game.Run("leave");
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler. Without a local player, the first
    /// member access throws.
    /// </summary>
    private static PlayerAgent Local => PlayerManager.GetLocalPlayerAgent()!;
    private static PlayerAmmoStorage Ammo => PlayerBackpackManager.LocalBackpack!.AmmoStorage;

    /// <summary>
    /// Every enemy is spawned on the first course node, in aggressive mode. The tests expect type 4
    /// to start at 1000 health.
    /// </summary>
    private static EnemyAgent Enemy(uint id, Vector3 at)
        => EnemyAllocator.Current.SpawnEnemy(id, AIG_CourseNode.s_allNodes[0], AgentMode.Agressive, at, Quaternion.identity);

    /// <summary>
    /// The damage goes through the first limb's bullet path with the local player as source. So the
    /// player's damage buffs show in the enemy's health.
    /// </summary>
    private static void Shoot(EnemyAgent enemy, float damage)
        => enemy.Damage.DamageLimbs[0].BulletDamage(damage, Local, enemy.Position, Vector3.forward, Vector3.back, false, 1f, 1f, 0u);

    /// <summary>The local player walks to the item (opening its box if it is in one), picks it up and walks back.</summary>
    private void Take(uint itemId, Vector3 back)
    {
        // First throws if no pickup of that item is live. The player is teleported onto the
        // pickup, and "open" handles the case where it lies in a box before "pickup" takes it.
        var pickup = Engine.Live<ConsumablePickup_Core>().First(p => p.ItemDataBlock?.persistentID == itemId);
        Local.transform.position = pickup.transform.position;
        host.Game.Run("open");
        host.Game.Run("pickup");
        Local.transform.position = back;
        // The short wait lets the host run frames after the walk back, so the pickup is processed
        // before the caller asserts.
        host.Game.Run("wait 0.1");
    }

    private static List<string> Events() => NetworkEvents(0);
    /// <summary>
    /// from is a count of SNet_Transport.Sent taken earlier. Skipping that many keeps only the
    /// event names of packets sent since then.
    /// </summary>
    private static List<string> NetworkEvents(int from) => SNet_Transport.Sent.Skip(from).Select(p => NetworkAPI.Unpack(p.Bytes).EventName).ToList();

    [Fact]
    public void ArtifactsBuffWhoeverPicksThemUpUntilSetUpAgain()
    {
        var tank = Enemy(4, new Vector3(0, 0, 20));
        // The three pickups are made standing at x 0, 3 and -3 on z -5. These are where the host's
        // level holds the three artifacts named in the comment.
        foreach (var x in new[] { 0f, 3f, -3f }) // Bold, Aggressive, Muted
        {
            Local.transform.position = new Vector3(x, 0, -5);
            host.Game.Run("pickup");
        }
        // Bold's +5% on a base of 25 gives a max of 26.25, and health rises with it.
        Assert.Equal((26.25f, 26.25f), (Local.Damage.HealthMax, Local.Damage.Health));
        Shoot(tank, 10f);
        // From 1000, a 10-point shot takes 10.5 with Aggressive's buff, leaving 989.5.
        Assert.Equal(989.5f, tank.Damage.Health, 3);
        Assert.Equal(0.95f, Local.GetDetectionMod(), 3);
        var log = GuiManager.PlayerLayer!.m_gameEventLog.Items;
        Assert.Contains("Player picked up a Bold artifact: +5% max health, Bold x1", log);
        Assert.Contains("Team artifacts - Player: Bold 1, Aggressive 1, Muted 1", log);

        // Setting up again drops every artifact buff. Max health is back to 25, detection to 1,
        // and the next 10-point shot takes exactly 10: 989.5 − 10 = 979.5.
        Local.Setup(0);
        Assert.Equal((25f, 1f), (Local.Damage.HealthMax, Local.GetDetectionMod()));
        Shoot(tank, 10f);
        Assert.Equal(979.5f, tank.Damage.Health, 3);
    }

    [Fact]
    public void ArtifactsGlowInTheirCategorysColour()
    {
        // The wait of 1.1 s covers at least one of the plugin's scans for artifacts, so every
        // artifact has been lit before the checks.
        host.Game.Run("wait 1.1");
        var colours = new Dictionary<ArtifactCategory, Color>
        {
            [ArtifactCategory.Rare] = new(1f, 0.15f, 0.15f), [ArtifactCategory.Common] = new(0.2f, 0.45f, 1f), [ArtifactCategory.Uncommon] = new(0.3f, 0.9f, 0.35f),
        };
        foreach (var artifact in LG_Distribution.Artifacts)
        {
            var glow = artifact.transform.Find("GTFO.EZ.AbsurdItems Artifact Glow")!.GetComponent<EffectLight>()!;
            Assert.Equal(colours[artifact.m_artifactCategory], glow.Color);
            // The artifact's own renderer is tinted 55% of the way from gray to its glow colour.
            Assert.Equal(Color.Lerp(Color.gray, glow.Color, 0.55f), artifact.GetComponentInChildren<Renderer>()!.material.color);
            // Each artifact is expected to hold exactly two children: the glow and one other. So a
            // repeated scan must not add a second glow.
            Assert.Equal(1, artifact.transform.childCount - 1); // lit once, however many scans
        }
    }

    [Fact]
    public void BreadcrumbsMarkOpenedBoxesDoorsAndEachPlayersAreasOncePerLevel()
    {
        // Breadcrumbs are found by the name of their light, among all live EffectLights.
        static List<EffectLight> Markers() => Engine.Live<EffectLight>().Where(l => l.name == "GTFO.EZ.AbsurdItems Breadcrumb").ToList();
        var before = Markers().Count;
        var box = LG_Distribution.Containers[0];
        box.OnSyncStateChanged(eResourceContainerStatus.Opened, false);
        // The same box is opened twice but must be marked once. With the weak door unlocked by
        // damage and the first security door opened, the markers grow by exactly 3.
        box.OnSyncStateChanged(eResourceContainerStatus.Opened, false);
        LG_Distribution.WeakDoor!.m_lock!.BulletDamage(100f, Local, default, default, default, false, 1f, 1f, 0u); // unlocked
        Builder.SecurityDoors[0].OnSyncDoorStatusChange(new pDoorState { status = eDoorStatus.Open }, false);
        Assert.Equal(before + 3, Markers().Count);
        // A box's marker sits 0.05 above the box's position.
        Assert.Contains(Markers(), m => m.transform.position == box.transform.position + Vector3.up * 0.05f);

        var bot = PlayerManager.PlayerAgentsInLevel.First(p => p.Owner.IsBot);
        // Moving the bot into a new area must leave a marker in the bot's own colour, at its feet
        // plus 0.05, after a short wait.
        bot.transform.position = new Vector3(40, 0, 0);
        host.Game.Run("wait 0.1");
        var trail = Markers().Last();
        Assert.Equal(bot.Owner.PlayerColor, trail.Color);
        Assert.Equal(new Vector3(40, 0.05f, 0), trail.transform.position);

        Local.Setup(0); // a new level's set-up clears what was marked
        box.OnSyncStateChanged(eResourceContainerStatus.Opened, false);
        // Here before + 5 is the 3 earlier markers, plus the bot's trail, plus the same box marked
        // again because Setup cleared the record of marked places.
        Assert.Equal(before + 5, Markers().Count);
    }

    [Fact]
    public void LootTablesBecomeKitsWithTheMixAndPacksHoldWholeCharges()
    {
        // Zip stops at the shorter sequence, so only the first two distribution blocks are
        // checked. Their spawns per zone are 14 and 28, and both share the same six-item mix and
        // container chance.
        foreach (var (table, spawns) in ConsumableDistributionDataBlock.GetAllBlocks().Zip(new[] { 14, 28 }))
        {
            Assert.Equal(new[] { (102u, 1f), (127u, 0.75f), (101u, 1.25f), (1203u, 2f), (1205u, 2f), (1204u, 1f) }, table.SpawnData.Select(s => (s.ItemID, s.Weight)));
            Assert.Equal(spawns, table.SpawnsPerZone);
            Assert.Equal(0.4f, table.ChanceToSpawnInResourceContainer, 3);
        }
        Assert.Equal((20, 40), (ItemDataBlock.GetBlock(102)!.ConsumableAmmoMin, ItemDataBlock.GetBlock(102)!.ConsumableAmmoMax));
        var packs = Engine.Live<ResourcePackPickup>().ToList();
        Assert.NotEmpty(packs);
        // Every live pack must hold exactly the item's minimum or maximum, 20 or 40, and nothing
        // between.
        Assert.All(packs, p => Assert.Contains(p.GetCustomData().ammo, new[] { 20f, 40f }));
    }

    [Fact]
    public void FragBouncesBlowsUpAfterLandingAndItsBlastHurtsEnemiesAndLocksInReach()
    {
        var sent = SNet_Transport.Sent.Count;
        var spot = new Vector3(-8, 0, 5);
        // With MaxCarried at 3 and pickups of at least 2 each (Clear restores 2–5), two pickups
        // would give 4 or more. The cap must hold both the count and the max capacity at 3.
        host.Set(Guid, "Frag Grenade", "MaxCarried", 3);
        Take(1203, spot);
        Take(1203, spot); // two pickups of 2 or more: 3 carried at most, not the item's 5
        Assert.Equal((3, 3), (Ammo.GetBulletsInPack(AmmoType.CurrentConsumable), Ammo.ConsumableAmmo.BulletsMaxCap));
        var near = Enemy(4, spot + new Vector3(3, 0, 0));
        var far = Enemy(4, spot + new Vector3(0, 0, 15));
        // The camera is pointed straight down, so the throw lands near the player's spot. The near
        // enemy is 3 m away, and the far one is 15 m away, out of reach.
        Local.FPSCamera.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);

        host.Game.Run("use");
        Assert.Equal(2, Ammo.GetBulletsInPack(AmmoType.CurrentConsumable));
        host.Game.Run("wait 1.1");
        Assert.Equal(1000f, near.Damage.Health); // bounced, fuse still burning
        host.Game.Run("wait 0.3");
        // The blast must deal between 60 and 60 × 0.375 = 22.5, so near ends between 940 and
        // 977.5. The far enemy is untouched, and the weak door is unlocked by the same blast.
        Assert.InRange(near.Damage.Health, 1000f - 60f, 1000f - 60f * 0.375f);
        Assert.Equal(1000f, far.Damage.Health);
        Assert.Equal(eDoorStatus.Unlocked, LG_Distribution.WeakDoor!.LastStatus);
        // Only the throw and the detonation are sent, in that order, and no stick event, since the
        // frag hit no enemy.
        Assert.Equal(new[] { "WelraDor.GTFO.EZ.AbsurdItems.GrenadeThrow", "WelraDor.GTFO.EZ.AbsurdItems.GrenadeDetonate" },
            NetworkEvents(sent).Where(e => e.Contains("Grenade")));
    }

    [Fact]
    public void PlasmaSticksToAnEnemyThatPanicsAwayUntilItGoesOff()
    {
        // A chance of 0 makes the stuck grenade always send the enemy away from the players, so
        // the panic direction can be asserted.
        host.Set(Guid, "Plasma Grenade", "PanicTowardEnemiesChance", 0f);
        var sent = SNet_Transport.Sent.Count;
        Take(1205, Vector3.zero);
        var tank = Enemy(4, new Vector3(0, 0, 4));
        var mark = host.Log.Mark();
        host.Game.Run("use");
        host.Game.Run("wait 0.4");
        Assert.Contains(host.Log.Since(mark), l => l.Contains("a stuck Plasma Grenade panics Tank (away from the players)."));
        Assert.Equal(ES_StateEnum.PathMove, tank.Locomotion.CurrentStateEnum);
        // The tank stands at z 4, with the player at the origin. A destination more than 10 m
        // further along +z shows it runs away rather than toward the players.
        Assert.True(tank.AI.m_navMeshAgent.destination.z > tank.Position.z + 10f);
        tank.AI.SetTarget(Local);
        // While panicked, setting a target is refused.
        Assert.Null(tank.AI.Target);
        Assert.Equal(1000f, tank.Damage.Health);

        host.Game.Run("wait 1");
        // The worked number is 1000 − 112.5 − 90 = 797.5 once the fuse ends. After that the panic
        // is over and targeting works again.
        Assert.Equal(1000f - 112.5f - 90f, tank.Damage.Health, 3); // stuck damage and the blast at its centre
        tank.AI.SetTarget(Local);
        Assert.Equal(Local, tank.AI.Target);
        Assert.Equal(new[] { "WelraDor.GTFO.EZ.AbsurdItems.GrenadeThrow", "WelraDor.GTFO.EZ.AbsurdItems.GrenadeStick", "WelraDor.GTFO.EZ.AbsurdItems.GrenadeDetonate" },
            NetworkEvents(sent).Where(e => e.Contains("Grenade")));
    }

    /// <summary>A teammate's throw plays here on its own fuse, a little behind the thrower's, and hurts no one; their late detonation shows no second blast.</summary>
    [Fact]
    public void ATeammatesGrenadePlaysHereButOnlyItsThrowerDealsDamage()
    {
        var tank = Enemy(4, new Vector3(2, 0, 10));
        // Each field becomes 4 bytes in BitConverter's byte order. A uint is written as itself,
        // and a byte is padded with three zeros. Anything else is unboxed as a float, so a boxed
        // int or double would throw InvalidCastException.
        static byte[] Packet(string name, params object[] fields) => NetworkAPI.Packet("WelraDor.GTFO.EZ.AbsurdItems." + name,
            fields.SelectMany(f => f switch { uint u => BitConverter.GetBytes(u), byte b => new byte[] { b, 0, 0, 0 }, _ => BitConverter.GetBytes((float)f) }).ToArray());
        // The packet comes from sender 77: an id, a byte, then six floats. No damage may follow
        // from it, since only the thrower deals damage.
        SNet_Transport.Deliver(77, Packet("GrenadeThrow", 0x03000001u, (byte)0, 0f, 1f, 10f, 0f, -5f, 0f));
        // Explosion sounds are counted before and after, so earlier blasts in the level do not
        // matter.
        var blasts = CellSound.Posted.Count(p => p.Event == AK.EVENTS.FRAGGRENADEEXPLODE.ToString());
        host.Game.Run("wait 1.9");
        // At 1.9 s the grenade still exists. By 2.2 s it is gone, having played exactly one blast
        // sound while the tank stays at 1000.
        Assert.Single(Engine.Live<HaloGrenade>()); // the thrower's fuse (1.3 s) plus the grace
        host.Game.Run("wait 0.3");
        Assert.Empty(Engine.Live<HaloGrenade>());
        Assert.Equal(blasts + 1, CellSound.Posted.Count(p => p.Event == AK.EVENTS.FRAGGRENADEEXPLODE.ToString()));
        Assert.Equal(1000f, tank.Damage.Health);
        // The thrower's detonation arrives after the local fuse already went off, and must not
        // play a second blast.
        SNet_Transport.Deliver(77, Packet("GrenadeDetonate", 0x03000001u, 0f, 0f, 10f));
        Assert.Equal(blasts + 1, CellSound.Posted.Count(p => p.Event == AK.EVENTS.FRAGGRENADEEXPLODE.ToString()));
    }

    [Fact]
    public void StimPackHealsAboveMaxThenDrainsAndBoostsDamage()
    {
        Take(1204, Vector3.zero);
        var tank = Enemy(4, new Vector3(0, 0, 20));
        Local.Damage.Health = 20f;
        host.Game.Run("use");
        host.Game.Run("wait 0.6");
        // Health is set to 20, and the stim adds 33% of 25 = 8.25, giving 28.25. Max health is
        // raised to match.
        Assert.Equal((28.25f, 28.25f), (Local.Damage.Health, Local.Damage.HealthMax)); // 33 % of 25, above max
        host.Game.Run("wait 1");
        // One second drains 1% of 25, which is 0.25: 28.25 → 28 for both health and max.
        Assert.Equal((28f, 28f), (Local.Damage.Health, Local.Damage.HealthMax)); // 1 % of 25 drained a second
        Shoot(tank, 10f);
        // While boosted, a 10-point shot takes 13.3, leaving 986.7. After 15 s the boost is gone,
        // with health back at 25 and the next shot taking 10: 976.7.
        Assert.Equal(986.7f, tank.Damage.Health, 3);
        host.Game.Run("wait 15");
        Assert.Equal((25f, 25f), (Local.Damage.Health, Local.Damage.HealthMax));
        Shoot(tank, 10f);
        Assert.Equal(976.7f, tank.Damage.Health, 3);
    }

    [Fact]
    public void OlderSettingsAreImportedOnceWithoutOverwritingOwnOnes()
    {
        // The import root holds two older config files and the plugin's own file. The own file
        // already sets Frag MaxCarried to 7, which must win over the older Hand Grenade value of
        // 9.
        var root = Path.Combine(host.Root, "import");
        var config = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "WelraDor.GTFO.EZ.cfg"), "[Artifacts]\nBold: Max Health (%) = 12\n");
        File.WriteAllText(Path.Combine(config, "WelraDor.GTFO.EZ.AbsurdWeapons.cfg"),
            "[Hand Grenade]\nMaxCarried = 9\nBlastDamage = 100\n[Loot]\nHandGrenadeWeight = 6\n[Stim Pack]\nHealPercent = 50\n");
        File.WriteAllText(Path.Combine(config, Guid + ".cfg"), "[Frag Grenade]\nMaxCarried = 7\n");
        var plugin = LoadCopy(root, patches: false);
        // Single throws unless exactly one bound key matches the section and key.
        string Value(string section, string key) => plugin.Config.Keys.Where(k => k.Section == section && k.Key == key).Select(k => plugin.Config[k].GetSerializedValue()).Single();
        Assert.Equal("12", Value("Artifacts", "Bold: Max Health (%)"));
        Assert.Equal("7", Value("Frag Grenade", "MaxCarried"));
        // Plasma's MaxCarried takes the old 9. BlastDamage is 150, 1.5 times the old 100, and
        // StuckDamage is 187.5, 1.25 times 150. The old loot weight of 6 becomes 3.
        Assert.Equal("9", Value("Plasma Grenade", "MaxCarried"));
        Assert.Equal("150", Value("Plasma Grenade", "BlastDamage"));
        Assert.Equal("187.5", Value("Plasma Grenade", "StuckDamage"));
        Assert.Equal("3", Value("Loot", "FragGrenadeWeight"));
        Assert.Equal("50", Value("Stim Pack", "HealPercent"));
        // Imported values are written back into the plugin's own file, not only held in memory.
        Assert.Contains("HealPercent = 50", File.ReadAllText(Path.Combine(config, Guid + ".cfg")));
    }

    [Fact]
    public void HostValuesDriveGrenadePickupsUntilCleared()
    {
        // Leaving first means the host values are applied between levels, before the next drop
        // builds pickups from the item block.
        host.Game.Run("leave");
        HostLevelSettings.Set(new Dictionary<string, float> { ["Frag Grenade/PickupCountMin"] = 6, ["Frag Grenade/PickupCountMax"] = 6 });
        Assert.Equal((6, 6), (ItemDataBlock.GetBlock(1203)!.ConsumableAmmoMin, ItemDataBlock.GetBlock(1203)!.ConsumableAmmoMax));
        host.Game.Run("drop");
        var frags = Engine.Live<ConsumablePickup_Core>().Where(p => p.ItemDataBlock!.persistentID == 1203).ToList();
        Assert.NotEmpty(frags);
        Assert.All(frags, f => Assert.Equal(6f, f.GetCustomData().ammo));
        HostLevelSettings.Clear();
        // Clearing restores the item block's own range of 2 to 5.
        Assert.Equal((2, 5), (ItemDataBlock.GetBlock(1203)!.ConsumableAmmoMin, ItemDataBlock.GetBlock(1203)!.ConsumableAmmoMax));
    }

    [Fact]
    public void MasterSwitchOffLoadsNothing()
    {
        var root = Path.Combine(host.Root, "off");
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", Guid + ".cfg"), "[0. Mod]\nEnabled = false\n");
        var mark = host.Log.Mark();
        var initialize = AccessTools.Method(typeof(GameDataInit), nameof(GameDataInit.Initialize));
        // The postfixes on GameDataInit.Initialize are counted before loading, so a switched-off
        // copy that patched anything would raise the count.
        var postfixes = Harmony.GetPatchInfo(initialize)!.Postfixes.Count;
        // With patches set to true, the copy's own PatchAll would run if loading got that far.
        // Only the master switch keeps it out.
        var plugin = LoadCopy(root, patches: true);
        // Only the Enabled key is bound, which shows loading stops right after reading the switch.
        Assert.Equal(new[] { "0. Mod/Enabled" }, plugin.Config.Keys.Select(k => k.Section + "/" + k.Key));
        Assert.Contains(host.Log.Since(mark), l => l.Contains("is switched off in its config ([0. Mod] Enabled) - not loading."));
        Assert.Equal(postfixes, Harmony.GetPatchInfo(initialize)!.Postfixes.Count);
        Assert.DoesNotContain(Engine.Live<MonoBehaviour>(), b => b.GetType().Assembly == plugin.GetType().Assembly);
    }

    /// <summary>
    /// blocked holds the assembly whose PatchAll is skipped. SkipBlocked is a Harmony prefix, and
    /// it returns false for that assembly, which makes Harmony skip the original method. Harmony
    /// fills assembly by matching PatchAll's parameter name.
    /// </summary>
    private static System.Reflection.Assembly? blocked;
    private static bool SkipBlocked(System.Reflection.Assembly assembly) => assembly != blocked;

    /// <summary>
    /// A fresh copy of the plugin loaded under another root. Without <paramref name="patches"/> its PatchAll is skipped
    /// (its patches would double the loaded plugin's for the rest of the run) and its behaviours are taken off again.
    /// </summary>
    private static BepInEx.Unity.IL2CPP.BasePlugin LoadCopy(string root, bool patches)
    {
        // A copy has the same Guid and takes over the chainloader entry. The loaded plugin is
        // saved here and put back in finally.
        var loaded = IL2CPPChainloader.Instance.Plugins[Guid];
        var type = HostFixture.FreshCopy(typeof(GTFO.EZ.AbsurdItems.Plugin));
        var hook = new Harmony("tests.skip-patch-all");
        blocked = type.Assembly;
        if (!patches)
            hook.Patch(AccessTools.Method(typeof(Harmony), nameof(Harmony.PatchAll), new[] { typeof(System.Reflection.Assembly) }),
                prefix: new HarmonyMethod(typeof(AbsurdItemsTests), nameof(SkipBlocked)));
        try
        {
            var plugin = global::Host.PluginLoader.LoadAll(root, new[] { type }).Single();
            if (!patches)
                foreach (var behaviour in Engine.Live<MonoBehaviour>().Where(b => b.GetType().Assembly == type.Assembly)) UnityEngine.Object.Destroy(behaviour);
            return plugin;
        }
        finally
        {
            // The skip hook is removed even if loading throws, so later PatchAll calls run
            // normally.
            hook.UnpatchAll("tests.skip-patch-all");
            IL2CPPChainloader.Instance.Plugins[Guid] = loaded;
        }
    }
}
