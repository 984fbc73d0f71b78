// Stand-in for the game's gear: wieldable items, bullet weapons with a clip, deployed sentries with ammo.
using UnityEngine;

namespace Gear
{
    public class ItemEquippable : Item
    {
        public ItemEquippable(IntPtr pointer) : base(pointer) { }
    }

    public class BulletWeapon : ItemEquippable
    {
        private int _clip;

        public BulletWeapon(IntPtr pointer) : base(pointer) { }

        public int ClipSize { get; set; } = 30;
        public int GetCurrentClip() => _clip;
        public void SetCurrentClip(int clip) => _clip = Math.Clamp(clip, 0, ClipSize);
        public BulletWeaponArchetype? m_archeType { get; set; }

        /// <summary>The wielded gun runs its archetype's trigger each frame.</summary>
        private void Update() { if (m_archeType != null && m_archeType.m_owner.Inventory?.WieldedItem == this) m_archeType.Update(); }
    }
}
