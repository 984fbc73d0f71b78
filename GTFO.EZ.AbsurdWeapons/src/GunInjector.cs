/*
 * Adds a set of custom weapons and one deployable tool to the game's data tables after the game's
 * own data initialisation, each under one fixed id shared across its rows. Bind must run first,
 * because it creates the config entries that every builder reads. The Harmony postfix on
 * GameDataInit.Initialize then passes each weapon through TryAdd, which skips disabled, already
 * built or id-colliding entries and otherwise calls a builder. Each builder clones a stock gear
 * row and archetype, rewrites fire mode, damage, delay, spread and magazine, and may add its own
 * first-person hold and zero-kick recoil rows. It then hands all of this to Register, which writes
 * the archetype, category and gear rows in that order and records the id that IsOurs answers from.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using Localization;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Running as a postfix means the stock rows that the name lookups below depend on have already
/// been loaded by Initialize when this code runs.
/// </summary>
[HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
internal static class GunInjector
{
    /// <summary>
    /// Each id becomes the persistentID of that weapon's archetype, category and gear rows, and of
    /// its hold and recoil rows when those are added. The id must therefore be free in all of those
    /// tables: TryAdd checks the first three, and the hold and recoil helpers check their own.
    /// </summary>
    internal const uint PlasmaPistolId = 1101;
    internal const uint HivePistolId = 1102;
    internal const uint TentacleCannonId = 1103;
    internal const uint HiveRifleId = 1104;
    internal const uint PlasmaRifleId = 1105;
    internal const uint LaserPistolId = 1106;
    internal const uint LaserRifleId = 1107;
    internal const uint RailgunId = 1108;
    internal const uint ChainLightningId = 1109;
    internal const uint GrenadePistolId = 1115;
    internal const uint GrenadeRifleId = 1116;
    internal const uint RocketLauncherId = 1118;
    internal const uint ShrinkBeamId = 1119;
    /// <summary>
    /// The banner is built by AddGlueTool, so this id gets only a category and a gear row, with no
    /// archetype.
    /// </summary>
    internal const uint VictoryBannerId = 1202;

    /// <summary>
    /// These stay null until Bind assigns them; Postfix and the builders read .Value, so Bind has
    /// to run before GameDataInit.Initialize completes.
    /// </summary>
    internal static ConfigEntry<float> PlasmaDamage = null!;
    internal static ConfigEntry<float> PlasmaShotDelay = null!;
    internal static ConfigEntry<int> PlasmaClipSize = null!;
    internal static ConfigEntry<float> HiveDamage = null!;
    internal static ConfigEntry<float> HiveShotDelay = null!;
    internal static ConfigEntry<int> HiveClipSize = null!;
    internal static ConfigEntry<float> LaserDamage = null!;
    internal static ConfigEntry<float> LaserShotDelay = null!;
    internal static ConfigEntry<int> LaserClipSize = null!;
    internal static ConfigEntry<float> RailgunDamage = null!;
    internal static ConfigEntry<float> RailgunShotDelay = null!;
    internal static ConfigEntry<int> RailgunClipSize = null!;
    internal static ConfigEntry<float> ChainLightningDamage = null!;
    internal static ConfigEntry<float> ChainLightningShotDelay = null!;
    internal static ConfigEntry<int> ChainLightningClipSize = null!;
    internal static ConfigEntry<float> TentacleDamage = null!;
    internal static ConfigEntry<float> TentacleShotDelay = null!;
    internal static ConfigEntry<int> TentacleClipSize = null!;
    /// <summary>
    /// Read only inside TryAdd while Postfix runs, so changing one does nothing to weapons that are
    /// already in the tables.
    /// </summary>
    internal static ConfigEntry<bool> PlasmaPistolEnabled = null!;
    internal static ConfigEntry<bool> PlasmaRifleEnabled = null!;
    internal static ConfigEntry<bool> HivePistolEnabled = null!;
    internal static ConfigEntry<bool> HiveRifleEnabled = null!;
    internal static ConfigEntry<bool> LaserPistolEnabled = null!;
    internal static ConfigEntry<bool> LaserRifleEnabled = null!;
    internal static ConfigEntry<bool> TentacleCannonEnabled = null!;
    internal static ConfigEntry<bool> RailgunEnabled = null!;
    internal static ConfigEntry<bool> ChainLightningGunEnabled = null!;
    internal static ConfigEntry<bool> GrenadePistolEnabled = null!;
    internal static ConfigEntry<bool> GrenadeRifleEnabled = null!;
    internal static ConfigEntry<bool> RocketLauncherEnabled = null!;
    internal static ConfigEntry<bool> ShrinkBeamEnabled = null!;
    internal static ConfigEntry<bool> VictoryBannerEnabled = null!;

    // ids of the archetypes this pass added (their hits are ours to resolve) - ours exactly, so nobody else's
    private static readonly HashSet<uint> GunArchetypes = new();

    /// <summary>
    /// config.Bind returns the value already saved under a section and key when there is one, so
    /// each default here only fills in a missing key.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // Sections group weapon families, so the pistol and rifle of one family read the same
        // Damage, ShotDelay and ClipSize entries.
        PlasmaDamage = config.Bind("Plasma Guns", "Damage", 22.5f, "Average damage per ball (it's actually rolled, 5 x 1d8).");
        // With both defaults the plasma stream averages 22.5 / 0.08571429 = 262.5 damage a second.
        PlasmaShotDelay = config.Bind("Plasma Guns", "ShotDelay", 0.08571429f,
            "Seconds between balls (Doom: one every 3 tics, ~11.7 a second).");
        PlasmaClipSize = config.Bind("Plasma Guns", "ClipSize", 100, "Magazine size.");
        PlasmaPistolEnabled = config.Bind("Plasma Guns", "Plasma Pistol Enabled", true,
            "Adds the Plasma Pistol (main slot) to the loadout screen. Takes effect on restart.");
        PlasmaRifleEnabled = config.Bind("Plasma Guns", "Plasma Rifle Enabled", true,
            "Adds the Plasma Rifle (special slot) to the loadout screen. Takes effect on restart.");
        HiveDamage = config.Bind("Hive Guns", "Damage", 1f, "Damage per round.");
        HiveShotDelay = config.Bind("Hive Guns", "ShotDelay", 0.09f, "Seconds between rounds.");
        HiveClipSize = config.Bind("Hive Guns", "ClipSize", 30, "Magazine size.");
        HivePistolEnabled = config.Bind("Hive Guns", "Hive Pistol Enabled", true,
            "Adds the Hive Pistol (main slot) to the loadout screen. Takes effect on restart.");
        HiveRifleEnabled = config.Bind("Hive Guns", "Hive Rifle Enabled", true,
            "Adds the Hive Rifle (special slot) to the loadout screen. Takes effect on restart.");
        // Defaults give 2 / 0.05 = 40 damage a second while the beam is held.
        LaserDamage = config.Bind("Laser Guns", "Damage", 2f, "Damage per tick (20 ticks a second).");
        LaserShotDelay = config.Bind("Laser Guns", "ShotDelay", 0.05f, "Seconds between ticks.");
        LaserClipSize = config.Bind("Laser Guns", "ClipSize", 100, "Magazine size.");
        LaserPistolEnabled = config.Bind("Laser Guns", "Laser Pistol Enabled", true,
            "Adds the Laser Pistol (main slot) to the loadout screen. Takes effect on restart.");
        LaserRifleEnabled = config.Bind("Laser Guns", "Laser Rifle Enabled", true,
            "Adds the Laser Rifle (special slot) to the loadout screen. Takes effect on restart.");
        // Damage lands on the archetype like any other gun's; the default of 9999 per hit is what
        // the description relies on.
        RailgunDamage = config.Bind("Railgun", "Damage", 9999f, "Damage to every enemy on the line (kills anything outright).");
        RailgunShotDelay = config.Bind("Railgun", "ShotDelay", 1.5f, "Seconds between shots (Quake's 1.5 s).");
        RailgunClipSize = config.Bind("Railgun", "ClipSize", 5, "Magazine size.");
        RailgunEnabled = config.Bind("Railgun", "Railgun Enabled", true,
            "Adds the Railgun to the loadout screen. Takes effect on restart.");
        ChainLightningDamage = config.Bind("Chain Lightning Gun", "Damage", 5f, "Damage to the first enemy per " +
            "ShotDelay of held trigger (the stream strikes every 0.08 s, each strike this scaled to the tick; each " +
            "jump then does JumpFalloff of the one before).");
        // With the defaults that works out to 5 / 0.15 ≈ 33.3 damage a second to the first enemy.
        ChainLightningShotDelay = config.Bind("Chain Lightning Gun", "ShotDelay", 0.15f, "Seconds of held trigger " +
            "that deal Damage once (it never fires shots: Damage / ShotDelay is its damage a second).");
        ChainLightningClipSize = config.Bind("Chain Lightning Gun", "ClipSize", 60, "Magazine size.");
        ChainLightningGunEnabled = config.Bind("Chain Lightning Gun", "Chain Lightning Gun Enabled", true,
            "Adds the Chain Lightning Gun to the loadout screen. Takes effect on restart.");
        // Defaults give 25 / 0.235 ≈ 106 damage a second at full auto.
        TentacleDamage = config.Bind("Tentacle Guns", "Damage", 25f,
            "Damage per Tentacle Cannon bite (the gun's only - enemies' tentacles are untouched).");
        TentacleShotDelay = config.Bind("Tentacle Guns", "ShotDelay", 0.235f, "Seconds between tentacles.");
        TentacleClipSize = config.Bind("Tentacle Guns", "ClipSize", 60, "Magazine size.");
        TentacleCannonEnabled = config.Bind("Tentacle Guns", "Tentacle Cannon Enabled", true,
            "Adds the Tentacle Cannon to the loadout screen. Takes effect on restart.");
        // The grenade, rocket, shrink and banner sections only bind enable flags here; their
        // damage, delay and magazine entries are read from GrenadeLauncher, RocketLauncher and
        // ShrinkBeam.
        GrenadePistolEnabled = config.Bind("Grenade Launcher", "Grenade Pistol Enabled", true,
            "Adds the Grenade Pistol (main slot) to the loadout screen. Takes effect on restart.");
        GrenadeRifleEnabled = config.Bind("Grenade Launcher", "Grenade Rifle Enabled", true,
            "Adds the Grenade Rifle (special slot) to the loadout screen. Takes effect on restart.");
        RocketLauncherEnabled = config.Bind("Rocket Launcher", "Rocket Launcher Enabled", true,
            "Adds the Rocket Launcher to the loadout screen. Takes effect on restart.");
        ShrinkBeamEnabled = config.Bind("Shrink Beam", "Shrink Beam Enabled", true,
            "Adds the Shrink Beam to the loadout screen. Takes effect on restart.");
        VictoryBannerEnabled = config.Bind("Victory Banner", "Victory Banner Enabled", true,
            "Adds the Victory Banner to the loadout screen. Takes effect on restart.");
    }

    /// <summary>Mine.</summary>
    internal static bool IsOurs(uint id) => GunArchetypes.Contains(id);

    /// <summary>
    /// HarmonyAfter orders this postfix after any postfix from that Harmony id on the same method,
    /// so rows that patch adds already exist when TryAdd's id-collision checks run. Each weapon
    /// gets its own TryAdd call, so an exception in one builder is logged and the rest still run.
    /// </summary>
    [HarmonyPostfix, HarmonyAfter("WelraDor.GTFO.EZ")]
    private static void Postfix()
    {
        // Builders are passed as lambdas, so the model name and description are fixed here while
        // TryAdd decides whether the builder runs at all.
        TryAdd("Plasma Pistol", PlasmaPistolId, PlasmaPistolEnabled,
            (name, id) => AddPlasma(name, id, "Autopistol staggering", "Rapid-fire blue plasma, straight out of Doom: no recoil, no homing, just a stream of energy that shocks whatever it hits."));
        TryAdd("Plasma Rifle", PlasmaRifleId, PlasmaRifleEnabled,
            (name, id) => AddPlasma(name, id, "HELRifleSemi", "Rapid-fire blue plasma, straight out of Doom: no recoil, no homing, just a stream of energy that shocks whatever it hits."));
        TryAdd("Hive Pistol", HivePistolId, HivePistolEnabled,
            (name, id) => AddHive(name, id, "PistolSemi", "A smart gun: locks onto the enemies around your crosshair and curves a fast stream of rounds onto them."));
        TryAdd("Hive Rifle", HiveRifleId, HiveRifleEnabled,
            (name, id) => AddHive(name, id, "RifleHeavyAuto", "A smart gun: locks onto the enemies around your crosshair and curves a fast stream of rounds onto them."));
        // AddFarLowHold is evaluated inside the lambda, so its hold row is created only after
        // TryAdd's enabled and id checks pass. Its return value, our id or the Shotgun's own hold,
        // arrives in AddTentacle as the hold to swap in.
        TryAdd("Tentacle Cannon", TentacleCannonId, TentacleCannonEnabled, (name, id) => AddTentacle(name, id, "ShotgunRanged",
            AddFarLowHold(name, id),
            "Fires the strikers' own tentacles, full-auto: every round is a tentacle that lashes out at an enemy near your crosshair and bites hard."));
        // The pistol gives AddSteadyHold an explicit base hold id to clone. The rifle passes null,
        // so its steady hold is cloned from the model gear's own slot-4 hold, and it also forces
        // the special slot.
        TryAdd("Laser Pistol", LaserPistolId, LaserPistolEnabled,
            (name, id) => AddLaser(name, id, "Pistolauto", 48u,
            "A continuous laser beam, like a trip mine's: it burns whatever it's held on, out to 70 metres, for as long as you hold it there."));
        TryAdd("Laser Rifle", LaserRifleId, LaserRifleEnabled,
            (name, id) => AddLaser(name, id, "SMGHeavyAuto", null,
            "A continuous laser beam, like a trip mine's: it burns whatever it's held on, out to 70 metres, for as long as you hold it there.", forceSpecialSlot: true));
        TryAdd("Railgun", RailgunId, RailgunEnabled, AddRailgun);
        TryAdd("Chain Lightning Gun", ChainLightningId, ChainLightningGunEnabled, AddChainLightning);
        // Built once per pass for both grenade guns. The 0.## format keeps at most two decimals
        // and drops trailing zeros: a fuse of 2.5 reads "2.5", 3 reads "3" and 1.234 reads "1.23".
        string grenade = "A heavy semi-auto launcher: every shot is a lock melter rigged to blow - it goes off on " +
            $"the first enemy it hits, or bounces around and blows after {GrenadeLauncher.FuseSeconds.Value:0.##} seconds.";
        TryAdd("Grenade Pistol", GrenadePistolId, GrenadePistolEnabled,
            (name, id) => AddGrenadeGun(name, id, "RevolverHEL", grenade));
        TryAdd("Grenade Rifle", GrenadeRifleId, GrenadeRifleEnabled,
            (name, id) => AddGrenadeGun(name, id, "MachinegunAuto", grenade));
        TryAdd("Rocket Launcher", RocketLauncherId, RocketLauncherEnabled, AddRocketLauncher);
        TryAdd("Shrink Beam", ShrinkBeamId, ShrinkBeamEnabled, AddShrinkBeam);
        TryAdd("Victory Banner", VictoryBannerId, VictoryBannerEnabled, AddVictoryBanner);
    }

    private static void AddVictoryBanner(string name, uint id) => AddGlueTool(name, id, "Sets a banner down in " +
        "front of you like a sentry; walk up to it and press Use to pick it back up. Pulses healing to every teammate " +
        "standing in its ring.");

    // a tool: a category and gear row cloned from the glue gun's, with no archetype of its own
    private static void AddGlueTool(string name, uint id, string description)
    {
        // Both rows come from the glue gun's. The gear JSON is rewritten to point at our id before
        // any row is added, so a failed rewrite leaves every table as it was.
        GearCategoryDataBlock source = DataBlocks.Lookup<GearCategoryDataBlock>("GlueGun");
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("Glue_distance");
        string? json = DataBlocks.RewriteGearJson(gear.GearJSON, source.persistentID, id, DataBlocks.DisplayName(name));
        if (json == null)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons: couldn't find category {source.persistentID} in '{gear.name}' gear JSON - not adding the {name}.");
            return;
        }

        // Spaces are stripped for the internal row names, so "Victory Banner" becomes
        // "VictoryBanner".
        string fileName = name.Replace(" ", string.Empty);
        GearCategoryDataBlock category = DataBlocks.Clone(source);
        category.persistentID = id;
        category.name = fileName;
        category.PublicName = new LocalizedText { Id = 0, UntranslatedText = DataBlocks.DisplayName(name) };
        category.Description = new LocalizedText { Id = 0, UntranslatedText = description };
        PlayerOfflineGearDataBlock slot = DataBlocks.Clone(gear);
        slot.persistentID = id;
        slot.name = fileName;
        slot.GearJSON = json;
        // The category goes in first, then the AddedCategories mark, then the gear row, the same
        // order Register uses. The id never enters GunArchetypes, so IsOurs is false for the
        // banner.
        GameDataBlockBase<GearCategoryDataBlock>.AddBlock(category, -1);
        DataBlocks.AddedCategories.Add(id); // a tool - see DataBlocks.AddedCategories
        GameDataBlockBase<PlayerOfflineGearDataBlock>.AddBlock(slot, -1);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons added the {name} (tool; category and gear id {id}).");
    }

    /// <summary>
    /// The model row supplies looks and recoil, while the stats are a fresh clone of
    /// HighCalPistol's archetype, cut down to one semi-auto shot with no spread.
    /// </summary>
    private static void AddGrenadeGun(string name, uint id, string model, string description)
    {
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>(model);
        ArchetypeDataBlock archetype = StatsFrom("HighCalPistol");
        archetype.FireMode = eWeaponFireMode.Semi;
        archetype.ShotgunBulletCount = 1;
        archetype.ShotgunConeSize = 0;
        archetype.ShotgunBulletSpread = 0;
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.Damage = GrenadeLauncher.BlastDamage.Value;
        archetype.ShotDelay = GrenadeLauncher.GunShotDelay.Value;
        SetClipSize(archetype, GrenadeLauncher.GunClipSize.Value);
        archetype.ShellCasingSize = 0f;
        // ModelSource clones the model's archetype here only to read its recoil id; that clone is
        // then discarded.
        archetype.RecoilDataID = ModelSource(gear).Model.RecoilDataID; // its model's kick
        Register(name, id, archetype, CategoryOf(gear), gear, description);
    }

    /// <summary>
    /// The checks run in a fixed order: the disabled flag, then our own mark from an earlier pass,
    /// which returns quietly, then a collision in any of the three tables, which is logged as an
    /// error, and only then the builder.
    /// </summary>
    private static void TryAdd(string name, uint id, ConfigEntry<bool> enabled, Action<string, uint> add)
    {
        try
        {
            if (!enabled.Value)
            {
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {name} disabled in the config - not adding it.");
                return;
            }
            // our own row from an earlier pass
            if (DataBlocks.AddedCategories.Contains(id)
                && GameDataBlockBase<GearCategoryDataBlock>.HasBlock(id))
            {
                // The mark plus an existing category row means an earlier pass of this code built
                // the weapon, so a repeated Initialize does not report its own rows as a
                // collision.
                return; // reordered/reloaded data - build once
            }
            // The id is present here without our mark, so another source owns it; nothing is added
            // and an error is logged.
            if (GameDataBlockBase<ArchetypeDataBlock>.HasBlock(id)
                || GameDataBlockBase<GearCategoryDataBlock>.HasBlock(id)
                || GameDataBlockBase<PlayerOfflineGearDataBlock>.HasBlock(id))
            {
                Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons: id {id} is already taken by another mod's datablock - not adding the {name}.");
                return;
            }
            // Any exception thrown by the builder or its helpers lands in the catch below and
            // stops only this weapon.
            add(name, id);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons failed to add the {name}: {ex}");
        }
    }

    /// <summary>
    /// The low hold is swapped into a clone of the model gear before CategoryOf and Register read
    /// it, so the registered gear row carries the lowered hold. When AddLowHold returns null,
    /// WithHold hands back the model gear unchanged.
    /// </summary>
    private static void AddPlasma(string name, uint id, string model, string description)
    {
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>(model);
        gear = WithHold(gear, AddLowHold(name, id, gear)); // lower than its model's hold
        // This archetype comes from a separate lookup, so the hold swap above has no effect on it.
        ArchetypeDataBlock archetype = StatsFrom("HELRifleSemi"); // the light rifle's, recoil swapped out below
        archetype.FireMode = eWeaponFireMode.Auto;
        archetype.ShotgunBulletCount = 1; // one ball per shot
        archetype.Damage = PlasmaDamage.Value;
        archetype.ShotDelay = PlasmaShotDelay.Value;
        SetClipSize(archetype, PlasmaClipSize.Value);
        archetype.ShellCasingSize = 0f;
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        Register(name, id, archetype, CategoryOf(gear), gear, description);
    }

    /// <summary>
    /// Unlike the other guns, this keeps RifleHeavyAuto's hip and aim spread and its shell casing;
    /// only fire mode, pellet count, damage, delay, magazine and recoil change.
    /// </summary>
    private static void AddHive(string name, uint id, string model, string description)
    {
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>(model);
        ArchetypeDataBlock archetype = StatsFrom("RifleHeavyAuto"); // recoil swapped out below
        archetype.FireMode = eWeaponFireMode.Auto;
        archetype.ShotgunBulletCount = 1;
        archetype.Damage = HiveDamage.Value;
        archetype.ShotDelay = HiveShotDelay.Value;
        SetClipSize(archetype, HiveClipSize.Value);
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        Register(name, id, archetype, CategoryOf(gear), gear, description);
    }

    /// <summary>
    /// Gear looks come from the given model, but the stats are a clone of Precision_Rifle's
    /// archetype. The steady hold and the optional special-slot rewrite are both applied to clones,
    /// so the stock gear and category rows are left as they were.
    /// </summary>
    private static void AddLaser(string name, uint id, string model, uint? hold, string description,
        bool forceSpecialSlot = false)
    {
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>(model);
        // Only held is used from here on; the plain gear serves only as the source of the hold
        // swap.
        PlayerOfflineGearDataBlock held = WithHold(gear, AddSteadyHold(name, id, gear, hold));
        ArchetypeDataBlock archetype = StatsFrom("Precision_Rifle"); // its model's recoil, swapped out below
        archetype.FireMode = eWeaponFireMode.Auto;
        archetype.ShotgunBulletCount = 1; // one shot per counted shot
        archetype.Damage = LaserDamage.Value;
        archetype.ShotDelay = LaserShotDelay.Value;
        SetClipSize(archetype, LaserClipSize.Value);
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.ShellCasingSize = 0f;
        // full auto: the beam lives exactly while the trigger does, instead of taking the shortest burst's worth
        // and going out on the half second
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        GearCategoryDataBlock category = CategoryOf(held);
        if (forceSpecialSlot)
        {
            // The category's BaseItem and gear component 3 both take the special bullet weapon
            // item's id, so the two stay in agreement. Both objects are fresh clones, and Register
            // clones the category once more.
            uint itemId = DataBlocks.Lookup<ItemDataBlock>("GEAR_Bulletweapon_Special").persistentID;
            category = DataBlocks.Clone(category);
            category.BaseItem = itemId;
            held = DataBlocks.Clone(held);
            held.GearJSON = DataBlocks.SetGearComponent(held.GearJSON, 3, itemId);
        }
        Register(name, id, archetype, category, held, description);
    }

    /// <summary>
    /// Model and stats both come from SniperSemi through ModelSource, so the category handed to
    /// Register is the sniper's, and the archetype is a clone of the one the sniper's fire mode
    /// selects.
    /// </summary>
    private static void AddRailgun(string name, uint id)
    {
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("SniperSemi");
        (GearCategoryDataBlock category, ArchetypeDataBlock archetype) = ModelSource(gear);
        archetype.FireMode = eWeaponFireMode.Semi;
        archetype.ShotgunBulletCount = 1;
        archetype.Damage = RailgunDamage.Value;
        archetype.ShotDelay = RailgunShotDelay.Value;
        SetClipSize(archetype, RailgunClipSize.Value);
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.ShellCasingSize = 0f;
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        Register(name, id, archetype, category, gear, "A hitscan slug with infinite penetration: it goes through " +
            "every enemy and every wall in its path.");
    }

    private static void AddChainLightning(string name, uint id)
    {
        // The gear, category and archetype are all the HEL gun's, reshaped into full auto with no
        // spread and no casings; the HEL gear's own fire mode decides which of its category's
        // archetypes is cloned.
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("HELGun"); // the HEL - its model's own position
        (GearCategoryDataBlock category, ArchetypeDataBlock archetype) = ModelSource(gear);
        archetype.FireMode = eWeaponFireMode.Auto;
        archetype.ShotgunBulletCount = 1; // one stream per counted shot
        archetype.Damage = ChainLightningDamage.Value;
        archetype.ShotDelay = ChainLightningShotDelay.Value;
        SetClipSize(archetype, ChainLightningClipSize.Value);
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.ShellCasingSize = 0f;
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        Register(name, id, archetype, category, gear, "A continuous stream of lightning while you hold the " +
            "trigger, leaping from enemy to enemy, up to five jumps, weaker with each.");
    }

    private static void AddShrinkBeam(string name, uint id)
    {
        // Built like the chain lightning gun from the HEL gun, but ShrinkBeam's config supplies
        // the delay and magazine, and damage is fixed at zero.
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("HELGun"); // the HEL - its model's own position
        (GearCategoryDataBlock category, ArchetypeDataBlock archetype) = ModelSource(gear);
        archetype.FireMode = eWeaponFireMode.Auto;
        archetype.ShotgunBulletCount = 1; // one ray per counted shot
        archetype.Damage = 0f; // it never touches health
        archetype.ShotDelay = ShrinkBeam.GunShotDelay.Value;
        SetClipSize(archetype, ShrinkBeam.GunClipSize.Value);
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.ShellCasingSize = 0f;
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        Register(name, id, archetype, category, gear, "A continuous ray while you hold the trigger: whatever " +
            "it's held on shrinks - smaller and slower by the same share - until there's nothing left of it.");
    }

    // Quake's rocket launcher: one projectile per shot that flies dead straight out to the first thing in its way
    // and goes off on it
    private static void AddRocketLauncher(string name, uint id)
    {
        // the Shotgun model's archetype, cut down to a single straight shot
        PlayerOfflineGearDataBlock gear = DataBlocks.Lookup<PlayerOfflineGearDataBlock>("ShotgunRanged");
        (GearCategoryDataBlock category, ArchetypeDataBlock archetype) = ModelSource(gear);
        // No zero-kick recoil is added here, unlike the other guns, so the rocket launcher keeps
        // the recoil id of the Shotgun model's archetype.
        archetype.FireMode = eWeaponFireMode.Semi;
        archetype.ShotgunBulletCount = 1; // one rocket per shot, not seven
        archetype.ShotgunConeSize = 0; // one straight rocket - the pellet fan is a shotgun's
        archetype.ShotgunBulletSpread = 0;
        archetype.Damage = RocketLauncher.BlastDamage.Value;
        archetype.ShotDelay = RocketLauncher.GunShotDelay.Value;
        SetClipSize(archetype, RocketLauncher.GunClipSize.Value);
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.ShellCasingSize = 0f; // the model's own casing would eject per shot
        Register(name, id, archetype, category, gear, "Quake 1's own rocket launcher: every shot is a rocket " +
            "that flies dead straight out to the first thing in its way - no drop, no bounce - trailing sparks and dust, " +
            "and blows it up in a blast that reaches everyone nearby.");
    }

    private static void AddTentacle(string name, uint id, string model, uint? hold, string description)
    {
        // hold is already a row id, so it goes straight into WithHold. The stats come from a
        // separate clone of ShotgunRanged's archetype, so the hold swap does not affect them.
        PlayerOfflineGearDataBlock gear = WithHold(DataBlocks.Lookup<PlayerOfflineGearDataBlock>(model), hold);
        ArchetypeDataBlock archetype = StatsFrom("ShotgunRanged"); // the Shotgun's muzzle position and SFX for every shot
        archetype.FireMode = eWeaponFireMode.Auto;
        archetype.ShotgunBulletCount = 1; // one tentacle per counted shot, not seven
        archetype.ShotgunConeSize = 0;
        archetype.ShotgunBulletSpread = 0;
        archetype.HipFireSpread = 0f;
        archetype.AimSpread = 0f;
        archetype.Damage = TentacleDamage.Value;
        archetype.ShotDelay = TentacleShotDelay.Value;
        archetype.ShellCasingSize = 0f; // the Shotgun model's casing
        SetClipSize(archetype, TentacleClipSize.Value);
        // a zero-kick recoil: the only kick that would come out of a tentacle gun is the shotgun's volley jolt
        archetype.RecoilDataID = AddKicklessRecoil(name, id, archetype.RecoilDataID);
        Register(name, id, archetype, CategoryOf(gear), gear, description);
    }

    // the steady first-person hold: `hold` (or its model's hold) that never relaxes and plays no recoil animation
    /// <returns>the hold id to give up, or `hold` when there's no base hold or our row is taken</returns>
    private static uint? AddSteadyHold(string name, uint id, PlayerOfflineGearDataBlock gear, uint? hold)
    {
        // An explicit hold wins over the gear's own slot-4 hold. If the base row is missing or our
        // id is already in the hold table, hold comes back unchanged. For the Laser Pistol that is
        // the explicit id, which WithHold still writes into slot 4. For the Laser Rifle it is
        // null, and the model gear is kept.
        uint? baseId = hold ?? GearJson.Component(gear.GearJSON, 4);
        ItemFPSSettingsDataBlock? baseSettings = baseId != null ? GameDataBlockBase<ItemFPSSettingsDataBlock>.GetBlock(baseId.Value) : null;
        if (baseSettings == null || GameDataBlockBase<ItemFPSSettingsDataBlock>.HasBlock(id))
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons: couldn't give the {name} its steady hold - it keeps its model's.");
            return hold;
        }

        ItemFPSSettingsDataBlock settings = DataBlocks.Clone(baseSettings);
        settings.persistentID = id;
        settings.name = name.Replace(" ", string.Empty) + "_Steady";
        // These two fields are the only changes, so position and rotation stay those of the base
        // hold.
        settings.canRelax = false;
        settings.RecoilAnimation = 0u;
        GameDataBlockBase<ItemFPSSettingsDataBlock>.AddBlock(settings, -1);
        return id;
    }

    // the lower first-person hold: its model's own, moved down and tilted forward
    private static uint? AddLowHold(string name, uint id, PlayerOfflineGearDataBlock gear)
    {
        uint? baseId = GearJson.Component(gear.GearJSON, 4);
        ItemFPSSettingsDataBlock? baseSettings = baseId != null ? GameDataBlockBase<ItemFPSSettingsDataBlock>.GetBlock(baseId.Value) : null;
        if (baseSettings == null || GameDataBlockBase<ItemFPSSettingsDataBlock>.HasBlock(id))
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons: couldn't hold the {name} low - it keeps its model's hold.");
            return null;
        }

        ItemFPSSettingsDataBlock settings = DataBlocks.Clone(baseSettings);
        settings.persistentID = id;
        settings.name = name.Replace(" ", string.Empty) + "_Low";
        settings.localPosHip += new Vector3(0.02f, -0.12f, 0f);
        settings.localPosZoom += new Vector3(0.04f, -0.1f, 0f);
        settings.localRotHip += new Vector3(-4f, 0f, 0f);
        settings.localRotZoom += new Vector3(-3f, 0f, 0f);
        GameDataBlockBase<ItemFPSSettingsDataBlock>.AddBlock(settings, -1);
        return id;
    }

    // `gear` with its component slot 4 swapped for the row added under `hold` - a clone with the json re-made, or
    // the original untouched when there's nothing to swap in
    private static PlayerOfflineGearDataBlock WithHold(PlayerOfflineGearDataBlock gear, uint? hold)
    {
        if (hold == null) return gear;
        PlayerOfflineGearDataBlock clone = DataBlocks.Clone(gear);
        // The slot-4 rewrite is built from the original's JSON and stored only on the clone, so
        // the row passed in keeps its own JSON.
        clone.GearJSON = DataBlocks.SetGearComponent(gear.GearJSON, 4, hold.Value);
        return clone;
    }

    // our own first-person hold off the Shotgun's: lowered and pulled in, its own rotations, FOV 34 zoomed
    /// <returns>the hold id to give up, or the Shotgun's own hold when our row is taken</returns>
    private static uint AddFarLowHold(string name, uint id)
    {
        // A taken id still yields a usable hold id, the Shotgun's own, so AddTentacle swaps a hold
        // in either way.
        if (GameDataBlockBase<ItemFPSSettingsDataBlock>.HasBlock(id))
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons: first-person hold id {id} is taken by another mod - the {name} keeps its model's hold.");
            return DataBlocks.Lookup<ItemFPSSettingsDataBlock>("Shotgun").persistentID;
        }

        ItemFPSSettingsDataBlock shotgun = DataBlocks.Clone(DataBlocks.Lookup<ItemFPSSettingsDataBlock>("Shotgun"));
        shotgun.persistentID = id;
        shotgun.name = name.Replace(" ", string.Empty) + "_Hold";
        // Unlike AddLowHold, positions and rotations are assigned outright instead of being added
        // to the Shotgun's values.
        shotgun.localPosHip = new Vector3(0.14f, -0.34f, 0.42f);
        shotgun.localPosZoom = new Vector3(0.06f, -0.3f, 0.42f);
        shotgun.localRotHip = new Vector3(-9f, -4f, 0f);
        shotgun.localRotZoom = new Vector3(-8f, -2f, 0f);
        shotgun.ItemCameraFOVZoom = 34;
        GameDataBlockBase<ItemFPSSettingsDataBlock>.AddBlock(shotgun, -1);
        return id;
    }

    // a clone of PistolAuto under our own id: kick power and tilt weights all zero, hip and aim
    /// <returns>the id to give up, or the model's recoil when ours is taken</returns>
    private static uint AddKicklessRecoil(string name, uint id, uint modelRecoil)
    {
        // On a taken id the model's recoil id comes back, and the caller writes it into the
        // archetype unchanged. Otherwise the new row keeps PistolAuto's remaining fields and
        // zeroes only the ones below.
        if (GameDataBlockBase<RecoilDataBlock>.HasBlock(id))
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons: recoil id {id} is taken by another mod - the {name} keeps its model's recoil.");
            return modelRecoil;
        }

        RecoilDataBlock none = DataBlocks.Clone(DataBlocks.Lookup<RecoilDataBlock>("PistolAuto"));
        none.persistentID = id;
        none.name = name.Replace(" ", string.Empty) + "_NoKick";
        none.power = new MinMaxValue { Min = 0f, Max = 0f };
        none.horizontalScale = new MinMaxValue { Min = 0f, Max = 0f };
        none.verticalScale = new MinMaxValue { Min = 0f, Max = 0f };
        none.recoilRotImpulseWeight = none.recoilPosImpulseWeight = none.recoilPosShiftWeight = 0f;
        none.recoilCameraRotWeight = none.recoilCameraPosWeight = none.recoilAimingWeight = 0f;
        none.hipFireCrosshairRecoilPop = 0f;
        none.concussionIntensity = none.concussionDuration = 0f;
        GameDataBlockBase<RecoilDataBlock>.AddBlock(none, -1);
        return id;
    }

    /// <summary>The source gear's category, and a private clonable copy of that category's archetype for the gear's
    /// fire mode.</summary>
    private static (GearCategoryDataBlock Category, ArchetypeDataBlock Model) ModelSource(PlayerOfflineGearDataBlock gear)
    {
        GearCategoryDataBlock category = CategoryOf(gear);
        // Burst, Auto and SemiBurst select their matching archetype field; Semi and any other mode
        // fall through to SemiArchetype.
        uint modelArchetype = DataBlocks.FireModeOf(gear) switch
        {
            eWeaponFireMode.Burst => category.BurstArchetype,
            eWeaponFireMode.Auto => category.AutoArchetype,
            eWeaponFireMode.SemiBurst => category.SemiBurstArchetype,
            _ => category.SemiArchetype
        };
        // Callers get a clone, so their edits never reach the stock archetype row. A missing
        // archetype throws, which TryAdd catches and logs.
        return (category, DataBlocks.Clone(GameDataBlockBase<ArchetypeDataBlock>.GetBlock(modelArchetype)
            ?? throw new InvalidOperationException($"archetype {modelArchetype} not found")));
    }

    /// <summary>The archetype block a weapon of that name carries, as a private copy</summary>
    private static ArchetypeDataBlock StatsFrom(string gearName)
    {
        // Only the archetype is kept; the named gear's category is looked up along the way and
        // discarded.
        return ModelSource(DataBlocks.Lookup<PlayerOfflineGearDataBlock>(gearName)).Model;
    }

    /// <summary>A magazine `clipSize` rounds big; CostOfBullet is per round, so the magazine costs what it was built for</summary>
    private static void SetClipSize(ArchetypeDataBlock archetype, int clipSize)
    {
        // A clip size of zero or less is raised to 1. CostOfBullet is scaled by old size over new
        // size: going from 30 to 60 rounds multiplies it by 0.5, so the full magazine costs what
        // 30 rounds did. With no positive default size, the cost is left alone.
        clipSize = Math.Max(1, clipSize);
        if (archetype.DefaultClipSize > 0)
        {
            archetype.CostOfBullet *= (float)archetype.DefaultClipSize / clipSize;
        }
        archetype.DefaultClipSize = clipSize;
    }

    private static GearCategoryDataBlock CategoryOf(PlayerOfflineGearDataBlock gear)
    {
        // Both lookups throw instead of returning null, when the JSON names no category or that
        // category row is missing, and both failures end in TryAdd's catch.
        uint sourceCategoryId = DataBlocks.CategoryIdOf(gear)
            ?? throw new InvalidOperationException($"no category in '{gear.name}' gear JSON");
        return GameDataBlockBase<GearCategoryDataBlock>.GetBlock(sourceCategoryId)
            ?? throw new InvalidOperationException($"gear category {sourceCategoryId} not found");
    }

    private static void Register(string name, uint id, ArchetypeDataBlock archetype, GearCategoryDataBlock sourceCategory,
        PlayerOfflineGearDataBlock modelGear, string description)
    {
        // The rewrite runs before any field is set, so a null result returns with nothing added to
        // the three tables.
        string? json = DataBlocks.RewriteGearJson(modelGear.GearJSON, sourceCategory.persistentID, id, DataBlocks.DisplayName(name));
        if (json == null)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons: couldn't find category {sourceCategory.persistentID} in '{modelGear.name}' gear JSON - not adding the {name}.");
            return;
        }
        string fileName = name.Replace(" ", string.Empty);
        archetype.persistentID = id;
        archetype.name = fileName;
        archetype.PublicName = new LocalizedText { Id = 0, UntranslatedText = DataBlocks.DisplayName(name) };
        // Charge-up and cooldown are zeroed on every gun built here, whatever the source archetype
        // carried.
        archetype.SpecialChargetupTime = 0f;
        archetype.SpecialCooldownTime = 0f;

        GearCategoryDataBlock category = DataBlocks.Clone(sourceCategory);
        category.persistentID = id;
        category.name = fileName;
        // All four fire-mode slots point at our id, so whichever mode the gear row selects, the
        // weapon resolves to this one archetype.
        category.SemiArchetype = category.BurstArchetype = category.AutoArchetype = category.SemiBurstArchetype = id;
        category.PublicName = new LocalizedText { Id = 0, UntranslatedText = DataBlocks.DisplayName(name) };
        category.Description = new LocalizedText { Id = 0, UntranslatedText = description }; // the loadout screen's info page

        PlayerOfflineGearDataBlock slot = DataBlocks.Clone(modelGear);
        slot.persistentID = id;
        slot.name = fileName;
        slot.GearJSON = json;

        // The archetype goes in before the category and the category before the gear, so every row
        // is already present when a row that names it is added.
        GameDataBlockBase<ArchetypeDataBlock>.AddBlock(archetype, -1);
        GameDataBlockBase<GearCategoryDataBlock>.AddBlock(category, -1);
        DataBlocks.AddedCategories.Add(id); // the mark TryAdd keys on - see DataBlocks.AddedCategories
        // Register is the only place that fills GunArchetypes, so IsOurs is true for every gun
        // built here and false for the banner.
        GunArchetypes.Add(id);
        GameDataBlockBase<PlayerOfflineGearDataBlock>.AddBlock(slot, -1); // last - an enabled row implies its archetype + category
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons added the {name} (archetype, category and gear id {id}).");
    }
}
