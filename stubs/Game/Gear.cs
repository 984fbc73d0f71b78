// Stand-in for the game's gear: wieldable items, bullet weapons with a clip, deployed sentries with ammo.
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

        /// <summary>One shot: a round from the clip, the fire audio, the weapon ray from the owner's eye.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity = true)
        {
            if (_clip <= 0) return;
            _clip--;
            TriggerSingleFireAudio();
            var data = new WeaponHitData { owner = Owner, gearCategoryId = GearCategoryData?.persistentID ?? 0, maxRayDist = 100f };
            var aim = Owner != null ? Owner.FPSCamera.transform : transform;
            CastWeaponRay(aim, ref data, aim.position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSingleFireAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerBurstFireAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerBurstFireOneShotAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAutoFireStartAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerAutoFireEndAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSyncedBurstFirePerShotAudio() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerSyncedAutoFirePerShotAudio() { }
    }
}

public class SentryGunInstance : MonoBehaviour
{
    public SentryGunInstance(IntPtr pointer) : base(pointer) { }
    public float Ammo { get; set; }
    public float AmmoMaxCap { get; set; } = 100f;
}
