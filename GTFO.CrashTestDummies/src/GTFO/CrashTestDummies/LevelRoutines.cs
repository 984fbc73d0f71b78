using System.Collections;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using UnityEngine;

namespace GTFO.CrashTestDummies;

/// <summary>
/// The per-level run number: each level build starts a new run, and a loop started for an earlier
/// run ends on its next pass once IsCurrent no longer holds for it.
/// </summary>
internal static class LevelRoutines
{
    public static int Current { get; private set; }

    /// <summary>A new level is being built: every loop of the last run is done.</summary>
    public static int NewRun() => ++Current;

    public static bool IsCurrent(int run) => run == Current;

    /// <summary>Runs a routine on the mod's coroutine host, stopped with a logged error if it throws.</summary>
    public static Coroutine Start(IEnumerator routine, string label = "level routine")
        => Plugin.CoroutineHostInstance.StartCoroutine(CoroutineSafety.Run(routine, label).WrapToIl2Cpp());
}
