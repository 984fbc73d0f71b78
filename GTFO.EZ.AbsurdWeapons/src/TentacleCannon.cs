using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Enemies;
using Gear;
using GTFO.API;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The tentacle gun: each pellet sends out several of the Pack Mother's tentacles
/// from spots around the view. The nearest enemy in the cone pulls every one of
/// them; with none in reach, each tentacle reaches along its own random line
/// around the aim.
/// </summary>
internal static class TentacleCannon
{
    private static ConfigEntry<float> EngageConeDegrees = null!;
    private static ConfigEntry<float> GrabConeDegrees = null!;
    private static ConfigEntry<int> TentaclesPerShot = null!;
    private static ConfigEntry<float> IdleReach = null!;
    internal static ConfigEntry<float> StaggerMulti = null!;
    private static ConfigEntry<float> FallbackReach = null!;

    private static float reach;
    private static float nextReachLookup;

    private const string LashEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.TentacleLash";

    internal const int SpotCount = 12;

    /// <summary>
    /// How far a tentacle may reach — read from the level's strikers themselves.
    /// <see cref="FallbackReach"/> holds until one is found.
    /// </summary>
    internal static float Reach
    {
        get
        {
            // While the reach is unknown, the scene is searched at most once every 5 seconds. Once
            // a reach is found, it is kept and never looked up again.
            if (reach <= 0f && Time.time >= nextReachLookup)
            {
                LookUpReach();
            }

            return reach > 0f ? reach : FallbackReach.Value;
        }
    }

    private static void LookUpReach()
    {
        // Set before the search so that a search that throws or finds nothing also waits the full
        // 5 seconds.
        nextReachLookup = Time.time + 5f;
        try
        {
            var found = 0f;
            foreach (var striker in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<EAB_MovingEnemeyTentacle>()))
            {
                if (striker.TryCast<EAB_MovingEnemeyTentacle>() is { } agent)
                {
                    found = Mathf.Max(found, agent.m_absoluteMaxDistanceToHitTarget);
                }
            }

            // A level with no strikers, or strikers reporting zero, leaves the reach unset, so
            // FallbackReach stays in use.
            if (found <= 0f)
            {
                return;
            }

            reach = found;
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons: tentacle reach is {reach:0.##} m (the strikers' own).");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons couldn't read the strikers' tentacle reach: {e.Message}");
        }
    }
    internal static void Bind(ConfigFile config)
    {
        EngageConeDegrees = config.Bind("Tentacle Guns", "EngageConeDegrees", 20f,
            "The enemy nearest the crosshair within this cone (and in reach) draws every tentacle.");
        GrabConeDegrees = config.Bind("Tentacle Guns", "GrabConeDegrees", 25f,
            "With no enemy in reach, each tentacle reaches along its own random line within this many degrees of the aim.");
        TentaclesPerShot = config.Bind("Tentacle Guns", "TentaclesPerShot", 3,
            "Tentacles each round sends out (each needs a free one of the twelve spawn spots).");
        StaggerMulti = config.Bind("Tentacle Guns", "StaggerMulti", 12f,
            "Stagger multiplier per bite.");
        IdleReach = config.Bind("Tentacle Guns", "IdleReach", 4f,
            "Metres a tentacle wriggles out when its line meets nothing in reach.");
        FallbackReach = config.Bind("Tentacle Guns", "FallbackReach", 25f,
            "Reach used until a real striker's is found in the level.");
    }

    /// <summary>
    /// The twelve spots tentacles erupt from: an arc below the view, from -165° to
    /// -15°, alternating between two radii.
    /// </summary>
    private static readonly Vector3[] Spots = BuildSpots();
    /// <summary>
    /// Must stay the same length as Spots (SpotCount), since both are indexed together.
    /// </summary>
    private static readonly bool[] spotTaken = new bool[SpotCount];

    private readonly struct LashMessage
    {
        public LashMessage(Vector3 start, Vector3 end)
        { X = start.x; Y = start.y; Z = start.z; EndX = end.x; EndY = end.y; EndZ = end.z; }
        public readonly float X, Y, Z, EndX, EndY, EndZ;
    }

    internal static bool IsTentacleGun(uint id) => id == 1103u;

    /// <summary>How many more tentacles get logged as they are placed.</summary>
    internal static int DiagnosticShots = 8;

