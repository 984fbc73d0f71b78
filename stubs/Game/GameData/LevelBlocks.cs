// Stand-in for the game's level-generation data blocks: expedition balance (with its resource pack sizes and
// static enemies), artifact distribution, rundowns with their tiers, layers and artifact data, and big pickup
// distribution. Values are properties; nothing reads them but the plugins.
namespace GameData
{
    public class StaticEnemyData
    {
        public float Health { get; set; } = 20f;
        public float AttackDamage { get; set; } = 3f;
        public int MaxPerZone { get; set; } = 4;
        public int MaxSmallArea { get; set; } = 1;
        public int MaxMediumArea { get; set; } = 2;
        public int MaxLargeArea { get; set; } = 3;
        public int MaxHugeArea { get; set; } = 4;
    }

    public class ExpeditionBalanceDataBlock : GameDataBlockBase<ExpeditionBalanceDataBlock>
    {
        public float HealthPerZone { get; set; } = 4f;
        public float DisinfectionPerZone { get; set; } = 2f;
        public float WeaponAmmoPerZone { get; set; } = 5f;
        public float ToolAmmoPerZone { get; set; } = 3f;
        public float CommodityValuePerZone { get; set; } = 2f;
        public float ChanceToPutCommodityInResourceContainer { get; set; } = 0.3f;
        public float ChanceToPutArtifactInResourceContainer { get; set; } = 0.2f;
        public float ChanceToSpawnCommodityLargePack { get; set; } = 0.1f;
        public float ChanceToSpawnCommodityMediumPack { get; set; } = 0.3f;
        public float ChanceToReUseResourceContainer { get; set; } = 0.5f;
        public int MaxPacksPerResourceContainer { get; set; } = 2;
        public int EmptyWeakResourceContainersPerZone { get; set; } = 3;
        public int EmptySecureResourceContainersPerZone { get; set; } = 2;
        public float LootPerZone { get; set; } = 4f;
        public float AirPerZone { get; set; } = 1f;
        public float AirPerZoneInNoAir { get; set; } = 2f;
        public int TerminalsPerZone { get; set; } = 1;
        public float WeakResourceContainerWithPackChanceForLocked { get; set; } = 0.5f;
        public int EnemyPatrolGroupsPerZone { get; set; } = 1;
        public int StaticEnemiesMaxPerZone { get; set; } = 6;
        public int StaticEnemiesMaxSmallArea { get; set; } = 1;
        public int StaticEnemiesMaxMediumArea { get; set; } = 2;
        public int StaticEnemiesMaxLargeArea { get; set; } = 3;
        public int StaticEnemiesMaxHugeArea { get; set; } = 4;
        public int EnemyPopulationPerZone { get; set; } = 10;
        public float VoxelCoverageAreaMultiplier { get; set; } = 1f;
        public float VoxelCoverageAreaScoringRandomMultiplier { get; set; } = 1f;
        public int ArtifactsPerSegment { get; set; } = 1;
        public int ArtifactsPerLayer { get; set; } = 3;
        public float WeakDoor4x4Health { get; set; } = 10f;
        public float WeakDoor8x4Health { get; set; } = 20f;
        public float WeakDoorChanceLockWeightNoLock { get; set; } = 1f;
        public float WeakDoorChanceLockWeightMeleeLock { get; set; } = 1f;
        public float WeakDoorChanceLockWeightHackableLock { get; set; } = 1f;
        public float WeakDoorUnlockedChanceForOpen { get; set; } = 0.2f;
        public float WeakDoorOpenChanceForWallRemoverUsed { get; set; } = 0.5f;
        public float WeakDoorLockHealth { get; set; } = 5f;
        public float GlueVolumeToDoorHealthConversion { get; set; } = 1f;
        public float GlueVolumeForDoorGlueMaxState { get; set; } = 2f;
        public List<float> ResourcePackSizes { get; set; } = new() { 0.2f, 0.4f, 0.6f, 1f };
        public StaticEnemyData TentacleTraps { get; set; } = new();
        public StaticEnemyData ParasiteNests { get; set; } = new();
    }

    public class ArtifactDistributionDataBlock : GameDataBlockBase<ArtifactDistributionDataBlock>
    {
        public float BasicWeight { get; set; } = 3f;
        public float SpecializedWeight { get; set; } = 2f;
        public float AdvancedWeight { get; set; } = 1f;
    }

    public class ArtifactZoneDistribution
    {
        public float BasicArtifactWeight { get; set; } = 3f;
        public float SpecializedArtifactWeight { get; set; } = 2f;
        public float AdvancedArtifactWeight { get; set; } = 1f;
    }

    public class ArtifactLayerData
    {
        public float ArtifactAmountMulti { get; set; } = 1f;
        public List<ArtifactZoneDistribution> ArtifactZoneDistributions { get; set; } = new() { new() };
    }

    public class LayerData
    {
        public ArtifactLayerData ArtifactData { get; set; } = new();
    }

    public class ExpeditionInTierData
    {
        public LayerData MainLayerData { get; set; } = new();
        public LayerData? SecondaryLayerData { get; set; }
        public LayerData? ThirdLayerData { get; set; }
    }

    public class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
    {
        public List<ExpeditionInTierData> TierA { get; set; } = new();
        public List<ExpeditionInTierData> TierB { get; set; } = new();
        public List<ExpeditionInTierData> TierC { get; set; } = new();
        public List<ExpeditionInTierData> TierD { get; set; } = new();
        public List<ExpeditionInTierData> TierE { get; set; } = new();
    }

    public class BigPickupDistributionDataBlock : GameDataBlockBase<BigPickupDistributionDataBlock>
    {
        public int SpawnsPerZone { get; set; } = 1;
    }
}
