/*
 * Spawns an impact flash as its own GameObject, which carries an EffectLight and a BurstFlash that
 * dims that light each frame and then destroys the object. The burst overload reads colour, range,
 * intensity and seconds from the ImpactBurst, and only the thunderclap burst also plays a sound.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// A short-lived point light for an impact burst: it starts at full intensity and fades out linearly
// over its duration, then destroys itself. The thunderclap burst also plays its sound.
internal sealed class BurstFlash : MonoBehaviour
{
    private EffectLight light;
    private float peak;
    private float duration;
    private float elapsed;

    public BurstFlash(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    internal static void Spawn(ImpactBurst burst, Vector3 position)
    {
        // The light sits half a metre above the impact point, while the thunderclap sound plays at
        // the impact point itself.
        Spawn(position + Vector3.up * 0.5f, burst.FlashColor, burst.FlashRange, burst.FlashIntensity,
            burst.FlashSeconds);
        if (burst == ImpactBurst.Thunderclap)
        {
            Sounds.Play(Sounds.Thunderclap.Value, position, true);
        }
    }

    [HideFromIl2Cpp]
    internal static void Spawn(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        var flashObject = new GameObject("GTFO.EZ.AbsurdWeapons Flash");
        flashObject.transform.position = position;

        var flash = flashObject.AddComponent<BurstFlash>();
        flash.peak = intensity;
        flash.duration = seconds;
        flash.light = flashObject.AddComponent<EffectLight>();
        flash.light.Color = color;
        flash.light.Range = range;
        flash.light.Intensity = intensity;
        flash.light.enabled = true;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        // A zero or negative duration ends the flash on its first frame, before the division below
        // can run.
        if (elapsed >= duration)
        {
            Destroy(gameObject);
            return;
        }
        // Fades linearly: with a peak of 4 and a duration of 0.5 s, the intensity is 2 at 0.25 s.
        light.Intensity = peak * (1f - (elapsed / duration));
    }
}
