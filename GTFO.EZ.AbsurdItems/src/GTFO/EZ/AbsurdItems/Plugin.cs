/*
 * Entry point for the BepInEx plugin. It stores the logger, snapshots the config for ConfigImport,
 * and stops right away if [0. Mod] Enabled is false. Otherwise it binds each feature's settings,
 * applies the import over them, registers the injected component types with IL2CPP, initialises
 * HaloGrenade, applies the assembly's Harmony patches, and adds two components that run
 * continuously.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace GTFO.EZ.AbsurdItems;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInProcess("GTFO.exe")]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(GtfoEzGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Also used as the Harmony instance id.
    /// </summary>
    public const string GUID = "WelraDor.GTFO.EZ.AbsurdItems";
    public const string NAME = "GTFO.EZ.AbsurdItems";
    public const string VERSION = "15.0.0";

    internal const string GtfoEzGuid = "WelraDor.GTFO.EZ";
    internal static ManualLogSource Logger = null!;

    public override void Load()
    {
        Logger = Log;
        // The snapshot is taken before any feature binds its settings, and ConfigImport.Apply runs
        // only after all of them.
        ConfigImport.Snapshot(Config);

        if (!Config.Bind("0. Mod", "Enabled", true,
                "Turn the whole mod on or off. When false, the mod loads nothing: no patches, no items, no hotkeys, no loot changes.").Value)
        {
            Logger.LogInfo($"{NAME} is switched off in its config ([0. Mod] Enabled) - not loading.");
            return;
        }

        ArtifactBuffs.Bind(Config);
        ArtifactGlow.Bind(Config);
        Breadcrumbs.Bind(Config);
        ConsumablesAreKits.Bind(Config);
        Grenades.Bind(Config);
        StimPack.Bind(Config);
        Sounds.Bind(Config);

        ConfigImport.Apply(Config);

        // Il2CppInterop needs these types registered before AddComponent, or any patched code, can
        // create them.
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<BurstFlash>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<HaloGrenade>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<GlowstickGrenadeFuse>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<GrenadeSupply>();
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ArtifactGlow>();

        HaloGrenade.Init();

        // PatchAll applies every [HarmonyPatch] class in this assembly, StimPack's included.
        new HarmonyLib.Harmony(GUID).PatchAll();

        AddComponent<GrenadeSupply>();
        AddComponent<ArtifactGlow>();

        Logger.LogInfo($"{NAME} v{VERSION} loaded.");
    }
}
