/*
 * Draws lock reticles for the local player's Hive gun. Each frame, Update checks that the player
 * is alive, in first-person focus and wielding a gun that SeekerKind classes as Hive. If any check
 * fails, every reticle is torn down. Enemies from SeekerGuns.FindLocks, up to the kind's lock cap,
 * get a Track keyed by pointer that gathers time toward its needed pips. Tracks not swept this
 * frame, or whose enemy is dead, are dropped, and the rest are redrawn around their enemy's aim
 * target.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Enemies;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// The Hive Guns' lock reticles.
///
/// An enemy needs one pip for every so much health it has, with one as the floor
/// and a configured roof. Pips build while the enemy stays in the sweep near the
/// crosshair; an enemy that leaves the sweep or dies loses its reticle.
/// </summary>
sealed class HiveLocks : MonoBehaviour
{
    /// <summary>Seconds each pip takes to build.</summary>
    internal static ConfigEntry<float> PipSeconds = null!;
    /// <summary>
    /// Read only in NewTrack, so changes reach only enemies acquired afterwards, while PipSeconds
    /// is read every frame.
    /// </summary>
    internal static ConfigEntry<float> HealthPerPip = null!;
    internal static ConfigEntry<int> MaxPips = null!;

    /// <summary>
    /// Acquiring while pips build, Locked once progress reaches the needed pips.
    /// </summary>
    private static readonly Color Acquiring = new(1f, 0.6f, 0.15f, 0.9f);
    private static readonly Color Locked = new(1f, 0.1f, 0.1f, 1f);

    /// <summary>
    /// Must run before the first Update, since the entries start null and Update dereferences them.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        PipSeconds = config.Bind("Hive Guns", "LockPipSeconds", 0.25f,
            "Seconds each lock pip takes to build while the enemy stays near the crosshair.");
        HealthPerPip = config.Bind("Hive Guns", "LockHealthPerPip", 40f,
            "An enemy needs one lock pip per this much health (at least one).");
        MaxPips = config.Bind("Hive Guns", "LockMaxPips", 3,
            "The most pips any enemy needs, however tough (Titanfall's pilots took three).");
    }

    /// <summary>
    /// Pointer constructor needed for a MonoBehaviour created through the IL2CPP runtime.
    /// </summary>
    public HiveLocks(IntPtr ptr) : base(ptr) { }

    /// <summary>One locking reticle per enemy, visible to the shooter.</summary>
    private sealed class Track
    {
        public EnemyAgent Enemy = null!;
        /// <summary>
        /// Seconds gathered, capped at Needed times PipSeconds; Needed ranges from 1 to MaxPips.
        /// </summary>
        public float Progress;
        public int Needed;
        /// <summary>
        /// Parent of every ring, so destroying it removes the whole reticle.
        /// </summary>
        public GameObject Marker = null!;
        public LineRenderer[] Rings = Array.Empty<LineRenderer>();
    }

    // Locks are kept per enemy, keyed by the enemy's IL2CPP pointer.
    private static readonly Dictionary<IntPtr, Track> tracks = new();
    /// <summary>
    /// Created once on first need and shared by every ring.
    /// </summary>
    private static Material? material;

    private void Update()
    {
        try
        {
            var local = PlayerManager.GetLocalPlayerAgent();
            var weapon = local?.Inventory?.WieldedItem?.TryCast<Gear.BulletWeapon>();
            var weaponId = weapon?.ArchetypeData?.persistentID ?? 0u;
            var cam = local?.FPSCamera;

            if (local == null || !local.Alive || cam == null
                || SeekerKind.ForGun(weaponId) != SeekerKind.Hive
                || FocusStateManager.CurrentState != eFocusState.FPS)
            {
                ClearAll();
                return;
            }

            var kind = SeekerKind.Hive;

            // Sweep for acquisition: enemies near the aim point, up to the gun's cap.
            // A new enemy starts accumulating immediately.
            var inSweep = SeekerGuns.FindLocks(cam.Position, cam.Forward, kind.LockConeDegrees, kind.LockRange);
            var sweptKeys = new HashSet<IntPtr>();
            // Only the first entries of the sweep are taken, so FindLocks' order decides which
            // enemies lock; Max(1, ...) keeps one even with a zero or negative cap.
            for (var i = 0; i < inSweep.Count && i < Math.Max(1, kind.MaxLocks); i++)
            {
                var enemy = inSweep[i];
                var key = enemy.Pointer;
                sweptKeys.Add(key);

                if (!tracks.TryGetValue(key, out var track))
                    tracks[key] = track = NewTrack(enemy);
                // With PipSeconds 0.25 and Needed 3, progress stops at 0.75 seconds.
                track.Progress = Mathf.Min(track.Progress + Time.deltaTime, track.Needed * PipSeconds.Value);
            }

            // Discard the enemies that left the sweep or are gone.
            var stale = false;
            // Detecting and removing are separate passes because a Dictionary cannot be changed
            // while it is enumerated.
            foreach (var (key, track) in tracks)
            {
                if (!sweptKeys.Contains(key) || track.Enemy == null || !track.Enemy.Alive)
                {
                    stale = true;
                }
            }
            if (stale)
            {
                var gone = new List<IntPtr>();
                foreach (var (key, track) in tracks)
                    if (!sweptKeys.Contains(key) || track.Enemy == null || !track.Enemy.Alive)
                        gone.Add(key);
                foreach (var key in gone) Drop(key);
            }

            // The camera's right and up axes lay each ring's corners out facing the viewer.
            var right = cam.transform.right;
            var up = cam.transform.up;
            foreach (var track in tracks.Values)
                Draw(track, right, up);
        }
        catch (Exception ex)
        {
            // Clearing on failure keeps markers from lingering after an error.
            Plugin.Logger.LogError($"GTFO.EZ.AbsurdWeapons hive locks failed: {ex.Message}");
            ClearAll();
        }
    }

    /// <summary>
    /// The small epsilon lets a capped sum that rounds just short still count as locked.
    /// </summary>
    private static bool IsLocked(Track track) =>
        track.Progress >= track.Needed * PipSeconds.Value - 0.0001f;

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static Track NewTrack(EnemyAgent enemy)
    {
        // Used when the enemy has no Damage or reading it throws.
        var healthMax = 20f;
        try
        {
            if (enemy.Damage != null)
                healthMax = enemy.Damage.HealthMax;
        }
        catch (Exception) { /* keep the floor */ }

        // HealthMax 100 with 40 per pip gives ceil(2.5) = 3, then clamped to 1..MaxPips; Max(1f,
        // ...) stops a zero divisor.
        var needed = Mathf.Clamp(
            Mathf.CeilToInt(healthMax / Mathf.Max(1f, HealthPerPip.Value)),
            1, Math.Max(1, MaxPips.Value));

        var marker = new GameObject("GTFO.EZ.AbsurdWeapons Hive Lock");
        var rings = new LineRenderer[needed];
        for (var i = 0; i < needed; i++)
        {
            // One ring per pip, each drawn wider than the last.
            var ring = new GameObject($"Pip {i + 1}");
            ring.transform.SetParent(marker.transform, false);
            var line = ring.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            // Four corners looped into a diamond.
            line.positionCount = 4;
            line.numCornerVertices = 1;
            if (material == null)
            {
                material = new Material(Shader.Find("Sprites/Default"));
            }
            line.material = material;
            rings[i] = line;
        }

        return new Track { Enemy = enemy, Needed = needed, Marker = marker, Rings = rings };
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static void Draw(Track track, Vector3 right, Vector3 up)
    {
        var target = track.Enemy.AimTarget.position;
        // Floored at 0.01 so the divisions below never use zero.
        var pipTime = Mathf.Max(0.01f, PipSeconds.Value);
        // Completed pips; the epsilon makes 0.5 / 0.25 count 2 even if it rounds to 1.9999.
        var full = Mathf.Min(track.Needed, Mathf.FloorToInt(track.Progress / pipTime + 0.0001f));
        var locked = IsLocked(track);
        // Progress 0.6 with pipTime 0.25 gives two full pips and the third at 0.4.
        var pipFraction = (track.Progress % pipTime) / pipTime;

        for (var i = 0; i < track.Rings.Length; i++)
        {
            var ring = track.Rings[i];
            var amount = i < full ? 1f : i == full ? pipFraction : 0f;
            // Rings below 2% are hidden while acquiring, but once locked every ring shows at full
            // size.
            ring.enabled = amount > 0.02f || locked;
            if (!ring.enabled)
                continue;

            // Ring i's base radius is 0.32 + 0.12i metres, grown from 40% to 100% as its pip
            // fills; ring 1 half full gives 0.44 × 0.7 = 0.308.
            var radius = (0.32f + 0.12f * i) * Mathf.Lerp(0.4f, 1f, locked ? 1f : amount);
            ring.SetPosition(0, target + up * radius);
            ring.SetPosition(1, target + right * radius);
            ring.SetPosition(2, target - up * radius);
            ring.SetPosition(3, target - right * radius);

            ring.startColor = ring.endColor = locked ? Locked : Acquiring;
            ring.startWidth = ring.endWidth = locked ? 0.035f : 0.02f;
        }
    }

    private static void Drop(IntPtr key)
    {
        // The key is removed even when the marker is already gone.
        if (tracks.TryGetValue(key, out var track) && track.Marker != null)
            Destroy(track.Marker);
        tracks.Remove(key);
    }

    private static void ClearAll()
    {
        if (tracks.Count == 0) return;
        // Keys are copied first because Drop removes entries from the dictionary.
        foreach (var key in new List<IntPtr>(tracks.Keys)) Drop(key);
    }

}
