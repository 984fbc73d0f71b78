using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agents;
using AIGraph;
using Enemies;
using GameData;
using GTFO.CrashTestDummies.Core;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.CrashTestDummies;

internal static class EnemySpawner
{
    // Random fallback candidates per course node, on top of its authored spawn points.
    private const int RandomPointsPerRoom = 15;

    // A node's centre can lie further from origin than the spawn points inside it; nodes within
    // this much slack of the max distance are still searched.
    private const float RoomReachMargin = 40f;

    // Cached selection - re-matching on every spawn would rescan the whole data block list.
    private static EnemyDataBlock _cachedTarget;
    private static string _cachedFilter;

    public static IEnumerator SpawnRoutine(PlayerAgent localAgent)
    {
        yield return new WaitForSeconds(Settings.SpawnDelaySeconds.Value);

        if (!SNet.IsMaster)
        {
            // Clients receive the replicated enemies from the host.
            yield break;
        }

        if (localAgent == null || localAgent.CourseNode == null)
        {
            Plugin.Logger.LogWarning("CrashTestDummies: the local player has no course node yet - nothing spawned.");
            yield break;
        }

        yield return SpawnAround(localAgent.transform.position,
            Settings.SkipFirstMeters.Value, Settings.MaxDistanceMeters.Value,
            Settings.MinSpacingMeters.Value, Settings.SpawnCount.Value);
    }

    /// <summary>
    /// Spawns up to count dummies at spots between skipMeters and maxMeters from origin that no
    /// player can see, each at least minSpacing from the others, together capped at MaxTotalEnemies.
    /// </summary>
    public static IEnumerator SpawnAround(Vector3 origin, float skipMeters, float maxMeters,
        float minSpacing, int count)
    {
        var target = GetTargetEnemy();
        if (target == null)
        {
            Plugin.Logger.LogError("CrashTestDummies: no eligible enemy data block found - nothing spawned.");
            yield break;
        }

        // Mid-level spawns ignore the game's own population limit, so this cap is the safety net.
        int room = Settings.MaxTotalEnemies.Value - EnemyCleanup.AliveCount;
        if (room <= 0)
        {
            Plugin.Logger.LogInfo($"CrashTestDummies: MaxTotalEnemies ({Settings.MaxTotalEnemies.Value}) already alive - nothing spawned.");
            yield break;
        }

        // For example, a cap of 30 with 25 alive and a count of 10 gives want = 5.
        int want = System.Math.Min(count, room);

        var mode = Settings.SpawnAsSleepers.Value ? AgentMode.Hibernate : AgentMode.Agressive;

        // A negative skip would square to a positive radius, so any skip of zero or less means no
        // inner bound. For example, skip 10 and max 50 keep spots whose squared distance is
        // between 100 and 2500.
        float minSqr = skipMeters > 0 ? skipMeters * skipMeters : 0f;
        float maxSqr = maxMeters * maxMeters;
        float halfAngle = Settings.OutOfSightHalfAngleDegrees.Value;

        var candidates = GatherSpawnSpots(origin, maxMeters);
        var spots = candidates.Where(s =>
        {
            float distSqr = (s.Position - origin).sqrMagnitude;
            return distSqr >= minSqr && distSqr <= maxSqr
                && Visibility.IsHiddenFromAllPlayers(s.Position, halfAngle);
        }).ToList();
        // Candidates arrive node by node with authored points ahead of random ones, and shuffling
        // stops that order from deciding which spots come first.
        Shuffle(spots);
        var picks = SpawnPicker.Pick(
            spots.ConvertAll(s => ToNumerics(s.Position)),
            ToNumerics(origin), skipMeters, maxMeters, minSpacing, want);

        if (picks.Count < want)
        {
            // Not an error - a level's walkable space simply can't hold this many spots that
            // satisfy the distance and spacing rules.
            Plugin.Logger.LogWarning(
                $"CrashTestDummies: only {picks.Count} of {want} spots fit the distance and spacing rules.");
        }

        Plugin.Logger.LogInfo($"CrashTestDummies: spawning {picks.Count}x '{target.name}' ({mode}).");

        // Yields after the 5th, 10th, 15th and later spawns.
        for (int i = 0; i < picks.Count; i++)
        {
            // Re-checked on every pass because the loop yields every five spawns, and another
            // SpawnAround, such as a door ambush, can add dummies in between.
            if (EnemyCleanup.AliveCount >= Settings.MaxTotalEnemies.Value)
            {
                Plugin.Logger.LogInfo($"CrashTestDummies: MaxTotalEnemies ({Settings.MaxTotalEnemies.Value}) reached mid-spawn - stopping early.");
                break;
            }
            // picks holds indices into the list handed to Pick, which ConvertAll built from spots
            // in the same order, so spots must not be reordered or filtered between those two
            // steps.
            var spot = spots[picks[i]];
            var agent = EnemyAllocator.Current.SpawnEnemy(
                target.persistentID, spot.Node, mode, spot.Position, spot.Rotation, null, -1);
            EnemyCleanup.Track(agent);

            // Spread the spawns over several frames.
            if (i % 5 == 4) yield return null;
        }

        Plugin.Logger.LogInfo($"CrashTestDummies: done spawning ({EnemyCleanup.AliveCount}/{Settings.MaxTotalEnemies.Value} of the population cap alive).");
    }