    private static Vector3[] BuildSpots()
    {
        var spots = new Vector3[SpotCount];
        for (var i = 0; i < SpotCount; i++)
        {
            // i / 11 runs from 0 to 1 across the twelve spots, a step of 150/11 ≈ 13.6°. For i =
            // 0: -165°, radius 0.8, giving x ≈ -0.77 and y ≈ -0.21.
            var theta = Mathf.Lerp(-165f, -15f, i / 11f) * Mathf.Deg2Rad;
            var radius = i % 2 == 0 ? 0.8f : 0.9f;
            spots[i] = new(Mathf.Cos(theta) * radius, Mathf.Sin(theta) * radius, 0.15f);
        }

        return spots;
    }

    /// <summary>Where an index's spot stands, relative to the eye and its view.</summary>
    internal static Vector3 SpotPosition(int index, Vector3 eye, Vector3 aim)
    {
        var right = Vector3.Cross(Vector3.up, aim);
        // An aim pointing straight up or down makes the cross product vanish. Any fixed axis
        // stands in so the basis still normalises.
        if (right.sqrMagnitude < 0.001f) { right = Vector3.right; }
        right.Normalize();
        var up = Vector3.Cross(aim, right);
        var spot = Spots[index];
        return eye + right * spot.x + up * spot.y + aim * spot.z;
    }

    /// <summary>A flight that came to nothing hands its spot back to the next one.</summary>
    internal static void FreeSpot(int index)
    {
        if (index >= 0 && index < Spots.Length)
        {
            spotTaken[index] = false;
        }
    }

    /// <summary>A spot of its own for the next local flight; <c>-1</c> once all twelve are out.</summary>
    private static int TakeSpot()
    {
        var free = new List<int>();
        for (var i = 0; i < Spots.Length; i++)
        {
            if (!spotTaken[i]) { free.Add(i); }
        }

        if (free.Count == 0)
        {
            return -1;
        }

        var index = free[UnityEngine.Random.Range(0, free.Count)];
        spotTaken[index] = true;
        return index;
    }

    /// <summary>Wires the lash the other machines replay on the owner's say-so.</summary>
    internal static void Init() => RemoteEvents.Register<LashMessage>(LashEvent, (_, message) =>
    {
        var end = new Vector3(message.EndX, message.EndY, message.EndZ);
        // The replay passes spot -1, so a remote lash never frees one of the local owner's spots.
        // It also has no target, owner or damage, so it is visual only.
        TentacleLash.Spawn(new Vector3(message.X, message.Y, message.Z), -1, end, Vector3.zero, null, null, 0f, 0f, 0u);
    });

    internal static void FirePellet(PlayerAgent owner, Vector3 eye, Vector3 pellet, float damage, uint gearCategoryId)
    {
        var aim = owner.FPSCamera != null ? owner.FPSCamera.Forward : pellet;
        var range = Reach;
        var locks = SeekerGuns.FindLocks(eye, aim, EngageConeDegrees.Value, range);
        // The first lock is the one every tentacle chases. With none, each tentacle picks its own
        // line.
        var target = locks.Count > 0 ? locks[0] : null;

        // Compares the underlying native pointers, not the wrapper objects, to decide whether this
        // machine fired the shot.
        var owns = PlayerManager.GetLocalPlayerAgent() is { } local && local.Pointer == owner.Pointer;
        // A TentaclesPerShot of zero or less still sends one tentacle.
        for (var i = 0; i < Mathf.Max(1, TentaclesPerShot.Value); i++)
        {
            // Only the local owner claims spots. Other machines pass -1 and pick any spot at
            // random, so the twelve-spot limit is enforced on the owner's side only.
            var spot = owns ? TakeSpot() : -1;
            // Once all twelve spots are out, the rest of this pellet's tentacles are dropped
            // rather than stacked on a busy spot.
            if (owns && spot < 0)
            {
                return;
            }

            var anchor = SpotPosition(spot >= 0 ? spot : UnityEngine.Random.Range(0, Spots.Length), eye, aim);
            // Spreads the tentacles around the target's aim point by up to 0.25 m. The same offset
            // is handed to the lash.
            var offset = UnityEngine.Random.insideUnitSphere * 0.25f;
            var end = target != null ? target.AimTarget.position + offset : SomethingToGrab(eye, Cone(aim, GrabConeDegrees.Value), range);

            // Logging stops after DiagnosticShots tentacles, so a held trigger doesn't flood the
            // log.
            if (DiagnosticShots > 0)
            {
                DiagnosticShots--;
                Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdWeapons Tentacle Cannon: spot {spot} at {anchor}, target {(target != null ? target.name : "none")}, damage {damage}.");
            }

            TentacleLash.Spawn(anchor, spot, end, offset, target, owner, damage, StaggerMulti.Value, gearCategoryId);
            // Only the start and end points travel over the network. Target, damage and stagger
            // stay with the owner.
            NetworkAPI.InvokeEvent(LashEvent, new LashMessage(anchor, end), SNetwork.SNet_ChannelType.GameNonCritical);
        }
    }

