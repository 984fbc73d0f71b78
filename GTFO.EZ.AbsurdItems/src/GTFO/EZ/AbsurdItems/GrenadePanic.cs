using System.Collections.Generic;
using Agents;
using Enemies;
using HarmonyLib;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace GTFO.EZ.AbsurdItems;

// A Plasma Grenade can make the enemies near it panic (host only). Each panic draws once, by chance
// (Grenades.PlasmaPanicTowardEnemiesChance), whether the enemy runs into the other enemies nearby or away from the
// nearest player, and it is steered there every RepathSeconds until it dies, its time runs out or the grenade that
// caused it ends (End). While an enemy panics, whatever would hand it a target is turned away.
[HarmonyPatch]
internal static class GrenadePanic
{
    // time between two steers of the same panicking enemy
    private const float RepathSeconds = 0.5f;
    /// <summary>
    /// The flee target is this far from the enemy along the chosen heading, before it is snapped
    /// onto the navmesh within 4 m.
    /// </summary>
    private const float FleeDistance = 12f; // in metres

    // how far "nearest other enemy" looks
    private const float FindOthersRadius = 30f;

    // Harmony id of the sibling weapons plugin: its target patches run before these
    private const string AbsurdWeaponsGuid = "WelraDor.GTFO.EZ.AbsurdWeapons";

    // agent pointer -> its panic
    private static readonly Dictionary<nint, Panic> panicking = new();

    // any panic at all
    internal static bool Any => panicking.Count > 0;

    // Host only: what a panicking enemy does is the host's call.
    internal static void Begin(EnemyAgent enemy, uint grenade, float maxSeconds)
    {
        try
        {
            // PlasmaPanicEnabled is read from this machine's config, but only the master gets past
            // this line.
            if (!SNet.IsMaster || !Grenades.PlasmaPanicEnabled.Value || enemy == null || !enemy.Alive)
            {
                return;
            }

            EnemyAI ai = enemy.AI;
            // A hibernating enemy is left asleep, not panicked.
            if (ai == null || ai.Mode == AgentMode.Hibernate)
            {
                return;
            }

            // One draw per Begin. With a chance of 0.3, about three panics in ten run toward the
            // other enemies.
            bool towardEnemies = UnityEngine.Random.value < Grenades.PlasmaPanicTowardEnemiesChance.Value;
            // Keyed by agent pointer, so an enemy panics at most once at a time. A second grenade
            // replaces its panic with a new draw, a new grenade and a new Until.
            panicking[enemy.Pointer] = new Panic
            {
                Enemy = enemy,
                Grenade = grenade,
                Until = Time.time + maxSeconds,
                TowardEnemies = towardEnemies
            };
            Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdItems: a stuck Plasma Grenade panics {enemy.EnemyData?.name ?? "an enemy"} ({(towardEnemies ? "into the other enemies" : "away from the players")}).");
            // Steered at once rather than waiting for the next Tick.
            Steer(panicking[enemy.Pointer]);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't panic an enemy: {ex.Message}");
        }
    }

    // The grenade is gone, and none of its panics survive it.
    internal static void End(uint grenade)
    {
        // Keys are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        if (panicking.Count == 0)
        {
            return;
        }

        var done = new List<nint>();
        foreach (KeyValuePair<nint, Panic> kvp in panicking)
        {
            if (kvp.Value.Grenade == grenade)
            {
                done.Add(kvp.Key);
            }
        }

        foreach (nint key in done)
        {
            panicking.Remove(key);
        }
    }

    // new level: every panic is over
    internal static void Clear() => panicking.Clear();

    /// <summary>
    /// The Count test comes first so that nothing touches the agent while no enemy panics.
    /// </summary>
    internal static bool IsPanicking(EnemyAgent enemy) =>
        panicking.Count > 0 && enemy != null && panicking.ContainsKey(enemy.Pointer);

    private static bool IsPanicking(EnemyAI? ai)
    {
        if (panicking.Count == 0 || ai == null)
        {
            return false;
        }

        try
        {
            return IsPanicking(ai.m_enemyAgent);
        }
        catch (Exception)
        {
            // an AI whose pointer is gone: it can't be panicking
            return false;
        }
    }

