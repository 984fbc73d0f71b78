// Stand-in for the game's melee weapons: the first-person melee weapon's states and its attack damage.
using System.Runtime.CompilerServices;
using GameData;
using UnityEngine;

namespace Gear
{
    public enum eMeleeWeaponState
    {
        None, Idle, AttackMissLeft, AttackMissRight, AttackHitLeft, AttackHitRight, AttackChargeUpLeft, AttackChargeUpRight,
        AttackChargeReleaseLeft, AttackChargeReleaseRight, AttackChargeHitLeft, AttackChargeHitRight, Push,
    }

    public class MeleeWeaponDamageData : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public GameObject? damageGO { get; set; }
    }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public MeleeWeaponFirstPerson(IntPtr pointer) : base(pointer) { }

        public MeleeArchetypeDataBlock? MeleeArchetypeData { get; set; }
        public float m_damageToDeal { get; set; }
        public Animator? WeaponAnimator { get; set; }
        public eMeleeWeaponState CurrentStateName { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(eMeleeWeaponState newState) => CurrentStateName = newState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAttackDamage(MeleeWeaponDamageData data, bool isPush) { }
    }
}
