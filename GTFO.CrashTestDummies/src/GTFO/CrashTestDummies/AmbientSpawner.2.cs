/*
 * Endless coroutine that, once per AmbientIntervalSeconds, scatters a random number of enemies
 * around the local player at points hidden from every player. A pass does nothing unless the mod
 * and ambient spawning are enabled, this machine is the host and a local player agent exists.
 */
using System.Collections;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.CrashTestDummies
{
    internal static class AmbientSpawner
    {
        public static IEnumerator Routine()
        {
            while (true)
            {
                yield return new WaitForSeconds(Settings.AmbientIntervalSeconds.Value);

                if (!Settings.ModEnabled.Value)
                {
                    continue;
                }

                if (!Settings.AmbientSpawnEnabled.Value)
                {
                    continue;
                }

                if (!SNet.IsMaster)
                {
                    continue;
                }

                PlayerAgent? playerAgent;
                if (!PlayerManager.TryGetLocalPlayerAgent(out playerAgent) || playerAgent == null)
                {
                    continue;
                }

                // Integer Random.Range excludes its upper bound, hence the + 1: a min of 50 and a
                // max of 100 give a count from 50 to 100.
                int count = Random.Range(Settings.AmbientCountMin.Value, Settings.AmbientCountMax.Value + 1);

                yield return EnemySpawner.SpawnAround(
                    playerAgent.transform.position,
                    Settings.AmbientSkipFirstMeters.Value,
                    Settings.AmbientMaxDistanceMeters.Value,
                    Settings.MinSpacingMeters.Value,
                    count,
                    point => Visibility.IsHiddenFromAllPlayers(point, Settings.OutOfSightHalfAngleDegrees.Value));
            }
        }
    }
}
