/*
 * Watches every line typed into a terminal before the game's own interpreter handles it. When the
 * experimental global ping setting is on, it turns a PING command into a ping of the named item.
 * The prefix returns void, so the original EvaluateInput still runs afterwards on the same input.
 * Parsing, lookup and the ping itself happen in HandlePing, and any exception there is caught and
 * logged so it cannot escape into the game's own handling.
 */
using HarmonyLib;
using LevelGeneration;
using System;

namespace GTFO.EZ.Patches
{
    [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), nameof(LG_ComputerTerminalCommandInterpreter.EvaluateInput))]
    internal static class TerminalPing_EvaluateInput_Patch
    {
        private const string LogPrefix = "GTFO.EZ [GE-T10 terminal ping spike]";
        private const string PingCommand = "PING";

        [HarmonyPrefix]
        private static void Prefix(string inputString)
        {
            // The setting is read on every call; when it is off, nothing is logged or parsed.
            if (!Plugin.ExperimentalGlobalTerminalPing.Value)
            {
                return;
            }

            Plugin.Logger.LogInfo($"{LogPrefix} EvaluateInput input: \"{inputString}\"");

            try
            {
                HandlePing(inputString);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"{LogPrefix} exception while handling input \"{inputString}\": {e}");
            }
        }

        private static void HandlePing(string inputString)
        {
            // Null input becomes an empty array and returns below; removing empty entries lets
            // repeated spaces count as one, so "ping   -x  ABC" yields ["ping", "-x", "ABC"].
            string[] parts = (inputString ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !string.Equals(parts[0], PingCommand, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // skip any '-flags' when extracting the key argument
            string key = string.Empty;
            // The first argument not starting with "-" becomes the key, so "ping -x ABC" gives
            // "ABC"; if every argument is a flag, the key stays empty.
            for (int i = 1; i < parts.Length; i++)
            {
                if (!parts[i].StartsWith("-"))
                {
                    key = parts[i];
                    break;
                }
            }

            if (key.Length == 0)
            {
                Plugin.Logger.LogInfo($"{LogPrefix} PING with no key argument, nothing to look up.");
                return;
            }

            LG_LevelInteractionManager? manager = LG_LevelInteractionManager.Current;
            if (manager == null)
            {
                Plugin.Logger.LogWarning($"{LogPrefix} LG_LevelInteractionManager.Current is null, cannot look up terminal items.");
                return;
            }

            var items = manager.m_terminalItemsByKeyString;
            if (items == null)
            {
                Plugin.Logger.LogWarning($"{LogPrefix} m_terminalItemsByKeyString is null.");
                return;
            }

            Plugin.Logger.LogInfo($"{LogPrefix} parsed key \"{key}\" from input, {items.Count} known terminal item keys.");

            iTerminalItem? item;
            // The key is tried as typed first, then upper-cased, so "abc" can still match a stored
            // "ABC"; if both lookups miss, the method logs and returns.
            if (!items.TryGetValue(key, out item) && !items.TryGetValue(key.ToUpperInvariant(), out item))
            {
                var knownKeys = new System.Text.StringBuilder();
                int sample = 0;
                foreach (var existingKey in items.Keys)
                {
                    // Sample is compared before it is incremented, so at most 10 keys reach the
                    // log and the 11th iteration breaks.
                    if (sample++ >= 10) break;
                    if (knownKeys.Length > 0) knownKeys.Append(", ");
                    knownKeys.Append(existingKey);
                }
                Plugin.Logger.LogWarning($"{LogPrefix} key \"{key}\" not found. Sample known keys: {knownKeys}");
                return;
            }

            Plugin.Logger.LogInfo($"{LogPrefix} found item for key \"{key}\" (TerminalItemId={item!.TerminalItemId}), triggering ping.");

            // The item plays its own ping, then the locator beacon and terminal ping are both set
            // at the item's beacon position and tagged with its id.
            item.PlayPing();
            GuiManager.AttemptSetLocatorBeacon(true, item.LocatorBeaconPosition, item.TerminalItemId);
            GuiManager.AttemptSetTerminalPing(true, item.LocatorBeaconPosition, item.TerminalItemId);

            Plugin.Logger.LogInfo($"{LogPrefix} ping triggered for key \"{key}\" without exception.");
        }
    }
}
