/*
 * Creates a standalone object with a light at the given peak intensity, dims it linearly to zero
 * over the given seconds, and then destroys the object it lives on.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>A point light that decays over a fraction of a second, e.g. for explosions.</summary>
internal sealed class BurstFlash : MonoBehaviour
{
    private EffectLight light;
    private float peak;
    private float duration;
    private float elapsed;

    public BurstFlash(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    internal static void Spawn(Vector3 position, Color color, float range, float intensity, float seconds)
    {
        var holder = new GameObject("GTFO.EZ.AbsurdItems Flash") { transform = { position = position } };
        var flash = holder.AddComponent<BurstFlash>();
        flash.peak = intensity;
        flash.duration = seconds;
        flash.light = holder.AddComponent<EffectLight>();
        flash.light.Color = color;
        flash.light.Range = range;
        flash.light.Intensity = intensity;
        flash.light.enabled = true;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed >= duration)
        {
            Destroy(gameObject);
            return;
        }
        // For example, with peak 10 and duration 0.35, at 0.175 s the intensity is 10 × (1 − 0.5)
        // = 5. With a duration of zero or less, the first Update destroys the object before this
        // line runs.
        light.Intensity = peak * (1f - elapsed / duration);
    }
}
