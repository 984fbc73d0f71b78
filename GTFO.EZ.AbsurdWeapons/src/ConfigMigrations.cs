using System;
using BepInEx.Configuration;

namespace GTFO.EZ.AbsurdWeapons;

// One-time migrations of changed config defaults, tracked by a version number stored
// in the config itself.
internal static class ConfigMigrations {
    // Every change to a default gets one entry here, carrying the value the default it
    // replaces had. On an upgrade a value the user never touched (still equal to the old
    // default) follows the new default; anything the user chose on purpose is left alone.
    private static readonly (int Version, string Section, string Key, object OldDefault)[] DefaultMigrations = {
        (1, "Tentacle Guns", "Damage", 22f),
        (1, "Tentacle Guns", "EngageConeDegrees", 15f),
        (1, "Plasma Guns", "BlastRadius", 1.25f),
        (2, "Chain Lightning Gun", "Damage", 10f),
        (2, "Tentacle Guns", "Damage", 35f),
        (2, "Tentacle Guns", "StaggerMulti", 5f),
        (3, "Tentacle Guns", "Damage", 100f),
        (4, "Shrink Beam", "MinScale", 0.25f),
        (4, "Shrink Beam", "StepOnScale", 0.4f),
        (4, "Shrink Beam", "StepOnRadius", 0.6f),
        (4, "Sounds", "ShrinkLoopStart", "BIOTRACKER_TOOL_LOOP"),
        (4, "Sounds", "ShrinkLoopStop", "BIOTRACKER_TOOL_LOOP_STOP"),
        (5, "Shadow Dagger", "StealthKillTimeBonus", 0.25f),
        (6, "Shadow Dagger", "StealthSeconds", 2f),
        (7, "Loot", "KitSize", 100),
        (8, "Hand Grenade", "StartingCount", 3),
        (9, "Loot", "HandGrenadeWeight", 2f),
        (10, "Stim Pack", "Stim Pack Enabled", true),
        (11, "Ammo", "StreamPercentPerSecond", 1f),
        (12, "Railgun", "Damage", 150f),
        (12, "Railgun", "PenetrationRange", 200f),
        (12, "Shrink Beam", "MinScale", 0.33f),
        (12, "Shrink Beam", "StepOnScale", 0.5f),
        (12, "Shrink Beam", "StepOnRadius", 1f),
        (13, "Stim Pack", "Stim Pack Enabled", false),
        (14, "Stim Pack", "HealPercent", 50f)
    };

    internal static void Apply(ConfigFile config) {
        ConfigEntry<int> migrationVersion = config.Bind(
            "Internal",
            "Config Migration Version",
            0,
            "Internal bookkeeping - do not edit. Tracks which one-time default migrations have already run.");

        int applied = migrationVersion.Value;
        int newVersion = applied;
        foreach ((int version, string section, string key, object oldDefault) in DefaultMigrations) {
            newVersion = Math.Max(newVersion, version);
            if (applied >= version) {
                continue;
            }

            ConfigDefinition definition = new(section, key);
            if (!config.ContainsKey(definition)) {
                continue;
            }

            ConfigEntryBase entry = config[definition];
            if (!Equals(entry.BoxedValue, oldDefault)) {
                continue;
            }

            entry.BoxedValue = entry.DefaultValue;
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons config: [{section}] {key} moved from its old default {oldDefault} to {entry.DefaultValue}.");
        }

        if (newVersion != applied) {
            migrationVersion.Value = newVersion;
        }
    }
}
