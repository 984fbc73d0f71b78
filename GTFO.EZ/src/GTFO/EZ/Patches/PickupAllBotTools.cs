/*
 * Activate lists the bots and every SentryGunInstance in the scene, gives each sentry to the bot
 * whose backpack it came from, and has that bot pick it up. EnsureBackInPool later checks one bot:
 * if its Tool slot still reads deployed, it looks for a sentry from that backpack still standing
 * and lets TeamTurretPool decide whether to clear the flag. Failures are logged; a per-sentry
 * failure only skips that sentry.
 */
using GTFO.EZ.Core;
using Il2CppInterop.Runtime;
using Player;

namespace GTFO.EZ.Patches;

// Picks every bot's placed sentry back up. Returns the lookups of the bots whose sentry came back.
internal static class PickupAllBotTools
{
    internal static List<ulong> Activate()
    {
        var gained = new List<ulong>();

        List<PlayerAIBot> bots;
        try { bots = Bots.List(); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Z: couldn't list bots. {e}"); return gained; }

        UnityEngine.Object[] sentries;
        try { sentries = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SentryGunInstance>()); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Z: couldn't list placed sentries. {e}"); return gained; }

        foreach (var o in sentries)
        {
            try
            {
                // FindObjectsOfType returns base Objects, so each has to be cast back to a sentry.
                var sentry = o?.TryCast<SentryGunInstance>();
                var backpack = sentry?.m_belongsToBackpack;
                if (sentry == null || backpack == null) continue;

                // only sentries placed from a bot's backpack
                PlayerAIBot owner = null;
                foreach (var b in bots)
                {
                    // Native pointers are compared rather than the managed wrappers, which can
                    // differ for the same backpack.
                    if (b?.Backpack != null && b.Backpack.Pointer == backpack.Pointer) owner = b;
                }
                if (owner == null) continue;

                // A gather-deployables action is built for the owning bot, aimed at this sentry,
                // and its PickUpItem is run right away.
                var carry = new PlayerBotActionGatherDeployables(
                    new PlayerBotActionGatherDeployables.Descriptor(owner));
                carry.m_targetItem = sentry;
                carry.PickUpItem();

                // A backpack with no owner gives lookup 0: its sentry is still picked up but not
                // reported.
                var lookup = backpack.Owner?.Lookup ?? 0;
                if (lookup != 0) gained.Add(lookup);
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Z: couldn't recall a bot's sentry, skipping it. {e}"); }
        }

        // The total counts every placed sentry, the player's own and other non-bot ones included.
        Plugin.Logger.LogInfo($"Z: recalled {gained.Count} bot sentry(s) of {sentries.Length} placed in the level.");

        return gained;
    }

    // Clears a recalled bot's deployed flag so its sentry counts as back in the pool, unless a
    // sentry from its backpack is still standing in the level.
    internal static bool EnsureBackInPool(ulong lookup, float secondsSinceRecall)
    {
        try
        {
            if (!Bots.Find(lookup, out _, out var backpack, out _, out var isSentry) ||
                backpack == null || !isSentry) return false;
            var wasDeployed = backpack.IsDeployed(InventorySlot.GearClass);
            // Not deployed means the sentry is already in the pool.
            if (!wasDeployed) return true;

            var standing = false;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SentryGunInstance>()))
            {
                var placedFrom = o?.TryCast<SentryGunInstance>()?.m_belongsToBackpack;
                if (placedFrom != null && placedFrom.Pointer == backpack.Pointer)
                {
                    standing = true;
                    break;
                }
            }

            // wasDeployed is always true by this point, so the decision rests on whether one is
            // standing and on how long ago the recall was.
            if (TeamTurretPool.ClearDeployedAfterRecall(wasDeployed, standing, secondsSinceRecall))
            {
                backpack.SetDeployed(InventorySlot.GearClass, false);
                Plugin.Logger.LogInfo($"Z: {TeamTurrets.Label(lookup)} was picked up but its " +
                    $"backpack still said deployed - cleared, it's back in the pool.");
                return true;
            }

            if (standing)
                Plugin.Logger.LogWarning($"Z: {TeamTurrets.Label(lookup)} is still standing after " +
                    $"the recall - left out of the pool.");
            // When nothing stands but the pool declines to clear the flag, this returns false
            // without a log line.
            return false;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Z: couldn't check {TeamTurrets.Label(lookup)} came back. {e}");
            return false;
        }
    }
}
