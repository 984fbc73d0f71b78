/*
 * Raises each tentacle type's pool limit by a configured multiplier: a Harmony prefix rewrites the
 * limit on the setup object before the game's pool setup runs. Bind must run first, since the
 * prefix reads the multiplier it stores. The first limit seen for each type is remembered and
 * always used as the base, so repeated setups don't compound the growth.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace GTFO.EZ.AbsurdWeapons;

// Bigger tentacle pools, so more than the game's own handful can be drawn at once: applied to every
// tentacle type equally, before its pool is set up.
[HarmonyPatch(typeof(GPUC_Setup), nameof(GPUC_Setup.Setup))]
internal static class TentaclePool
{
    internal static void Bind(ConfigFile config)
    {
        multiplier = config.Bind(
            "Tentacles", "PoolMultiplier", 4f,
            new ConfigDescription(
                "How many times more tentacles the game can draw at once (every type, enemies' included). Takes effect on game restart.",
                new AcceptableValueRange<float>(1f, 16f)));
    }

    [HarmonyPrefix]
    private static void BeforeSetup(GPUC_Setup __instance)
    {
        try
        {
            var current = __instance.m_globalLimit;
            // Only the first limit seen per type is stored, so an instance already enlarged to 20
            // is recomputed from its stored original rather than from 20.
            if (!originalLimits.TryGetValue(__instance.m_type, out var original))
                originalLimits[__instance.m_type] = original = current;
            var enlarged = Formulas.EnlargedPoolLimit(original, multiplier.Value);
            // Leaves the limit alone when the result wouldn't grow it, or when it already holds
            // the enlarged value.
            if (enlarged <= original || enlarged == current)
                return;
            __instance.m_globalLimit = enlarged;
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: {__instance.m_type} tentacle pool {current} -> {enlarged}.");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons couldn't enlarge a tentacle pool: {e.Message}");
        }
    }

    private static ConfigEntry<float> multiplier = null!;
    private static readonly Dictionary<GPUCurvyType, int> originalLimits = new();
}
