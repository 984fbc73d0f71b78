/*
 * Harmony postfixes forward game events to Breadcrumbs: a per-level reset when the local player's
 * damage component is set up, opened resource containers, weak and security doors reaching
 * Unlocked or Open, and a player entering a new area. Game objects are passed as their native
 * pointer plus a world position. Every hook except the reset catches its own exceptions and logs a
 * warning, so a failure stays inside the patch and doesn't reach the game's code.
 */
using System;
using Agents;
using AIGraph;
using CellMenu;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdItems;

[HarmonyPatch]
internal static class Breadcrumbs_Patches
{
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), "Setup")]
    [HarmonyPostfix]
    private static void AfterLevelSetup(Dam_PlayerDamageLocal __instance)
    {
        // Only a component accepted by LocalPlayerDamage.IsMine triggers the reset.
        if (LocalPlayerDamage.IsMine(__instance))
        {
            Breadcrumbs.ResetForLevel();
        }
    }

    [HarmonyPatch(typeof(LG_WeakResourceContainer), "OnSyncStateChanged")]
    [HarmonyPostfix]
    private static void AfterContainerStateChanged(LG_WeakResourceContainer __instance, eResourceContainerStatus status, bool isRecall)
    {
        // Recall replays and every status other than Opened are ignored, so only a fresh opening
        // is reported.
        if (isRecall || status != eResourceContainerStatus.Opened)
        {
            return;
        }

        try
        {
            Breadcrumbs.ContainerOpened(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)__instance).Pointer, ((Component)__instance).transform.position);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark an opened container. {ex.Message}");
        }
    }

    [HarmonyPatch(typeof(LG_WeakDoor), "LastStatus", MethodType.Setter)]
    [HarmonyPostfix]
    private static void AfterWeakDoorStatus(LG_WeakDoor __instance, eDoorStatus value)
    {
        try
        {
            // This postfix is on the LastStatus setter, so value is the status just assigned; Mark
            // drops every status except Unlocked and Open.
            Mark(value, ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)__instance).Pointer, ((Component)__instance).transform.position);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark a weak door. {ex.Message}");
        }
    }

    [HarmonyPatch(typeof(LG_SecurityDoor), "LastStatus", MethodType.Setter)]
    [HarmonyPostfix]
    private static void AfterSecurityDoorStatus(LG_SecurityDoor __instance, eDoorStatus value)
    {
        try
        {
            Mark(value, ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)__instance).Pointer, ((Component)__instance).transform.position);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark a security door. {ex.Message}");
        }
    }

    // The player's colour, opaque.
    private static Color PlayerColor(SNet_Player owner)
    {
        try
        {
            // Alpha is forced to 1 so the result is opaque whatever alpha the player colour has;
            // if reading the colour throws, the fixed fallback below is returned.
            Color baseColor = owner.PlayerColor;
            baseColor.a = 1f;
            return baseColor;
        }
        catch (Exception)
        {
            return new Color(0.65f, 0.95f, 0.25f, 1f);
        }
    }

    private static void Mark(eDoorStatus status, nint door, Vector3 position)
    {
        if (status == eDoorStatus.Unlocked)
        {
            Breadcrumbs.DoorUnlocked(door, position);
        }
        else if (status == eDoorStatus.Open)
        {
            Breadcrumbs.DoorOpened(door, position);
        }
    }

    [HarmonyPatch(typeof(PlayerAgent), "CourseNode", MethodType.Setter)]
    [HarmonyPostfix]
    private static void AfterSetCourseNode(PlayerAgent __instance, AIG_CourseNode value)
    {
        try
        {
            // A null node, a node with no area or an agent with no owner ends the hook without a
            // warning.
            if (value == null)
            {
                return;
            }

            LG_Area area = value.m_area;
            SNet_Player owner = __instance.Owner;
            if (area == null || owner == null)
            {
                return;
            }

            // The area is identified by its native pointer and the player by owner.Lookup, sent
            // with the player's opaque colour and current position.
            Breadcrumbs.AreaEntered(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)area).Pointer, owner.Lookup, PlayerColor(owner), ((Agent)__instance).Position);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems: couldn't mark a new area. {ex.Message}");
        }
    }
}
