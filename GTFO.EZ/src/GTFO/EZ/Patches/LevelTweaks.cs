using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameData;
using GTFO.EZ.Core;

namespace GTFO.EZ.Patches
{
    // The level tweak settings: one multiplier per value LevelBlockSnapshot keeps, keyed by its
    // member name, in the section its kind belongs to (1 leaves the game's value). Applied to the
    // same blocks, read the same table-driven way; ints scale through BalanceMath, and the artifact
    // weights through ArtifactOdds.
    internal static class LevelTweaks
    {
        private const string Resources = "Expedition Resources";
        private const string Enemies = "Expedition Enemies";
        private const string LevelGen = "Expedition Level Gen";
        private const string Doors = "Expedition Doors";
        private const string Artifacts = "Artifact Spawns";
        private const string Loot = "Loot";

        private static readonly (string Section, string Member)[] Balance =
        {
            (Resources, "HealthPerZone"), (Resources, "DisinfectionPerZone"), (Resources, "WeaponAmmoPerZone"),
            (Resources, "ToolAmmoPerZone"), (Resources, "CommodityValuePerZone"), (Resources, "ChanceToPutCommodityInResourceContainer"),
            (Artifacts, "ChanceToPutArtifactInResourceContainer"), (Resources, "ChanceToSpawnCommodityLargePack"),
            (Resources, "ChanceToSpawnCommodityMediumPack"), (Resources, "ChanceToReUseResourceContainer"),
            (Resources, "MaxPacksPerResourceContainer"), (Resources, "EmptyWeakResourceContainersPerZone"),
            (Resources, "EmptySecureResourceContainersPerZone"), (Loot, "LootPerZone"), (Resources, "AirPerZone"),
            (Resources, "AirPerZoneInNoAir"), (LevelGen, "TerminalsPerZone"), (Resources, "WeakResourceContainerWithPackChanceForLocked"),
            (Enemies, "EnemyPatrolGroupsPerZone"), (Enemies, "StaticEnemiesMaxPerZone"), (Enemies, "StaticEnemiesMaxSmallArea"),
            (Enemies, "StaticEnemiesMaxMediumArea"), (Enemies, "StaticEnemiesMaxLargeArea"), (Enemies, "StaticEnemiesMaxHugeArea"),
            (Enemies, "EnemyPopulationPerZone"), (LevelGen, "VoxelCoverageAreaMultiplier"),
            (LevelGen, "VoxelCoverageAreaScoringRandomMultiplier"), (Artifacts, "ArtifactsPerSegment"), (Artifacts, "ArtifactsPerLayer"),
            (Doors, "WeakDoor4x4Health"), (Doors, "WeakDoor8x4Health"), (Doors, "WeakDoorChanceLockWeightNoLock"),
            (Doors, "WeakDoorChanceLockWeightMeleeLock"), (Doors, "WeakDoorChanceLockWeightHackableLock"),
            (Doors, "WeakDoorUnlockedChanceForOpen"), (Doors, "WeakDoorOpenChanceForWallRemoverUsed"), (Doors, "WeakDoorLockHealth"),
            (Doors, "GlueVolumeToDoorHealthConversion"), (Doors, "GlueVolumeForDoorGlueMaxState"),
        };

        private static readonly string[] StaticEnemy = { "Health", "AttackDamage", "MaxPerZone", "MaxSmallArea", "MaxMediumArea", "MaxLargeArea", "MaxHugeArea" };

        private static readonly Dictionary<string, ConfigEntry<float>> Multipliers = new(StringComparer.Ordinal);
        private static ConfigEntry<bool> EvenOdds;
        private static ConfigEntry<float> MutedWeight;
        private static ConfigEntry<float> BoldWeight;
        private static ConfigEntry<float> AggressiveWeight;

        internal static void Bind(ConfigFile config)
        {
            foreach (var (section, member) in Balance) Multiplier(config, section, member);
            Multiplier(config, Resources, "ResourcePackSizes");
            foreach (var nest in new[] { "TentacleTraps", "ParasiteNests" })
                foreach (var member in StaticEnemy) Multiplier(config, Enemies, nest + "." + member);
            Multiplier(config, Artifacts, "ArtifactAmountMulti");
            Multiplier(config, Loot, "ConsumableDistribution.SpawnsPerZone");
            Multiplier(config, Loot, "ConsumableDistribution.ChanceToSpawnInResourceContainer");
            Multiplier(config, Loot, "BigPickupDistribution.SpawnsPerZone");
            EvenOdds = config.Bind(Artifacts, "Even Odds", false, "Muted, Bold and Aggressive artifacts spawn equally often (their weights averaged) before the weight multipliers apply.");
            MutedWeight = config.Bind(Artifacts, "Muted Weight", 1f, "Multiplies how often Muted (basic) artifacts spawn.");
            BoldWeight = config.Bind(Artifacts, "Bold Weight", 1f, "Multiplies how often Bold (specialized) artifacts spawn.");
            AggressiveWeight = config.Bind(Artifacts, "Aggressive Weight", 1f, "Multiplies how often Aggressive (advanced) artifacts spawn.");
        }

