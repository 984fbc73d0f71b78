/*
 * Host-side tests that drive a running game through the shared HostFixture. Each test drops into a
 * level with "drop" and scripts input through host.Game.Run commands such as "gear", "hold Fire"
 * and "wait". It then checks enemy health, the wielded gear, objects in the scene, and the network
 * events recorded in SNet_Transport.Sent. Config values are changed through Set and put back in
 * finally blocks, because every test in the "Host" collection shares the fixture. Dispose makes
 * the local player master again and leaves the level, so each test starts from the same state.
 * ReloadGameData rebuilds the gear datablocks and reruns this plugin's two injector postfixes,
 * which lets the reload behaviour be tested without restarting the game.
 */
using GameData;
using Gear;
using HarmonyLib;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace Tests.Host;

/// <summary>
/// Tests in one xUnit collection share a single HostFixture and run one after another, never in
/// parallel, so the config and level state they change is seen in sequence.
/// </summary>
[Collection("Host")]
public class AbsurdWeaponsTests : IDisposable
{
    /// <summary>
    /// The plugin GUID that host.Set uses to find this plugin's config. Every network event name
    /// checked below starts with the same prefix.
    /// </summary>
    private const string Guid = "WelraDor.GTFO.EZ.AbsurdWeapons";
    /// <summary>
    /// Ids of the guns: each must have both a gear category and an offline gear block after
    /// startup. The reload test expects 1101 and 1102 to be skipped under the conditions it sets
    /// up.
    /// </summary>
    private static readonly uint[] Guns = { 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108, 1109, 1115, 1116, 1118, 1119 };
    /// <summary>
    /// Melee ids whose MeleeArchetypeDataBlock must carry the same persistentID it is looked up by.
    /// </summary>
    private static readonly uint[] Melee = { 1002, 1003, 1005, 1006 };
    private readonly HostFixture host;

    public AbsurdWeaponsTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Runs after every test, including failed ones. Resetting Master undoes the tests that make a
    /// remote player the master, and "leave" ends any level the test dropped into.
    /// </summary>
    public void Dispose()
    {
        SNet.Master = SNet.LocalPlayer;
        host.Game.Run("leave");
    }

    /// <summary>
    /// Writes one config entry of this plugin. Callers that change a value restore it in a finally
    /// block, since the config lives on the shared fixture and later tests would see the change.
    /// </summary>
    private void Set<T>(string section, string key, T value) => host.Set(Guid, section, key, value);

