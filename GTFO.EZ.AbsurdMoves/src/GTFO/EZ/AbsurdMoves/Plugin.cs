/*
 * Loads the mod only when its master config switch is on; otherwise it returns before touching
 * anything. When enabled, it binds each move's config entries and runs config migrations. It then
 * registers three MonoBehaviour types with IL2CPP, initializes two moves, applies every Harmony
 * patch in the assembly and finally attaches the three components. Registration has to come before
 * AddComponent, and config binding comes before patching so patched methods find their entries
 * already set.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace GTFO.EZ.AbsurdMoves
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInProcess("GTFO.exe")]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]

    public class Plugin : BasePlugin
    {
        public const string GUID = "WelraDor.GTFO.EZ.AbsurdMoves";
        public const string NAME = "GTFO.EZ.AbsurdMoves";
        public const string VERSION = "13.0.0";

        /// <summary>
        /// Set at the start of Load so every later step and patch can log through it.
        /// </summary>
        internal static ManualLogSource Logger;

        public override void Load()
        {
            Logger = Log;

            // [0. Mod] Enabled = false: load nothing at all - no patches, no hotkeys, no registered MonoBehaviours.
            if (!Config.Bind("0. Mod", "Enabled", true, "Turn the whole mod on or off. When false, the mod loads nothing: no patches, no moves, no hotkeys.").Value)
            {
                Logger.LogInfo($"{NAME} is switched off in its config ([0. Mod] Enabled) - not loading.");
                return;
            }

            Dodge.Bind(Config);
            BulletTime.Bind(Config);
            AirMoves.Bind(Config);
            Slide.Bind(Config);
            FireMidAir.Bind(Config);
            FireWhileRunning.Bind(Config);
            RunAndStamina.Bind(Config);
            GroundPound.Bind(Config);
            Mantle.Bind(Config);
            HighJump.Bind(Config);
            MovesToggle.Bind(Config);
            ConfigMigrations.Apply(Config);

            // IL2CPP must know these injected types before AddComponent can create them.
            ClassInjector.RegisterTypeInIl2Cpp<LoopSounds>();
            ClassInjector.RegisterTypeInIl2Cpp<BulletTime>();
            ClassInjector.RegisterTypeInIl2Cpp<PoundPushes>();
            BulletTime.Init();
            GroundPound.Init();

            // Patches every HarmonyPatch-attributed class in this assembly.
            new Harmony(GUID).PatchAll();

            AddComponent<LoopSounds>();
            AddComponent<BulletTime>();
            AddComponent<PoundPushes>();

            Logger.LogInfo($"{NAME} v{VERSION} loaded.");
        }
    }
}
