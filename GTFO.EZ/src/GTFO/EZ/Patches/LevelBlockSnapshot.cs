/*
 * Captures values from balance, artifact, rundown-layer and loot data blocks as a list of
 * closures, each writing one captured value back to the object it was read from. Capture must run
 * while the blocks hold the values to return to. Restore replays the closures in capture order.
 * Each closure reassigns the same captured data, so Restore can run more than once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameData;

namespace GTFO.EZ.Patches
{
    // Captures the level-affecting data block values so Restore can put them back
    // and the next level generation reads the vanilla values again.
    internal sealed class LevelBlockSnapshot
    {
        /// <summary>
        /// One action per captured property, one per ResourcePackSizes list and one per SpawnData
        /// list, so the logged Count counts actions, not blocks.
        /// </summary>
        private readonly List<Action> restore = new List<Action>();

        internal static LevelBlockSnapshot Capture()
        {
            var snapshot = new LevelBlockSnapshot();

            foreach (ExpeditionBalanceDataBlock balance in ExpeditionBalanceDataBlock.GetAllBlocks())
            {
                if (balance == null) continue;

                // Capture has no try block, so a missing name throws out of Capture and no
                // snapshot is returned.
                snapshot.Props(balance, new[]
                {
                    "HealthPerZone", "DisinfectionPerZone", "WeaponAmmoPerZone", "ToolAmmoPerZone",
                    "CommodityValuePerZone", "ChanceToPutCommodityInResourceContainer",
                    "ChanceToPutArtifactInResourceContainer", "ChanceToSpawnCommodityLargePack",
                    "ChanceToSpawnCommodityMediumPack", "ChanceToReUseResourceContainer",
                    "MaxPacksPerResourceContainer", "EmptyWeakResourceContainersPerZone",
                    "EmptySecureResourceContainersPerZone", "LootPerZone", "AirPerZone",
                    "AirPerZoneInNoAir", "TerminalsPerZone", "WeakResourceContainerWithPackChanceForLocked",
                    "EnemyPatrolGroupsPerZone", "StaticEnemiesMaxPerZone", "StaticEnemiesMaxSmallArea",
                    "StaticEnemiesMaxMediumArea", "StaticEnemiesMaxLargeArea", "StaticEnemiesMaxHugeArea",
                    "EnemyPopulationPerZone", "VoxelCoverageAreaMultiplier",
                    "VoxelCoverageAreaScoringRandomMultiplier", "ArtifactsPerSegment", "ArtifactsPerLayer",
                    "WeakDoor4x4Health", "WeakDoor8x4Health", "WeakDoorChanceLockWeightNoLock",
                    "WeakDoorChanceLockWeightMeleeLock", "WeakDoorChanceLockWeightHackableLock",
                    "WeakDoorUnlockedChanceForOpen", "WeakDoorOpenChanceForWallRemoverUsed",
                    "WeakDoorLockHealth", "GlueVolumeToDoorHealthConversion", "GlueVolumeForDoorGlueMaxState"
                });

                // ResourcePackSizes is a live list, so its values are copied.
                var sizes = balance.ResourcePackSizes;
                // The closure keeps a reference to this same list object and writes the copied
                // floats into it.
                if (sizes != null)
                {
                    float[] values = new float[sizes.Count];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = sizes[i];
                    snapshot.restore.Add(() =>
                    {
                        // Bounded by both lengths: with 3 captured values and a list now holding
                        // 2, only the first 2 are restored; extra elements of a grown list keep
                        // their current values.
                        for (int i = 0; i < values.Length && i < sizes.Count; i++)
                            sizes[i] = values[i];
                    });
                }

                // Both static enemy kinds get the same property set; a null one is skipped.
                foreach (StaticEnemyData static_ in new[] { balance.TentacleTraps, balance.ParasiteNests })
                {
                    if (static_ != null)
                        snapshot.Props(static_, new[]
                        {
                            "Health", "AttackDamage", "MaxPerZone", "MaxSmallArea", "MaxMediumArea",
                            "MaxLargeArea", "MaxHugeArea"
                        });
                }
            }

            foreach (ArtifactDistributionDataBlock dist in ArtifactDistributionDataBlock.GetAllBlocks())
            {
                if (dist != null)
                    snapshot.Props(dist, new[]
                    {
                        "BasicWeight", "SpecializedWeight", "AdvancedWeight"
                    });
            }

            // Expedition layer artifact data: the amount multiplier and the
            // per-zone artifact weights.
            foreach (RundownDataBlock rundown in RundownDataBlock.GetAllBlocks())
            {
                if (rundown == null) continue;
                // Each of the five tiers is enumerated for its expeditions, and each expedition
                // for its main, secondary and third layers.
                foreach (var tier in new[] { rundown.TierA, rundown.TierB, rundown.TierC, rundown.TierD, rundown.TierE })
                {
                    if (tier == null) continue;
                    foreach (ExpeditionInTierData exp in tier)
                    {
                        if (exp == null) continue;
                        foreach (LayerData layer in new[]
                        {
                            exp.MainLayerData, exp.SecondaryLayerData, exp.ThirdLayerData
                        })
                        {
                            // The null-conditional lets a missing layer or missing artifact data
                            // fall through to the skip.
                            ArtifactLayerData? artifactData = layer?.ArtifactData;
                            if (artifactData == null) continue;

                            // Restore writes to the zone and layer objects found now, not to
                            // objects put in their place later.
                            snapshot.Props(artifactData, new[] { "ArtifactAmountMulti" });
                            if (artifactData.ArtifactZoneDistributions != null)
                                foreach (ArtifactZoneDistribution zone in artifactData.ArtifactZoneDistributions)
                                {
                                    if (zone != null)
                                        snapshot.Props(zone, new[]
                                        {
                                            "BasicArtifactWeight", "SpecializedArtifactWeight",
                                            "AdvancedArtifactWeight"
                                        });
                                }
                        }
                    }
                }
            }

            // Loot tables capture as (id, weight) pairs: a restore rebuilds each list,
            // dropping any entries added since.
            foreach (ConsumableDistributionDataBlock block in ConsumableDistributionDataBlock.GetAllBlocks())
            {
                if (block == null) continue;

                snapshot.Props(block, new[] { "SpawnsPerZone", "ChanceToSpawnInResourceContainer" });

                var list = block.SpawnData;
                if (list != null)
                {
                    // Only ItemID and Weight are kept; rebuilt entries get every other member from
                    // the ConsumableSpawnData constructor.
                    var entries = new List<(uint id, float weight)>();
                    foreach (ConsumableSpawnData spawn in list)
                        entries.Add((spawn.ItemID, spawn.Weight));

                    snapshot.restore.Add(() =>
                    {
                        // This reads the block's SpawnData at restore time. Captured
                        // [(A,1),(B,0)], then C added and B's weight set to 5, restores to
                        // [(A,1),(B,0)].
                        block.SpawnData.Clear();
                        foreach ((uint id, float weight) in entries)
                        {
                            block.SpawnData.Add(new ConsumableSpawnData { ItemID = id, Weight = weight });
                        }
                    });
                }
            }

            foreach (BigPickupDistributionDataBlock block in BigPickupDistributionDataBlock.GetAllBlocks())
            {
                if (block != null)
                    snapshot.Props(block, new[] { "SpawnsPerZone" });
            }

            Plugin.Logger.LogInfo(
                $"GTFO.EZ: {snapshot.restore.Count} vanilla level values kept for the host/client level settings sync.");
            return snapshot;
        }

        /// <summary>
        /// Actions run in capture order; an exception from one stops the rest.
        /// </summary>
        internal void Restore()
        {
            foreach (Action action in restore)
                action();
        }

        private void Props(object target, params string[] names)
        {
            // GetType gives the runtime type, and GetProperty with only a name finds public
            // properties.
            Type type = target.GetType();
            foreach (string name in names)
            {
                // A missing member fails here, at capture time.
                PropertyInfo property = type.GetProperty(name)
                    ?? throw new MissingMemberException(type.Name, name);
                // The value is read at capture time; a value-type result is boxed, so later
                // changes to the property don't alter it.
                object? value = property.GetValue(target);
                // property and value are declared inside the loop, so each closure holds its own
                // pair.
                restore.Add(() => property.SetValue(target, value));
            }
        }
    }
}
