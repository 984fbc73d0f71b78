namespace WelraDor.GTFO.Shared;

/// <summary>
/// Adds packed kits to a consumable distribution and resizes the table so that,
/// whatever its make-up, the average amount of supplies spawning in a zone comes back the
/// same, relative to that zone's own budget.
/// </summary>
internal sealed class KitLootSettings
{
    /// <summary>Logged before every message.</summary>
    internal string LogName = "Kits";

    /// <summary>
    /// The supplies a zone's consumables provide, as a share of that zone's summed health,
    /// ammo and tool budget.
    /// </summary>
    internal float LootPercent = 20f;

    /// <summary>
    /// Smallest and largest number of full charges a kit spawns with.
    /// </summary>
    internal int MinCharges = 1;
    /// <summary>
    /// KitLoot.Fill raises values below 1 and a max below the min when it uses them, so 0 and 0
    /// become 1-1.
    /// </summary>
    internal int MaxCharges = 2;

    /// <summary>
    /// How the budget is split between health, ammo and tools. A kind's whole budget stays
    /// one vanilla item, so this sets that item's weight rather than how many there are.
    /// </summary>
    internal float HealthWeight = 1f;
    internal float ToolWeight = 1f;
    /// <summary>
    /// A weight of 0 or less leaves that kind out of every table.
    /// </summary>
    internal float AmmoWeight = 1f;

    /// <summary>
    /// Items added alongside, gambled against the same budget.
    /// </summary>
    internal List<(uint Item, float Weight)> Extras = new();
}
