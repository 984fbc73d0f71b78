using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agents;
using AIGraph;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Enemies;
using GameData;
using GTFO.CrashTestDummies.Core;
using Player;
using SNetwork;
using UnityEngine;
using NumVector3 = System.Numerics.Vector3;

namespace GTFO.CrashTestDummies;

/// <summary>
///     Spawns the dummy population: gathers spawn spots from the course nodes around a point, filters and spaces
///     them, and spawns the chosen enemy type there through <see cref="Enemies.EnemyAllocator" />.
/// </summary>
internal static class EnemySpawner
{
    /// <summary>Random sample points gathered per room in range, on top of its fixed spawn sockets.</summary>
    private const int RandomPointsPerRoom = 15;

    /// <summary>Extra radius around the origin when gathering rooms - covers rooms whose centre lies beyond the max distance.</summary>
    private const float RoomReachMargin = 40f;

    /// <summary>The enemy type resolved last spawn, so the data-block + balancing lookups are not redone every cycle.</summary>
    private static EnemyDataBlock? _cachedTarget;

    /// <summary>The filter string <see cref="_cachedTarget" /> was resolved with.</summary>
    private static string? _cachedFilter;

    /// <summary>
    ///     Waits out the configured delay, then spawns the first batch around the local player.
    /// </summary>
    public static IEnumerator SpawnRoutine(PlayerAgent localAgent)
    {
        yield return new WaitForSeconds(Settings.SpawnDelaySeconds.Value);

        // The host owns enemies; clients spawn nothing.
        if (!SNet.IsMaster)
        {
            yield break;
        }

        if (localAgent == null || localAgent.CourseNode == null)
        {
            Plugin.Logger.LogWarning("CrashTestDummies: the local player has no course node yet - nothing spawned.");
            yield break;
        }

        // Spawn within MaxDistance, MinSpacing apart, only where no player can see.
        yield return SpawnAround(localAgent.transform.position, Settings.SkipFirstMeters.Value,
            Settings.MaxDistanceMeters.Value, Settings.MinSpacingMeters.Value, Settings.SpawnCount.Value,
            point => Visibility.IsHiddenFromAllPlayers(point, Settings.OutOfSightHalfAngleDegrees.Value));
    }

    /// <summary>
    ///     Spawns <paramref name="count" /> dummies around <paramref name="origin" />: the chosen enemy type, at fixed
    ///     spawn sockets and random points inside rooms, keeping every dummy at least
    ///     <paramref name="skipMeters" /> away (so none lands on top of the target) and at most
    ///     <paramref name="maxMeters" />, and <paramref name="minSpacing" /> apart. Host only - callers guard that.
    /// </summary>
    public static IEnumerator SpawnAround(Vector3 origin, float skipMeters, float maxMeters, float minSpacing,
        int count, System.Func<Vector3, bool>? isAllowed = null)
    {
        var target = GetTargetEnemy();
        if (target == null)
        {
            Plugin.Logger.LogError("CrashTestDummies: no eligible enemy data block found - nothing spawned.");
            yield break;
        }

        // Never exceed the population cap: count only what the room has below it.
        var room = Settings.MaxTotalEnemies.Value - EnemyCleanup.AliveCount;
        if (room <= 0)
        {
            Plugin.Logger.LogInfo($"CrashTestDummies: MaxTotalEnemies ({Settings.MaxTotalEnemies.Value}) already alive - nothing spawned.");
            yield break;
        }

        // Clamped to the headroom under the cap, e.g. SpawnCount 20 with cap 30 and 25 alive
        // spawns at most 5.
        count = System.Math.Min(count, room);

        // Hibernate spawns them asleep; Agressive is the game's own spelling of the awake mode.
        var mode = Settings.SpawnAsSleepers.Value ? AgentMode.Hibernate : AgentMode.Agressive;

        // The spot list may be empty (no course nodes or none in range); the picker then returns
        // nothing and only the warning below fires.
        var spots = GatherSpawnSpots(origin, maxMeters);
        if (isAllowed != null)
        {
            // Caller's filter (e.g. player visibility): drop the spots it rejects.
            spots = spots.Where(s => isAllowed(s.Position)).ToList();
        }
        // Shuffling before picking spreads dummies over rooms; without it the picker would fill
        // the nearest rooms' sockets first because sockets are added per room in node order.
        Shuffle(spots);

        // The picker works on positions only and returns indices, so it needs the filtered,
        // shuffled spots list kept in the same order for the lookup below.
        var picks = SpawnPicker.Pick(
            spots.Select(s => ToNumerics(s.Position)).ToList(),
            ToNumerics(origin),
            skipMeters,
            maxMeters,
            minSpacing,
            count);

        if (picks.Count < count)
        {
            Plugin.Logger.LogWarning(
                $"CrashTestDummies: only {picks.Count} of {count} spots fit the distance and spacing rules.");
        }

        Plugin.Logger.LogInfo($"CrashTestDummies: spawning {picks.Count}x '{target.name}' ({mode}).");

        for (var i = 0; i < picks.Count; i++)
        {
            // picks[i] indexes the filtered, shuffled list, not the raw gathered one.
            var (node, position, rotation) = spots[picks[i]];

            // groupID -1 = no wave group.
            EnemyCleanup.Track(EnemyAllocator.Current.SpawnEnemy(
                target.persistentID, node, mode, position, rotation, null, -1));

            // A handful per frame keeps the hitch small.
            if (i % 5 == 4)
            {
                // Yields after every fifth spawn (i = 4, 9, 14...), so 12 dummies take three
                // frames.
                yield return null;
            }
        }

        // The alive count here includes the dummies just spawned, so it is at most the cap.
        Plugin.Logger.LogInfo(
            $"CrashTestDummies: done spawning ({EnemyCleanup.AliveCount}/{Settings.MaxTotalEnemies.Value} of the population cap alive).");
    }

