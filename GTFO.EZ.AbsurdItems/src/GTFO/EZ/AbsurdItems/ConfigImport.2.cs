using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// One-time carry-over of tweaked settings from the two older mods this one supersedes. These are GTFO.EZ (artifact buffs and
/// legacy loot) and GTFO.EZ.AbsurdWeapons (hand grenade, stim pack, sounds and loot mix). BepInEx only writes defaults for keys
/// it doesn't find, and it never looks at another mod's config for a matching setting.
///
/// A setting is only carried over when this mod's own config file did not already contain it before anything was bound this run.
/// The (section, key) pairs are snapshotted by <see cref="Snapshot"/> for this. A setting missing from the old file keeps its own default.
/// </summary>
internal static class ConfigImport
{
    private const string EzFile = "WelraDor.GTFO.EZ.cfg";
    private const string AbsurdWeaponsFile = "WelraDor.GTFO.EZ.AbsurdWeapons.cfg";

    /// <summary>(section, key) pairs already present in this mod's own config file BEFORE anything's Bound this run - see class comment.</summary>
    private static HashSet<(string, string)> existing = new();

    /// <summary>
    /// This must run before any Bind in this run. Binding adds this mod's keys to the file, and
    /// after that every setting would look already configured, so nothing would be imported.
    /// </summary>
    internal static void Snapshot(ConfigFile config)
    {
        try
        {
            // If the file is missing, the snapshot is empty, so every listed setting is open to
            // import.
            existing = File.Exists(config.ConfigFilePath) ? Keys(Read(config.ConfigFilePath)) : new HashSet<(string, string)>();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Config import: couldn't read this mod's own config. {e.Message}");
            existing = new HashSet<(string, string)>();
        }
    }

