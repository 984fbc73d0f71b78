// Stand-in for the game's gear data blocks: archetypes, categories, offline gear, items, FPS settings, recoil,
// melee archetypes and animation sets. Values are properties, so a clone copies them.
using Localization;

namespace GameData
{
    public enum eWeaponFireMode { Semi, Burst, Auto, SemiBurst, SentryGunSemi, SentryGunBurst, SentryGunAuto, SentryGunShotgunSemi }

    public class MinMaxValue
    {
        public float Min { get; set; }
        public float Max { get; set; }
    }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public LocalizedText? PublicName { get; set; }
        public eWeaponFireMode FireMode { get; set; }
        public uint RecoilDataID { get; set; }
        public float Damage { get; set; } = 5f;
        public float ShotDelay { get; set; } = 0.1f;
        public int DefaultClipSize { get; set; } = 30;
        public float CostOfBullet { get; set; } = 1f;
        public float HipFireSpread { get; set; }
        public float AimSpread { get; set; }
        public float ShellCasingSize { get; set; }
        public int ShotgunBulletCount { get; set; }
        public int ShotgunConeSize { get; set; }
        public int ShotgunBulletSpread { get; set; }
        public float SpecialChargetupTime { get; set; }
        public float SpecialCooldownTime { get; set; }
    }

    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
        public LocalizedText? PublicName { get; set; }
        public LocalizedText? Description { get; set; }
        public uint BaseItem { get; set; }
        public uint SemiArchetype { get; set; }
        public uint BurstArchetype { get; set; }
        public uint AutoArchetype { get; set; }
        public uint SemiBurstArchetype { get; set; }
        public uint MeleeArchetype { get; set; }
    }

    public class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock>
    {
        public string GearJSON { get; set; } = "";
    }

    public class ItemFPSSettingsDataBlock : GameDataBlockBase<ItemFPSSettingsDataBlock>
    {
        public bool canRelax { get; set; } = true;
        public uint RecoilAnimation { get; set; }
        public UnityEngine.Vector3 localPosHip { get; set; }
        public UnityEngine.Vector3 localPosZoom { get; set; }
        public UnityEngine.Vector3 localRotHip { get; set; }
        public UnityEngine.Vector3 localRotZoom { get; set; }
        public float ItemCameraFOVZoom { get; set; } = 45f;
    }

    public class RecoilDataBlock : GameDataBlockBase<RecoilDataBlock>
    {
        public MinMaxValue power { get; set; } = new();
        public MinMaxValue horizontalScale { get; set; } = new();
        public MinMaxValue verticalScale { get; set; } = new();
        public float recoilRotImpulseWeight { get; set; } = 1f;
        public float recoilPosImpulseWeight { get; set; } = 1f;
        public float recoilPosShiftWeight { get; set; } = 1f;
        public float recoilCameraRotWeight { get; set; } = 1f;
        public float recoilCameraPosWeight { get; set; } = 1f;
        public float recoilAimingWeight { get; set; } = 1f;
        public float hipFireCrosshairRecoilPop { get; set; } = 1f;
        public float concussionIntensity { get; set; }
        public float concussionDuration { get; set; }
    }

    public class MeleeArchetypeDataBlock : GameDataBlockBase<MeleeArchetypeDataBlock>
    {
        public string PublicName { get; set; } = "";
        public uint MeleeAnimationSet { get; set; }
        public float LightAttackDamage { get; set; } = 3f;
        public float ChargedAttackDamage { get; set; } = 10f;
        public float LightStaggerMulti { get; set; } = 1f;
        public float ChargedStaggerMulti { get; set; } = 1f;
        public float ChargedEnvironmentMulti { get; set; } = 1f;
        public float CameraDamageRayLength { get; set; } = 2f;
        public float AttackSphereRadius { get; set; } = 0.5f;
        public float PlayerRunSpeedMultiWhileCharging { get; set; } = 1f;
        public bool CanHitMultipleEnemies { get; set; }
    }

    public class MeleeAnimationSetDataBlock : GameDataBlockBase<MeleeAnimationSetDataBlock>
    {
        public class MeleeAttackData
        {
            public float AttackLengthTime { get; set; } = 0.6f;
            public float AttackHitTime { get; set; } = 0.2f;
            public float DamageStartTime { get; set; } = 0.1f;
            public float DamageEndTime { get; set; } = 0.3f;
            public float AttackCamFwdHitTime { get; set; } = 0.2f;
            public float ComboEarlyTime { get; set; } = 0.4f;
        }

        public float MaxDamageChargeTime { get; set; } = 1f;
        public MeleeAttackData FPAttackMissRight { get; set; } = new();
        public MeleeAttackData FPAttackMissLeft { get; set; } = new();
        public MeleeAttackData FPAttackHitRight { get; set; } = new();
        public MeleeAttackData FPAttackHitLeft { get; set; } = new();
        public MeleeAttackData FPAttackChargeUpReleaseRight { get; set; } = new();
        public MeleeAttackData FPAttackChargeUpReleaseLeft { get; set; } = new();
        public MeleeAttackData FPAttackChargeUpHitRight { get; set; } = new();
        public MeleeAttackData FPAttackChargeUpHitLeft { get; set; } = new();
    }
}
