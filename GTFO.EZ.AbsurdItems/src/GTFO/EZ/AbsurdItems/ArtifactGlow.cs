using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Level artifacts get a colored point light and a tint in their category's color
/// (Muted/Common blue, Bold/Uncommon green, Aggressive/Rare red), so "which buff is this"
/// is visible at a glance from across the room. Each artifact instance is treated once; the
/// record of treated instances is cleared outside a level.
/// </summary>
internal sealed class ArtifactGlow : MonoBehaviour
{
    private const float ScanSeconds = 1f;

    private static readonly Dictionary<GameData.ArtifactCategory, Color> Colors =
        new()
        {
            [GameData.ArtifactCategory.Rare] = new Color(1f, 0.15f, 0.15f),
            [GameData.ArtifactCategory.Common] = new Color(0.2f, 0.45f, 1f),
            [GameData.ArtifactCategory.Uncommon] = new Color(0.3f, 0.9f, 0.35f),
        };

    internal static ConfigEntry<bool> Enabled;

    private float nextScanAt;
    private readonly HashSet<IntPtr> seen = new();
    private const float Range = 2.5f;
    private const float Intensity = 1.1f;
    private const float TintStrength = 0.55f;

    public ArtifactGlow(IntPtr ptr) : base(ptr) { }

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Artifacts", "Artifact Glow Enabled", true,
            "Artifacts still lying in the level glow and are tinted in their category's color: Aggressive (Rare) " +
            "red, Muted (Common) blue, Bold (Uncommon) green - so which buff one gives is visible from across " +
            "the room.");
    }

    private void Update()
    {
        try
        {
            // Only while in a level.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                // Clearing outside a level lets the next level's artifacts be lit again, since
                // pointers can be reused.
                seen.Clear();
                return;
            }
            if (!Enabled.Value || Time.time < nextScanAt)
                return;
            // Scanning once per second avoids calling FindObjectsOfType every frame.
            nextScanAt = Time.time + ScanSeconds;
            Scan();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems artifact glow failed: {e.Message}");
        }
    }

    [HideFromIl2Cpp]
    private void Scan()
    {
        foreach (var instance in FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<ArtifactPickup_Core>()))
        {
            var artifact = instance.TryCast<ArtifactPickup_Core>();
            // Each instance is handled once; without this set a light would be added on every
            // scan.
            if (artifact == null || !seen.Add(artifact.Pointer))
                continue;
            // Categories without a color are marked as seen but get no light or tint.
            if (!Colors.TryGetValue(artifact.m_artifactCategory, out var color))
                continue;
            Light(artifact, color);
            Tint(artifact, color);
        }
    }

    [HideFromIl2Cpp]
    private static void Light(ArtifactPickup_Core artifact, Color color)
    {
        var holder = new GameObject("GTFO.EZ.AbsurdItems Artifact Glow");
        holder.transform.SetParent(artifact.transform, false);
        holder.transform.localPosition = Vector3.up * 0.15f;
        var light = holder.AddComponent<EffectLight>();
        light.Color = color;
        light.Range = Range;
        light.Intensity = Intensity;
        light.enabled = true;
    }

    // Each renderer's own material instance is tinted toward the category color and, where the
    // shader supports it, given a matching emission.
    [HideFromIl2Cpp]
    private static void Tint(ArtifactPickup_Core artifact, Color color)
    {
        foreach (var renderer in artifact.GetComponentsInChildren<Renderer>(true))
        {
            try
            {
                // renderer.material gives this renderer its own copy, so other objects sharing the
                // material are not tinted.
                var material = renderer.material;
                material.color = Color.Lerp(material.color, color, TintStrength);
                if (material.HasProperty("_EmissionColor"))
                {
                    // The keyword has to be on for the emission color to show.
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", color * 0.4f);
                }
            }
            catch (Exception) { }
        }
    }
}
