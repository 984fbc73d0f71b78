/*
 * Spawns a short-lived light that fades linearly to nothing and then destroys its own GameObject.
 * Spawn builds a holder object, attaches this component and an EffectLight, and stores the peak
 * intensity and duration; Update then scales the light down from that peak each frame.
 */
using BepInEx.Unity.IL2CPP.Utils;
using System;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// A self-destructing light with a burst's colour, fading out over its duration.
/// </summary>
internal sealed class BurstFlash : MonoBehaviour
{
    private EffectLight? light;
    /// <summary>
    /// Intensity at spawn; Update scales from this, not from the light's current value.
    /// </summary>
    private float peak;
    private float duration;
    private float elapsed;

    public BurstFlash(IntPtr ptr)
        : base(ptr)
    {
    }

    /// <summary>One burst's flash, just above the point, plus the thunderclap sound for a
    /// Thunderclap.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void Spawn(ImpactBurst burst, Vector3 position)
    {
        // Raised half a metre so the light sits above the impact point rather than at the surface.
        Spawn(
            position + Vector3.up * 0.5f,
            burst.FlashColor,
            burst.FlashRange,
            burst.FlashIntensity,
            burst.FlashSeconds);

        if (burst == ImpactBurst.Thunderclap)
        {
            Sounds.Play(Sounds.Thunderclap.Value, position, true);
        }
    }

    /// <summary>A fading light at the given point.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void Spawn(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        GameObject holder = new("GTFO.EZ.AbsurdWeapons Flash");
        holder.transform.position = position;

        BurstFlash flash = holder.AddComponent<BurstFlash>();
        flash.peak = intensity;
        flash.duration = seconds;

        EffectLight effectLight = holder.AddComponent<EffectLight>();
        effectLight.Color = color;
        effectLight.Range = range;
        effectLight.Intensity = intensity;
        effectLight.enabled = true;
        flash.light = effectLight;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        // Checked before the fade, so a zero or negative duration destroys the object on its first
        // frame without dividing by zero.
        if (elapsed >= duration)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }

        // Linear fade: with peak 4 and duration 0.5, at elapsed 0.25 intensity is 4 × 0.5 = 2.
        light!.Intensity = peak * (1f - (elapsed / duration));
    }
}
