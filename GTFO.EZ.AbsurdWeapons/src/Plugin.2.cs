/*
 * The plugin entry point. Load checks a master switch, then binds each feature's config, applies
 * migrations, registers the injected MonoBehaviour types with IL2CPP, runs the features' Init,
 * applies every Harmony patch and attaches the per-frame driver components. Configs are bound
 * before anything that reads them runs, and injected types are registered before any code adds
 * them as components.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using WelraDor.GTFO.Shared;

namespace GTFO.EZ.AbsurdWeapons
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInProcess("GTFO.exe")]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(GtfoEzGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string GUID = "WelraDor.GTFO.EZ.AbsurdWeapons";
        public const string NAME = "GTFO.EZ.AbsurdWeapons";
        public const string VERSION = "15.0.0";

        // The companion mod's GUID, a soft dependency: loaded first when it is installed.
        internal const string GtfoEzGuid = "WelraDor.GTFO.EZ";

        /// <summary>
        /// Static so the feature classes can log; it is assigned before anything else in Load.
        /// </summary>
        internal static ManualLogSource Logger;

        public override void Load()
        {
            Logger = Log;

            // The master switch: when off, nothing else loads.
            if (!Config.Bind("0. Mod", "Enabled", true,
                    "Turn the whole mod on or off. When false, the mod loads nothing: no patches, no weapons, no hotkeys.")
                .Value)
            {
                Logger.LogInfo($"{NAME} is switched off in its config ([0. Mod] Enabled) - not loading.");
                return;
            }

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
            // Runs after every Bind call.
            ConfigMigrations.Apply(Config);

            // Injected MonoBehaviours must be registered before AddComponent. TentacleAmmoDriver,
            // for example, is registered here and added below.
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
            // Applies every [HarmonyPatch] class in the assembly, including MjolnirThrow's
            // postfix. It runs only after all Bind and most Init calls.
            new Harmony(GUID).PatchAll();

            // BasePlugin.AddComponent attaches each driver to the plugin's host object.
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
            // MjolnirThrow's network receiver is registered last, after patches and components.
            MjolnirThrow.Init();

            Logger.LogInfo($"{NAME} v{VERSION} loaded.");
        }
    }
}