    /// <summary>
    /// This must run after all Binds. CarryOver writes only to entries already bound, through
    /// TryGetAny.
    /// </summary>
    internal static void Apply(ConfigFile config)
    {
        try
        {
            Dictionary<(string Section, string Key), string> oldEz = ReadOld(EzFile);
            Dictionary<(string Section, string Key), string> oldAbsurdWeapons = ReadOld(AbsurdWeaponsFile);
            // If both old files are missing or unreadable, nothing is logged and no entry is
            // touched.
            if (oldEz.Count == 0 && oldAbsurdWeapons.Count == 0) return; // nothing to carry over at all

            int imported = 0;

            // ---- GTFO.EZ's Artifact Buffs (this mod's own "Artifacts" section carries the same setting names as-is)
            foreach (string key in new[] { "Artifact Buffs Enabled", "Bold: Max Health (%)", "Aggressive: Damage (%)", "Muted: Quieter (%)" })
                CarryOver(oldEz, EzFile, "Artifacts", key, "Artifacts", key);

            // ---- GTFO.EZ.AbsurdWeapons's Hand Grenade
            foreach (string key in new[] { "Hand Grenade Enabled", "FuseSeconds", "BlastRadius", "BlastDamage", "BlastEdgeFraction", "BlastStagger", "MaxCarried", "PickupCount", "ThrowForceMultiplier" })
                CarryOver(oldAbsurdWeapons, AbsurdWeaponsFile, "Hand Grenade", key, "Hand Grenade", key);

            // ---- GTFO.EZ.AbsurdWeapons's Stim Pack
            foreach (string key in new[] { "Stim Pack Enabled", "HealPercent", "MaxHealthPercent", "DrainPercentPerSecond", "DamageBoostPercent", "DamageBoostSeconds" })
                CarryOver(oldAbsurdWeapons, AbsurdWeaponsFile, "Stim Pack", key, "Stim Pack", key);

            // ---- GTFO.EZ.AbsurdWeapons's own custom weapon-throw sounds
            foreach (string key in new[] { "HandGrenadeThrow", "HandGrenadeBounce" })
                CarryOver(oldAbsurdWeapons, AbsurdWeaponsFile, "Sounds", key, "Sounds", key);

            // ---- GTFO.EZ.AbsurdWeapons's own Loot Mix settings (same "Loot" section and key names)
            foreach (string key in new[] { "Loot Mix Enabled", "HandGrenadeWeight", "StimPackWeight", "OutInTheOpenShare" })
                CarryOver(oldAbsurdWeapons, AbsurdWeaponsFile, "Loot", key, "Loot", key);

            // ---- Kit loot settings: taken from GTFO.EZ.AbsurdWeapons when its Loot Mix was on, otherwise from GTFO.EZ's legacy Loot
            bool lootMixOn = IsTrue(oldAbsurdWeapons, "Loot", "Loot Mix Enabled", missing: false) && IsTrue(oldAbsurdWeapons, "0. Mod", "Enabled", missing: true);
            // Each pair maps a GTFO.EZ key to a GTFO.EZ.AbsurdWeapons key. When lootMixOn is set,
            // the value is read under the AbsurdWeapons key and written to the GTFO.EZ-named key,
            // e.g. Loot/KitLootPercent lands in Loot/"Kit Loot (%)".
            foreach ((string OldKey, string NewKey) in new[] { ("Kit Loot (%)", "KitLootPercent"), ("Health Kit Weight", "HealthKitWeight"), ("Tool Kit Weight", "ToolKitWeight"), ("Ammo Kit Weight", "AmmoKitWeight"), ("Kit Charges Min", "KitChargesMin"), ("Kit Charges Max", "KitChargesMax") })
            {
                if (lootMixOn) CarryOver(oldAbsurdWeapons, AbsurdWeaponsFile, "Loot", NewKey, "Loot", OldKey);
                else CarryOver(oldEz, EzFile, "Loot", OldKey, "Loot", OldKey);
            }
            // This key only comes from GTFO.EZ. With Loot Mix on, it keeps whatever it already
            // had.
            if (!lootMixOn) CarryOver(oldEz, EzFile, "Loot", "Consumables Are Kits", "Loot", "Consumables Are Kits");

            if (imported > 0) Plugin.Logger.LogInfo($"Config import: {imported} setting(s) carried over from GTFO.EZ / GTFO.EZ.AbsurdWeapons.");

            void CarryOver(Dictionary<(string Section, string Key), string> from, string file, string fromSection, string fromKey, string section, string key)
            {
                // The check is on the target (section, key), not the source, so a setting the user
                // already has is never overwritten.
                if (existing.Contains((section, key))) return; // already configured directly - see class comment
                if (!from.TryGetValue((fromSection, fromKey), out string? value)) return;
                if (!TryGetAny(config, section, key, out ConfigEntryBase? entry) || entry is null) return;
                string before = entry.GetSerializedValue();
                // The old text is passed to BepInEx as-is. The count and the log only grow when
                // the serialized value really changed, so an old value equal to the default
                // imports nothing.
                entry.SetSerializedValue(value);
                if (entry.GetSerializedValue() != before)
                {
                    imported++;
                    Plugin.Logger.LogInfo($"Config import: [{section}] {key} = {entry.GetSerializedValue()} (from {file}).");
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Config import: couldn't carry settings over from GTFO.EZ / GTFO.EZ.AbsurdWeapons. {e.Message}");
        }
    }

    private static bool TryGetAny(ConfigFile config, string section, string key, out ConfigEntryBase? entry)
    {
        foreach (ConfigDefinition definition in config.Keys)
        {
            // This is a linear scan over the bound definitions, matched by exact, case-sensitive
            // section and key.
            if (definition.Section == section && definition.Key == key) { entry = config[definition]; return true; }
        }
        entry = null;
        return false;
    }

    private static bool IsTrue(Dictionary<(string, string), string> values, string section, string key, bool missing)
        => values.TryGetValue((section, key), out string? value) ? string.Equals(value, "true", System.StringComparison.OrdinalIgnoreCase) : missing;

    private static Dictionary<(string, string), string> ReadOld(string file)
    {
        try
        {
            string path = Path.Combine(Paths.ConfigPath, file);
            return File.Exists(path) ? Read(path) : new Dictionary<(string, string), string>();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Config import: couldn't read {file}. {e.Message}");
            return new Dictionary<(string, string), string>();
        }
    }

    private static HashSet<(string, string)> Keys(Dictionary<(string, string), string> values) => new(values.Keys);

    /// <summary>Parses BepInEx's own plain "[Section]" + "key = value" .cfg layout - comments/blanks ignored, value is whatever follows the FIRST "=".</summary>
    private static Dictionary<(string Section, string Key), string> Read(string path)
    {
        Dictionary<(string, string), string> values = new();
        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Keys that come before any [Section] header are stored under the empty section.
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int eq = line.IndexOf('=');
            // A line with no '=' or with an empty key (eq == 0) is dropped.
            if (eq <= 0) continue;
            // Splitting at the first '=' keeps any later '=' in the value. A repeated key in the
            // same section keeps its last value.
            values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
        return values;
    }
}