    // host only: drops ended panics and steers the others again every RepathSeconds
    internal static void Tick()
    {
        if (panicking.Count == 0)
        {
            return;
        }

        // A machine that isn't master drops every panic, including ones it started while it was
        // host.
        if (!SNet.IsMaster)
        {
            panicking.Clear();
            return;
        }

        float now = Time.time;
        List<nint>? stale = null;
        foreach (KeyValuePair<nint, Panic> kvp in panicking)
        {
            Panic panic = kvp.Value;

            bool gone;
            try
            {
                // Reading Alive on an agent whose object is gone can throw, and that counts as
                // dead.
                gone = panic.Enemy == null || !panic.Enemy.Alive;
            }
            catch (Exception)
            {
                // the agent's object left the world
                gone = true;
            }

            // dead, gone, or past its max seconds
            if (gone || now >= panic.Until)
            {
                (stale ??= new List<nint>()).Add(kvp.Key);
                continue;
            }

            if (now < panic.NextPath)
            {
                continue;
            }

            try
            {
                Steer(panic);
            }
            catch (Exception ex)
            {
                // A steer that throws ends that panic instead of failing again every
                // RepathSeconds.
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdItems couldn't steer a panicking enemy: {ex.Message}");
                (stale ??= new List<nint>()).Add(kvp.Key);
            }
        }

        if (stale != null)
        {
            foreach (nint key in stale)
            {
                panicking.Remove(key);
            }
        }
    }

    // the locomotion states, by the game's state ids, that a panic may take over
    private static bool Interruptible(ES_StateEnum state) => (int)state switch
    {
        >= 0 and <= 2 or
        12 or
        13 or
        16 or
        >= 18 and <= 23 or
        26 or
        27 => true,
        _ => false
    };

    private static void Steer(Panic panic)
    {
        // Set before any early return, so an enemy that can't be steered now is only retried after
        // RepathSeconds.
        panic.NextPath = Time.time + RepathSeconds;

        EnemyAgent enemy = panic.Enemy;
        EnemyAI ai = enemy.AI;
        EnemyLocomotion locomotion = enemy.Locomotion;
        INavigation? navigation = ai?.m_navMeshAgent;
        if (ai == null || locomotion == null || navigation == null)
        {
            return;
        }

        // only enemies whose path-move state is a plain ES_PathMove
        if (locomotion.PathMove == null || locomotion.PathMove.TryCast<ES_PathMove>() == null)
        {
            return;
        }

        Vector3 from = enemy.Position;
        // If no other living enemy is within FindOthersRadius, an enemy that drew TowardEnemies
        // flees from the players instead.
        Vector3 pos = panic.TowardEnemies && TryNearestOtherEnemy(enemy, from, out Vector3 others) ? others : FleePoint(from);
        ES_StateEnum state = locomotion.CurrentStateEnum;
        // An enemy in any other state keeps doing it, and the next steer tries again.
        if (!Interruptible(state))
        {
            return;
        }

        // Cleared before SetDestination so that a stopped agent sets off toward the new point.
        navigation.isStopped = false;
        navigation.SetDestination(pos);
        // Only switches state when needed, so an enemy already on a path move isn't put into that
        // state again.
        if (state != ES_StateEnum.PathMove)
        {
            locomotion.ChangeState(ES_StateEnum.PathMove);
        }

        try
        {
            ((ES_Base)locomotion.PathMove.TryCast<ES_PathMove>())?.SetMoveSpeed(EnemyMoveSpeed.Run);
        }
        catch (Exception)
        {
            // the destination is right either way, only the pace differs
        }
    }

    // the nearest living enemy, not counting the one that's running
    private static bool TryNearestOtherEnemy(EnemyAgent self, Vector3 from, out Vector3 at)
    {
        at = from;
        float best = float.MaxValue;
        // Every damageable limb is a collider, so one enemy can be hit several times. This is
        // harmless because only the closest is kept.
        Collider[] hits = Physics.OverlapSphere(from, FindOthersRadius, LayerManager.MASK_ENEMY_DAMAGABLE);
        foreach (Collider hit in hits)
        {
            EnemyAgent? other = hit.GetComponent<Dam_EnemyDamageLimb>()?.m_base?.Owner;
            if (other == null || other.Pointer == self.Pointer || !other.Alive)
            {
                continue;
            }

            Vector3 position = other.Position;
            float sqrDistance = (position - from).sqrMagnitude;
            if (sqrDistance < best)
            {
                best = sqrDistance;
                at = position;
            }
        }

        // False when no other living enemy was found. In that case "at" is left at "from".
        return best < float.MaxValue;
    }

