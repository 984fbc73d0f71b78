// Stand-in for the game's gear: wieldable items, bullet weapons with a clip that fire weapon rays, deployed sentries with ammo.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    public ItemEquippable(IntPtr pointer) : base(pointer) { }

    public Player.PlayerAgent? Owner { get; set; }
    public GameData.GearCategoryDataBlock? GearCategoryData { get; set; }
    public GameData.ItemDataBlock? ItemDataBlock { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnWield() { }
    public virtual int GetCurrentClip() => 0;
}

namespace Gear
{
    public class BulletWeapon : Weapon
    {
        private int _clip;

        public BulletWeapon(IntPtr pointer) : base(pointer) { }

        public int ClipSize { get; set; } = 30;
        public GameData.ArchetypeDataBlock? ArchetypeData { get; set; }
        public override int GetCurrentClip() => _clip;
        public Transform MuzzleAlign => transform;
        public bool IsReloading { get; set; }
        public Feedback.FeedbackPlayer? m_vfxTracer { get; set; }
        public void SetCurrentClip(int clip) => _clip = Math.Clamp(clip, 0, ClipSize);

        public BulletWeaponArchetype? m_archetype { get; set; }

        /// <summary>One shot: a round from the clip, the fire audio, a weapon ray from the owner's eye per pellet (a shotgun's fanned out), each hit limb damaged.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity = true) => Shoot();

        /// <summary>The shot itself, which the synced (remote) forms fire on their own, not through this Fire.</summary>
        protected void Shoot()
        {
            if (_clip <= 0) return;
            _clip--;
            TriggerSingleFireAudio();
            var aim = Owner != null ? Owner.FPSCamera.transform : transform;
            var pellets = Math.Max(1, ArchetypeData?.ShotgunBulletCount ?? 1);
            for (var i = 0; i < pellets; i++)
            {
                var data = new WeaponHitData
                {
                    owner = Owner, gearCategoryId = GearCategoryData?.persistentID ?? 0, maxRayDist = 100f, damage = ArchetypeData?.Damage ?? 0f,
                    fireDir = aim.forward, angOffsetX = pellets > 1 ? (i - pellets / 2) * (ArchetypeData?.ShotgunConeSize ?? 0) / (float)pellets : 0f,
                };
                if (CastWeaponRay(aim, ref data, aim.position) && data.rayHit.collider.GetComponent<Dam_EnemyDamageLimb>() is { } limb)
                    limb.BulletDamage(data.damage, Owner!, data.rayHit.point, data.fireDir, data.rayHit.normal, true, data.staggerMulti, data.precisionMulti, data.gearCategoryId);
            }
        }

        /// <summary>The wielded gun of the local player reads its trigger through its archetype each frame.</summary>
        private void Update()
        {
            if (Owner != null && Owner.IsLocallyOwned && Owner.Inventory?.WieldedItem == this) m_archetype?.Update();
        }

        /// <summary>How often the weapon's own fire audio played.</summary>
        public int FireAudioPlays { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSingleFireAudio() => FireAudioPlays++;
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerBurstFireAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerBurstFireOneShotAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAutoFireStartAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAutoFireEndAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSyncedBurstFirePerShotAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSyncedAutoFirePerShotAudio() { }
    }
}