    private readonly record struct SpawnSpot(AIG_CourseNode Node, Vector3 Position, Quaternion Rotation);

    /// <summary>Every authored enemy spawn point of every course node within reach of origin,
    /// plus a few random points inside each of those nodes.</summary>
    private static List<SpawnSpot> GatherSpawnSpots(Vector3 origin, float maxMeters)
    {
        var spots = new List<SpawnSpot>();
        var nodes = AIG_CourseNode.s_allNodes;
        if (nodes == null) return spots;

        // For example, a max distance of 50 searches nodes whose centres are within 90 of origin.
        float reach = maxMeters + RoomReachMargin;

        for (int n = 0; n < nodes.Count; n++)
        {
            var node = nodes[n];
            if (node == null || Vector3.Distance(node.Position, origin) > reach) continue;

            var points = node.m_area?.m_enemySpawnPoints;
            if (points != null)
            {
                for (int p = 0; p < points.Count; p++)
                {
                    var t = points[p];
                    if (t != null) spots.Add(new SpawnSpot(node, t.position, t.rotation));
                }
            }

            // Added even when a node has no authored spawn points, so every node in reach offers
            // spots.
            for (int i = 0; i < RandomPointsPerRoom; i++)
            {
                spots.Add(new SpawnSpot(node, node.GetRandomPositionInside(),
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)));
            }
        }

