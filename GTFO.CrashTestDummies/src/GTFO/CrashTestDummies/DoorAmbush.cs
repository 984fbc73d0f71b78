using System.Collections.Generic;
using System.Linq;
using AIGraph;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using BepInEx.Unity.IL2CPP.Utils.Collections;

namespace GTFO.CrashTestDummies
{
    // Scatters an ambush wave on the far side of a security door when it goes from locked behind a chained
    // puzzle straight to open. Each door's last-seen status is remembered to spot that transition.
    internal static class DoorAmbush
    {
        /// <summary>
        /// Keyed by Unity instance ID. A door seen for the first time reads as the default enum
        /// value, which only counts as "previous" if that value is the locked state.
        /// </summary>
        private static readonly Dictionary<int, eDoorStatus> PreviousStatus = new();

        public static void OnSecurityDoorStatusChanged(LG_SecurityDoor door, eDoorStatus status)
        {
            if (door == null || !Settings.AmbushOnAlarmDoors.Value || !SNet.IsMaster)
            {
                return;
            }

            int id = door.GetInstanceID();
            // The new status is stored before the transition check so every change is remembered,
            // including ones that don't trigger an ambush.
            PreviousStatus.TryGetValue(id, out eDoorStatus previous);
            PreviousStatus[id] = status;

            // Only a direct jump from locked-behind-chained-puzzle to Open triggers; a door that
            // passes through any other status in between never ambushes.
            if (previous != eDoorStatus.Closed_LockedWithChainedPuzzle || status != eDoorStatus.Open)
            {
                return;
            }

            AIG_CourseNode? farSide = FindFarSideNode(door);
            if (farSide == null)
            {
                Plugin.Logger.LogWarning("CrashTestDummies: alarm door opened but no far-side node was found - nothing spawned.");
                return;
            }

            Plugin.Logger.LogInfo($"CrashTestDummies: alarm door opened - ambushing the far side near {farSide.Position}.");

            // The C# iterator is wrapped for Il2Cpp so it can run on the injected host
            // MonoBehaviour; the ambush runs alongside play instead of blocking the status
            // callback.
            Plugin.CoroutineHostInstance.StartCoroutine(
                EnemySpawner.SpawnAround(
                    farSide.Position,
                    Settings.AmbushSkipFirstMeters.Value,
                    Settings.AmbushMaxDistanceMeters.Value,
                    Settings.MinSpacingMeters.Value,
                    Settings.AmbushCount.Value,
                    point => Visibility.IsHiddenFromAllPlayers(point, Settings.OutOfSightHalfAngleDegrees.Value))
                .WrapToIl2Cpp());
        }

        // Gate.Nodes holds the course nodes on both sides of the doorway. Picks the node farthest from a player
        // within 15 m of the door, or from the door itself if no player is that close.
        private static AIG_CourseNode? FindFarSideNode(LG_SecurityDoor door)
        {
            Il2CppSystem.Collections.Generic.List<AIG_INode>? iNodes = door.Gate?.Nodes;
            if (iNodes == null || iNodes.Count == 0)
            {
                return null;
            }

            // With no player within 15 m, distance is measured from the door itself, so a remote
            // opening still picks the node farthest from the doorway.
            Vector3 reference = door.transform.position;
            if (PlayerManager.TryGetCloseEnoughPlayerAgent(reference, 15f, out PlayerAgent? closePlayer) && closePlayer != null)
            {
                reference = closePlayer.transform.position;
            }

            AIG_CourseNode? best = null;
            // Starting at -1 lets the first node cast successfully win even at distance 0.
            float bestDistance = -1f;

            for (int i = 0; i < iNodes.Count; i++)
            {
                // Nodes that aren't course nodes are skipped; if none cast, null is returned and
                // nothing spawns.
                AIG_CourseNode? node = iNodes[i]?.TryCast<AIG_CourseNode>();
                if (node == null)
                {
                    continue;
                }

                float distance = Vector3.Distance(node.Position, reference);
                if (distance > bestDistance)
                {
                    bestDistance = distance;
                    best = node;
                }
            }

            return best;
        }
    }
}