    /// <summary>
    ///     Every spawn opportunity in range: fixed-socket positions first, then random points inside each room.
    /// </summary>
    private static List<SpawnSpot> GatherSpawnSpots(Vector3 origin, float maxMeters)
    {
        var spots = new List<SpawnSpot>();
        var allNodes = AIG_CourseNode.s_allNodes;
        if (allNodes == null)
        {
            return spots;
        }

        // Rooms whose whole extent is beyond the configured distance cannot contain a valid spot.
        var gatherRadius = maxMeters + RoomReachMargin;

        for (var i = 0; i < allNodes.Count; i++)
        {
            var node = allNodes[i];
            // Nodes are skipped by centre distance only; exact distance to each spot is checked
            // later by the picker.
            if (node == null || Vector3.Distance(node.Position, origin) > gatherRadius)
            {
                continue;
            }

            var sockets = node.m_area?.m_enemySpawnPoints;
            if (sockets != null)
            {
                for (var j = 0; j < sockets.Count; j++)
                {
                    var socket = sockets[j];
                    if (socket != null)
                    {
                        spots.Add(new SpawnSpot(node, socket.position, socket.rotation));
                    }
                }
            }

            // Random points are added even for rooms with sockets, so every room in range offers
            // at least 15 candidates.
            for (var s = 0; s < RandomPointsPerRoom; s++)
            {
                // Random spots face a random yaw; socket spots keep the socket's own rotation.
                spots.Add(new SpawnSpot(node, node.GetRandomPositionInside(),
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)));
            }
        }

        return spots;
    }

    /// <summary>Fisher-Yates shuffle, so the picks spread across rooms and spot types.</summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (var i = list.Count - 1; i > 0; i--)
        {
            // The upper bound is exclusive for integers, so i + 1 lets an element stay in place,
            // as Fisher-Yates requires.
            var j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>Unity's <c>Vector3</c> to the Core library's engine-free vector type. The component layout is identical.</summary>
    private static NumVector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    ///     Resolves the name filter to an enemy data block, caching per filter. Logs a warning when the filter
    ///     matched nothing and the weakest enemy by max health is used instead.
    /// </summary>
    private static EnemyDataBlock? GetTargetEnemy()
    {
        var filter = Settings.EnemyNameFilter.Value;
        // The cache is keyed on the filter text, so changing the setting mid-run triggers a fresh
        // lookup; a null result is never cached as a hit and is recomputed each call.
        if (_cachedTarget != null && _cachedFilter == filter)
        {
            return _cachedTarget;
        }

        var blocks = GameDataBlockBase<EnemyDataBlock>.GetAllBlocks();
        if (blocks == null || blocks.Length == 0)
        {
            return null;
        }

        var byId = new Dictionary<uint, EnemyDataBlock>();
        var candidates = new List<EnemyCandidate>();
        foreach (var block in blocks)
        {
            if (block == null)
            {
                continue;
            }

            // Missing balancing data turns into max health 0, which makes that enemy the weakest
            // for the fallback.
            var balancing = GameDataBlockBase<EnemyBalancingDataBlock>.GetBlock(block.BalancingDataId);

            // A later block with the same id overwrites the earlier one, so the lookup below
            // returns the last one seen.
            byId[block.persistentID] = block;

            // The prefab flag lets the selector reject types that cannot actually be instantiated.
            candidates.Add(new EnemyCandidate(
                block.persistentID,
                block.name,
                block.internalEnabled,
                EnemyPrefabManager.GetEnemyPrefab(block.persistentID) != null,
                balancing?.Health.HealthMax ?? 0f));
        }

        var selection = DummySelector.Select(candidates, filter);

        if (selection.FilterUnmatched)
        {
            Plugin.Logger.LogWarning(
                $"CrashTestDummies: no enemy matched filter '{filter}', falling back to the weakest enemy by max health.");
        }

        var chosen = selection.Chosen;
        if (chosen != null)
        {
            Plugin.Logger.LogInfo(
                $"CrashTestDummies: dummy type is '{chosen.Name}' (id {chosen.Id}, max health {chosen.HealthMax}).");
        }

        // byId always holds chosen.Id because every candidate was added to both collections
        // together.
        _cachedTarget = chosen != null ? byId[chosen.Id] : null;
        _cachedFilter = filter;
        return _cachedTarget;
    }

    /// <summary>A fixed spawn socket or a random point inside a room, with the room it belongs to.</summary>
    private readonly record struct SpawnSpot(AIG_CourseNode Node, Vector3 Position, Quaternion Rotation);
}
