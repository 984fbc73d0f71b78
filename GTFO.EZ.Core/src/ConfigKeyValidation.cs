using System.Collections.Generic;
using System.Linq;

namespace GTFO.EZ.Core;

// Pure data-integrity rules for generated config inventories - unit-testable
// without Il2Cpp.
public static class ConfigKeyValidation
{
    /// <summary>
    /// Ids must be unique, or two archetypes would share one preset key and
    /// corrupt each other's settings.
    /// </summary>
    public static IReadOnlyCollection<uint> FindDuplicateArchetypeIds(IEnumerable<(uint Id, string Category, string ArchetypeName)> archetypes)
        => archetypes.GroupBy(a => a.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToArray();

    /// <summary>
    /// Every archetype category must appear in WeaponTypeCategories, or its
    /// generated per-type keys silently vanish from the user's inventory.
    /// </summary>
    public static IReadOnlyCollection<uint> FindArchetypesWithUnknownCategory(IEnumerable<(uint Id, string Category, string ArchetypeName)> archetypes, IEnumerable<string> categories)
    {
        // Duplicate categories collapse here. An empty category list reports every archetype id.
        var known = new HashSet<string>(categories);
        return archetypes.Where(a => !known.Contains(a.Category)).Select(a => a.Id).ToArray();
    }

    /// <summary>
    /// The reverse direction: a declared per-type weapon category with ZERO
    /// archetypes, whose section would be inert.
    /// </summary>
    public static IReadOnlyCollection<string> FindCategoriesWithNoArchetypes(IEnumerable<string> categories, IEnumerable<(uint Id, string Category, string ArchetypeName)> archetypes)
    {
        var used = new HashSet<string>(archetypes.Select(a => a.Category));
        // Keeps the input order. An unused category listed twice is reported twice.
        return categories.Where(c => !used.Contains(c)).ToArray();
    }

    /// <summary>
    /// Brackets would open or close a section header early, and a line break would split it.
    /// </summary>
    public static bool IsLegalSectionName(string section) =>
        !string.IsNullOrWhiteSpace(section) && !section.Contains('[') && !section.Contains(']') && !ContainsNewline(section);

    /// <summary>
    /// '=' separates a key from its value, so a key containing it would be cut short.
    /// </summary>
    public static bool IsLegalKeyName(string key) =>
        !string.IsNullOrWhiteSpace(key) && !key.Contains('=') && !ContainsNewline(key);

    private static bool ContainsNewline(string s) => s.Contains('\n') || s.Contains('\r');

    // Section/key generation from the BalanceTables definitions.

    public static IEnumerable<(string Section, string Key)> GenerateMeleeConfigKeys(
        IEnumerable<string> meleeArchetypes,
        IEnumerable<(string Field, string Group, string Stat, string Description)> meleeStatDefs)
    {
        // Lazy, so the sequence is rebuilt on each enumeration. One pair per archetype and stat,
        // for example ("Melee - Bat - Light Attack", "Damage Multiplier").
        foreach (var archetype in meleeArchetypes)
            foreach (var def in meleeStatDefs)
                yield return ($"Melee - {archetype} - {def.Group}", def.Stat);
    }

    public static IEnumerable<(string Section, string Key)> GenerateWeaponTypeConfigKeys(
        IEnumerable<string> weaponTypeCategories,
        IEnumerable<(string Field, string Stat, string Description)> weaponCoreStatDefs)
    {
        // Underscores become spaces, so "Gauss_Rifle" yields the section "Weapon Type - Gauss
        // Rifle". 21 categories times 5 stats gives 105 pairs.
        foreach (var category in weaponTypeCategories)
            foreach (var def in weaponCoreStatDefs)
                yield return ($"Weapon Type - {category.Replace('_', ' ')}", def.Stat);
    }

    public static IEnumerable<(string Section, string Key)> GenerateWeaponIndividualConfigKeys(
        IEnumerable<(uint Id, string Category, string ArchetypeName)> weaponArchetypes,
        IEnumerable<(string Field, string Stat, string Description)> weaponCoreStatDefs)
    {
        // The section comes from the archetype name, not the Id, so two archetypes with the same
        // name would share keys.
        foreach (var weapon in weaponArchetypes)
            foreach (var def in weaponCoreStatDefs)
                yield return ($"Weapon - {weapon.ArchetypeName}", def.Stat);
    }
}
