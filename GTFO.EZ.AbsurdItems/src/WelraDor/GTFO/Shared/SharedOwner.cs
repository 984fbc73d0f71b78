using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime.Injection;
using System.Diagnostics.CodeAnalysis;

namespace WelraDor.GTFO.Shared;

internal static class SharedOwner
{
    internal static readonly ManualLogSource Log = Logger.CreateLogSource("WelraDor.GTFO.Shared");

    internal const string MasterSection = "0. Mod";
    internal const string MasterKey = "Enabled";

    private static bool? _isOwner;

    // Owner picking order: the first active plugin here that carries this class owns the shared keys.
    private static readonly string[] Order =
    {
        "WelraDor.GTFO.EZ",
        "WelraDor.GTFO.EZ.AbsurdWeapons",
        "WelraDor.GTFO.EZ.AbsurdMoves",
        "WelraDor.GTFO.EZ.AbsurdItems",
        "WelraDor.GTFO.CrashTestDummies"
    };

    /// <summary>
    /// Worked out on first use and cached for the process, so enabling or disabling a plugin later
    /// does not move ownership.
    /// </summary>
    internal static bool IsOwner => _isOwner ??= FindOwner();

    private static bool FindOwner()
    {
        try
        {
            var running = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var guid in Order)
            {
                if (!TryGetActive(guid, out var plugin)) continue;

                var asm = plugin.GetType().Assembly;
                if (asm.GetType(typeof(SharedOwner).FullName!) is null) continue;  // a build without this class

                // Only the first active candidate that carries this class decides. A later plugin
                // never becomes owner while an earlier one is active.
                return ReferenceEquals(asm, running);
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Couldn't tell which GTFO.* mod runs the shared keys. {ex.Message}");
        }
        // Reached when no candidate matched or the lookup threw, so this plugin is then not the
        // owner.
        return false;
    }

    /// <summary>
    /// True while the plugin with this GUID is installed and not switched off in its
    /// "0. Mod" / "Enabled" entry.
    /// </summary>
    internal static bool IsActive(string guid)
    {
        try { return TryGetActive(guid, out _); }
        catch (Exception ex)
        {
            Log.LogWarning($"Couldn't check whether {guid} is installed. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Another plugin's config entry, found only while that plugin is installed and switched on.
    /// </summary>
    internal static bool TryGetSetting<T>(string guid, string section, string key,
                                          [NotNullWhen(true)] out ConfigEntry<T>? entry)
    {
        entry = null;
        try { return TryGetActive(guid, out var plugin) && plugin.Config.TryGetEntry(section, key, out entry); }
        catch (Exception ex)
        {
            Log.LogWarning($"Couldn't read [{section}] {key} from {guid}. {ex.Message}");
            entry = null;
            return false;
        }
    }

    /// <summary>
    /// The installed plugin with this GUID that is not switched off. A cfg with no "Enabled"
    /// key is enabled.
    /// </summary>
    private static bool TryGetActive(string guid, [NotNullWhen(true)] out BasePlugin? plugin)
    {
        plugin = null;
        // A plugin whose instance isn't a BasePlugin counts as not installed.
        if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out var info) || info.Instance is not BasePlugin loaded)
            return false;

        // Only an explicit false switches a plugin off. A missing entry leaves it active.
        if (loaded.Config.TryGetEntry<bool>(MasterSection, MasterKey, out var enabled) && !enabled.Value)
            return false;

        plugin = loaded;
        return true;
    }

    // AppDomain data is shared by every plugin loaded in the process.
    internal static bool Get(string key) => AppDomain.CurrentDomain.GetData("WelraDor.GTFO." + key) is bool b && b;

    /// <summary>
    /// Every plugin carrying this class uses the same key prefix, so they all read and write one
    /// switch. Get reads false for a key never set.
    /// </summary>
    internal static void Set(string key, bool value) => AppDomain.CurrentDomain.SetData("WelraDor.GTFO." + key, value);
}