        private static void Multiplier(ConfigFile config, string section, string key)
            => Multipliers[key] = config.Bind(section, key, 1f, $"Multiplies every expedition's {key}. 1 leaves the game's value.");

        private static float Effective(string key) => LevelSettings.Effective(Multipliers[key]);

        /// <summary>Applies the multipliers in force (the host's in a lobby) to the blocks as they stand.</summary>
        internal static void Apply()
        {
            foreach (ExpeditionBalanceDataBlock balance in ExpeditionBalanceDataBlock.GetAllBlocks())
            {
                if (balance == null) continue;
                foreach (var (_, member) in Balance) Scale(balance, member, member);
                var sizes = balance.ResourcePackSizes;
                for (int i = 0; sizes != null && i < sizes.Count; i++) sizes[i] *= Effective("ResourcePackSizes");
                foreach (var (nest, data) in new[] { ("TentacleTraps", balance.TentacleTraps), ("ParasiteNests", balance.ParasiteNests) })
                    if (data != null)
                        foreach (var member in StaticEnemy) Scale(data, member, nest + "." + member);
            }

            foreach (ArtifactDistributionDataBlock dist in ArtifactDistributionDataBlock.GetAllBlocks())
                if (dist != null)
                    (dist.BasicWeight, dist.SpecializedWeight, dist.AdvancedWeight) = Odds(dist.BasicWeight, dist.SpecializedWeight, dist.AdvancedWeight);

            foreach (RundownDataBlock rundown in RundownDataBlock.GetAllBlocks())
            {
                if (rundown == null) continue;
                foreach (var tier in new[] { rundown.TierA, rundown.TierB, rundown.TierC, rundown.TierD, rundown.TierE })
                {
                    if (tier == null) continue;
                    foreach (ExpeditionInTierData exp in tier)
                        foreach (LayerData layer in new[] { exp?.MainLayerData, exp?.SecondaryLayerData, exp?.ThirdLayerData })
                        {
                            ArtifactLayerData? artifacts = layer?.ArtifactData;
                            if (artifacts == null) continue;
                            Scale(artifacts, "ArtifactAmountMulti", "ArtifactAmountMulti");
                            if (artifacts.ArtifactZoneDistributions == null) continue;
                            foreach (ArtifactZoneDistribution zone in artifacts.ArtifactZoneDistributions)
                                if (zone != null)
                                    (zone.BasicArtifactWeight, zone.SpecializedArtifactWeight, zone.AdvancedArtifactWeight) =
                                        Odds(zone.BasicArtifactWeight, zone.SpecializedArtifactWeight, zone.AdvancedArtifactWeight);
                        }
                }
            }

            foreach (ConsumableDistributionDataBlock block in ConsumableDistributionDataBlock.GetAllBlocks())
                if (block != null)
                    foreach (var member in new[] { "SpawnsPerZone", "ChanceToSpawnInResourceContainer" })
                        Scale(block, member, "ConsumableDistribution." + member);

            foreach (BigPickupDistributionDataBlock block in BigPickupDistributionDataBlock.GetAllBlocks())
                if (block != null) Scale(block, "SpawnsPerZone", "BigPickupDistribution.SpawnsPerZone");
        }

        private static (float, float, float) Odds(float basic, float specialized, float advanced)
            => ArtifactOdds.Rebalance(basic, specialized, advanced, LevelSettings.Effective(EvenOdds),
                LevelSettings.Effective(MutedWeight), LevelSettings.Effective(BoldWeight), LevelSettings.Effective(AggressiveWeight));

        private static void Scale(object target, string member, string key)
        {
            float multiplier = Effective(key);
            // A multiplier of 1 leaves the value exactly as it is.
            if (multiplier == 1f) return;
            PropertyInfo property = target.GetType().GetProperty(member) ?? throw new MissingMemberException(target.GetType().Name, member);
            if (property.PropertyType == typeof(int))
                property.SetValue(target, BalanceMath.ScaleIntUp((int)property.GetValue(target)!, multiplier));
            else
                property.SetValue(target, (float)property.GetValue(target)! * multiplier);
        }
    }
}
