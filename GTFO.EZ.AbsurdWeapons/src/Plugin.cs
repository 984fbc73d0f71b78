/*
 * BepInEx entry point: Load reads an on/off switch, then binds each feature's config, applies
 * config migrations, registers injected component types with Il2Cpp, runs feature and network
 * setup, applies Harmony patches and attaches the per-frame driver components to the plugin. Some
 * types are both registered and added here, such as NetPresence and TentacleAmmoDriver, and their
 * registration comes before AddComponent.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace GTFO.EZ.AbsurdWeapons;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInProcess("GTFO.exe")]
[BepInDependency("dev.gtfomodding.gtfo-api")]
[BepInDependency("WelraDor.GTFO.EZ", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string GUID = "WelraDor.GTFO.EZ.AbsurdWeapons";
    public const string NAME = "GTFO.EZ.AbsurdWeapons";
    public const string VERSION = "21.0.0";

    /// <summary>
    /// The GTFO.EZ baseline (the main mod's GUID).
    /// </summary>
    internal const string GtfoEzGuid = "WelraDor.GTFO.EZ";

    /// <summary>
    /// Shared log used by other classes as Plugin.Logger; it stays null until Load assigns it, so
    /// code that logs must not run before Load.
    /// </summary>
    internal static ManualLogSource Logger;

    public override void Load()
    {
        Logger = Log;

        // With this false, Load returns early, so no feature config, Il2Cpp registration, network
        // event, patch or component is set up.
        var enabled = Config.Bind("0. Mod", "Enabled", true,
            "Turn the whole mod on or off. When false, the mod loads nothing: no patches, no weapons, no hotkeys.");
        if (!enabled.Value)
        {
            Logger.LogInfo($"{NAME} is switched off in its config ([0. Mod] Enabled) - not loading.");
            return;
        }

        // Each Bind adds its own section's entries to the shared config file, all before
        // ConfigMigrations.Apply receives that file.
        WeaponSettings.Bind(Config);
        TentaclePool.Bind(Config);
        GearCycler.Bind(Config);
        InfiniteAmmo.Bind(Config);
        Stealth.Bind(Config);
        KatanaDash.Bind(Config);
        WarhammerSlam.Bind(Config);
        ImpactBurst.Bind(Config);
        Knockback.Bind(Config);
        MjolnirThrow.Bind(Config);
        GunInjector.Bind(Config);
        SeekerKind.Bind(Config);
        LaserGuns.Bind(Config);
        Railgun.Bind(Config);
        ChainLightning.Bind(Config);
        TentacleCannon.Bind(Config);
        GrenadeLauncher.Bind(Config);
        RocketLauncher.Bind(Config);
        ShrinkBeam.Bind(Config);
        Sounds.Bind(Config);
        HiveLocks.Bind(Config);
        VictoryBanner.Bind(Config);
        ConfigMigrations.Apply(Config);

        // Il2Cpp components attached to objects must be registered by hand.
        ClassInjector.RegisterTypeInIl2Cpp<SeekerProjectile>();
        ClassInjector.RegisterTypeInIl2Cpp<BurstFlash>();
        ClassInjector.RegisterTypeInIl2Cpp<TentacleLash>();
        ClassInjector.RegisterTypeInIl2Cpp<LaserBeam>();
        ClassInjector.RegisterTypeInIl2Cpp<LauncherGrenade>();
        ClassInjector.RegisterTypeInIl2Cpp<RocketProjectile>();
        ClassInjector.RegisterTypeInIl2Cpp<FallingSpark>();
        ClassInjector.RegisterTypeInIl2Cpp<ShrinkStream>();
        ClassInjector.RegisterTypeInIl2Cpp<RailBeam>();
        ClassInjector.RegisterTypeInIl2Cpp<LightningBolt>();
        ClassInjector.RegisterTypeInIl2Cpp<ThrownHammer>();
        ClassInjector.RegisterTypeInIl2Cpp<BannerPylon>();
        ClassInjector.RegisterTypeInIl2Cpp<TentacleAmmoDriver>();
        ClassInjector.RegisterTypeInIl2Cpp<NetPresence>();

        // These setup calls come after the Il2Cpp registrations above, and NetPresence.Init
        // registers the reply handler for its hello event.
        NetPresence.Init();
        GearCycler.Init();
        SeekerGuns.Init();
        ImpactBursts.Init();
        Stealth.Init();
        TentacleCannon.Init();
        LaserGuns.Init();
        GrenadeLauncher.Init();
        RocketLauncher.Init();
        ShrinkBeam.Init();
        Railgun.Init();
        ChainLightning.Init();
        VictoryBanner.Init();
        Knockback.Init();

        // Applies the Harmony patch classes in this assembly under the plugin GUID, after config
        // and Init calls have run.
        new Harmony(GUID).PatchAll();

        AddComponent<StealthVisuals>();
        AddComponent<KnockbackSlides>();
        AddComponent<DashRunner>();
        AddComponent<WarhammerSlam>();
        AddComponent<GearCycler>();
        AddComponent<LaserDriver>();
        AddComponent<LoopSounds>();
        AddComponent<HiveLocks>();
        AddComponent<ChainLightningDriver>();
        AddComponent<ChainLightningGlow>();
        AddComponent<ShrinkBeamDriver>();
        AddComponent<ShrinkRegrowth>();
        AddComponent<TentacleAmmoDriver>();
        // Once attached, NetPresence's Update sends hellos while in a level and resets its warning
        // state whenever the level state changes.
        AddComponent<NetPresence>();
        MjolnirThrow.Init();

        Logger.LogInfo($"{NAME} v{VERSION} loaded.");
    }
}
