/*
 * Moves enemies hit by a ground pound across the navmesh over a few frames instead of all at once.
 * Pushes are keyed by enemy pointer, so a new push on the same enemy replaces the old one. Each
 * Update covers a share of the remaining distance and warps the enemy's nav agent there. A push
 * stops at a navmesh edge or wall, after 0.6 s, once under 2 cm is left, or when the enemy dies or
 * goes off the navmesh.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.AI;
using Logger = BepInEx.Logging.Logger;

namespace GTFO.EZ.AbsurdMoves
{
    internal sealed class PoundPushes : MonoBehaviour
    {
        private sealed class Push
        {
            public Enemies.EnemyAgent Enemy;
            public Vector3 Direction = Vector3.zero;
            public float Remaining;
            public float Age;
        }

        private static readonly Dictionary<nint, Push> pushes = new Dictionary<nint, Push>();
        /// <summary>
        /// An area mask of -1 lets navmesh queries use every area.
        /// </summary>
        private const int AllAreas = -1;
        /// <summary>
        /// Decay rate of the remaining distance per second; higher values move the enemy faster
        /// early on.
        /// </summary>
        private const float Sharpness = 12f;
        private const float MaxSeconds = .6f;

        public PoundPushes(nint ptr) : base(ptr)
        {
        }

        [HideFromIl2Cpp]
        internal static void Start(Enemies.EnemyAgent enemy, Vector3 direction, float distance)
        {
            pushes[enemy.Pointer] = new Push { Enemy = enemy, Direction = direction, Remaining = distance };
        }

        private void Update()
        {
            if (pushes.Count == 0) return;
            List<nint> spent = null;

            foreach (var (pointer, push) in pushes)
            {
                try
                {
                    Enemies.EnemyAgent enemy = push.Enemy;
                    push.Age += Time.deltaTime;
                    if (enemy == null || !enemy.Alive || push.Remaining < .02f || push.Age > MaxSeconds)
                    {
                        (spent ??= new List<nint>()).Add(pointer);
                        continue;
                    }

                    // A frame-rate-independent share of what remains: with 4 m left at 60 fps, 1 −
                    // e^(−0.2) ≈ 0.18, so about 0.73 m this frame.
                    float step = push.Remaining * (1f - Mathf.Exp(-Sharpness * Time.deltaTime));
                    Vector3 at = enemy.Position;
                    if (!NavMesh.SamplePosition(at, out NavMeshHit first, 1f, AllAreas))
                    {
                        (spent ??= new List<nint>()).Add(pointer);
                        continue;
                    }

                    Vector3 target = at + (push.Direction * step);
                    // A blocked navmesh path stops the enemy at the hit point and ends the push.
                    if (NavMesh.Raycast(first.position, target, out NavMeshHit wall, AllAreas))
                    {
                        target = wall.position;
                        push.Remaining = 0f;
                    }
                    else
                    {
                        push.Remaining -= step;
                    }

                    if (NavMesh.SamplePosition(target, out NavMeshHit spot, 1f, AllAreas))
                        enemy.AI.NavmeshAgentWarp(spot.position);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves ground pound push failed: {ex.Message}");
                    (spent ??= new List<nint>()).Add(pointer);
                }
            }

            // Finished pushes are removed only after the loop, because the dictionary cannot
            // change while it is being enumerated.
            if (spent != null) foreach (nint pointer in spent) pushes.Remove(pointer);
        }
    }
}
