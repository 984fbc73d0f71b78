using System.Collections;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using GTFO.CrashTestDummies.Core;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GTFO.CrashTestDummies;

/// <summary>
///     Arms the once-per-expedition spawn when <see cref="GS_InLevel" /> is entered, resets it when a new level is
///     built, and forwards security door changes to the door ambush.
/// </summary>
[HarmonyPatch]
internal static class LevelPatches
{
    private static readonly SpawnGate Gate = new();

    private static Coroutine? _ambientRoutine;
    private static Coroutine? _cleanupRoutine;
    private static Coroutine? _startupRoutine;

    /// <summary>
    ///     New level being built: open the gate and drop coroutines left running by the previous level - leaking
    ///     them would stack duplicate loops after every re-entry.
    /// </summary>
    [HarmonyPatch(typeof(Builder), nameof(Builder.Build))]
    [HarmonyPrefix]
    private static void Pre_Build()
    {
        // The gate must reopen before GS_InLevel.Enter fires for the new level, or the spawn would
        // stay blocked after the first expedition.
        Gate.Reset();
        LevelRoutines.NewRun();
        DoorAmbush.ResetForNewExpedition();
        // Dummies tracked from the previous level are dropped so their count no longer eats into
        // the population cap.
        EnemyCleanup.ResetForNewExpedition();
        if (_startupRoutine != null)
        {
            Plugin.CoroutineHostInstance.StopCoroutine(_startupRoutine);
            _startupRoutine = null;
        }

        if (_ambientRoutine != null)
        {
            Plugin.CoroutineHostInstance.StopCoroutine(_ambientRoutine);
            _ambientRoutine = null;
        }

        if (_cleanupRoutine != null)
        {
            Plugin.CoroutineHostInstance.StopCoroutine(_cleanupRoutine);
            _cleanupRoutine = null;
        }
    }

    [HarmonyPatch(typeof(GS_InLevel), nameof(GS_InLevel.Enter))]
    [HarmonyPostfix]
    private static void Post_EnterLevel()
    {
        // The gate lets the chain start once per built level, and only when the mod is enabled and
        // this machine is the host.
        if (!Gate.TryBegin(Settings.ModEnabled.Value, SNet.IsMaster))
        {
            return;
        }

        if (!PlayerManager.TryGetLocalPlayerAgent(out var localAgent) || localAgent == null)
        {
            Plugin.Logger.LogWarning("CrashTestDummies: entered the level without a local player agent - nothing spawned.");
            return;
        }

        // The IEnumerator is wrapped because Unity under IL2CPP only accepts its own coroutine
        // type.
        _startupRoutine = Plugin.CoroutineHostInstance.StartCoroutine(StartupSequence(localAgent).WrapToIl2Cpp());
    }

    /// <summary>
    ///     The host's startup chain: initial spawn (waits out the spawn delay), then the ambient wave and the
    ///     cleanup loop run for the rest of the expedition.
    /// </summary>
    private static IEnumerator StartupSequence(PlayerAgent localAgent)
    {
        int run = LevelRoutines.Current;
        // Ambient spawning and cleanup start only after the initial batch finishes, so they never
        // race its delay or its cap check.
        yield return EnemySpawner.SpawnRoutine(localAgent);
        if (!LevelRoutines.IsCurrent(run)) yield break;

        // Handles are kept so the next Builder.Build can stop these loops.
        _ambientRoutine = Plugin.CoroutineHostInstance.StartCoroutine(AmbientSpawner.Routine(run).WrapToIl2Cpp());
        _cleanupRoutine = Plugin.CoroutineHostInstance.StartCoroutine(EnemyCleanup.Routine(run).WrapToIl2Cpp());
    }

    /// <summary>
    ///     A security door changed state: hand it to the door ambush. Recalled states are ignored.
    /// </summary>
    [HarmonyPatch(typeof(LG_SecurityDoor), nameof(LG_SecurityDoor.OnSyncDoorStatusChange))]
    [HarmonyPostfix]
    private static void Post_SecurityDoorStatusChange(LG_SecurityDoor __instance, pDoorState state, bool isRecall)
    {
        // Recall replays stored door states, e.g. on checkpoint restore; only live changes trigger
        // an ambush.
        if (isRecall)
        {
            return;
        }

        DoorAmbush.OnSecurityDoorStatusChanged(__instance, state.status);
    }
}
