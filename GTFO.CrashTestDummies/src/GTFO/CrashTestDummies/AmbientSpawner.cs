/*
 * Every interval, on the host only, scatters a random number of enemies around the local player,
 * rereading the settings on each pass. The loop ends once LevelRoutines reports that its run
 * number is no longer current.
 */
using BepInEx.Configuration;
using SNetwork;
using UnityEngine;

namespace GTFO.CrashTestDummies;

internal static class AmbientSpawner
{
    private const float MinIntervalSeconds = 1f;

    public static System.Collections.IEnumerator Routine(int run)
    {
        while (true)
        {
            // Floored at one second, so a zero or negative setting cannot fire every frame.
            yield return new WaitForSeconds(Mathf.Max(MinIntervalSeconds, Settings.AmbientIntervalSeconds.Value));
            if (!LevelRoutines.IsCurrent(run))
            {
                yield break;
            }
            if (!Settings.AmbientSpawnEnabled.Value || !SNet.IsMaster)
            {
                continue;
            }
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var localAgent) || localAgent == null)
            {
                continue;
            }

            // Integer Range excludes its upper end, so the +1 makes the maximum reachable: 50 and
            // 100 give 50 to 100.
            var count = UnityEngine.Random.Range(Settings.AmbientCountMin.Value, Settings.AmbientCountMax.Value + 1);
            yield return CoroutineSafety.Run(EnemySpawner.SpawnAround(
                localAgent.transform.position,
                Settings.AmbientSkipFirstMeters.Value,
                Settings.AmbientMaxDistanceMeters.Value,
                Settings.MinSpacingMeters.Value,
                count), "ambient spawn");
        }
    }
}