        return spots;
    }

    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // Random.Range excludes its int maximum, so i + 1 lets an element stay where it is.
            int j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);

    private static EnemyDataBlock GetTargetEnemy()
    {
        string filter = Settings.EnemyNameFilter.Value;
        // A null result is never reused from the cache, so a failed lookup rescans the data blocks
        // on every spawn.
        if (_cachedTarget != null && _cachedFilter == filter) return _cachedTarget;

        var blocks = EnemyDataBlock.GetAllBlocks();
        if (blocks == null || blocks.Length == 0) return null;

        var byId = new Dictionary<uint, EnemyDataBlock>();
        var candidates = new List<EnemyCandidate>();
        foreach (var block in blocks)
        {
            if (block == null) continue;
            var balancing = EnemyBalancingDataBlock.GetBlock(block.BalancingDataId);
            byId[block.persistentID] = block;
            candidates.Add(new EnemyCandidate(
                block.persistentID, block.name, block.internalEnabled,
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
            Plugin.Logger.LogInfo($"CrashTestDummies: dummy type is '{chosen.Name}' (id {chosen.Id}, max health {chosen.HealthMax}).");
        }

        // Every candidate's id was put into byId, so this lookup finds an entry. With duplicate
        // ids, the last block read wins.
        _cachedTarget = chosen != null ? byId[chosen.Id] : null;
        _cachedFilter = filter;
        return _cachedTarget;
    }
}

/// <summary>
/// Spawns an ambush on the far side of an alarm-locked security door when it opens.
/// </summary>
internal static class DoorAmbush
{
    /// <summary>
    /// Keyed by Unity instance id. The set is cleared per expedition so ids from an earlier level
    /// can't match.
    /// </summary>
    private static readonly HashSet<int> AlarmLocked = new();

    public static void ResetForNewExpedition() => AlarmLocked.Clear();

    public static void OnSecurityDoorStatusChanged(LG_SecurityDoor door, eDoorStatus status)
    {
        if (door == null || !Settings.AmbushOnAlarmDoors.Value || !SNet.IsMaster) return;
        int id = door.GetInstanceID();

        if (status == eDoorStatus.Closed_LockedWithChainedPuzzle_Alarm)
        {
            AlarmLocked.Add(id);
            return;
        }

        // Remove returns false for doors never seen alarm-locked, so each alarm lock triggers at
        // most one ambush, and reopening the same door does nothing.
        if (status != eDoorStatus.Open || !AlarmLocked.Remove(id)) return;

        var farSide = FindFarSideNode(door);
        if (farSide == null)
        {
            Plugin.Logger.LogWarning("CrashTestDummies: alarm door opened but no far-side node was found - nothing spawned.");
            return;
        }
        Plugin.Logger.LogInfo($"CrashTestDummies: alarm door opened - ambushing the far side near {farSide.Position}.");
        LevelRoutines.Start(EnemySpawner.SpawnAround(farSide.Position,
            Settings.AmbushSkipFirstMeters.Value, Settings.AmbushMaxDistanceMeters.Value,
            Settings.MinSpacingMeters.Value, Settings.AmbushCount.Value));
    }

    // The area behind the door: the side whose zone is entered through this gate, otherwise the
    // gate's linked-to area.
    private static AIG_CourseNode FindFarSideNode(LG_SecurityDoor door)
    {
        var gate = door.Gate;
        if (gate == null) return null;

        var to = gate.m_linksTo;
        var from = gate.m_linksFrom;
        // from is used only when its zone is entered through this gate and to's is not; when both
        // or neither are, to is used.
        var area = IsEnteredThrough(from, gate) && !IsEnteredThrough(to, gate) ? from : to;
        return area?.m_courseNode;
    }

    // Compared by native pointer: two wrappers of the same object are not reference-equal.
    private static bool IsEnteredThrough(LG_Area area, LG_Gate gate)
    {
        var source = area?.m_zone?.m_sourceGate;
        return source != null && source.Pointer == gate.Pointer;
    }
}

/// <summary>
/// Tracks the spawned dummies for the population cap and, on the host, recycles old ones that
/// are not hunting, undamaged and hidden from every player.
/// </summary>
internal static class EnemyCleanup
{
    // Lower bound on the interval between checks.
    private const float MinIntervalSeconds = 1f;

    private readonly record struct TrackedEnemy(EnemyAgent Agent, float SpawnTime);

    private static readonly List<TrackedEnemy> Tracked = new();

    public static void Track(Enemies.EnemyAgent agent)
    {
        if (agent == null) return;
        Tracked.Add(new TrackedEnemy(agent, Time.time));
    }

    public static int AliveCount
    {
        get
        {
            // Reading this property prunes dead entries from Tracked, so it must not be read
            // inside a loop that walks Tracked by index.
            Tracked.RemoveAll(t => t.Agent == null || !t.Agent.Alive);
            return Tracked.Count;
        }
    }

    public static void ResetForNewExpedition() => Tracked.Clear();

    // Not hunting and never damaged.
    private static bool IsUntouched(EnemyAgent agent)
    {
        if (agent.AI != null && agent.AI.Mode == AgentMode.Agressive)
        {
            return false;
        }
        var dam = agent.Damage;
        // The 0.01 slack absorbs float rounding. With HealthMax 20, a health of 19.995 still
        // counts as undamaged.
        return dam == null || dam.Health >= dam.HealthMax - 0.01f;
    }

    public static IEnumerator Routine(int run)
    {
        while (true)
        {
            // A configured interval of 0 or less still waits one second between checks.
            yield return new WaitForSeconds(System.Math.Max(MinIntervalSeconds, Settings.CleanupCheckIntervalSeconds.Value));
            // Checked after the wait, so a routine from an earlier level ends on its next tick.
            if (!LevelRoutines.IsCurrent(run)) yield break;
            // continue, not break, so turning cleanup back on or becoming host later resumes the
            // checks.
            if (!Settings.CleanupEnabled.Value) continue;
            if (!SNet.IsMaster) continue;

            float now = Time.time;
            int recycled = 0;
            // Walking backwards keeps RemoveAt from skipping the entry that shifts into slot i.
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                var t = Tracked[i];

                if (t.Agent == null || !t.Agent.Alive) { Tracked.RemoveAt(i); continue; }

                // Age is measured from Time.time at Track, so only dummies older than
                // CleanupAfterSeconds are considered.
                if (now - t.SpawnTime < Settings.CleanupAfterSeconds.Value) continue;

                if (IsUntouched(t.Agent)
                    && Visibility.IsHiddenFromAllPlayers(
                        t.Agent.transform.position, Settings.OutOfSightHalfAngleDegrees.Value))
                {
                    t.Agent.m_replicator?.Despawn();
                    Tracked.RemoveAt(i);
                    recycled++;
                }
            }

            if (recycled > 0)
            {
                Plugin.Logger.LogInfo($"CrashTestDummies: recycled {recycled} forgotten dummies ({AliveCount} still alive).");
            }
        }
    }

}
