/*
 * Runs after the settings manager's PostSetup and, unless the plugin's applied flag is already
 * set, writes four control settings, saves them and then sets that flag.
 */
using HarmonyLib;

namespace GTFO.EZ.Patches;

// Applies a handful of the game's own control settings once the settings manager has finished
// its setup.
[HarmonyPatch(typeof(CellSettingsManager), nameof(CellSettingsManager.PostSetup))]
internal static class ControlDefaultsPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // only once per installation
        if (Plugin.ControlDefaultsApplied.Value) return;

        try
        {
            CellSettingsManager.SetBoolValue(eCellSettingID.Comms_UseToggle, false);
            CellSettingsManager.SetBoolValue(eCellSettingID.Controls_UseSprintToggle, true);
            CellSettingsManager.SetBoolValue(eCellSettingID.Controls_UseAimToggle, true);
            CellSettingsManager.SetBoolValue(eCellSettingID.Controls_InverseStandOnJump, true);
            CellSettingsManager.ApplyAndSave();
            // The flag is set only after ApplyAndSave returns, so an exception in any step above
            // leaves it false and the next PostSetup tries all four settings again.
            Plugin.ControlDefaultsApplied.Value = true;

            Plugin.Logger.LogInfo(
                "GTFO.EZ applied one-time control defaults: comms menu toggle, sprint toggle, aim toggle, stand when jumping.");
        }
        catch (Exception e) { Plugin.Logger.LogError($"GTFO.EZ failed to apply control defaults: {e}"); }
    }
}
