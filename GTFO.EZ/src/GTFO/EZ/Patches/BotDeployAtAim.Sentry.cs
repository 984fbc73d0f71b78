using Player;

namespace GTFO.EZ.Patches;

internal static partial class BotDeployAtAim
{
    // the local player's sentry, from the Tool slot; null when that slot holds something else
    internal static SentryGunFirstPerson LocalSentry()
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        if (backpack == null || !backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item) || item == null) return null;
        return item.Instance?.TryCast<SentryGunFirstPerson>();
    }

    // whether the local player holds this slot's item in hand
    internal static bool IsWielded(InventorySlot slot)
        => PlayerManager.TryGetLocalPlayerAgent(out var agent) && agent?.Inventory != null && agent.Inventory.WieldedSlot == slot;
}