    // away from the nearest living player, on the navmesh if one of a few headings reaches it
    private static Vector3 FleePoint(Vector3 from)
    {
        Vector3 away = Vector3.zero;
        float best = float.MaxValue;
        foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player == null || !player.Alive)
            {
                continue;
            }

            // Flattened so that a player above or below doesn't tilt the heading.
            Vector3 offset = from - player.Position;
            offset.y = 0f;
            if (offset.sqrMagnitude < best)
            {
                best = offset.sqrMagnitude;
                away = offset;
            }
        }

        // Also reached when no player is alive, because "away" then stays zero.
        if (away.sqrMagnitude < 0.01f)
        {
            // a player's on top of it: any way out is better than none
            away = UnityEngine.Random.insideUnitSphere;
        }

        away.y = 0f;
        // A random vector that is nearly vertical flattens to almost nothing and falls back to
        // forward.
        away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward;

        // Straight away first, then turning wider on alternating sides; the first heading with
        // navmesh within 4 m wins. Example: heading (1,0,0) at 0° gives from + (12,0,0).
        foreach (float degrees in new[] { 0f, 35f, -35f, 70f, -70f, 90f, -90f })
        {
            Vector3 wish = from + Quaternion.Euler(0f, degrees, 0f) * away * FleeDistance;
            if (!NavMesh.SamplePosition(wish, out NavMeshHit hit, 4f, NavMesh.AllAreas))
            {
                continue;
            }

            return hit.position;
        }

        // No heading reached the navmesh, so the raw point straight away is used.
        return from + away * FleeDistance;
    }

    // ---- while panicking, whatever would re-task it is turned away ----

    [HarmonyPatch(typeof(EnemyBehaviour), nameof(EnemyBehaviour.UpdateState))]
    [HarmonyPrefix]
    private static bool BeforeBehaviour(EnemyBehaviour __instance) => panicking.Count == 0 || !IsPanicking(__instance.m_ai);

    // vision
    [HarmonyPatch(typeof(EnemyDetection), nameof(EnemyDetection.IsTargetValid))]
    [HarmonyPostfix]
    [HarmonyAfter(AbsurdWeaponsGuid)]
    private static void TargetValid(EnemyDetection __instance, ref bool __result)
    {
        // Only ever turns a valid target into an invalid one and never makes one valid.
        if (__result && panicking.Count > 0 && IsPanicking(__instance.m_ai))
        {
            __result = false;
        }
    }

    // hearing and detection
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetDetectedAgent))]
    [HarmonyPrefix]
    [HarmonyAfter(AbsurdWeaponsGuid)]
    private static bool DetectedAgent(EnemyAI __instance) => panicking.Count == 0 || !IsPanicking(__instance);

    // a target handed over directly or passed on by other enemies
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetTarget))]
    [HarmonyPrefix]
    [HarmonyAfter(AbsurdWeaponsGuid)]
    private static bool Target(EnemyAI __instance) => panicking.Count == 0 || !IsPanicking(__instance);

    /// <summary>
    /// Returning false from a prefix skips the game's method, so a panicking enemy takes no
    /// propagated target.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.InjectPropagatedTarget))]
    [HarmonyPrefix]
    [HarmonyAfter(AbsurdWeaponsGuid)]
    private static bool PropagatedTarget(EnemyAI __instance) => panicking.Count == 0 || !IsPanicking(__instance);

    /// <summary>
    /// A class, not a struct, so that Steer's write to NextPath changes the entry held in the
    /// dictionary.
    /// </summary>
    private sealed class Panic
    {
        internal EnemyAgent Enemy = null!;
        internal uint Grenade;
        internal float Until;
        internal float NextPath;
        internal bool TowardEnemies;
    }
}
