using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using GTFO.EZ.Core;
using HarmonyLib;
using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// Sentry pass-through: a sentry's solid bodies are moved to a layer that bullets and
/// sentry rays don't hit.
/// </summary>
/// <remarks>
/// Done as a per-instance layer change on the sentry's own bodies when it turns on;
/// the bodies of live sentries also ignore collisions with each other.
/// </remarks>
[HarmonyPatch(typeof(SentryGunInstance))]
internal static class SentryPassThrough
{
    /// <summary>
    /// Null once chosen means no candidate qualified; _layerChosen tells that apart from not chosen
    /// yet.
    /// </summary>
    private static int? _layer;
    private static bool _layerChosen;
    /// <summary>
    /// Native sentry pointer mapped to the solid bodies moved for it.
    /// </summary>
    private static readonly Dictionary<nint, List<Collider>> live = [];

    /// <summary>
    /// On every activation: moves the sentry's solid bodies to the pass-through layer
    /// and remembers them.
    /// </summary>
    [HarmonyPatch(nameof(SentryGunInstance.SyncedTurnOn))]
    [HarmonyPostfix]
    private static void AfterTurnOn(SentryGunInstance __instance)
    {
        // Any failure is logged as a warning and kept from reaching the game's turn-on.
        try
        {
            if (!Plugin.SentriesPassThrough.Value || __instance == null) return;

            int? passLayer = PassLayer();
            if (passLayer == null) return;

            // Entries whose bodies are all gone are dropped first.
            Forget(null);

            var own = new List<Collider>();
            foreach (var collider in __instance.GetComponentsInChildren<Collider>(true))
            {
                // Trigger volumes keep their layer; only solid bodies are moved.
                if (collider == null || collider.isTrigger) continue;
                // Not the interaction volume.
                if (collider.gameObject.layer == LayerManager.LAYER_INTERACTION) continue;

                collider.gameObject.layer = passLayer.Value;
                own.Add(collider);
            }

            // This sentry's bodies ignore every other live sentry's.
            foreach (var sentry in live.Values)
                foreach (var mine in own)
                    foreach (var theirs in sentry)
                        if (mine != null && theirs != null)
                            Physics.IgnoreCollision(mine, theirs, true);

            // Added after the pairing loop; a second turn-on of the same sentry replaces its
            // entry.
            live[__instance.Pointer] = own;
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"Sentries: couldn't make a sentry pass-through. {exception.Message}");
        }
    }

    [HarmonyPatch(nameof(SentryGunInstance.SyncedTurnOff))]
    [HarmonyPostfix]
    private static void AfterTurnOff(SentryGunInstance __instance) => Forget(__instance);

    [HarmonyPatch(nameof(SentryGunInstance.OnDespawn))]
    [HarmonyPostfix]
    private static void AfterDespawn(SentryGunInstance __instance) => Forget(__instance);

    /// <summary>
    /// Forgets one instance's bodies, or, given null, every entry whose bodies are all gone.
    /// </summary>
    private static void Forget(SentryGunInstance? sentry)
    {
        try
        {
            if (sentry != null)
            {
                live.Remove(sentry.Pointer);
                return;
            }

            var gone = new List<nint>();
            foreach (var (pointer, bodies) in live)
                if (bodies.Count == 0 || bodies.TrueForAll(c => c == null || c.WasCollected))
                    gone.Add(pointer);
            foreach (var pointer in gone) live.Remove(pointer);
        }
        catch (Exception) {}
    }

    /// <summary>
    /// The first candidate layer that no sentry or bullet mask uses and the main camera
    /// shows. Chosen once, as soon as there is a main camera.
    /// </summary>
    private static int? PassLayer()
    {
        // Chosen once per session: a null result after a choice stays null, since _layerChosen is
        // never reset.
        if (_layerChosen) return _layer;

        var main = Camera.main;
        // Without a main camera nothing is chosen yet, so a later turn-on tries again.
        if (main == null) return null;

        _layerChosen = true;
        var reserved = LayerManager.MASK_SENTRYGUN_RAY | LayerManager.MASK_SENTRYGUN_DETECTION_BLOCKERS
            | LayerManager.MASK_SENTRYGUN_WEAPON_TARGETS | LayerManager.MASK_BULLETWEAPON_RAY
            | LayerManager.MASK_BULLETWEAPON_PIERCING_PASS;

        // Tried in this order; the first to pass both checks is used.
        int[] candidates = [LayerManager.LAYER_NOCOLLISION_BLOCKGRAPH, LayerManager.LAYER_DEBRIS, LayerManager.LAYER_DEFAULT_NOGRAPH];

        foreach (var candidate in candidates)
        {
            // Skipped if any sentry or bullet mask includes this layer, or those rays would still
            // hit the body.
            if ((reserved & (1 << candidate)) != 0) continue;
            // Skipped unless the main camera renders this layer, or the sentry would not be drawn.
            if ((main.cullingMask & (1 << candidate)) == 0) continue;

            _layer = candidate;
            Plugin.Logger.LogInfo($"Sentries: pass-through bodies go on layer {LayerMask.LayerToName(candidate)} ({candidate}).");
            return _layer;
        }

        Plugin.Logger.LogWarning("Sentries: no visible layer is free of every bullet and sentry ray - sentries keep their vanilla bodies.");
        return null;
    }
}
