using System;
using BepInEx.Logging;
using Player;

namespace GTFO.EZ.Patches;

[HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal))]
[HarmonyLib.HarmonyBefore("WelraDor.GTFO.EZ.AbsurdItems")]
internal static class FogClearPulse_Patch
{
    [HarmonyLib.HarmonyPatch("Update")]
    [HarmonyLib.HarmonyPostfix]
    private static void Update_Postfix(Dam_PlayerDamageLocal __instance)
    {
        // Only the instance IsMine accepts drives the shared static sphere state.
        if (LocalPlayerDamage.IsMine(__instance))
        {
            FogClearPulse.Tick();
        }
    }

    [HarmonyLib.HarmonyPatch("Setup")]
    [HarmonyLib.HarmonyPostfix]
    private static void Setup_Postfix(Dam_PlayerDamageLocal __instance)
    {
        if (LocalPlayerDamage.IsMine(__instance))
        {
            FogClearPulse.Reset();
        }
    }
}

// Keeps a fog-clearing sphere around the local player, growing from the start range to the max range
// over the ramp time.
internal static class FogClearPulse
{
    // If the sphere can't be allocated, retry after a pause rather than every frame; if no Fog Repeller
    // is loaded to copy density from, fall back to a constant.
    private const float RetrySeconds = 2f;
    private const float FallbackDensity = -1f;

    private static FogSphereAllocator _sphere;
    private static float _elapsed;
    private static float _retryIn;
    /// <summary>
    /// Reset does not clear this, so a density read once is reused in later levels.
    /// </summary>
    private static float? _vanillaDensity;
    private static bool _failed; // if ticking breaks, do not retry it every frame for the rest of the level

    // Called from Dam_PlayerDamageLocal.Setup.
    internal static void Reset()
    {
        try
        {
            // If Deallocate throws, the fields below are still cleared, so a failed release never
            // blocks the next allocation.
            _sphere?.Deallocate();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Fog Clearing: couldn't release the previous sphere. {e.Message}");
        }

        _sphere = null;
        _elapsed = 0f;
        _retryIn = 0f;
        _failed = false;
    }

    // Called from Dam_PlayerDamageLocal.Update.
    internal static void Tick()
    {
        if (!Plugin.FogClearEnabled.Value)
        {
            if (_sphere != null)
            {
                Reset(); // deallocate rather than just hiding it, so disabling mid-level frees the slot
            }

            return;
        }

        if (_failed)
        {
            return;
        }

        try
        {
            if (!PlayerManager.TryGetLocalPlayerAgent(out var localAgent) || localAgent == null)
            {
                return;
            }

            // Time counts from the first ticking frame after Reset, including frames spent waiting
            // to allocate, so a late sphere starts partly grown.
            _elapsed += UnityEngine.Time.deltaTime;

            if (_sphere == null && !TryAllocate())
            {
                return;
            }

            var ramp = Plugin.FogClearRampSeconds.Value;
            // With ramp 10 s, elapsed 5 s, start 5 and max 25, t is 0.5 and the range is 15; a
            // ramp of zero or less goes straight to max range.
            var t = ramp <= 0f ? 1f : UnityEngine.Mathf.Clamp01(_elapsed / ramp);

            // Follow the player every frame, centred one unit above the agent's position.
            _sphere.SetPositionRange(localAgent.transform.position + UnityEngine.Vector3.up, UnityEngine.Mathf.Lerp(Plugin.FogClearStartRange.Value, Plugin.FogClearMaxRange.Value, t));
        }
        catch (Exception e)
        {
            // Only Reset clears this, so ticking stays off until the next Setup.
            _failed = true;
            Plugin.Logger.LogError($"Fog Clearing: failed, turning it off until the next level. {e}");
        }
    }

    // Returns false and waits RetrySeconds before trying again if the sphere can't be allocated.
    private static bool TryAllocate()
    {
        // After Reset this is 0, so the first attempt runs at once; after a failed allocation the
        // next comes RetrySeconds later.
        _retryIn -= UnityEngine.Time.deltaTime;
        if (_retryIn > 0f)
        {
            return false;
        }
        _retryIn = RetrySeconds;

        var sphere = new FogSphereAllocator();

        if (!sphere.TryAllocate())
        {
            return false;
        }

        var density = Density();

        sphere.SetDensity(density);
        _sphere = sphere;
        Plugin.Logger.LogInfo($"Fog Clearing: sphere allocated (density {density:0.###}).");
        return true;
    }

    private static float Density()
    {
        var over = Plugin.FogClearDensityOverride.Value;
        // Zero means no override; any other value, negative included, is used as is.
        if (over != 0f)
        {
            return over;
        }
        if (_vanillaDensity is { } cached)
        {
            return cached;
        }

        // Only a found density is cached; with none found the fallback is returned and the scan
        // repeats on the next allocation.
        var read = ReadVanillaDensity();
        if (read is { } value)
        {
            _vanillaDensity = value;
        }
        return read ?? FallbackDensity;
    }

    // Copies the density of a loaded Fog Repeller, if there is one.
    private static float? ReadVanillaDensity()
    {
        foreach (var obj in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<FogRepeller_Sphere>()))
        {
            var repeller = obj?.TryCast<FogRepeller_Sphere>();
            // Repellers with zero density give nothing to copy and are skipped.
            if (repeller != null && repeller.Density != 0f)
            {
                Plugin.Logger.LogInfo($"Fog Clearing: vanilla Fog Repeller is range {repeller.Range:0.##}, density {repeller.Density:0.###}, grow {repeller.GrowDuration:0.##} s.");
                return repeller.Density;
            }
        }

        Plugin.Logger.LogWarning($"Fog Clearing: no loaded Fog Repeller to copy density from, using {FallbackDensity} for now. Set Density Override if fog doesn't clear.");
        return null;
    }
}
