/*
 * Carries settings from two older config files into this mod's bound BepInEx config, never
 * touching a setting that this mod's own file already holds. Snapshot parses this mod's config
 * file from disk into own and records its keys in existing. Apply then parses the older files,
 * copies mapped values into bound entries through the local Copy and logs a count. Snapshot has to
 * run before Apply, because until then own and existing are empty and every mapped setting counts
 * as absent. Parsing uses a simple line reader, and any read failure falls back to empty values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// One-time import of the settings from GTFO.EZ (artifact percentages) and GTFO.EZ.AbsurdWeapons
/// (grenade / stim / kit settings), for someone updating from those mods. A setting already
/// present in this mod's config file is left alone.
/// </summary>
internal static class ConfigImport
{
    private const string EzFile = "WelraDor.GTFO.EZ.cfg";
    private const string AbsurdWeaponsFile = "WelraDor.GTFO.EZ.AbsurdWeapons.cfg";

    // This mod's own config values, read straight off disk.
    private static Dictionary<(string Section, string Key), string> own = new Dictionary<(string Section, string Key), string>();
    /// <summary>
    /// A destination key listed here is never overwritten by the import; after Snapshot it holds
    /// exactly the keys of own.
    /// </summary>
    private static HashSet<(string Section, string Key)> existing = new HashSet<(string Section, string Key)>();

    internal static void Snapshot(ConfigFile config)
    {
        try
        {
            own = File.Exists(config.ConfigFilePath)
                ? Read(config.ConfigFilePath)
                : new Dictionary<(string Section, string Key), string>();
            existing = Keys(own);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Config import: couldn't read this mod's own config. {ex.Message}");
            // On a read error both are reset together, so own and existing never disagree.
            own = new Dictionary<(string Section, string Key), string>();
            existing = new HashSet<(string Section, string Key)>();
        }
    }

    internal static void Apply(ConfigFile config)
    {
        try
        {
            Dictionary<(string Section, string Key), string> ez = ReadOld(EzFile);
            Dictionary<(string Section, string Key), string> absurd = ReadOld(AbsurdWeaponsFile);
            // own is checked too, because its Hand Grenade values feed the grenade mapping below.
            if (ez.Count == 0 && absurd.Count == 0 && own.Count == 0)
            {
                return;
            }

            int imported = 0;

            // GTFO.EZ - artifacts
            foreach (string key in new[] { "Artifact Buffs Enabled", "Bold: Max Health (%)", "Aggressive: Damage (%)", "Muted: Quieter (%)" })
            {
                Copy(ez, EzFile, "Artifacts", key, "Artifacts", key);
            }

            // GTFO.EZ.AbsurdWeapons - the old hand grenade's settings go to both the frag and the plasma grenade.
            Dictionary<(string Section, string Key), string> hand = new Dictionary<(string Section, string Key), string>();
            // Only the Hand Grenade section and the HandGrenadeWeight loot key are gathered, as
            // the source for both new grenades.
            foreach (KeyValuePair<(string Section, string Key), string> pair in absurd)
            {
                if (pair.Key.Section == "Hand Grenade" || (pair.Key.Section == "Loot" && pair.Key.Key == "HandGrenadeWeight"))
                {
                    hand[pair.Key] = pair.Value;
                }
            }

            foreach (KeyValuePair<(string Section, string Key), string> pair in own) // this mod's own values, if any, win
            {
                if (pair.Key.Section == "Hand Grenade" || (pair.Key.Section == "Loot" && pair.Key.Key == "HandGrenadeWeight"))
                {
                    hand[pair.Key] = pair.Value;
                }
            }

            string handFile = $"the old Hand Grenade settings";
            // Frag and Plasma are copied separately, so either copy is skipped on its own if that
            // destination already exists in this mod's file.
            Copy(hand, handFile, "Hand Grenade", "Hand Grenade Enabled", "Frag Grenade", "Frag Grenade Enabled");
            Copy(hand, handFile, "Hand Grenade", "Hand Grenade Enabled", "Plasma Grenade", "Plasma Grenade Enabled");
            foreach (string key in new[] { "MaxCarried", "PickupCountMin", "PickupCountMax", "BlastStagger" })
            {
                Copy(hand, handFile, "Hand Grenade", key, "Frag Grenade", key);
                Copy(hand, handFile, "Hand Grenade", key, "Plasma Grenade", key);
            }

            Copy(hand, handFile, "Hand Grenade", "BlastDamage", "Frag Grenade", "BlastDamage");
            // Worked example: an old BlastDamage of 100 gives 100 on the frag grenade, 150 as the
            // plasma BlastDamage and 187.5 as its StuckDamage.
            Copy(hand, handFile, "Hand Grenade", "BlastDamage", "Plasma Grenade", "BlastDamage", v => v * 1.5f);
            Copy(hand, handFile, "Hand Grenade", "BlastDamage", "Plasma Grenade", "StuckDamage", v => v * 1.875f);

            // The old weight is halved for each grenade, so a weight of 4 becomes 2 and 2, keeping
            // the combined weight at 4.
            Copy(hand, handFile, "Loot", "HandGrenadeWeight", "Loot", "FragGrenadeWeight", w => w / 2f);
            Copy(hand, handFile, "Loot", "HandGrenadeWeight", "Loot", "PlasmaGrenadeWeight", w => w / 2f);

            foreach (string key in new[] { "Stim Pack Enabled", "HealPercent", "MaxHealthPercent", "DrainPercentPerSecond", "DamageBoostPercent", "DamageBoostSeconds" })
            {
                Copy(absurd, AbsurdWeaponsFile, "Stim Pack", key, "Stim Pack", key);
            }

            foreach (string key in new[] { "HandGrenadeThrow", "HandGrenadeBounce" })
            {
                Copy(absurd, AbsurdWeaponsFile, "Sounds", key, "Sounds", key);
            }

            // Kit loot: from GTFO.EZ.AbsurdWeapons when its loot mix was enabled, otherwise from GTFO.EZ.
            foreach (string key in new[] { "Loot Mix Enabled", "StimPackWeight", "OutInTheOpenShare" })
            {
                Copy(absurd, AbsurdWeaponsFile, "Loot", key, "Loot", key);
            }

            // Loot Mix Enabled must read true (a missing key means false), and [0. Mod] Enabled
            // must read true (a missing key means true).
            bool kitsEnabled = IsTrue(absurd, "Loot", "Loot Mix Enabled", false) && IsTrue(absurd, "0. Mod", "Enabled", true);
            foreach ((string oldKey, string newKey) in new[] { ("Kit Loot (%)", "KitLootPercent"), ("Health Kit Weight", "HealthKitWeight"), ("Tool Kit Weight", "ToolKitWeight"), ("Ammo Kit Weight", "AmmoKitWeight"), ("Kit Charges Min", "KitChargesMin"), ("Kit Charges Max", "KitChargesMax") })
            {
                if (kitsEnabled)
                {
                    // Source and destination keys differ here: the value is read under the compact
                    // name, such as KitLootPercent, and written to the spaced name, such as Kit
                    // Loot (%).
                    Copy(absurd, AbsurdWeaponsFile, "Loot", newKey, "Loot", oldKey);
                }
                else
                {
                    Copy(ez, EzFile, "Loot", oldKey, "Loot", oldKey);
                }
            }

            if (!kitsEnabled)
            {
                Copy(ez, EzFile, "Loot", "Consumables Are Kits", "Loot", "Consumables Are Kits");
            }

            if (imported > 0)
            {
                Plugin.Logger.LogInfo($"Config import: {imported} setting(s) carried over from GTFO.EZ / GTFO.EZ.AbsurdWeapons.");
            }

            // Copies one source value into the bound entry [section] key, using config, existing
            // and imported from Apply. It skips when the destination is already in this mod's
            // file, the source lacks the key, a scaled value doesn't parse, or no entry is bound
            // under that name.
            void Copy(Dictionary<(string Section, string Key), string> from, string file, string fromSection, string fromKey, string section, string key, Func<float, float>? scale = null)
            {
                if (existing.Contains((section, key)) || !from.TryGetValue((fromSection, fromKey), out string? value))
                {
                    return; // already in this mod's config file, or not in the source file
                }

                if (scale != null)
                {
                    // Parsing and writing use the invariant culture, so a value such as 1.5 reads
                    // the same under any locale.
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                    {
                        return;
                    }

                    value = scale(amount).ToString(CultureInfo.InvariantCulture);
                }

                if (!TryGetAny(config, section, key, out ConfigEntryBase? entry) || entry == null)
                {
                    return;
                }

                // imported counts only entries whose serialized value changed, so a value equal to
                // the current one is applied but neither counted nor logged.
                string before = entry.GetSerializedValue();
                entry.SetSerializedValue(value);
                if (entry.GetSerializedValue() != before)
                {
                    imported++;
                    Plugin.Logger.LogInfo($"Config import: [{section}] {key} = {entry.GetSerializedValue()} (from {file}).");
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Config import: couldn't carry settings over from GTFO.EZ / GTFO.EZ.AbsurdWeapons. {ex.Message}");
        }
    }

    /// <summary>
    /// Looks a bound entry up by section and key.
    /// </summary>
    private static bool TryGetAny(ConfigFile config, string section, string key, out ConfigEntryBase? entry)
    {
        // Linear scan over all bound definitions, matching section and key exactly and
        // case-sensitively; the first match wins.
        foreach (ConfigDefinition definition in config.Keys)
        {
            if (definition.Section == section && definition.Key == key)
            {
                entry = config[definition];
                return true;
            }
        }

        entry = null;
        return false;
    }

    private static bool IsTrue(Dictionary<(string Section, string Key), string> values, string section, string key, bool missing)
    {
        // Case is ignored, so TRUE counts; any other text, such as 1 or yes, is false, and missing
        // applies only when the key is absent.
        return values.TryGetValue((section, key), out string? value) ? string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) : missing;
    }

    private static Dictionary<(string Section, string Key), string> ReadOld(string file)
    {
        try
        {
            // Older files are looked up by name in the BepInEx config folder; an absent file gives
            // an empty result, not a warning.
            string path = Path.Combine(Paths.ConfigPath, file);
            return File.Exists(path) ? Read(path) : new Dictionary<(string Section, string Key), string>();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Config import: couldn't read {file}. {ex.Message}");
            return new Dictionary<(string Section, string Key), string>();
        }
    }

    private static HashSet<(string Section, string Key)> Keys(Dictionary<(string Section, string Key), string> values)
    {
        return new HashSet<(string Section, string Key)>(values.Keys);
    }

    /// <summary>
    /// Keys before the first header fall under an empty section name, and a later duplicate of a
    /// key overwrites the earlier value.
    /// </summary>
    private static Dictionary<(string Section, string Key), string> Read(string path)
    {
        Dictionary<(string Section, string Key), string> values = new Dictionary<(string Section, string Key), string>();
        string section = string.Empty;
        foreach (string line in File.ReadAllLines(path))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#"))
            {
                continue;
            }

            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                // Inner spaces are trimmed, so [ Loot ] and [Loot] name the same section.
                section = trimmed.Substring(1, trimmed.Length - 2).Trim();
            }
            else
            {
                int equals = trimmed.IndexOf('=');
                // The key ends at the first =, so "Key = a=b" stores the value a=b; a line
                // starting with = or without any = is dropped.
                if (equals > 0)
                {
                    values[(section, trimmed.Substring(0, equals).Trim())] = trimmed.Substring(equals + 1).Trim();
                }
            }
        }

        return values;
    }
}
