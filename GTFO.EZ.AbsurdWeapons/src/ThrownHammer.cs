/*
 * Flies one thrown hammer. Spawn builds a new object with a copy of the held weapon's meshes (or a
 * fallback shape), a spin axis and a glow. Update moves it out along its direction until it
 * reaches its reach or a wall, then homes back to the thrower; it destroys itself on arrival or
 * once it is 6 s old. Only a hammer with an owner calls Strike, which sweeps each frame's path for
 * enemies and fires timed chain-lightning pulses. The static localThrow marks this game's own
 * hammer in flight, so MjolnirThrow refuses a second throw until OnDestroy clears it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// A loose, disarmed copy of the held Mjolnir, flown out, hitting along the way, then coming back.
/// Only the thrower's game strikes with it; every other player's game flies a copy from
/// <see cref="MjolnirThrow"/>'s throw event.
/// </summary>
internal sealed class ThrownHammer : MonoBehaviour
{
    /// <summary>The local thrower, whose game strikes; `null` for a copy flown for someone else.</summary>
    private PlayerAgent? owner;
    /// <summary>The player who threw, whom the hammer flies back to.</summary>
    private PlayerAgent? thrower;
    private HammerFlight flight;
    /// <summary>
    /// Enemies already struck, keyed by their native pointer. The outbound and return legs keep
    /// separate sets, so each enemy takes at most one hit each way.
    /// </summary>
    private readonly HashSet<nint> hitOut = [];
    private readonly HashSet<nint> hitBack = [];
    private Vector3 origin;
    private Vector3 direction;
    private Vector3 spinAxis;
    private bool returning;
    /// <summary>
    /// Outbound distance flown so far, compared against flight.Reach.
    /// </summary>
    private float travelled;
    /// <summary>
    /// The age at which the next lightning pulse is due. Because it starts at 0, the first Strike
    /// pulses at once.
    /// </summary>
    private float nextPulse;
    /// <summary>
    /// Seconds since spawn, counting both legs. It drives the 6 s life cap, the pulse timer and the
    /// glow flicker.
    /// </summary>
    private float age;
    private EffectLight glow = null!;

    internal static bool LocalInFlight => localThrow != null;
    private static ThrownHammer? localThrow;

    private void OnDestroy()
    {
        // Clears the record only if it points at this hammer, so destroying a copy flown for
        // someone else never frees the local throw.
        if (localThrow == this) localThrow = null;
    }
    /// <summary>
    /// Il2CppInterop creates injected components through this native-pointer constructor.
    /// </summary>
    public ThrownHammer(IntPtr ptr) : base(ptr) { }

    private static readonly Color GlowColor = new(0.45f, 0.75f, 1f);

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal static void Spawn(PlayerAgent? owner, PlayerAgent? thrower, Vector3 start,
        Vector3 direction, GameObject? heldModel, HammerFlight flight)
    {
        var body = new GameObject("GTFO.EZ.AbsurdWeapons Thrown Mjolnir");
        body.transform.position = start;
        body.transform.rotation = Quaternion.LookRotation(direction);
        CopyModel(heldModel, body.transform);

        var thrown = body.AddComponent<ThrownHammer>();
        thrown.owner = owner;
        thrown.thrower = thrower;
        thrown.flight = flight;
        // Only the local thrower's hammer holds back another throw.
        if (owner != null) localThrow = thrown;
        thrown.origin = start;
        thrown.direction = direction.normalized;
        // Builds a horizontal axis at right angles to the flight, so the hammer tumbles end over
        // end. Example: direction (0,0,1) gives Cross(up, forward) = (1,0,0). When thrown straight
        // up or down, the cross has sqrMagnitude of 0.001 or less, and Vector3.right is used
        // instead.
        Vector3 cross = Vector3.Cross(Vector3.up, thrown.direction);
        thrown.spinAxis = cross.sqrMagnitude > 0.001f ? cross.normalized : Vector3.right;

        // The hammer's own light.
        var lightObject = new GameObject("Glow");
        lightObject.transform.SetParent(body.transform, false);
        thrown.glow = lightObject.AddComponent<EffectLight>();
        thrown.glow.Color = GlowColor;
        thrown.glow.Range = 4f;
        thrown.glow.Intensity = 4f;
        thrown.glow.enabled = true;
    }

    private void Update()
    {
        try
        {
            float dt = Time.deltaTime;
            age += dt;

            Vector3 from = transform.position;
            Vector3 to;
            if (!returning)
            {
                // Example: at 26 m/s and 60 fps a step is about 0.43 m, so 25 m of reach takes
                // about 58 frames.
                float step = flight.Speed * dt;
                to = from + direction * step;
                travelled += step;
                if (Physics.Linecast(from, to, out var wall, LayerManager.MASK_WORLD))
                {
                    // Stops 0.2 m short of the wall along the flight, so the hammer does not sit
                    // inside it, and turns back from there.
                    to = wall.point - direction * 0.2f;
                    returning = true;
                }
                else if (travelled >= flight.Reach)
                {
                    // Reach is checked after the step, so the last outbound step can pass Reach by
                    // up to one step.
                    returning = true;
                }
            }
            else
            {
                // Chases the thrower as they move, rather than the spot it was thrown from.
                Vector3 target = (thrower != null && thrower.Alive
                    ? thrower.Position + Vector3.up * 1.3f : origin) - from;
                // Arrival means being within one step or 1 m, whichever is larger. At 32 m/s and
                // 60 fps a step is about 0.53 m, so the 1 m floor applies. The 6 s cap counts from
                // spawn, so the outbound flight is included.
                float step = flight.ReturnSpeed * dt;
                // Also despawns by age, so a hammer that never gets back must not live forever.
                if (target.magnitude <= Mathf.Max(step, 1f) || age > 6f)
                {
                    Destroy(gameObject);
                    return;
                }
                // Heads straight at the target's current position, recomputed every frame.
                to = from + target.normalized * step;
            }

            // A copy flown for another player has no owner and never strikes, so each hit is dealt
            // only by the thrower's game.
            if (owner != null) Strike(from, to);
            transform.position = to;
            // Spins the body in world space about its own position. OrientEndOverEnd centred the
            // model on that point, so the hammer tumbles about its middle.
            transform.Rotate(spinAxis, flight.Spin * dt, Space.World);
            // Flickers roughly between 3 and 7, since PerlinNoise gives values of about 0 to 1.
            glow.Intensity = 3f + Mathf.PerlinNoise(age * 20f, 0f) * 4f;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons thrown Mjolnir failed: {e.Message}");
            // On any failure the hammer is removed, so the same error does not repeat every frame.
            Destroy(gameObject);
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Strike(Vector3 from, Vector3 to)
    {
        // Update sets returning before it calls Strike, so the frame on which the outbound leg
        // ends already sweeps into hitBack.
        var struck = returning ? hitBack : hitOut;
        Vector3 segment = to - from;
        float length = segment.magnitude;
        if (length > 0.0001f)
        {
            // Sweeps a sphere of HitRadius along this frame's whole step, so fast flight cannot
            // skip enemies that lie between frames. The sweep is skipped when the step is 0.0001 m
            // or shorter, as with a zero frame time.
            var hits = Physics.SphereCastAll(from, MjolnirThrow.HitRadius.Value, segment / length, length,
                LayerManager.MASK_ENEMY_DAMAGABLE);
            foreach (var hit in hits)
            {
                var limb = hit.collider.GetComponent<Dam_EnemyDamageLimb>();
                var enemy = limb?.m_base?.Owner;
                if (limb == null || enemy == null || !enemy.Alive) continue;
                if (struck.Contains(enemy.Pointer)) continue;
                // Unity reports a zero point for colliders that already overlap the sphere where
                // the sweep starts; the limb's position is used in that case.
                Vector3 point = hit.point == Vector3.zero ? limb.transform.position : hit.point;
                // Finds the point on the step nearest the hit, clamped to the step. The world
                // linecast from there to the hit then skips enemies that are behind walls.
                float along = Mathf.Clamp(Vector3.Dot(point - from, segment / length), 0f, length);
                if (Physics.Linecast(from + segment / length * along, point, LayerManager.MASK_WORLD)) continue;
                // The enemy is recorded only after the wall test, so an enemy blocked on this
                // frame can still be hit later on the same leg.
                if (!struck.Add(enemy.Pointer)) continue;
                // Only the thrower's game reaches this.
                limb.BulletDamage(MjolnirThrow.HitDamage.Value, owner!, point, segment / length, -segment / length,
                    false, MjolnirThrow.HitStagger.Value, 1f, 1003u);
            }
            LockDamage.Line(from, segment / length, length, MjolnirThrow.HitDamage.Value, owner!);
        }

        // Pulses are timed by age and fire even when nothing was swept, at most one per
        // PulseSeconds. Example: at 0.12 s and 60 fps, that is about every seventh or eighth
        // frame.
        if (age < nextPulse) return;
        nextPulse = age + MjolnirThrow.PulseSeconds.Value;
        ChainLightning.Pulse(owner!, to, MjolnirThrow.PulseRange.Value, MjolnirThrow.PulseDamage.Value,
            MjolnirThrow.PulseJumps.Value, 1003u);
    }

    /// <summary>
    /// Rebuilds the held Mjolnir's visible mesh pieces under a new model node, then orients it.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void CopyModel(GameObject? source, Transform parent)
    {
        // A separate Model node takes the orientation and the centring offset, which leaves the
        // body's transform to Spawn's LookRotation and to the spin.
        var model = new GameObject("Model").transform;
        model.SetParent(parent, false);
        CopyParts(source, model);
        OrientEndOverEnd(model);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void CopyParts(GameObject? source, Transform parent)
    {
        int copied = 0;
        if (source != null)
        {
            var held = source.transform;
            // Includes inactive children, but skips parts that have no mesh or a disabled
            // renderer.
            foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                // Maps the part's local space into the held weapon's root space, so each copy sits
                // under the new node just as the part sat under the weapon. The mesh and materials
                // are shared, not duplicated.
                var matrix = held.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var node = new GameObject("Part");
                node.transform.SetParent(parent, false);
                node.transform.localPosition = matrix.GetColumn(3);
                node.transform.localRotation = matrix.rotation;
                node.transform.localScale = matrix.lossyScale;
                node.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                node.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                copied++;
            }
        }
        // Copies flown for other players pass no source, so they always build the fallback shapes
        // below.
        if (copied > 0) return;

        // Nothing readable to copy: a plain stand-in so the flying object is always visible.
        var haft = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Primitives come with colliders, which are removed so the visual model has no physics
        // body.
        UnityEngine.Object.Destroy(haft.GetComponent<Collider>());
        haft.transform.SetParent(parent, false);
        haft.transform.localScale = new Vector3(0.18f, 0.18f, 0.32f);
        var head = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        UnityEngine.Object.Destroy(head.GetComponent<Collider>());
        head.transform.SetParent(parent, false);
        head.transform.localPosition = new Vector3(0f, -0.25f, 0f);
        head.transform.localScale = new Vector3(0.05f, 0.2f, 0.05f);
    }

    /// <summary>
    /// Finds the longest visible bar, takes it to be the handle, and turns the model so the
    /// handle lies along its up axis and the longest bar among the rest that lies across it
    /// points forward; then centres the model on its node.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void OrientEndOverEnd(Transform model)
    {
        var parts = model.GetComponentsInChildren<MeshFilter>(true);
        MeshFilter? handleFilter = null;
        Vector3 axis = Vector3.zero;
        float longest = 0f;
        foreach (var part in parts)
        {
            if (part.sharedMesh == null) continue;
            // Example with the fallback shapes: the cylinder mesh is 2 tall and scaled by 0.2,
            // giving a 0.4 m up bar. That is longer than the cube's 0.32 m z bar, so the cylinder
            // becomes the handle, with its axis pointing up.
            var (partAxis, extent) = LongestAxis(model, part, null);
            if (extent > longest)
            {
                longest = extent;
                axis = partAxis;
                handleFilter = part;
            }
        }
        if (handleFilter == null) return;

        Vector3 across = Vector3.zero;
        float widest = 0f;
        foreach (var part in parts)
        {
            if (part.sharedMesh == null || part == handleFilter) continue;
            // Bars lying near the handle's direction are skipped. For the fallback cube that
            // leaves x at 0.18 and z at 0.32, so the head points forward and the final rotation is
            // the identity.
            var (partAxis, extent) = LongestAxis(model, part, axis);
            if (extent > widest)
            {
                widest = extent;
                across = partAxis;
            }
        }
        // When no other part qualifies, the handle's own longest bar across itself is used.
        if (widest <= 0f) across = LongestAxis(model, handleFilter, axis).Item1;

        // Made perpendicular to the handle, as LookRotation needs. If nothing is left, a cross
        // with right is used, and then forward.
        across = Vector3.ProjectOnPlane(across, axis);
        if (across.sqrMagnitude < 0.0001f)
        {
            across = Vector3.Cross(axis, Vector3.right);
            if (across.sqrMagnitude <= 0.0001f) across = Vector3.forward;
        }
        // LookRotation maps forward to across and up to the handle; its inverse turns the handle
        // onto the model's up and across onto its forward.
        model.localRotation = Quaternion.Inverse(Quaternion.LookRotation(across.normalized, axis.normalized));

        // Then to the origin: the centre of all the meshes' bounds.
        bool framed = false;
        var frame = new Bounds();
        foreach (var part in parts)
        {
            var mesh = part.sharedMesh;
            if (mesh == null) continue;
            var bounds = mesh.bounds;
            // Each bit of corner picks a sign on one axis. For example, corner 5 (binary 101) is
            // (+x, -y, +z).
            for (int corner = 0; corner < 8; corner++)
            {
                var point = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                // Measured in the body's space after the rotation is set, so the centre matches
                // the final pose.
                var through = model.parent.InverseTransformPoint(part.transform.TransformPoint(point));
                if (!framed) frame = new Bounds(through, Vector3.zero);
                else frame.Encapsulate(through);
                framed = true;
            }
        }
        // Shifts the model so its centre sits on the body's origin, which is the point the spin
        // turns about.
        if (framed) model.localPosition -= frame.center;
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons thrown Mjolnir oriented: handle {axis.normalized} ({longest:0.00} m), " +
            $"head {across.normalized} ({widest:0.00} m), {parts.Length} meshes.");
    }

    /// <summary>A part's longest bounding-box bar and its length in this model's own space,
    /// skipping bars nearly parallel to <paramref name="across"/> when one is given.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static (Vector3 axis, float extent) LongestAxis(Transform model, MeshFilter filter, Vector3? across)
    {
        // Uses the mesh's own bounding-box size, so each bar is a box edge along the part's local
        // axes, scaled and turned into model space.
        var size = filter.sharedMesh.bounds.size;
        Vector3[] bars = [Vector3.right * size.x, Vector3.up * size.y, Vector3.forward * size.z];
        (Vector3 axis, float extent) best = (Vector3.zero, 0f);
        foreach (var bar in bars)
        {
            var through = model.InverseTransformVector(filter.transform.TransformVector(bar));
            // A dot above 0.7 means the bar lies within about 46 degrees of across.
            if (across.HasValue && Mathf.Abs(Vector3.Dot(through.normalized, across.Value.normalized)) > 0.7f)
                continue;
            if (through.magnitude > best.extent) best = (through, through.magnitude);
        }
        // Returns a zero axis and a length of 0 when every bar is skipped or the mesh has no size.
        return best;
    }
}
