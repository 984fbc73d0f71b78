using System;
using System.Collections.Generic;
using System.Linq;

namespace GTFO.EZ.Core;

/// <summary>
/// Pure config-key helpers with no engine/Harmony/FileWatching dependency, so they can be
/// unit-tested — these guard the config-key set against silent breakage when adding weapon
/// archetypes/categories or melee stats (e.g. a duplicate ID introduced by a typo).
/// </summary>
public static class ConfigKeyValidation
{
    /// <summary>Returns any archetype IDs that appear more than once.</summary>
    public static IReadOnlyCollection<uint> FindDuplicateArchetypeIds(
        IEnumerable<(uint ItemID, string Category, string Section)> archetypes)
    {
        // Each repeated ID is reported once, however often it occurs, in order of first
        // appearance. An empty input gives an empty result.
        return archetypes
            .GroupBy(a => a.ItemID)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToArray();
    }

    /// <summary>Returns any archetype whose category isn't in the known <paramref name="categories"/> set — e.g. a typo or a category not yet added to the shared axis.</summary>
    public static IReadOnlyCollection<uint> FindArchetypesWithUnknownCategory(
        IEnumerable<(uint ItemID, string Category, string Section)> archetypes,
        IEnumerable<string> categories)
    {
        // The default string comparer is case-sensitive, so "smg" does not match "SMG".
        var known = new HashSet<string>(categories);
        // An ID is reported once per offending row, so a repeated ID can appear twice here.
        return archetypes.Where(a => !known.Contains(a.Category)).Select(a => a.ItemID).ToArray();
    }

    /// <summary>Returns any category that no archetype maps to.</summary>
    public static IReadOnlyCollection<string> FindCategoriesWithNoArchetypes(
        IEnumerable<string> categories,
        IEnumerable<(uint ItemID, string Category, string Section)> archetypes)
    {
        // Matching is case-sensitive, as in FindArchetypesWithUnknownCategory.
        var used = new HashSet<string>(archetypes.Select(a => a.Category));
        return categories.Where(c => !used.Contains(c)).ToArray();
    }

    /// <summary>A section name must be non-blank and contain no brackets or line breaks.</summary>
    public static bool IsLegalSectionName(string section)
    {
        // Null and whitespace-only names are both rejected.
        return !string.IsNullOrWhiteSpace(section)
            && !section.Contains('[')
            && !section.Contains(']')
            && !ContainsNewline(section);
    }

    /// <summary>A key name must be non-blank and contain no '=' or line breaks.</summary>
    public static bool IsLegalKeyName(string key)
    {
        return !string.IsNullOrWhiteSpace(key)
            && !key.Contains('=')
            && !ContainsNewline(key);
    }

    private static bool ContainsNewline(string s)
    {
        // A lone '\r' counts as a line break too.
        return s.Contains('\n') || s.Contains('\r');
    }

    /// <summary>Every (section, key) pair of the melee config: one section per archetype and stat group.</summary>
    public static IEnumerable<(string Section, string Key)> GenerateMeleeConfigKeys(
        IEnumerable<string> meleeArchetypes,
        IEnumerable<(string Stat, string Section, string Key, string Description)> meleeStatDefs)
    {
        foreach (var archetype in meleeArchetypes)
        {
            foreach (var def in meleeStatDefs)
            {
                // Example: "Melee - Bat - Light Attack". Light and Charged reuse the same key
                // names, which stay distinct only because the stat group is part of the section.
                // The inner sequence is re-enumerated for each archetype.
                yield return ("Melee - " + archetype + " - " + def.Section, def.Key);
            }
        }
    }

    /// <summary>Every (section, key) pair of the per-category weapon config.</summary>
    public static IEnumerable<(string Section, string Key)> GenerateWeaponTypeConfigKeys(
        IEnumerable<string> weaponTypeCategories,
        IEnumerable<(string Key, string Display, string Description)> weaponCoreStatDefs)
    {
        foreach (var category in weaponTypeCategories)
        {
            foreach (var def in weaponCoreStatDefs)
            {
                // Underscores become spaces: "SMG_PDW" gives section "Weapon Type - SMG PDW". The
                // 21 categories times 5 stats give 105 pairs.
                yield return ("Weapon Type - " + category.Replace('_', ' '), def.Display);
            }
        }
    }

    /// <summary>Every (section, key) pair of the per-weapon config.</summary>
    public static IEnumerable<(string Section, string Key)> GenerateWeaponIndividualConfigKeys(
        IEnumerable<(uint ItemID, string Category, string Section)> weaponArchetypes,
        IEnumerable<(string Key, string Display, string Description)> weaponCoreStatDefs)
    {
        foreach (var weapon in weaponArchetypes)
        {
            foreach (var def in weaponCoreStatDefs)
            {
                // ItemID is not part of the section, so two archetypes with the same Section text
                // would yield duplicate pairs. The 49 archetypes times 5 stats give 245 pairs.
                yield return ("Weapon - " + weapon.Section, def.Display);
            }
        }
    }
}
