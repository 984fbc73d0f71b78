using BepInEx.Configuration;
using System;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

// One-time default migrations, applied after entries bind. A default value lives in the game's .cfg only until the player's first launch - after that the file owns the value, and shipping a better default later does nothing for anyone who already has a file. Each table entry, like a save migration: for files that already exist, a value still equal to the default an earlier release shipped is moved to the current default - so a deliberate tweak always survives. A fresh install has nothing to reset: it starts on whatever the newest default is. Done once per file (the version itself lives in that file, under Internal), and changes are logged.
internal static class ConfigMigrations
{
	// (version, section, key, the default an earlier release shipped)
	static readonly (int Version, string Section, string Key, object OldDefault)[] DefaultMigrations = [
		(1, "Slide", "Slide Duration (seconds)", 1.2f),
		(2, "Moves Toggle", "ToggleAbsurdMovesKey", KeyCode.End),
	];

	internal static void Apply(ConfigFile config)
	{
		var migrated = config.Bind("Internal", "Config Migration Version", 0,
			"Internal bookkeeping - do not edit. Tracks which one-time default migrations have already run.");

		var applied     = migrated.Value;
		var reached     = applied;

		foreach (var (version, section, key, oldDefault) in DefaultMigrations) {
			reached = Math.Max(reached, version);
			if (applied >= version) continue;

			var definition = new ConfigDefinition(section, key);
			if (!config.ContainsKey(definition)) continue;

			var entry = config[definition];
			if (!Equals(entry.BoxedValue, oldDefault)) continue;  // a deliberate tweak - always survives

			entry.BoxedValue = entry.DefaultValue;
			Plugin.Logger.LogInfo($"{Moves.ModTag} config: [{section}] {key} moved from its old default {oldDefault} to {entry.DefaultValue}.");
		}

		if (reached != applied)
			migrated.Value = reached;
	}
}
