using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Plays the mod's sounds through the game's own sound system: a game-event name goes to
/// CellSound.Post as it is. A sound that fails is reported once.
/// </summary>
internal static class Sounds
{
    internal static ConfigEntry<string> HandGrenadeThrow;
    internal static ConfigEntry<string> HandGrenadeBounce;

    /// <summary>
    /// Each sound name that failed once, so repeated failures do not flood the log.
    /// </summary>
    private static readonly HashSet<string> failed = new();
    private static readonly Dictionary<string, float> lastPlayed = new();

    internal static void Bind(ConfigFile config)
    {
        HandGrenadeThrow = config.Bind("Sounds", "HandGrenadeThrow", "FRAGGRENADETHROW",
            "Throwing a Hand Grenade (instead of the glowstick's toss).");
        HandGrenadeBounce = config.Bind("Sounds", "HandGrenadeBounce", "FRAGGRENADEBOUNCE",
            "A Hand Grenade bouncing (instead of the glowstick's clatter).");
    }

    /// <summary>Plays a game event once at <paramref name="position"/>. When <paramref name="local"/> is false, 2D events are skipped: they follow the listener, not the position.</summary>
    internal static void Play(string eventName, Vector3 position, bool local = true)
    {
        if (string.IsNullOrWhiteSpace(eventName))
            return;
        // The check is a substring match, so any event whose name contains "2D" in any case is
        // skipped.
        if (!local && eventName.IndexOf("2D", StringComparison.OrdinalIgnoreCase) >= 0)
            return; // 2D positions with the listener: everyone would hear everyone else's iteration

        try
        {
            // Trimmed only for the post; the failure set and the check above use the untrimmed
            // name.
            CellSound.Post(eventName.Trim(), position);
        }
        catch (Exception ex)
        {
            // Keyed on the raw name, so names that differ only in spacing are reported separately.
            if (failed.Add(eventName))
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't play sound '{eventName}': {ex.Message}");
        }
    }

    /// <summary>Plays a sound, at most once per <paramref name="interval"/> seconds under <paramref name="key"/>.</summary>
    internal static void PlayLimited(string key, float interval, string eventName, Vector3 position, bool local = true)
    {
        // Keys are shared across callers; the first play under a key is never limited.
        if (lastPlayed.TryGetValue(key, out var last) && Time.time - last < interval)
            return;
        lastPlayed[key] = Time.time;
        Play(eventName, position, local);
    }
}
