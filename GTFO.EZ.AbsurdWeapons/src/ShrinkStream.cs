using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// Draws the beam as a spinning bundle of green strands - `LineRenderer` strands rather
// than a textured cylinder. Several sources feed it (locally held guns and other players
// reported over the network), so rather than destroying and rebuilding the strands on every
// `Spawn()` call, there's one instance per source whose existing strands are just redrawn
// in place.
//
// `source` keys the instance - the owning player's lookup id, or 0 when there is none.
internal sealed class ShrinkStream : MonoBehaviour
{
    private static readonly Dictionary<ulong, ShrinkStream> streams = new();
    private static readonly Color BeamColor = new(0.35f, 1f, 0.3f, 0.85f);

    // How long a source's strands linger after its last draw, before the instance destroys
    // itself - slightly longer than one beam tick, so network latency and a dropped packet
    // don't read as the beam flickering.
    const float LingerSeconds = 0.2f;
    const int Strands = 3;
    const int PointsPerStrand = 24;
    const float Wiggle = 0.012f;
    const float StartRadius = 0.035f;
    const float EndRadius = 0.01f;
    const float SpinDegreesPerSecond = 540f;
    const float TwistDegreesPerMetre = 90f;

    private static Material? material;

    private LineRenderer[]? lines;
    private Vector3 start;
    private Vector3 end;
    private ulong source;
    private float lastFed;

#pragma warning disable IL2CPP001
    public ShrinkStream(IntPtr ptr) : base(ptr) { }
#pragma warning restore IL2CPP001

    [HideFromIl2Cpp]
    internal static void Spawn(Vector3 start, Vector3 end, ulong source = 0)
    {
        // The loop sound is keyed per source in the same way as the stream, so each player's beam
        // keeps its own hum alive.
        LoopSounds.Touch($"shrink:{source}", Sounds.ShrinkLoopStart.Value,
            Sounds.ShrinkLoopStop.Value, start);

        // A Unity null check catches an instance that was destroyed but whose entry was not yet
        // removed from the dictionary.
        if (!streams.TryGetValue(source, out var stream) || stream == null)
        {
            var go = new GameObject("GTFO.EZ.AbsurdWeapons Shrink Beam");
            stream = go.AddComponent<ShrinkStream>();
            stream.source = source;
            stream.lines = new LineRenderer[Strands];
            for (int i = 0; i < Strands; i++)
            {
                var child = new GameObject("strand");
                child.transform.SetParent(go.transform, false);

                var line = child.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = PointsPerStrand;
                // One material is created lazily and shared by every strand of every stream.
                if (material == null)
                    material = new Material(Shader.Find("Sprites/Default"));
                line.material = material;
                // The start width reuses the Wiggle constant, which gives 0.012 at the muzzle
                // widening to 0.018 at the far end.
                line.startWidth = Wiggle;
                line.endWidth = 0.018f;
                line.startColor = line.endColor = BeamColor;

                stream.lines[i] = line;
            }

            streams[source] = stream;
        }

        stream.start = start;
        stream.end = end;
        stream.lastFed = Time.time;
        stream.Draw();
    }

    private void Update()
    {
        if (Time.time - lastFed > LingerSeconds)
        {
            // Once a source stops feeding for more than LingerSeconds, the whole object and its
            // strands are destroyed; OnDestroy then unregisters it.
            Destroy(gameObject);
            return;
        }

        try
        {
            Draw();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons shrink beam stream failed: {ex.Message}");
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // The entry is removed only if it still points to this instance, so a newer stream
        // registered under the same source is kept.
        if (streams.TryGetValue(source, out var registered) && registered == this)
            streams.Remove(source);
    }

    // A helix between the two points, spinning over time and narrowing toward the end,
    // with a slight per-point wiggle on top so it doesn't read as a clean spiral.
    [HideFromIl2Cpp]
    private void Draw()
    {
        var axis = end - start;
        float length = axis.magnitude;
        // For a near-zero length the previous positions are left in place, which avoids dividing
        // by zero below.
        if (length < 0.001f)
            return;

        var zVec = axis / length;
        // When the axis is almost vertical the helper switches to forward, because crossing with a
        // nearly parallel up vector would give a degenerate basis.
        var helper = Mathf.Abs(zVec.y) > 0.95f ? Vector3.forward : Vector3.up;
        var xVec = Vector3.Cross(zVec, helper).normalized;
        var yVec = Vector3.Cross(xVec, zVec);

        float baseAngle = Time.time * SpinDegreesPerSecond;

        for (int strand = 0; strand < Strands; strand++)
        {
            // The three strands are spaced 120 degrees apart around the axis.
            float strandAngle = baseAngle + (strand * (360f / Strands));

            for (int i = 0; i < PointsPerStrand; i++)
            {
                float t = i / (float)(PointsPerStrand - 1);
                // The twist grows with length, so a 40 metre beam turns 3600 degrees, which is ten
                // turns from end to end.
                float angle = (strandAngle + t * length * TwistDegreesPerMetre) * Mathf.Deg2Rad;
                float radius = Mathf.Lerp(StartRadius, EndRadius, t);

                var spiral = (xVec * Mathf.Cos(angle) + yVec * Mathf.Sin(angle)) * radius;

                // Endpoints stay anchored to the real muzzle and the real hit - only the
                // middle wiggles.
                var wiggle = i == 0 || i == PointsPerStrand - 1
                    ? Vector3.zero
                    : UnityEngine.Random.insideUnitSphere * Wiggle;

                lines![strand].SetPosition(i, start + (axis * t) + spiral + wiggle);
            }
        }
    }
}
