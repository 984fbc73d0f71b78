/*
 * Loads the plugin: binds the master switch, and if it returns false, stops without binding other
 * settings, adding the coroutine host or patching anything; otherwise it binds the rest and
 * applies every Harmony patch.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace GTFO.CrashTestDummies;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInProcess("GTFO.exe")]
public class Plugin : BasePlugin
{
    public const string GUID = "WelraDor.GTFO.CrashTestDummies";
    public const string NAME = "GTFO.CrashTestDummies";
    public const string VERSION = "3.0.0";

    internal static BepInEx.Logging.ManualLogSource Logger { get; private set; } = null!;

    internal static CoroutineHost CoroutineHostInstance { get; private set; } = null!;

    public override void Load()
    {
        // Assigned first so the early-exit message below can be logged.
        Logger = Log;

        if (!Settings.BindMasterSwitch(Config))
        {
            Logger.LogInfo($"{NAME} is switched off in its config ([0. Mod] Enabled) - not loading.");
            return;
        }

        Settings.Bind(Config);
        // The level patches start their coroutines on this component.
        CoroutineHostInstance = AddComponent<CoroutineHost>();

        new Harmony(GUID).PatchAll();

        Logger.LogInfo($"{NAME} v{VERSION} loaded - low-level enemy flood armed for the next expedition entry.");
    }
}
