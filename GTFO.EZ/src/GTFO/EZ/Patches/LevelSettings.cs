using System;
using System.Collections.Generic;
using GTFO.EZ.Core;

namespace GTFO.EZ.Patches
{
    // The sync set: every numeric config entry across the sections that shape a
    // generated level. Membership is defined by config section and entry type.
    internal static class LevelSettings
    {
        /// <summary>
        /// Ordinal matching, so section names must match exactly, case included.
        /// </summary>
        private static readonly HashSet<string> Sections = new HashSet<string>(StringComparer.Ordinal)
        {
            "Expedition Resources", "Expedition Enemies", "Expedition Level Gen",
            "Expedition Doors", "Artifact Spawns", "Loot"
        };

        // Keys deliberately left out of the sync set.
        private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.Ordinal)
        {
            "Expedition Resources/Full Ammo On Drop"
        };

        // Sorted by key, so every machine with the same config lists them in the same order.
        private static readonly List<(string Key, BepInEx.Configuration.ConfigEntryBase Entry)> Entries = new List<(string, BepInEx.Configuration.ConfigEntryBase)>();
        private static readonly Dictionary<BepInEx.Configuration.ConfigEntryBase, string> KeyOf = new Dictionary<BepInEx.Configuration.ConfigEntryBase, string>();

        internal static void Init(BepInEx.Configuration.ConfigFile config)
        {
            // Init can run again without duplicating entries or leaving stale key mappings.
            Entries.Clear();
            KeyOf.Clear();

            foreach (var kvp in config)
            {
                // Keys take the form "Section/Key", e.g. "Expedition Resources/Full Ammo On Drop",
                // which Excluded drops.
                string key = Key(kvp.Key);
                if (!Sections.Contains(kvp.Key.Section) || Excluded.Contains(key))
                    continue;

                // Numeric entries only.
                if (ToFloat(kvp.Value.BoxedValue) == null)
                    continue;

                Entries.Add((key, kvp.Value));
                KeyOf[kvp.Value] = key;
            }

            // ConfigFile's dictionary order isn't stable across builds.
            Entries.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

            Plugin.Logger.LogInfo(
                $"Level settings sync: {Entries.Count} level-affecting settings follow the host in multiplayer.");
        }

        internal static string Key(BepInEx.Configuration.ConfigDefinition d) => d.Section + "/" + d.Key;

        // Effective reads for the level generators' settings accessors: the host's
        // value where one applies to this entry, otherwise the local config value.
        internal static float Effective(BepInEx.Configuration.ConfigEntry<float> entry)
            => KeyOf.TryGetValue(entry, out string? key) ? Host.Resolve(key, entry.Value) : entry.Value;

        /// <summary>
        /// A bool travels as 1 or 0, and any nonzero host value reads as true.
        /// </summary>
        internal static bool Effective(BepInEx.Configuration.ConfigEntry<bool> entry)
            => KeyOf.TryGetValue(entry, out string? key)
                ? Host.Resolve(key, entry.Value ? 1f : 0f) != 0f
                : entry.Value;

        /// <summary>
        /// One value per entry in sorted key order. The 0 fallback can't apply, since Init kept
        /// only entries ToFloat converts.
        /// </summary>
        internal static List<LevelSetting> Local()
        {
            var settings = new List<LevelSetting>(Entries.Count);
            foreach (var (key, entry) in Entries)
                settings.Add(new LevelSetting(key, ToFloat(entry.BoxedValue) ?? 0f));
            return settings;
        }

        internal static List<LevelSetting> EffectiveValues()
        {
            // Each value is swapped for the host's where one applies, and sorted order is kept.
            var settings = Local();
            for (int i = 0; i < settings.Count; i++)
            {
                LevelSetting s = settings[i];
                s.Value = Host.Resolve(s.Key, s.Value);
                settings[i] = s;
            }
            return settings;
        }

        internal static ulong EffectiveSignature()
        {
            var settings = EffectiveValues();
            // AbsurdItems' effective values are appended after this mod's, so one signature covers
            // both.
            settings.AddRange(AbsurdItemsLevel.Effective());
            return LevelFingerprint.Compute(settings, 0);
        }

        /// <summary>
        /// Conversion can round. The int 16777217 becomes 16777216f, and doubles lose precision
        /// past float's range.
        /// </summary>
        internal static float? ToFloat(object? value) => value switch
        {
            float f => f,
            bool b => b ? 1f : 0f,
            int i => i,
            double d => (float)d,
            _ => null // strings etc. aren't level-affecting numbers
        };

        internal static readonly LevelOverrides Host = new LevelOverrides();
    }
}
