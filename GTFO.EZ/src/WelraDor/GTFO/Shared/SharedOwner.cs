using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace WelraDor.GTFO.Shared;

/// <summary>
/// Which WelraDor.GTFO.* mod owns the settings every one of them shares - the master-switch section ("0.
/// Mod", one Enabled key) and the process-wide switches.
///
/// Any of the mods can be the sole install. Each one bundles its own copy of this file, so exactly one
/// of them has to claim ownership: the installed and switched-on mod whose file carries the highest
/// ProtocolVersion, ties going to the first in load order. If the first mod found carries no
/// ProtocolVersion field at all, it keeps the job, so a lone install does it itself.
/// </summary>
internal static class SharedOwner
{
    internal static readonly ManualLogSource Log = Logger.CreateLogSource("WelraDor.GTFO.Shared");
    internal const string MasterSection = "0. Mod";
    internal const string MasterKey = "Enabled";
    private const string Prefix = "WelraDor.GTFO.";

    internal const int ProtocolVersion = 2;

    /// <summary>The mods of the family, in the order ties are broken. Mods missing from this array are
    /// never considered.</summary>
    private static readonly string[] Order = new[]
    {
        "WelraDor.GTFO.EZ",
        "WelraDor.GTFO.EZ.AbsurdWeapons",
        "WelraDor.GTFO.EZ.AbsurdMoves",
        "WelraDor.GTFO.EZ.AbsurdItems",
        "WelraDor.GTFO.CrashTestDummies",
    };

    private static bool? _isOwner;
    /// <summary>
    /// Decided once per process on first read. An error during the search leaves this copy a
    /// non-owner from then on.
    /// </summary>
    internal static bool IsOwner => _isOwner ??= FindOwner();

    /// <summary>Every mod runs the same check over the same set of mods, so each of them sees the same
    /// single owner: the highest protocol version among the mods that are installed and enabled, the
    /// first of the list winning a tie. Only a strictly higher version takes the job from an earlier
    /// mod.</summary>
    private static bool FindOwner()
    {
        try
        {
            var me = Assembly.GetExecutingAssembly();
            Assembly? owner = null;
            var best = int.MinValue;
            // When the first mod carrying this file has no version to compare, it keeps the job.
            var holdFirstPlace = true;
            foreach (var guid in Order)
            {
                // Mods that aren't loaded, or whose master switch is off, take no part.
                if (!TryGetActive(guid, out var plugin)) continue;
                var sibling = plugin.GetType().Assembly;
                // This finds the sibling's own copy of this class by its full name. A mod that
                // doesn't bundle it is passed over.
                var type = sibling.GetType(typeof(SharedOwner).FullName!);
                if (type == null) continue;
                var version = VersionOf(type);
                // Only the first candidate can end the search this way. After it, a missing field
                // counts as version 0.
                if (holdFirstPlace && version == null) return sibling == me;
                holdFirstPlace = false;
                // Only a strictly greater version wins, so on a tie the earlier mod in Order keeps
                // the job. For example, versions 2, 2, 3 pick the third mod and 2, 2 pick the
                // first.
                if (version.GetValueOrDefault() > best) { owner = sibling; best = version.GetValueOrDefault(); }
            }
            return owner == me;
        }
        catch (Exception e)
        {
            Log.LogWarning($"Couldn't tell which GTFO.* mod runs the shared keys. {e.Message}");
        }
        return false;
    }

    /// <summary>The mod's ProtocolVersion, or null when it ships no such field.</summary>
    private static int? VersionOf(Type sharedOwner)
    {
        var field = sharedOwner.GetField(nameof(ProtocolVersion), BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
        // A const is read from its literal value and a static field with GetValue. Anything other
        // than an int yields null.
        var value = field == null ? null : (field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null));
        return value is int version ? version : null;
    }

    /// <summary>Is the mod with this GUID installed and switched on?</summary>
    internal static bool IsActive(string guid)
    {
        try { return TryGetActive(guid, out _); }
        catch (Exception e)
        {
            Log.LogWarning($"Couldn't check whether {guid} is installed. {e.Message}");
            return false;
        }
    }

    /// <summary>A setting of another WelraDor.GTFO mod, found only when that mod is installed and
    /// switched on.</summary>
    internal static bool TryGetSetting<T>(string guid, string section, string key, [NotNullWhen(true)] out ConfigEntry<T>? entry)
    {
        entry = null;
        try { return TryGetActive(guid, out var plugin) && plugin.Config.TryGetEntry(section, key, out entry!); }
        catch (Exception e)
        {
            Log.LogWarning($"Couldn't read [{section}] {key} from {guid}. {e.Message}");
            entry = null;
            return false;
        }
    }

    /// <summary>
    /// The instance of the mod with this GUID, if one is installed and its master switch is not off.
    /// </summary>
    private static bool TryGetActive(string guid, [NotNullWhen(true)] out BasePlugin? plugin)
    {
        plugin = null;
        if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out var info) || info.Instance is not BasePlugin loaded)
            return false;
        var config = loaded.Config;
        // A missing master key counts as on. Only an explicit false excludes the mod.
        if (config.TryGetEntry(MasterSection, MasterKey, out ConfigEntry<bool> master) && !master.Value)
            return false;
        plugin = loaded;
        return true;
    }

    /// <summary>
    /// AppDomain data is one store for the whole process, so every mod's copy reads and writes the
    /// same keys. An unset key or a non-bool value reads as false.
    /// </summary>
    internal static bool Get(string key) => AppDomain.CurrentDomain.GetData(Prefix + key) is true;
    internal static void Set(string key, bool value) => AppDomain.CurrentDomain.SetData(Prefix + key, value);
}
