using System.Collections.Generic;
using GTFO.EZ.Core;
using HarmonyLib;

namespace GTFO.EZ.Patches;

/// <summary>
/// Scales the revive interaction duration when an Interact_Revive is set up, once per object.
/// </summary>
[HarmonyPatch(typeof(Interact_Revive), nameof(Interact_Revive.Setup))]
internal static class Interact_Revive_Setup_Patch
{
    /// <summary>
    /// Native object pointer mapped to the duration this patch left on that object.
    /// </summary>
    private static readonly Dictionary<nint, float> Scaled = [];

    [HarmonyPostfix]
    private static void Postfix(Interact_Revive __instance)
    {
        if (__instance == null) return;

        // Checked per object and by what it was set to - `Setup` can run again for the same one,
        // so a value this multiplier produced is a value it leaves alone.
        nint key = __instance.Pointer;
        if (Scaled.TryGetValue(key, out float done) && __instance.InteractDuration == done)
            return;
        // Entries are never removed one by one, so the map is emptied once it passes 256 to stay
        // bounded.
        if (Scaled.Count > 256) Scaled.Clear();

        __instance.InteractDuration *= Plugin.ReviveDurationMultiplier.Value;
        Scaled[key] = __instance.InteractDuration;
    }
}
