using System;
using System.Collections.Generic;
using FX_EffectSystem;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons
{
    /// <summary>
    /// A jagged arc through a chain lightning gun's strikes, drawn on every copy of the
    /// mod and gone again almost at once.
    /// </summary>
    internal sealed class LightningBolt : MonoBehaviour
    {
        /// <summary>
        /// Lifetime of one bolt; until then the line is redrawn with fresh jitter every frame.
        /// </summary>
        private const float Seconds = 0.16f;
        private const float SegmentLength = 0.35f;
        private const float Jitter = 0.18f;
        private static readonly Color BoltColor = new(0.7f, 0.85f, 1f, 1f);
        private static readonly Color FlashColor = new(0.45f, 0.75f, 1f);

        private static Material? material;

        private LineRenderer? line;
        private float age;
        private Vector3[] points = Array.Empty<Vector3>();

        /// <summary>
        /// Il2CppInterop creates the component through this pointer constructor.
        /// </summary>
        public LightningBolt(IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>
        /// Kept off the Il2Cpp side, whose signature could not carry the managed array.
        /// </summary>
        [HideFromIl2Cpp]
        internal static void Spawn(Vector3[] points, bool struckEnemies, ulong source = 0)
        {
            // A bolt needs a start and at least one end; a single point is neither sounded nor
            // drawn.
            if (points.Length < 2)
            {
                return;
            }

            // The arc's crackle, once per source so back to back strikes do not stack.
            LoopSounds.Touch($"lightning:{source}", Sounds.LightningLoopStart.Value, Sounds.LightningLoopStop.Value, points[1]);

            // The forking crackle at the last strike, throttled per firing player so a
            // stream of bolts does not stack one on the next.
            Sounds.PlayLimited($"crackle:{source}", 0.25f, Sounds.LightningCrackle.Value, points[points.Length - 1], true);

            var go = new GameObject("GTFO.EZ.AbsurdWeapons Lightning Bolt");
            var bolt = go.AddComponent<LightningBolt>();
            bolt.points = points;
            bolt.line = go.AddComponent<LineRenderer>();
            bolt.line.useWorldSpace = true;
            bolt.line.numCapVertices = 2;
            // An unlit colour material, so the bolt glows instead of taking on the
            // colour of whatever it drew over.
            if (material == null)
            {
                // Made once and shared by every bolt.
                material = new Material(Shader.Find("Sprites/Default"));
            }
            bolt.line.material = material;
            bolt.Jag();

            // Index 0 is the start, so effects play only at strike points; a miss still gets the
            // electric effect at its end, and only the flash needs struckEnemies.
            for (int i = 1; i < points.Length; i++)
            {
                if (struckEnemies)
                {
                    // A flash where each strike landed.
                    BurstFlash.Spawn(points[i], FlashColor, 4f, 4f, 0.15f);
                }

                // The stock electric effect at the strike, guarded in case the effect
                // system is not available.
                try
                {
                    FX_Manager.PlayEffect(false, FX_GroupName.TempGroup1_ElectricShock, points[i],
                        Quaternion.LookRotation(points[i] - points[i - 1]), false);
                }
                catch (Exception)
                {
                }
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Seconds)
            {
                Destroy(gameObject);
                return;
            }
            Jag();
        }

        [HideFromIl2Cpp]
        private void Jag()
        {
            var path = new List<Vector3> { points[0] };
            for (int i = 1; i < points.Length; i++)
            {
                Vector3 a = points[i - 1], b = points[i];
                // One kink about every 0.35 m, clamped to 1..120 segments; 2 m gives ceil(5.71) =
                // 6 segments, 5 jittered points.
                int segments = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / SegmentLength), 1, 120);
                for (int s = 1; s < segments; s++)
                {
                    path.Add(Vector3.Lerp(a, b, s / (float)segments) + UnityEngine.Random.insideUnitSphere * Jitter);
                }
                // Endpoints go in unjittered, so the arc still meets each strike.
                path.Add(b);
            }

            line!.positionCount = path.Count;
            for (int i = 0; i < path.Count; i++)
            {
                line.SetPosition(i, path[i]);
            }

            // Fades out over the bolt's life, flickering in width.
            float t = 1f - age / Seconds;
            // Width varies between 0.03 and 0.05 m each frame.
            float width = 0.05f * (0.6f + 0.4f * UnityEngine.Random.value);
            line.startWidth = line.endWidth = width;
            line.endColor = line.startColor = new Color(BoltColor.r, BoltColor.g, BoltColor.b, t);
        }
    }
}