    /// <summary>
    /// The gear data loaded afresh (as a reload does), with another mod's block under an id given, then this plugin's own
    /// Initialize patches run again (the other plugins' ones change their own data, which their tests read).
    /// </summary>
    private static void ReloadGameData(uint takenArchetypeId = 0)
    {
        // The current items are set aside before everything is cleared. After GearData.Load, any
        // item it did not bring back is re-added from this list, so items registered before the
        // reload stay available.
        var items = ItemDataBlock.GetAllBlocks();
        // Clearing every gear-related block type makes the injectors run against freshly loaded
        // data, with nothing left from their earlier run.
        ArchetypeDataBlock.ClearBlocks(); GearCategoryDataBlock.ClearBlocks(); PlayerOfflineGearDataBlock.ClearBlocks(); ItemDataBlock.ClearBlocks();
        ItemFPSSettingsDataBlock.ClearBlocks(); RecoilDataBlock.ClearBlocks(); MeleeArchetypeDataBlock.ClearBlocks(); MeleeAnimationSetDataBlock.ClearBlocks();
        GearData.Load();
        foreach (var item in items.Where(i => !ItemDataBlock.HasBlock(i.persistentID))) ItemDataBlock.AddBlock(item);
        // An archetype named "OtherMods" is added under the given id before the injectors run, so
        // that id is already occupied when they try to claim it. A value of 0 adds nothing.
        if (takenArchetypeId != 0) ArchetypeDataBlock.AddBlock(new ArchetypeDataBlock { persistentID = takenArchetypeId, name = "OtherMods" });
        // Only this plugin's two injectors are rerun: each one's private static Postfix is found
        // by reflection and invoked without arguments. The ! operators make a renamed type or
        // method fail right here instead of being skipped.
        foreach (var injector in new[] { "GTFO.EZ.AbsurdWeapons.GunInjector", "GTFO.EZ.AbsurdWeapons.MeleeInjector" })
            typeof(GTFO.EZ.AbsurdWeapons.Plugin).Assembly.GetType(injector)!.GetMethod("Postfix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
    }

    [Fact]
    public void StartUpInjectsEveryWeaponWithItsSettings()
    {
        // Each gun needs both its category block and its offline gear block, or it could not show
        // up in a loadout.
        foreach (var id in Guns)
        {
            Assert.NotNull(GearCategoryDataBlock.GetBlock(id));
            Assert.NotNull(PlayerOfflineGearDataBlock.GetBlock(id));
        }
        // Id 1202 is checked only for an offline gear block, not for a category.
        Assert.NotNull(PlayerOfflineGearDataBlock.GetBlock(1202));
        Assert.All(Melee, id => Assert.Equal(id, MeleeArchetypeDataBlock.GetBlock(id)!.persistentID));
        var railgun = ArchetypeDataBlock.GetBlock(1108)!;
        // The railgun archetype carries the configured values: damage 9999, a 1.5 s shot delay and
        // a 5-round clip. The reload test later resets Damage to the same 9999.
        Assert.Equal((9999f, 1.5f, 5), (railgun.Damage, railgun.ShotDelay, railgun.DefaultClipSize));
        // The offline gear JSON is parsed into a GearIDRange. Its category component must point
        // back at 1108, which ties the loadout entry to the injected category.
        Assert.Equal(1108u, new GearIDRange(PlayerOfflineGearDataBlock.GetBlock(1108)!.GearJSON).GetCompID(eGearComponent.Category));

        // A melee weapon switched off stays in the data but leaves the loadout.
        Assert.Contains(GearManager.GetAllGearForSlot(InventorySlot.GearMelee), g => g.GetCompID(eGearComponent.Category) == 1006);
        // The switch must take effect on the loadout without a reload. The finally block turns it
        // back on so later tests still find 1006 in the melee slot.
        Set("Shadow Dagger", "Shadow Dagger Enabled", false);
        try { Assert.DoesNotContain(GearManager.GetAllGearForSlot(InventorySlot.GearMelee), g => g.GetCompID(eGearComponent.Category) == 1006); }
        finally { Set("Shadow Dagger", "Shadow Dagger Enabled", true); }
    }

    [Fact]
    public void AReloadSkipsASwitchedOffGunAndATakenId()
    {
        // Marks the current end of the log so that only lines written during this reload are
        // searched.
        var mark = host.Log.Mark();
        Set("Plasma Guns", "Plasma Pistol Enabled", false);
        Set("Railgun", "Damage", 50f);
        try
        {
            // Id 1102 is occupied before injection, so the Hive Pistol must be skipped and an
            // error logged. The Plasma Pistol is skipped because it is switched off, and its
            // category 1101 must then be missing.
            ReloadGameData(takenArchetypeId: 1102);
            Assert.Null(GearCategoryDataBlock.GetBlock(1101));
            Assert.Null(GearCategoryDataBlock.GetBlock(1102));
            // The archetype takes the config value in force at injection time, which is 50 here,
            // not the 9999 default.
            Assert.Equal(50f, ArchetypeDataBlock.GetBlock(1108)!.Damage);
            var lines = host.Log.Since(mark);
            Assert.Contains(lines, l => l.Contains("Plasma Pistol disabled in the config - not adding it."));
            Assert.Contains(lines, l => l.StartsWith("[Error") && l.Contains("id 1102 is already taken by another mod's datablock - not adding the Hive Pistol."));
        }
        finally
        {
            Set("Plasma Guns", "Plasma Pistol Enabled", true);
            Set("Railgun", "Damage", 9999f);
            // A reload with no id taken rebuilds the normal gear for the tests that follow. The
            // check after the finally block confirms the Plasma Pistol came back.
            ReloadGameData();
        }
        Assert.NotNull(GearCategoryDataBlock.GetBlock(1101));
    }

    /// <summary>
    /// The local player agent. The ! assumes a level is loaded, so this is only used after "drop".
    /// </summary>
    private static PlayerAgent Local => PlayerManager.GetLocalPlayerAgent()!;
    /// <summary>
    /// The category id of the item in hand. It tells the game's guns apart from this mod's guns.
    /// </summary>
    private static uint WieldedCategory => Local.Inventory.WieldedItem!.GearCategoryData!.persistentID;
    /// <summary>
    /// Decodes every packet sent after index from with NetworkAPI.Unpack and returns the event
    /// names. Callers read Sent.Count before a step to see only that step's events.
    /// </summary>
    private static List<string> SentEvents(int from) => SNet_Transport.Sent.Skip(from).Select(p => GTFO.API.NetworkAPI.Unpack(p.Bytes).EventName).ToList();

    [Fact]
    public void GearCyclingStepsThroughOurGunsAndRestores()
    {
        host.Game.Run("drop");
        host.Game.Run("wait 0.1"); // after GTFO.EZ's full ammo on drop
        var start = WieldedCategory;
        var gun = (BulletWeapon)Local.Inventory.WieldedItem!;
        // A clip of 5 and health of 20 are set before cycling starts. The end of the test expects
        // exactly these values back.
        gun.SetCurrentClip(5);
        Local.Damage.Health = 20f;
        // Counting Sent here marks where the packets caused by pressing End begin.
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("press End");
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.AbsurdToggle.v2", SentEvents(sent));
        host.Game.Run("press SelectStandard");
        host.Game.Run("wait 0.5");
        var first = WieldedCategory;
        // The Guns list starts at 1101, so a category above 1100 shows that the first
        // SelectStandard moved to one of this mod's guns.
        Assert.True(first > 1100, $"category {first}");
        // A gun cycled into arrives with a full clip.
        Assert.Equal(Local.Inventory.WieldedItem!.Cast<BulletWeapon>().ClipSize, Local.Inventory.WieldedItem.GetCurrentClip());
        host.Game.Run("press SelectStandard");
        host.Game.Run("wait 0.5");
        // A second press moves on to a different gun rather than staying on the first.
        Assert.NotEqual(first, WieldedCategory);
        // Health is dropped to 3 while cycling. After End it must read 20 again, so the value
        // saved at the first press is restored rather than the current one kept.
        Local.Damage.Health = 3f;
        host.Game.Run("press End");
        host.Game.Run("wait 0.5");
        // Pressing End a second time returns to the gun held before, with its clip of 5 and the
        // health of 20.
        Assert.Equal(start, WieldedCategory);
        Assert.Equal(5, Local.Inventory.WieldedItem!.GetCurrentClip());
        Assert.Equal(20f, Local.Damage.Health);
    }

    /// <summary>An enemy of the level, that far ahead of the local player, who looks at it.</summary>
    private static Enemies.EnemyAgent EnemyAhead(float meters, uint type = 4, PlayerAgent? of = null)
    {
        // Defaults to the local player. The bot test passes another agent so the enemy spawns
        // ahead of that agent instead.
        of ??= Local;
        // The enemy spawns aggressive in the agent's course node, the given distance along world
        // +Z from the agent, whatever way the agent is facing.
        var enemy = Enemies.EnemyAllocator.Current.SpawnEnemy(type, of.CourseNode!, Agents.AgentMode.Agressive, of.Position + Vector3.forward * meters, Quaternion.identity);
        // Turns the camera onto the enemy's aim target so the next shot is aimed at it.
        of.FPSCamera.transform.LookAt(enemy.AimTarget.position);
        return enemy;
    }

    /// <summary>
    /// Selects the gear by name and waits 0.5 s for it to be wielded, then holds Fire for the given
    /// time and releases. A 0.1 s hold gives a single shot, while stream weapons keep firing for
    /// the whole hold.
    /// </summary>
    private void Shoot(string gear, float seconds)
    {
        host.Game.Run("gear " + gear);
        host.Game.Run("wait 0.5");
        host.Game.Run("hold Fire");
        host.Game.Run($"wait {seconds}");
        host.Game.Run("release Fire");
    }

    [Fact]
    public void HiveGunsMarkTheEnemiesTheyLockOnto()
    {
        host.Game.Run("drop");
        EnemyAhead(10f);
        host.Game.Run("gear HivePistol");
        host.Game.Run("wait 0.2");
        // The lock marker must exist while a Hive gun is held with an enemy in view. Switching to
        // the game's pistol must remove it at once, with no wait in between.
        Assert.NotNull(GameObject.Find("GTFO.EZ.AbsurdWeapons Hive Lock"));
        host.Game.Run("gear PistolSemi");
        Assert.Null(GameObject.Find("GTFO.EZ.AbsurdWeapons Hive Lock"));
    }

    [Theory]
    [InlineData("PlasmaPistol")]
    [InlineData("HiveRifle")]
    public void SeekerGunsHitTheEnemyAhead(string gear)
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(10f);
        var sent = SNet_Transport.Sent.Count;
        Shoot(gear, 1f);
        host.Game.Run("wait 1");
        // Health below maximum shows that at least one hit landed. The message reports the
        // remaining health if it did not.
        Assert.True(enemy.Damage.Health < enemy.Damage.HealthMax, $"{enemy.Damage.Health}");
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.SeekerShot", SentEvents(sent));
    }