    /// <summary>Where a tentacle reaches with nothing to grab — the first surface along the line, or a short way out when it meets nothing.</summary>
    private static Vector3 SomethingToGrab(Vector3 eye, Vector3 line, float range)
    {
        return Physics.Raycast(eye, line, out var hit, range, LayerManager.MASK_BULLETWEAPON_RAY)
            ? hit.point
            : eye + line * Mathf.Min(range, IdleReach.Value);
    }

    /// <summary>
    /// <paramref name="forward"/> swung up to a random angle off in a random direction.
    /// </summary>
    private static Vector3 Cone(Vector3 forward, float degrees)
    {
        var right = Vector3.Cross(Vector3.up, forward);
        // Same guard as in SpotPosition, for near-vertical aim.
        if (right.sqrMagnitude < 0.001f) { right = Vector3.right; }
        right.Normalize();
        var up = Vector3.Cross(forward, right);

        // Each axis of the unit-circle point scales to at most the given degrees. With 25, the yaw
        // and pitch swings together stay within 25°.
        var offset = UnityEngine.Random.insideUnitCircle * degrees;
        var bent = Quaternion.AngleAxis(offset.x, up) * Quaternion.AngleAxis(offset.y, right) * forward;
        return bent.normalized;
    }

    /// <summary>
    /// Where the barrel is on the screen, seen from the eye, at <paramref name="behind"/>
    /// metres short of it — or the barrel itself when that can't be worked out.
    /// </summary>
    internal static Vector3 BarrelOnScreen(PlayerAgent owner, Transform muzzle, float behind)
    {
        // Pulled back along the muzzle by the given metres. This point is also the answer whenever
        // the cameras can't be used.
        var barrel = muzzle.position - muzzle.forward * behind;
        try
        {
            var cameras = owner?.FPSCamera;
            var weaponCamera = cameras?.m_itemCamera;
            var worldCamera = cameras?.GetComponent<Camera>();
            if (weaponCamera == null || worldCamera == null)
            {
                return barrel;
            }

            // Through the weapon's camera to its viewport, and back out through the
            // world camera.
            var projected = weaponCamera.WorldToViewportPoint(barrel);
            return worldCamera.ViewportToWorldPoint(projected);
        }
        catch (Exception)
        {
            return barrel;
        }
    }
}

/// <summary>
/// Drains the Tentacle Cannon's magazine while it is wielded and the fire button
/// is held. Owner only.
/// </summary>
internal sealed class TentacleAmmoDriver : MonoBehaviour
{
    public TentacleAmmoDriver(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        try
        {
            var owner = PlayerManager.GetLocalPlayerAgent();
            if (owner == null || !owner.Alive || FocusStateManager.CurrentState != eFocusState.FPS)
            {
                return;
            }

            if (StreamReadiness.Blocked(owner))
            {
                return;
            }

            // Only a wielded Tentacle Cannon with rounds left is drained. An empty clip stops the
            // drain.
            var weapon = owner.Inventory?.WieldedItem?.TryCast<BulletWeapon>();
            if (weapon == null
                || !TentacleCannon.IsTentacleGun(weapon.ArchetypeData?.persistentID ?? 0)
                || weapon.GetCurrentClip() <= 0)
            {
                return;
            }

            if (weapon.IsReloading || !StreamReadiness.IsSettled(owner))
            {
                return;
            }

            if (!InputMapper.GetButtonKeyMouse(InputAction.Fire, eFocusState.FPS))
            {
                return;
            }

            // Scaled by frame time, so the drain rate doesn't depend on frame rate.
            InfiniteAmmo.Drain(owner, Time.deltaTime, false);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons Tentacle Cannon ammo failed: {e.Message}");
        }
    }
}
