/*
 * Describes one grenade kind: its fixed identity, set once in the constructor, and its settings in
 * the .cfg. The constructor sets the identity fields, while the config entries stay unset until
 * Bind fills them, so Bind must run before any entry is read. Is picks this kind out of the game's
 * item data by comparing persistentID with ItemId.
 */
using BepInEx.Configuration;
using GameData;

namespace GTFO.EZ.AbsurdItems;

// one of these for every kind of grenade, matched on the item's id
internal sealed class GrenadeType
{
    internal readonly GrenadeKind Kind;

    /// <summary>GameData.ItemDataBlock's id of the grenade item.</summary>
    internal readonly uint ItemId;

    // The display name, and the item's section in the .cfg.
    internal readonly string Name;
    internal readonly string Section;

    // short name shown on the terminal
    internal readonly string TerminalShortName;

    /// <summary>
    /// null! only quiets the nullable check; reading any of these before Bind finds null.
    /// </summary>
    internal ConfigEntry<bool> Enabled = null!;
    internal ConfigEntry<int> PickupMin = null!;
    internal ConfigEntry<int> PickupMax = null!;
    internal ConfigEntry<int> MaxCarried = null!;
    internal ConfigEntry<float> BlastDamage = null!;
    internal ConfigEntry<float> BlastStagger = null!;

    internal GrenadeType(GrenadeKind kind, uint itemId, string name, string terminalShortName)
    {
        Kind = kind;
        ItemId = itemId;
        Name = name;
        // The section is the display name, so renaming a grenade also moves its saved settings to
        // a new, default-filled section.
        Section = name;
        TerminalShortName = terminalShortName;
    }

    /// <summary>
    /// blastDamage is this kind's default and what only goes into the Enabled description; keys
    /// like BlastDamage repeat across grenades but stay apart because each kind has its own
    /// section.
    /// </summary>
    internal void Bind(ConfigFile config, float blastDamage, string what)
    {
        Enabled = config.Bind(Section, Name + " Enabled", true,
            $"Lets the {Name} ({what}) spawn at all. It only spawns as loot through [Loot] Loot Mix Enabled, which adds it to the kit loot (Consumables Are Kits). " +
            "Off: none spawn (the item is still registered, so lobbies agree on it). Takes effect on restart.");
        BlastDamage = NonNegative.Bind(config, Section, "BlastDamage", blastDamage, "Damage at the blast's center, before damage boosts (Aggressive artifacts, a Stim Pack). " +
            "It's full out to Halo 3's 0.5 world units (1.5 m) and falls to Halo's edge share at 1.75 world units (5.3 m).");
        BlastStagger = NonNegative.Bind(config, Section, "BlastStagger", 6f, "Blast stagger multiplier.");
        MaxCarried = AtLeastOne.Bind(config, Section, "MaxCarried", 20, $"The most {Name}s you can carry.");
        PickupMin = AtLeastOne.Bind(config, Section, "PickupCountMin", 2,
            $"Fewest {Name}s one loot pickup holds; each pickup holds a random count from this to PickupCountMax. Takes effect on restart.");
        PickupMax = AtLeastOne.Bind(config, Section, "PickupCountMax", 5,
            $"Most {Name}s one loot pickup holds (below PickupCountMin counts as PickupCountMin). Takes effect on restart.");
    }

    /// <summary>
    /// A null block never matches; otherwise only the persistent id counts, not the name.
    /// </summary>
    internal bool Is(ItemDataBlock? block) => block != null && block.persistentID == ItemId;
}
