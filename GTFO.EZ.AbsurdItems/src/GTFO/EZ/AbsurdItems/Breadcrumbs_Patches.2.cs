using AIGraph;
using HarmonyLib;
using LevelGeneration;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

/// <summary>
/// Hooks for <see cref="Breadcrumbs"/>'s four marker types. Dedup is handled inside <see cref="Breadcrumbs"/> itself,
/// with a per-level HashSet of pointers that is cleared once per level.
///
/// Containers: weak resource containers whose synced state changes to open (recalls excluded).
/// Doors: weak and security doors whose last status is set to unlocked or opening.
/// Areas: the first time the local player's course node moves into a given area.
/// </summary>
[HarmonyPatch]
internal static class Breadcrumbs_Patches
{
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.Setup))]
    [HarmonyPostfix]
    private static void AfterLevelSetup(Dam_PlayerDamageLocal __instance)
    {
        // Setup also runs for remote players' damage components. Without this check, another
        // player's setup mid-level would wipe the local dedup sets.
        if (!LocalPlayerDamage.IsMine(__instance)) return;
        Breadcrumbs.ResetForLevel();
    }

    [HarmonyPatch(typeof(LG_WeakResourceContainer), nameof(LG_WeakResourceContainer.OnSyncStateChanged))]
    [HarmonyPostfix]
    private static void AfterContainerStateChanged(LG_WeakResourceContainer __instance, eResourceContainerStatus status, bool isRecall)
    {
        // Recall updates are skipped, so only a state change reported as not a recall drops a
        // marker.
        if (isRecall || status != eResourceContainerStatus.Open) return;
        try
        {
            Breadcrumbs.ContainerOpened(__instance.Pointer, __instance.transform.position);
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark an opened container. {e.Message}"); }
    }

    /// <summary>
    /// A setter postfix fires on every status write, including repeated writes of the same value.
    /// Breadcrumbs' per-door sets absorb the repeats.
    /// </summary>
    [HarmonyPatch(typeof(LG_WeakDoor), nameof(LG_WeakDoor.LastStatus), MethodType.Setter)]
    [HarmonyPostfix]
    private static void AfterWeakDoorStatus(LG_WeakDoor __instance, eDoorStatus value)
    {
        try
        {
            Mark(value, __instance.Pointer, __instance.transform.position);
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark a weak door. {e.Message}"); }
    }

    [HarmonyPatch(typeof(LG_SecurityDoor), nameof(LG_SecurityDoor.LastStatus), MethodType.Setter)]
    [HarmonyPostfix]
    private static void AfterSecurityDoorStatus(LG_SecurityDoor __instance, eDoorStatus value)
    {
        try
        {
            Mark(value, __instance.Pointer, __instance.transform.position);
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark a security door. {e.Message}"); }
    }

    /// <summary>
    /// Only Unlocked and Opening matter. Every other door status is ignored.
    /// </summary>
    private static void Mark(eDoorStatus status, nint door, Vector3 position)
    {
        if (status == eDoorStatus.Unlocked)
            Breadcrumbs.DoorUnlocked(door, position);
        else if (status == eDoorStatus.Opening)
            Breadcrumbs.DoorOpened(door, position);
    }

    /// <summary>Any course-node change of the locally owned player agent counts as entering that node's area.</summary>
    [HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.CourseNode), MethodType.Setter)]
    [HarmonyPostfix]
    private static void AfterSetCourseNode(PlayerAgent __instance, AIG_CourseNode value)
    {
        try
        {
            // A null node or an area-less node is skipped without a marker.
            if (!__instance.IsLocallyOwned || value == null) return;
            LG_Area? area = value.m_area;
            if (area == null) return;

            Breadcrumbs.AreaEntered(area.Pointer, __instance.Position);
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark a new area. {e.Message}"); }
    }
}