    [Fact]
    public void TentacleCannonBitesTheEnemyAheadFromBiggerPools()
    {
        // Type1 is the pool checked for the enlarged limit before the cannon is fired.
        Assert.Equal(80, GPUC_Setup.Limits[GPUCurvyType.Type1]); // 20, times the default multiplier 4
        host.Game.Run("drop");
        var enemy = EnemyAhead(6f);
        var sent = SNet_Transport.Sent.Count;
        Shoot("TentacleCannon", 1f);
        var gun = Local.Inventory.WieldedItem!.Cast<BulletWeapon>();
        // The clip is checked right after the one-second hold, before the extra wait for the hit.
        Assert.InRange(gun.GetCurrentClip(), 1, gun.ClipSize - 1); // spent by the time held, not by the shot
        host.Game.Run("wait 1");
        Assert.True(enemy.Damage.Health < enemy.Damage.HealthMax, $"{enemy.Damage.Health}");
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.TentacleLash", SentEvents(sent));
    }

    /// <summary>A weak lock (a padlock) or a wall of the level at a point.</summary>
    private static T Place<T>(Vector3 at, Vector3 size) where T : Component
    {
        // The object is named after the component type and placed at an absolute world position.
        var go = new GameObject(typeof(T).Name);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        // For Place<Transform>, GetComponent returns the Transform every GameObject already has,
        // so only a box collider is added and the object acts as a wall. For other component
        // types, the component is added.
        return go.GetComponent<T>() ?? (T)go.AddComponent(typeof(T));
    }

