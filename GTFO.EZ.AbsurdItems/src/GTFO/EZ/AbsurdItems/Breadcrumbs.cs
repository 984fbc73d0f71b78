using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Small breadcrumb-trail markers. A glowing marker is dropped wherever a resource container is opened, a door is
/// unlocked or opened, or the local player first enters an area. This lets the team see what has already been checked.
/// The markers are only shown on this client.
///
/// Each marker type has its own enable toggle in the "Breadcrumbs" config section that <see cref="Bind"/> adds.
///
/// Markers are deduplicated per level with plain HashSets keyed on the object's pointer.
/// <see cref="Breadcrumbs_Patches"/>'s <c>Dam_PlayerDamageLocal.Setup</c> postfix clears them, for the local player only.
/// </summary>
internal static class Breadcrumbs
{
    /// <summary>
    /// Stays null until Bind runs, and every marker method reads .Value, so Bind must come before
    /// the first hook fires.
    /// </summary>
    internal static ConfigEntry<bool> ContainersEnabled = null!;
    internal static ConfigEntry<bool> DoorsUnlockedEnabled = null!;
    internal static ConfigEntry<bool> DoorsOpenedEnabled = null!;
    internal static ConfigEntry<bool> AreasEnabled = null!;

    // Pointers of the containers, doors and areas already marked this level.
    private static readonly HashSet<nint> openedContainers = new();
    private static readonly HashSet<nint> unlockedDoors = new();
    private static readonly HashSet<nint> openedDoors = new();
    private static readonly HashSet<nint> visitedAreas = new();
    private static readonly HashSet<(nint Area, ulong Player)> visitedByPlayer = new();

    /// <summary>
    /// The capsule material and the light both use this color, so the model and its glow always
    /// match.
    /// </summary>
    private static readonly Color MarkerColor = new(0.65f, 0.95f, 0.25f);
    private const float Range = 2.0f;
    private const float Intensity = 1.0f;

    internal static void Bind(ConfigFile config)
    {
        const string Section = "Breadcrumbs";
        ContainersEnabled = config.Bind(Section, "Mark Opened Containers", true, "Drops a glow stick marker wherever a resource container (locker/case) is opened, so the team can see what's already been looted.");
        DoorsUnlockedEnabled = config.Bind(Section, "Mark Unlocked Doors", true, "Drops a glow stick marker at a door the moment it's unlocked.");
        DoorsOpenedEnabled = config.Bind(Section, "Mark Opened Doors", true, "Drops a glow stick marker at a door the moment it's opened.");
        AreasEnabled = config.Bind(Section, "Mark New Areas", true, "Drops a glow stick marker the first time you walk into a new area, leaving a breadcrumb trail of where you've already been.");
    }

    internal static void ResetForLevel()
    {
        openedContainers.Clear();
        unlockedDoors.Clear();
        openedDoors.Clear();
        visitedAreas.Clear();
        visitedByPlayer.Clear();
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void ContainerOpened(nint container, Vector3 position)
    {
        if (!ContainersEnabled.Value) return;
        // HashSet.Add returns false for a pointer already in the set, which blocks repeated state
        // syncs from stacking markers in one spot.
        if (!openedContainers.Add(container)) return; // already marked this container this level
        Drop(position);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void DoorUnlocked(nint door, Vector3 position)
    {
        if (!DoorsUnlockedEnabled.Value) return;
        // Unlock and open use separate sets, so one door can carry two markers: one when unlocked
        // and one when opened.
        if (!unlockedDoors.Add(door)) return; // already marked this door's unlock this level
        Drop(position);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void DoorOpened(nint door, Vector3 position)
    {
        if (!DoorsOpenedEnabled.Value) return;
        if (!openedDoors.Add(door)) return; // already marked this door's open this level
        Drop(position);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void AreaEntered(nint area, Vector3 position)
    {
        if (!AreasEnabled.Value) return;
        // The marker goes at the player's position on entry, not at the area's centre, so the
        // trail follows the path actually walked.
        if (!visitedAreas.Add(area)) return; // already left a marker in this area this level
        Drop(position);
    }

    /// <summary>A player's first entry into an area this level leaves a marker where they stand, in their colour.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void AreaEntered(nint area, ulong player, Color color, Vector3 at)
    {
        if (!AreasEnabled.Value) return;
        if (!visitedByPlayer.Add((area, player))) return; // this player already left a marker in this area this level
        Drop(at, color);
    }

    /// <summary>
    /// Creates the marker GameObject slightly above <paramref name="position"/>. It gets an unlit model and a small
    /// <c>EffectLight</c> in the marker color.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void Drop(Vector3 position, Color? color = null)
    {
        var markerColor = color ?? MarkerColor;
        // This runs inside Harmony postfixes on game code, so any failure is logged here and never
        // thrown back into the game's own call.
        try
        {
            // Raised 0.05 units so the marker is not buried in the floor at the exact hook
            // position.
            GameObject markerObject = new("GTFO.EZ.AbsurdItems Breadcrumb") { transform = { position = position + Vector3.up * 0.05f } };
            BuildModel(markerObject.transform, markerColor);

            EffectLight light = markerObject.AddComponent<EffectLight>();
            light.Color = markerColor;
            light.Range = Range;
            light.Intensity = Intensity;
            light.enabled = true;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems breadcrumb marker failed: {e.Message}");
        }
    }

    /// <summary>
    /// A primitive capsule with no collider and an unlit shader, stretched vertically and parented under the marker.
    /// Because it is unlit, it stays visible whatever the level lighting.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void BuildModel(Transform parent, Color color)
    {
        GameObject capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        // Without its collider the capsule cannot block players, bullets or other physics.
        Object.Destroy(capsule.GetComponent<Collider>());
        // With worldPositionStays false, the capsule takes the parent's pose and sits centred on
        // the marker.
        capsule.transform.SetParent(parent, false);
        // A default capsule is 1 wide and 2 tall, so this makes it 0.05 wide and 0.18 tall, a
        // glow-stick shape.
        capsule.transform.localScale = new Vector3(0.05f, 0.09f, 0.05f);
        Renderer? capsuleRenderer = capsule.GetComponent<Renderer>();
        // If there is no renderer, the marker still gets its light but keeps the primitive's
        // default look.
        if (capsuleRenderer != null)
        {
            capsuleRenderer.material = new Material(Shader.Find("Unlit/Color")) { color = color };
        }
    }
}
