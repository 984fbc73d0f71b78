/*
 * Keeps a list of tracked enemies, each stamped with the game time it was added, and recycles old
 * ones that no player can see. Track adds an entry and ResetForNewExpedition empties the list.
 * AliveCount and the periodic Routine both prune entries whose agent is gone or dead. Routine runs
 * forever but only acts on the host while the mod and cleanup are both enabled.
 */
using System.Collections;
using System.Collections.Generic;
using Enemies;
using Il2CppInterop.Runtime.Injection;
using SNetwork;
using UnityEngine;

namespace GTFO.CrashTestDummies
{
    internal static class EnemyCleanup
    {
        /// <summary>
        /// SpawnTime is Time.time at the moment Track was called, and is the base for the cleanup
        /// age check.
        /// </summary>
        private readonly record struct TrackedEnemy(EnemyAgent Agent, float SpawnTime);

        private static readonly List<TrackedEnemy> Tracked = new();

        public static void Track(EnemyAgent? agent)
        {
            if (agent != null)
            {
                Tracked.Add(new TrackedEnemy(agent, Time.time));
            }
        }

        public static int AliveCount
        {
            get
            {
                // Reading the count prunes destroyed or dead agents first, so this getter changes
                // the list.
                Tracked.RemoveAll(t => t.Agent == null || !t.Agent.Alive);
                return Tracked.Count;
            }
        }

        public static void ResetForNewExpedition()
        {
            Tracked.Clear();
        }

        public static IEnumerator Routine()
        {
            while (true)
            {
                yield return new WaitForSeconds(Settings.CleanupCheckIntervalSeconds.Value);

                if (!Settings.ModEnabled.Value)
                {
                    continue;
                }

                if (!Settings.CleanupEnabled.Value)
                {
                    continue;
                }

                if (!SNet.IsMaster)
                {
                    continue;
                }

                float now = Time.time;
                int despawned = 0;

                // Walks backwards so that RemoveAt(i) only shifts entries already visited.
                for (int i = Tracked.Count - 1; i >= 0; i--)
                {
                    TrackedEnemy entry = Tracked[i];

                    if (entry.Agent == null || !entry.Agent.Alive)
                    {
                        Tracked.RemoveAt(i);
                        continue;
                    }

                    if (now - entry.SpawnTime < Settings.CleanupAfterSeconds.Value)
                    {
                        continue;
                    }

                    if (!Visibility.IsHiddenFromAllPlayers(entry.Agent.transform.position, Settings.OutOfSightHalfAngleDegrees.Value))
                    {
                        continue;
                    }

                    // Despawn goes through the agent's replicator, and the entry is removed and
                    // counted either way.
                    entry.Agent.m_replicator?.Despawn();
                    Tracked.RemoveAt(i);
                    despawned++;
                }

                if (despawned > 0)
                {
                    Plugin.Logger.LogInfo($"CrashTestDummies: recycled {despawned} forgotten dummies ({AliveCount} still alive).");
                }
            }
        }
    }
}
