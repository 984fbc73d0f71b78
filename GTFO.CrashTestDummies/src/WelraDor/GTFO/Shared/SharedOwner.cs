using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace WelraDor.GTFO.Shared;

/// <summary>
/// Every sibling plugin compiles its own copy of this class and runs the same check. At most one
/// copy can answer true, so only one acts on the shared keys.
/// </summary>
internal static class SharedOwner
{
    /// <summary>
    /// Section and key of the master switch every full-featured build binds: false and the whole plugin
    /// loads nothing. Mirrors <c>Settings.BindMasterSwitch</c>.
    /// </summary>
    internal const string MasterSection = "0. Mod";
    internal const string MasterKey = "Enabled";

    internal static readonly ManualLogSource Log = Logger.CreateLogSource("WelraDor.GTFO.Shared");

    /// <summary>
    /// The full-featured plugins in the order they are asked; the first one that is enabled and carries
    /// this shared module owns the shared keys.
    /// </summary>
    private static readonly string[] Order = new[]
    {
        "WelraDor.GTFO.EZ",
        "WelraDor.GTFO.EZ.AbsurdWeapons",
        "WelraDor.GTFO.EZ.AbsurdMoves",
        "WelraDor.GTFO.EZ.AbsurdItems",
        "WelraDor.GTFO.CrashTestDummies",
    };

    /// <summary>
    /// Cached on first read, so the owner stays fixed for the rest of the process even if a master
    /// switch changes later.
    /// </summary>
    private static bool? _isOwner;

    internal static bool IsOwner
    {
        get
        {
            _isOwner ??= FindOwner();
            return _isOwner.Value;
        }
    }

    private static bool FindOwner()
    {
        try
        {
            var mine = Assembly.GetExecutingAssembly();

            foreach (var guid in Order)
            {
                if (!TryGetActive(guid, out var plugin)) continue;

                var theirs = plugin.GetType().Assembly;
                // An assembly without a type of this exact full name is skipped. A plugin lacking
                // the shared module can't claim ownership or end the search.
                if (theirs.GetType(typeof(SharedOwner).FullName!) == null) continue; // not a full-featured build

                // Only the first match decides; a later enabled plugin is never asked.
                return theirs == mine; // first full-featured plugin enabled wins
            }
        }
        catch (Exception exception)
        {
            Log.LogWarning($"Couldn't tell which GTFO.* mod runs the shared keys. {exception.Message}");
        }

        return false; // nobody recognises itself -> nobody acts, never two owners
    }

    /// <summary>True when the given plugin GUID is loaded and NOT switched off by its own master switch.</summary>
    internal static bool IsActive(string guid)
    {
        try { return TryGetActive(guid, out _); }
        catch (Exception exception) { Log.LogWarning($"Couldn't check whether {guid} is installed. {exception.Message}"); return false; }
    }

    /// <summary>
    /// A setting owned by another mod (looked up by its plugin GUID), or false when that mod isn't
    /// installed, is switched off, or has no such entry.
    /// </summary>
    internal static bool TryGetSetting<T>(string guid, string section, string key,
        [NotNullWhen(true)] out ConfigEntry<T>? entry)
    {
        entry = null;
        try
        {
            return TryGetActive(guid, out var plugin) && plugin.Config.TryGetEntry<T>(section, key, out entry);
        }
        catch (Exception exception)
        {
            Log.LogWarning($"Couldn't read [{section}] {key} from {guid}. {exception.Message}");
            entry = null;
            return false;
        }
    }

    /// <summary>
    /// The loaded plugin with this GUID that isn't switched off by its own master switch; false when
    /// it isn't loaded, or it is and its master switch is off.
    /// </summary>
    private static bool TryGetActive(string guid, [NotNullWhen(true)] out BasePlugin? plugin)
    {
        plugin = null;
        if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out var info) || info.Instance is not BasePlugin candidate) return false;
        // A plugin with no master switch entry counts as active; only a stored false rules it out.
        if (candidate.Config.TryGetEntry<bool>(MasterSection, MasterKey, out var enabled) && !enabled.Value) return false;

        plugin = candidate;
        return true;
    }

    // AppDomain.CurrentDomain is a process-wide store shared by every plugin.
    internal static bool Get(string key) => AppDomain.CurrentDomain.GetData("WelraDor.GTFO." + key) is true;
    /// <summary>
    /// The common prefix makes every copy read and write the same slot. Get treats a missing or
    /// non-true value as false.
    /// </summary>
    internal static void Set(string key, bool value) => AppDomain.CurrentDomain.SetData("WelraDor.GTFO." + key, value);
}