    [Theory]
    [InlineData("LaserPistol")]
    [InlineData("LaserRifle")]
    public void LasersBurnTheEnemyAheadAndDrainByTime(string gear)
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(10f);
        var sent = SNet_Transport.Sent.Count;
        Shoot(gear, 1f);
        var gun = Local.Inventory.WieldedItem!.Cast<BulletWeapon>();
        Assert.True(enemy.Damage.Health < enemy.Damage.HealthMax, $"{enemy.Damage.Health}");
        // After a one-second hold the clip has fallen but is not empty: lasers use ammo by time
        // held.
        Assert.InRange(gun.GetCurrentClip(), 1, gun.ClipSize - 1);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.LaserBeam", SentEvents(sent));
    }

    [Fact]
    public void AnEmptyStreamGunRefillsFromTheReserveAndStopsWhenBothAreOut()
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(10f);
        host.Game.Run("gear LaserPistol");
        host.Game.Run("wait 0.5");
        var gun = Local.Inventory.WieldedItem!.Cast<BulletWeapon>();
        var ammo = PlayerBackpackManager.LocalBackpack!.AmmoStorage;
        // With an empty clip and 10 rounds in reserve, holding Fire must move the reserve into the
        // clip within 0.2 s, leaving 0 in reserve and 1 to 10 rounds in the clip.
        gun.SetCurrentClip(0);
        ammo.SetAmmo(AmmoType.Standard, 10f);
        host.Game.Run("hold Fire");
        host.Game.Run("wait 0.2");
        Assert.Equal(0f, ammo.StandardAmmo.AmmoInPack);
        Assert.InRange(gun.GetCurrentClip(), 1, 10);
        // By 1.5 s later both clip and reserve are expected to be spent. Health read then must not
        // change over the next 0.5 s of holding Fire, showing that firing stops once both are
        // empty.
        host.Game.Run("wait 1.5");
        var health = enemy.Damage.Health;
        host.Game.Run("wait 0.5");
        host.Game.Run("release Fire");
        Assert.Equal(0, gun.GetCurrentClip());
        Assert.Equal(health, enemy.Damage.Health);
    }

    [Fact]
    public void RailgunHitsEveryEnemyOnTheLineAndLocksUpToTheWall()
    {
        host.Game.Run("drop");
        // Two enemies stand on the line at 6 m and 9 m. An open lock sits at z 12, a 10 m wide,
        // 0.5 m thick wall at z 14, and a second lock behind it at z 16. One shot must kill both
        // enemies and break only the lock in front of the wall.
        var near = EnemyAhead(6f, type: 3);
        var far = Enemies.EnemyAllocator.Current.SpawnEnemy(3, Local.CourseNode!, Agents.AgentMode.Agressive, Local.Position + Vector3.forward * 9f, Quaternion.identity);
        var open = Place<LevelGeneration.LG_WeakLockDamage>(new Vector3(0f, 0.4f, 12f), Vector3.one * 0.3f);
        Place<Transform>(new Vector3(0f, 1f, 14f), new Vector3(10f, 4f, 0.5f));
        var walled = Place<LevelGeneration.LG_WeakLockDamage>(new Vector3(0f, 0f, 16f), Vector3.one * 0.3f);
        var sent = SNet_Transport.Sent.Count;
        Shoot("Railgun", 0.1f);
        Assert.False(near.Alive);
        Assert.False(far.Alive);
        Assert.True(open.IsBroken);
        Assert.False(walled.IsBroken);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.RailShot", SentEvents(sent));
    }

    [Fact]
    public void ChainLightningJumpsToTheNextEnemyAndTheWielderGlows()
    {
        host.Game.Run("drop");
        var first = EnemyAhead(8f);
        // The second enemy is 2 m to the side and 9 m ahead, off the line of fire, so its damage
        // can only come from the chain jumping to it.
        var second = Enemies.EnemyAllocator.Current.SpawnEnemy(4, Local.CourseNode!, Agents.AgentMode.Agressive, Local.Position + new Vector3(2f, 0f, 9f), Quaternion.identity);
        var sent = SNet_Transport.Sent.Count;
        Shoot("ChainLightningGun", 0.5f);
        Assert.True(first.Damage.Health < first.Damage.HealthMax);
        Assert.True(second.Damage.Health < second.Damage.HealthMax);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.ChainLightning", SentEvents(sent));
        // An EffectLight under the wielded item is the glow on the wielder.
        Assert.NotNull(Local.Inventory.WieldedItem!.GetComponentInChildren<EffectLight>());
    }

    [Fact]
    public void GrenadeFliesIntoTheEnemyAheadAndBlows()
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(8f, type: 3);
        Local.FPSCamera.transform.LookAt(enemy.Position + Vector3.up * 0.5f); // the lob rises into the body
        var sent = SNet_Transport.Sent.Count;
        Shoot("GrenadePistol", 0.1f);
        host.Game.Run("wait 3");
        Assert.True(enemy.Damage.Health < enemy.Damage.HealthMax);
        var events = SentEvents(sent);
        // Both the current and the plain form of the launch event are sent for one shot.
        // LaunchFrom below builds both forms: the v2 payload carries three more floats.
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeLaunch.v2", events);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeLaunch", events);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeDetonate", events);
    }

    [Fact]
    public void RocketLauncherNeverAimsAndAimDetonatesTheOldestRocket()
    {
        host.Game.Run("drop");
        // At 60 m the enemy is far beyond where the first rocket is detonated.
        var enemy = EnemyAhead(60f, type: 3);
        var sent = SNet_Transport.Sent.Count;
        Shoot("RocketLauncher", 0.1f);
        host.Game.Run("wait 0.8");
        // A second shot 0.8 s after the first puts two rockets in flight before Aim is held.
        host.Game.Run("press Fire");
        // The rockets in flight, ordered by their z position.
        var rockets = Rockets.OrderBy(r => r.transform.position.z).ToList();
        Assert.Equal(2, rockets.Count);
        host.Game.Run("hold Aim");
        // Holding Aim must not raise the item's aim trigger on this weapon.
        Assert.False(Local.FPItemHolder!.ItemAimTrigger);
        host.Game.Run("release Aim");
        Assert.Equal(rockets[0], Assert.Single(Rockets)); // the oldest, farthest ahead, went off
        host.Game.Run("wait 1");
        Assert.Equal(enemy.Damage.HealthMax, enemy.Damage.Health); // it went off short of the enemy
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.RocketDetonate", SentEvents(sent));
    }

    /// <summary>
    /// Rockets are found by object name across the whole scene. Each query is re-evaluated when
    /// enumerated, so it reflects the rockets alive at that moment.
    /// </summary>
    private static IEnumerable<GameObject> Rockets => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == "GTFO.EZ.AbsurdWeapons Rocket");

    /// <summary>A bot's gun on this machine, with no category to tell it by: only the synced form's Fire says which gun shoots.</summary>
    [Theory]
    [InlineData(typeof(BulletWeaponSynced), 1107u, 0)] // Laser Rifle: no stream fire
    [InlineData(typeof(BulletWeaponSynced), 1108u, 1)] // Railgun: the shot, but not the game's ray
    [InlineData(typeof(ShotgunSynced), 1118u, 1)]      // Rocket Launcher: the shot, but not the game's ray
    public void ATeammatesSyncedGunLeavesOutTheGamesRayAndStream(Type form, uint gunId, int shots)
    {
        host.Game.Run("drop");
        var bot = PlayerManager.PlayerAgentsInLevel.First(a => a.Owner.IsBot);
        var enemy = EnemyAhead(10f, of: bot);
        // A bare component of the given synced type on a new GameObject. Owner and archetype are
        // set by hand, so the synced Fire alone decides what happens.
        var gun = (BulletWeapon)new GameObject("Synced").AddComponent(form);
        (gun.Owner, gun.ArchetypeData) = (bot, ArchetypeDataBlock.GetBlock(gunId));
        gun.SetCurrentClip(gun.ClipSize);
        gun.Fire();
        // The clip falls by shots: 0 for the laser rifle, and 1 for the railgun and the rocket
        // launcher.
        Assert.Equal(gun.ClipSize - shots, gun.GetCurrentClip());
        // The enemy ahead of the bot keeps full health, so none of these forms hits it through the
        // game's own ray.
        Assert.Equal(enemy.Damage.HealthMax, enemy.Damage.Health);
    }

    [Fact]
    public void ShrinkBeamShrinksThenTheEnemyRegrows()
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(10f);
        var sent = SNet_Transport.Sent.Count;
        Shoot("ShrinkBeam", 1f);
        // After a one-second beam the scale lies between 0.6 and 0.9, and the enemy is still
        // alive.
        Assert.InRange(enemy.transform.localScale.x, 0.6f, 0.9f);
        Assert.True(enemy.Alive);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.ShrinkBeam.v2", SentEvents(sent));
        host.Game.Run("wait 4");
        // Four seconds later the scale is back to 1 within three decimal places.
        Assert.Equal(1f, enemy.transform.localScale.x, 3);
    }

    [Theory]
    [InlineData(10f, 3f)]  // shrunk to the minimum
    [InlineData(1.8f, 1.5f)] // small enough, and underfoot
    public void ShrinkBeamPops(float meters, float seconds)
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(meters);
        // This is a point low on the body, not the aim target used by EnemyAhead.
        Local.FPSCamera.transform.LookAt(enemy.Position + Vector3.up * 0.55f); // low enough to keep on it as it shrinks
        Shoot("ShrinkBeam", seconds);
        // Both cases kill: a 3 s beam at 10 m, or 1.5 s at 1.8 m.
        Assert.False(enemy.Alive);
    }

    /// <summary>
    /// Places an enemy at an offset from the local player, including to the side. Unlike
    /// EnemyAhead, it leaves the camera where it is.
    /// </summary>
    private static Enemies.EnemyAgent EnemyAt(Vector3 offset, uint type = 4)
        => Enemies.EnemyAllocator.Current.SpawnEnemy(type, Local.CourseNode!, Agents.AgentMode.Agressive, Local.Position + offset, Quaternion.identity);

    /// <summary>The melee weapon wielded, fire held that long and let go, and the swing played out.</summary>
    private void Swing(string gear, float hold)
    {
        host.Game.Run("gear " + gear);
        host.Game.Run("wait 0.5");
        host.Game.Run("hold Fire");
        host.Game.Run($"wait {hold}");
        host.Game.Run("release Fire");
        // The short wait lets the release be handled before the test checks anything.
        host.Game.Run("wait 0.1");
    }

    [Fact]
    public void KatanaFullChargeDashesThroughTheEnemiesAhead()
    {
        host.Game.Run("drop");
        var start = Local.Position;
        var enemy = EnemyAhead(4f, type: 3);
        // A 1.2 s hold counts as a full charge.
        Swing("Katana", 1.2f);
        host.Game.Run("wait 1");
        // The player must have moved more than 2 m along +Z, through the enemy 4 m ahead.
        Assert.True(Local.Position.z - start.z > 2f, $"moved to {Local.Position}");
        Assert.True(enemy.Damage.Health < enemy.Damage.HealthMax);
    }

    [Fact]
    public void MjolnirThunderclapSparesTheStruckEnemyAndFullChargeThrows()
    {
        host.Game.Run("drop");
        var struck = EnemyAhead(1.5f);
        var near = EnemyAt(new Vector3(2f, 0f, 2f));
        var sent = SNet_Transport.Sent.Count;
        // A 0.05 s hold is a light swing. It hits the enemy 1.5 m ahead, and its burst must reach
        // the one placed 2 m right and 2 m ahead.
        Swing("Mjolnir", 0.05f);
        host.Game.Run("wait 0.5");
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.ImpactBurst", SentEvents(sent));
        Assert.True(near.Damage.Health < near.Damage.HealthMax);
        Assert.Single(struck.Damage.Hits); // the swing alone
        var far = EnemyAt(new Vector3(-4f, 0f, 8f));
        Local.FPSCamera.transform.LookAt(far.AimTarget.position);
        // A 1.5 s hold is a full charge. On release the hammer is thrown at the far enemy the
        // camera now faces.
        host.Game.Run("hold Fire");
        host.Game.Run("wait 1.5");
        host.Game.Run("release Fire");
        host.Game.Run("wait 0.5");
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.MjolnirThrow.v2", SentEvents(sent));
        host.Game.Run("wait 1");
        Assert.True(far.Damage.Health < far.Damage.HealthMax);
    }

    [Fact]
    public void WarhammerHitSlidesTheStruckEnemyIntoTheWall()
    {
        host.Game.Run("drop");
        var struck = EnemyAhead(1.5f);
        // A 10 m wide wall at z 4 lies behind the struck enemy.
        Place<Transform>(new Vector3(0f, 1f, 4f), new Vector3(10f, 4f, 0.5f));
        Swing("Warhammer", 0.05f);
        host.Game.Run("wait 2");
        Assert.InRange(struck.Position.z, 2.5f, 3.75f); // slid 4 m, stopped by the wall
        Assert.Equal(3, struck.Damage.Hits.Count);      // the swing, the shockwave, the slam
    }

    [Fact]
    public void WarhammerFullChargeSlamsTheGroundAndKnocksEveryoneAround()
    {
        host.Game.Run("drop");
        // The camera faces world +Z and no enemy is looked at. The slam must still reach the enemy
        // placed 3 m right and 3 m ahead.
        Local.FPSCamera.transform.forward = Vector3.forward;
        var nearby = EnemyAt(new Vector3(3f, 0f, 3f));
        var from = nearby.Position;
        Swing("Warhammer", 1.5f);
        host.Game.Run("wait 2");
        Assert.True(nearby.Damage.Health < nearby.Damage.HealthMax);
        // The enemy must be pushed more than 2 m from where it stood, as well as damaged.
        Assert.True(Vector3.Distance(from, nearby.Position) > 2f, $"slid to {nearby.Position}");
    }

    [Fact]
    public void AClientsWarhammerAsksTheHostToKnock()
    {
        // A remote player with lookup 77 is made master, so the local game acts as a client. The
        // finally block removes it again.
        var hostPlayer = SNet.AddPlayer(77, "Host", false);
        SNet.Master = hostPlayer;
        try
        {
            host.Game.Run("drop");
            var struck = EnemyAhead(1.5f);
            var from = struck.Position;
            var sent = SNet_Transport.Sent.Count;
            Swing("Warhammer", 0.05f);
            host.Game.Run("wait 1");
            // The client does not move the enemy itself; its position must stay exactly the same.
            Assert.Equal(from, struck.Position);
            // The knock request must be a packet addressed to the host player.
            Assert.Contains(SNet_Transport.Sent.Skip(sent), p => p.To == hostPlayer && GTFO.API.NetworkAPI.Unpack(p.Bytes).EventName == "WelraDor.GTFO.EZ.AbsurdWeapons.Knockback.v2");
        }
        finally { SNet.RemovePlayer(hostPlayer); }
    }

    [Fact]
    public void ShadowDaggerChargedHitHidesItsWielder()
    {
        host.Game.Run("drop");
        var enemy = EnemyAhead(1.5f);
        Swing("ShadowDagger", 1.2f);
        Assert.NotNull(Local.Inventory.WieldedItem!.GetComponentInChildren<EffectLight>());
        // While hidden, a target request for the wielder leaves the enemy with no target.
        enemy.AI.SetTarget(Local);
        Assert.Null(enemy.AI.Target);
        enemy.Damage.Health = 1f; // a kill while hidden stacks the bonus
        var mark = host.Log.Mark();
        host.Game.Run("press Fire");
        host.Game.Run("wait 0.6");
        // The kill is checked only through the log line, which ends with the damage bonus.
        Assert.Contains(host.Log.Since(mark), l => l.Contains("Shadow Dagger: kill while hidden - damage +"));
        // Five seconds later the hiding has worn off, and the same request makes the wielder the
        // target again.
        host.Game.Run("wait 5");
        enemy.AI.SetTarget(Local);
        Assert.Equal(Local, enemy.AI.Target);
    }

    [Fact]
    public void ShadowDaggerLightSwingsAtItsTempo()
    {
        host.Game.Run("drop");
        EnemyAhead(1.5f);
        Swing("ShadowDagger", 0.05f);
        var dagger = Local.Inventory.WieldedItem!.Cast<MeleeWeaponFirstPerson>();
        // A light swing plays the weapon animator at 2.5 times speed. A second later it is back at
        // 1.
        Assert.Equal(2.5f, dagger.WeaponAnimator!.speed);
        host.Game.Run("wait 1");
        Assert.Equal(1f, dagger.WeaponAnimator.speed);
    }

    /// <summary>
    /// The planted banner found by name. It is null once the banner has been picked up or has
    /// retired.
    /// </summary>
    private static GameObject? Banner => GameObject.Find("GTFO.EZ.AbsurdWeapons Victory Banner");

    [Fact]
    public void VictoryBannerPlantsAHealingPylonThatUsePicksUp()
    {
        host.Game.Run("drop");
        host.Game.Run("gear VictoryBanner");
        host.Game.Run("wait 0.2");
        Local.Damage.Health = 10f;
        var sent = SNet_Transport.Sent.Count;
        host.Game.Run("press Fire");
        Assert.NotNull(Banner);
        // Planting switches the player to the standard gun slot.
        Assert.Equal(InventorySlot.GearStandard, Local.Inventory.WieldedSlot);
        Assert.Contains("WelraDor.GTFO.EZ.AbsurdWeapons.BannerPlant.v2", SentEvents(sent));
        host.Game.Run("wait 2");
        // Health of 10 must rise into 12 to 25 within two seconds of planting.
        Assert.InRange(Local.Damage.Health, 12f, 25f);
        // The camera aims 1.1 m above the banner's base. Use there must pick it up and return the
        // player to the class slot.
        Local.FPSCamera.transform.LookAt(Banner!.transform.position + Vector3.up * 1.1f);
        host.Game.Run("press Use");
        host.Game.Run("wait 0.1");
        Assert.Null(Banner);
        Assert.Equal(InventorySlot.GearClass, Local.Inventory.WieldedSlot);
    }

    [Fact]
    public void VictoryBannerRetiresWhenTheToolLeavesTheSlot()
    {
        host.Game.Run("drop");
        host.Game.Run("gear VictoryBanner");
        host.Game.Run("press Fire");
        host.Game.Run("wait 1");
        Assert.NotNull(Banner); // the tool is still in its slot: the banner stays
        // Swapping the class tool for another one removes the planted banner.
        host.Game.Run("gear Glue_distance");
        host.Game.Run("wait 1");
        Assert.Null(Banner);
        // A one-second lifetime makes the banner retire even while the tool stays in its slot. The
        // finally block restores 600 s.
        Set("Victory Banner", "SafetyLifetimeSeconds", 1f);
        try
        {
            host.Game.Run("gear VictoryBanner");
            host.Game.Run("press Fire");
            Assert.NotNull(Banner);
            host.Game.Run("wait 1.2");
            Assert.Null(Banner); // outlived its lifetime
        }
        finally { Set("Victory Banner", "SafetyLifetimeSeconds", 600f); }
    }

    [Theory]
    [InlineData("Railgun", "GAUSSPISTOLFIRE2D_RANDOM", 0)]
    [InlineData("PistolSemi", null, 1)]
    public void OverriddenGunsPlayTheirOwnShotSound(string gear, string? sound, int gameAudio)
    {
        host.Game.Run("drop");
        // Clears the recorded sound posts so only this shot's sounds are checked.
        CellSound.Posted.Clear();
        Shoot(gear, 0.1f);
        var gun = Local.Inventory.WieldedItem!.Cast<BulletWeapon>();
        // The railgun plays the game's fire audio 0 times and posts its own event instead. The
        // game's pistol plays it once and has no posted sound to check.
        Assert.Equal(gameAudio, gun.FireAudioPlays);
        if (sound != null) Assert.Contains(CellSound.Posted, p => p.Name == sound);
    }

    [Fact]
    public void AClientSaysHelloAndIsWarnedOnceWhenTheHostLacksTheMod()
    {
        // A remote player is made master. The host-lacks-mod warning expected below shows this
        // host never answers.
        var hostPlayer = SNet.AddPlayer(77, "Host", false);
        SNet.Master = hostPlayer;
        try
        {
            var mark = host.Log.Mark();
            var sent = SNet_Transport.Sent.Count;
            host.Game.Run("drop");
            var enemy = EnemyAhead(10f);
            host.Game.Run("wait 12");
            // Over 12 s, a Hello every 5 s gives three sends.
            Assert.Equal(3, SentEvents(sent).Count(e => e == "WelraDor.GTFO.EZ.AbsurdWeapons.Hello.v2")); // every 5 s

            // Two shots that would need the host still give only one warning in the log.
            Shoot("ShrinkBeam", 0.5f);
            Shoot("ShrinkBeam", 0.5f);
            Assert.Single(host.Log.Since(mark), l => l.Contains("the host isn't running this mod"));
        }
        finally { SNet.RemovePlayer(hostPlayer); }
    }

    /// <summary>A grenade launch as another player's game sends it: id, position, velocity, and (current form) gravity, bounciness, fuse.</summary>
    private static void LaunchFrom(ulong sender, bool current, uint id)
    {
        // The legacy form is six floats. The current form adds three more, as the summary lists.
        var floats = current ? new[] { 0f, 1f, 5f, 0f, 0f, 10f, 18f, 0.5f, 2.5f } : new[] { 0f, 1f, 5f, 0f, 0f, 10f };
        // The payload is the 4-byte id followed by each float's 4 bytes, in BitConverter's
        // platform byte order.
        var payload = BitConverter.GetBytes(id).Concat(floats.SelectMany(BitConverter.GetBytes)).ToArray();
        var name = "WelraDor.GTFO.EZ.AbsurdWeapons.GrenadeLaunch" + (current ? ".v2" : "");
        // Delivers the packet as if it came from sender, so the plugin handles it as a remote
        // launch.
        SNet_Transport.Deliver(sender, GTFO.API.NetworkAPI.Packet(name, payload));
    }

    /// <summary>
    /// Counts the launcher grenades present in the scene, found by name.
    /// </summary>
    private static int Grenades => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "GTFO.EZ.AbsurdWeapons Launcher Grenade");

    [Fact]
    public void LegacyCopiesAreIgnoredOnceASenderIsHeardOnTheCurrentForm()
    {
        host.Game.Run("drop");
        // Sender 55 has not yet used the current form, so its legacy launch still spawns a
        // grenade.
        LaunchFrom(55, current: false, 1);
        Assert.Equal(1, Grenades);
        // Once 55 is heard on v2, the legacy copy of launch 2 is ignored: the count is 2, not 3.
        LaunchFrom(55, current: true, 2);
        LaunchFrom(55, current: false, 2);
        Assert.Equal(2, Grenades);
    }

    [Fact]
    public void MigrationsMoveUntouchedOldDefaultsOnce()
    {
        var text = File.ReadAllText(host.Plugin(Guid).Config.ConfigFilePath); // it held 200, the old default (HostFixture.OldDefaults)
        Assert.Contains("PenetrationRange = 1000\n", text);
        Assert.Contains("ShrinkLoopStop = CHOSEN\n", text); // a value the player chose stays
        // The config records the migration version it has reached, so the same move is not applied
        // again.
        Assert.Contains("Config Migration Version = 14\n", text);
        Assert.Contains(host.Log.Since(0), l => l.EndsWith("GTFO.EZ.AbsurdWeapons config: [Railgun] PenetrationRange moved from its old default 200 to 1000."));
    }

    [Theory]
    [InlineData("Katana", 6.9f)]
    [InlineData("Knife", 1f)]
    public void BladesStretchByTheirSetting(string gear, float factor)
    {
        host.Game.Run("drop");
        host.Game.Run("gear " + gear);
        var holder = Local.Inventory.WieldedItem!.GetComponent<GearPartHolder>()!;
        var head = holder.MeleeHeadPart!.transform;
        // The blade's y scale equals the factor: 6.9 for the Katana, 1 for the Knife.
        Assert.Equal(factor, head.localScale.y, 3);
        // The head is shifted 0.3 m per unit of scale. The Katana's y is then 0.15 + 2.07 = 2.22
        // and the Knife's is 0.45.
        Assert.Equal(0.15f, head.localPosition.y - 0.3f * factor, 3); // the end at the handle stays put
    }

    [Fact]
    public void MasterSwitchOffLoadsNothing()
    {
        // Loads a separate copy of the plugin from a switched-off config. Its config must hold
        // only the master switch, and before must equal after.
        var (plugin, _, before, after) = host.LoadCopy(typeof(GTFO.EZ.AbsurdWeapons.Plugin), "absurd-off", HostFixture.SwitchedOff);
        Assert.Equal(new[] { "0. Mod/Enabled" }, plugin.Config.Keys.Select(k => k.Section + "/" + k.Key));
        Assert.Equal(before, after);
    }
}
