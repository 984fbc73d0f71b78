using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// The host's sync-worthy values: while they are active, the resolvers below answer from them
/// instead of the local config, and the grenade code is none the wiser. Clearing them restores
/// the client's own settings.
/// </summary>
public static class HostLevelSettings
{
    /// <summary>
    /// Keyed "Section/Key" from the config definition, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, float> Values = new(StringComparer.Ordinal);

    public static bool Active { get; private set; }

    public static void Set(IDictionary<string, float>? values)
    {
        // Null or empty means there is nothing from the host, so local settings return.
        if (values == null || values.Count == 0)
        {
            Clear();
            return;
        }

        // Replaced, not merged: a key the host leaves out falls back to the local value.
        Values.Clear();
        foreach (var pair in values)
        {
            Values[pair.Key] = pair.Value;
        }

        Active = true;
        Plugin.Logger.LogInfo($"Level settings: using the host's values for {Values.Count} GTFO.EZ.AbsurdItems level setting(s).");
        Grenades.RefreshPickupRanges(); // those are cached per item
    }

    public static void Clear()
    {
        // Already on local values, so there is nothing to log or refresh.
        if (!Active)
        {
            return;
        }

        Values.Clear();
        Active = false;
        Plugin.Logger.LogInfo("Level settings: back to your own GTFO.EZ.AbsurdItems level settings.");
        Grenades.RefreshPickupRanges();
    }

    private static bool TryHost(ConfigEntryBase entry, out float value)
    {
        value = 0f;
        // A NaN host value counts as absent, and the local value is used.
        return Active && Values.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out value)
               && !float.IsNaN(value);
    }

    // Used by the grenade code's own resolvers - the config bindings are left exactly as they are.

    internal static float Effective(ConfigEntry<float> entry) =>
        TryHost(entry, out float v) ? v : entry.Value;

    /// <summary>
    /// Rounded to nearest, with halves to even: 2.5 gives 2.
    /// </summary>
    internal static int Effective(ConfigEntry<int> entry) =>
        TryHost(entry, out float v) ? Mathf.RoundToInt(v) : entry.Value;

    /// <summary>
    /// Any nonzero host value reads as true.
    /// </summary>
    internal static bool Effective(ConfigEntry<bool> entry) =>
        TryHost(entry, out float v) ? v != 0f : entry.Value;
}
