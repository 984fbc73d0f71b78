/*
 * Recalls the local player's own placed sentry. It returns false when the class slot isn't
 * deployed, there's no local agent, no sentry matches, or an exception is thrown, and it returns
 * true after PickUp is called.
 */
using System;
using Player;

namespace GTFO.EZ.Patches;

internal static class OwnSentryAutoPickup
{
    // Finds the local player's placed sentry by its owner backpack and picks it up.
    internal static bool Pickup()
    {
        try
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            // Checking the deployed state first skips the scene search when nothing is placed.
            if (backpack == null || !backpack.IsDeployed(InventorySlot.GearClass))
            {
                return false;
            }

            if (!PlayerManager.TryGetLocalPlayerAgent(out var localAgent) || localAgent == null)
            {
                return false;
            }

            SentryGunInstance sentry = null;
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<SentryGunInstance>()))
            {
                var candidate = obj?.TryCast<SentryGunInstance>();
                // The native pointers are compared so that two wrappers for the same backpack
                // still match. The first match is used.
                if (candidate?.m_belongsToBackpack != null && candidate.m_belongsToBackpack.Pointer == backpack.Pointer)
                {
                    sentry = candidate;
                    break;
                }
            }

            if (sentry == null)
            {
                Plugin.Logger.LogInfo("Z: couldn't find your placed sentry in the level.");
                return false;
            }

            sentry.PickUp(localAgent);
            Plugin.Logger.LogInfo("Z: recalled your own sentry.");
            return true;
        }
        catch (Exception e)
        {
            // Any failure is logged and reported as false instead of being thrown to the caller.
            Plugin.Logger.LogWarning($"Z: couldn't recall your own sentry. {e}");
            return false;
        }
    }
}
