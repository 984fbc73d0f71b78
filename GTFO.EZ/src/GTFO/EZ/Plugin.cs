/*
 * Entry point the BepInEx IL2CPP loader calls: Load checks the mod's on/off switch, binds every
 * config entry into static fields that the patches read, then starts the level-settings sync and
 * applies the Harmony patches. If the switch is off, Load returns before any binding or patching,
 * so the entries stay unbound and no patch exists to read them. The order inside Load matters:
 * every Bind, LevelTweaks.Bind included, runs before LevelSettings.Init collects the
 * level-affecting entries, and the driver type is registered before it is added as a component.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.EZ.Patches;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace GTFO.EZ;

/// <summary>
/// The attributes let the loader start this plugin only inside GTFO.exe and only when the gtfo-api
/// plugin is present, as a hard dependency.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInProcess("GTFO.exe")]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Also the id of the Harmony instance created in Load, so every patch PatchAll applies is
    /// owned under this string.
    /// </summary>
    public const string GUID = "WelraDor.GTFO.EZ";
    public const string NAME = "GTFO.EZ";
    public const string VERSION = "1.0.0";

    /// <summary>
    /// Assigned first thing in Load; the patches and helpers log through Plugin.Logger, including
    /// the warning the bot Tool-slot scan writes when it skips a bot.
    /// </summary>
    internal static ManualLogSource Logger;
    internal static string EasterEggMessage = "";

    internal static ConfigEntry<bool> ControlDefaultsApplied;
    /// <summary>
    /// OwnSentryPlace_Patch reads this on every place call of your own sentry; when it is false,
    /// the game's own placement always goes through.
    /// </summary>
    internal static ConfigEntry<bool> BotsDeployOnShiftE;
    internal static ConfigEntry<bool> FogClearEnabled;
    internal static ConfigEntry<bool> SentriesPassThrough;
    internal static ConfigEntry<bool> ExperimentalGlobalTerminalPing;
    internal static ConfigEntry<bool> FullAmmoOnDrop;
    internal static ConfigEntry<float> FogClearRampSeconds;
    internal static ConfigEntry<float> FogClearStartRange;
    internal static ConfigEntry<float> FogClearMaxRange;
    internal static ConfigEntry<float> FogClearDensityOverride;
    internal static ConfigEntry<float> ReviveDurationMultiplier;
    internal static ConfigEntry<float> SentryDeployPickupInteractionDurationMultiplier;

    public override void Load()
    {
        Logger = Log;

        // [0. Mod] Enabled = false: load nothing at all. The sibling mods read this key too.
        if (!Config.Bind("0. Mod", "Enabled", true, "Turn the whole mod on or off. When false, the mod loads nothing: no patches, no hotkeys, no level changes.").Value)
        {
            // Logger is already set at this point, so the switched-off notice can still be
            // written.
            Logger.LogInfo($"{NAME} is switched off in its config ([0. Mod] Enabled) - not loading.");
            return;
        }

        // Every setting is bound before patching, so no patch reads an unbound entry.
        EasterEggMessage = Config.Bind("Easter Egg", "Message", "GTFO.EZ is on - the Complex is a little kinder today.",
            "Shown under the rundown header, and as a warden intel message 90 s after you spawn in.").Value;
        ControlDefaultsApplied = Config.Bind("Controls", "Control Defaults Applied", false,
            "Set once the one-time control defaults (comms menu toggle, sprint toggle, aim toggle, stand when jumping) have been applied. Set to false to apply them again.");
        BotsDeployOnShiftE = Config.Bind("Team Turrets", "Bots Deploy On Shift+E", true,
            "Shift+E places the next bot's sentry at your own sentry's aim, X drops the next turret on clear ground ahead, Z picks up your own and recalls every bot turret, and the Tool key cycles the selection. The host runs the pool for everyone.");
        SentriesPassThrough = Config.Bind("Sentries", "Sentries Pass Through", true,
            "A switched-on sentry's bodies move to a layer that bullets and sentry rays don't hit, so you and the sentries shoot through each other.");
        SentryDeployPickupInteractionDurationMultiplier = Config.Bind("Sentries", "Deploy Pickup Duration Multiplier", 0.5f,
            "Multiplies how long placing and picking up a sentry takes. 1 is the game's own.");
        ReviveDurationMultiplier = Config.Bind("Revive", "Revive Duration Multiplier", 0.5f,
            "Multiplies how long reviving a teammate takes. 1 is the game's own.");
        FogClearEnabled = Config.Bind("Fog Clearing", "Fog Clearing Enabled", true,
            "Keeps a fog-clearing sphere around you, growing from Start Range to Max Range over Ramp Seconds.");
        FogClearRampSeconds = Config.Bind("Fog Clearing", "Ramp Seconds", 10f,
            "Seconds the sphere takes to grow from Start Range to Max Range. 0 or less starts at Max Range.");
        FogClearStartRange = Config.Bind("Fog Clearing", "Start Range", 5f, "The sphere's range when it appears (meters).");
        FogClearMaxRange = Config.Bind("Fog Clearing", "Max Range", 25f, "The sphere's full range (meters).");
        FogClearDensityOverride = Config.Bind("Fog Clearing", "Density Override", 0f,
            "The sphere's density. 0 copies the level's own Fog Repeller; set a value if fog doesn't clear.");
        FullAmmoOnDrop = Config.Bind("Expedition Resources", "Full Ammo On Drop", true,
            "Once per level, on entering it, every reserve and magazine is filled (the bots' too on the host).");
        ExperimentalGlobalTerminalPing = Config.Bind("Terminal", "Experimental Global Terminal Ping", false,
            "PING <key> on any terminal pings that terminal item wherever it is in the level.");
        LevelTweaks.Bind(Config);

        // After every Bind: the level-affecting entries are collected, and the sync runs every frame.
        LevelSettings.Init(Config);
        // Il2CppInterop needs the managed type registered with the IL2CPP runtime before
        // AddComponent can create it, so these two lines can't swap.
        ClassInjector.RegisterTypeInIl2Cpp<LevelSettingsSyncDriver>();
        AddComponent<LevelSettingsSyncDriver>();
        LevelSettingsSync.Init();

        // Scans this assembly for [HarmonyPatch] classes, among them OwnSentryPlace_Patch and
        // GameDataInit_Initialize_Patch, and applies them under GUID.
        new Harmony(GUID).PatchAll();
        // Patches by hand, ordered after AbsurdItems' own GameDataInit postfix.
        GameDataInit_EmptyDisabledLoot_Patch.Apply();

        // Reached only when every bind, registration and patch above finished without throwing.
        Logger.LogInfo($"{NAME} v{VERSION} loaded.");
    }
}
