using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The Railgun's beam: two wires of light spiralling round each other from
/// the gun towards the end of the shot, with a light near the muzzle.
/// </summary>
internal sealed class RailBeam : MonoBehaviour
{
    /// <summary>
    /// How long the beam stays before it is gone.
    /// </summary>
    private const float Seconds = 0.8f;

    /// <summary>
    /// How many metres the wires wind round each other before the beam runs out.
    /// </summary>
    private const float HelixLength = 80f;

    /// <summary>
    /// Metres along the beam for one full turn of the wires round each other.
    /// </summary>
    private const float TurnLength = 2.4f;

    /// <summary>
    /// How many points each wire is drawn through per turn.
    /// </summary>
    private const int PointsPerTurn = 12;

    /// <summary>
    /// How far each wire sits from the beam's axis, in metres.
    /// </summary>
    private const float Radius = 0.06f;

    /// <summary>
    /// Width of each wire.
    /// </summary>
    private const float Width = 0.03f;

    private const float GlowRange = 6f;
    private const float GlowIntensity = 6f;

    private static readonly Color StrandA = new(0.15f, 1f, 0.8f, 0.6f);
    private static readonly Color StrandB = new(0.05f, 0.6f, 0.65f, 0.6f);

    // Shared by every beam ("Sprites/Default").
    private static Material material;

    private LineRenderer strandA;
    private LineRenderer strandB;
    private EffectLight glow;
    private float age;

    public RailBeam(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Draws a fresh beam between the two points: wires wound round each other
    /// along <paramref name="start"/> to <paramref name="end"/>, lit up at the
    /// gun end for <see cref="Seconds"/>.
    /// </summary>
    [HideFromIl2Cpp]
    internal static void Spawn(Vector3 start, Vector3 end)
    {
        var root = new GameObject(
            "GTFO.EZ.AbsurdWeapons Rail Beam");
        var beam = root.AddComponent<RailBeam>();

        // For a 30 m shot: 30/2.4·12 = 150, plus 1 gives 151 points. Any shot of 80 m or more gets
        // 401. The Max keeps at least two points when start and end coincide.
        var points = Mathf.Max(2,
            Mathf.CeilToInt(Mathf.Min(HelixLength, Vector3.Distance(start, end))
                / TurnLength * PointsPerTurn) + 1);

        beam.strandA = NewLine(new GameObject("Strand A") { transform = { parent = root.transform } }, points);
        beam.strandB = NewLine(new GameObject("Strand B") { transform = { parent = root.transform } }, points);
        // Shape walks the point count NewLine set, so both wires must exist first.
        beam.Shape(start, end);

        var light = new GameObject("Glow");
        light.transform.SetParent(root.transform, false);
        // Placed 1.5 m along the beam. If start and end coincide, the direction is zero and the
        // light sits at the start.
        light.transform.position = start + (end - start).normalized * 1.5f;
        beam.glow = light.AddComponent<EffectLight>();
        beam.glow.Color = StrandA;
        beam.glow.Range = GlowRange;
        beam.glow.Intensity = GlowIntensity;
        beam.glow.enabled = true;

        // The glow must exist before this call, since Fade writes its intensity. Full strength is
        // set here so the first frame is already coloured.
        beam.Fade(1f);
    }

    [HideFromIl2Cpp]
    private static LineRenderer NewLine(GameObject go, int points)
    {
        var line = go.AddComponent<LineRenderer>();
        line.positionCount = points;
        line.useWorldSpace = true;
        line.numCapVertices = 2;
        line.startWidth = line.endWidth = Width;
        // The material is made once, on first use, and shared by every beam. Destroying a beam
        // leaves it in place.
        if (material == null)
        {
            material = new Material(Shader.Find("Sprites/Default"));
        }

        line.material = material;
        return line;
    }

    /// <summary>
    /// Fades the beam out over its life, then cleans it up.
    /// </summary>
    private void Update()
    {
        age += Time.deltaTime;
        if (age >= Seconds)
        {
            // Destroying the root also removes the wires and the glow, which are its children.
            Destroy(gameObject);
            return;
        }

        try
        {
            // At age 0.2 s the strength is 0.75.
            var t = age / Seconds;
            Fade(1f - t);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons rail beam failed: {ex.Message}");
            // A beam that throws is removed, so the error isn't logged every frame.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Sets the wires' positions: the two of them wound round each other
    /// along the line from the start, one full turn every
    /// <see cref="TurnLength"/> metres.
    /// </summary>
    [HideFromIl2Cpp]
    private void Shape(Vector3 start, Vector3 end)
    {
        var axis = (end - start).normalized;
        // Crossing with up gives a direction perpendicular to the beam. For a nearly vertical beam
        // that cross product vanishes, so right is used instead.
        var side = Vector3.Cross(Vector3.up, axis);
        if (side.sqrMagnitude < 0.001f) side = Vector3.right;
        side.Normalize();
        // This is already unit length, because axis and side are perpendicular unit vectors.
        var up = Vector3.Cross(axis, side);

        for (var i = 0; i < strandA.positionCount; i++)
        {
            // The points are 0.2 m apart, so the wires stop at 80 m even on a longer shot.
            var along = i * (TurnLength / PointsPerTurn);
            // One full circle every TurnLength, so 0.6 m along the beam is a quarter turn.
            var angle = along / TurnLength * Mathf.PI * 2f;
            var centre = start + axis * along;
            var offset = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);

            strandA.SetPosition(i, centre + offset * Radius);
            // Opposite offsets keep the wires half a turn apart, 0.12 m across.
            strandB.SetPosition(i, centre - offset * Radius);
        }
    }

    /// <summary>
    /// Fades both wires and the glow to a given strength (0 to 1), used both as
    /// the beam is shown and as it dies down.
    /// </summary>
    [HideFromIl2Cpp]
    private void Fade(float alpha)
    {
        strandA.startColor = WithAlpha(StrandA, alpha);
        // With the end alpha at 0, each wire tapers to clear along its length.
        strandA.endColor = WithAlpha(StrandA, 0f);
        strandB.startColor = WithAlpha(StrandB, alpha);
        strandB.endColor = WithAlpha(StrandB, 0f);

        // The glow is scaled with the wires so both die down together.
        glow.Intensity = GlowIntensity * alpha;
    }

    /// <summary>
    /// Same colour, its opacity scaled by <paramref name="alpha"/>.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha) =>
        new(color.r, color.g, color.b, color.a * alpha);
}
