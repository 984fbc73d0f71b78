// Stand-in for the game's melee weapons: the first-person melee weapon's swing (fire pressed charges, let go swings:
// a tap is a light swing, a longer hold a charged one), its states, the hit swept from the camera and its attack damage.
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
        public Vector3 hitPos { get; set; }
    }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        /// <summary>A hold shorter than this is a tap: a light swing.</summary>
        public const float TapSeconds = 0.25f;
        public const float SwingSeconds = 0.5f;

        private float _chargeStart = -1f;
        private float _swingEnds = -1f;
        private bool _hitPending;

        public MeleeWeaponFirstPerson(IntPtr pointer) : base(pointer) { }

        public MeleeArchetypeDataBlock? MeleeArchetypeData { get; set; }
        public float m_damageToDeal { get; set; }
        public Animator? WeaponAnimator { get; set; }
        public eMeleeWeaponState CurrentStateName { get; private set; }

        /// <summary>A release state starts the swing, whose hit lands on the next frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(eMeleeWeaponState newState)
        {
            CurrentStateName = newState;
            if (newState is not (eMeleeWeaponState.AttackMissLeft or eMeleeWeaponState.AttackMissRight or eMeleeWeaponState.AttackChargeReleaseLeft or eMeleeWeaponState.AttackChargeReleaseRight)) return;
            _hitPending = true;
            _swingEnds = Time.time + SwingSeconds;
        }

        /// <summary>The hit lands on the limb it struck.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAttackDamage(MeleeWeaponDamageData data, bool isPush)
            => data.damageGO?.GetComponent<Dam_EnemyDamageLimb>()?.BulletDamage(m_damageToDeal, Owner!, data.hitPos, Owner!.FPSCamera.Forward, -Owner.FPSCamera.Forward);

        private void Update()
        {
            if (Owner == null || !Owner.IsLocallyOwned || Owner.Inventory?.WieldedItem != this) return;
            if (_hitPending)
            {
                _hitPending = false;
                Hit();
            }
            if (_swingEnds >= 0f && Time.time >= _swingEnds)
            {
                _swingEnds = -1f;
                ChangeState(eMeleeWeaponState.Idle);
            }
            if (InputMapper.GetButtonDownKeyMouse(InputAction.Fire, eFocusState.FPS))
            {
                _chargeStart = Time.time;
                ChangeState(eMeleeWeaponState.AttackChargeUpLeft);
            }
            else if (_chargeStart >= 0f && !InputMapper.GetButtonKeyMouse(InputAction.Fire, eFocusState.FPS)) Swing();
        }

        /// <summary>The release: a light or charged swing (charged damage grows with the hold up to the set's full charge).</summary>
        private void Swing()
        {
            var held = Time.time - _chargeStart;
            _chargeStart = -1f;
            var charged = held >= TapSeconds;
            var full = MeleeAnimationSetDataBlock.GetBlock(MeleeArchetypeData?.MeleeAnimationSet ?? 0)?.MaxDamageChargeTime ?? 1f;
            var light = MeleeArchetypeData?.LightAttackDamage ?? 1f;
            m_damageToDeal = charged ? Mathf.Lerp(light, MeleeArchetypeData?.ChargedAttackDamage ?? light, held / full) : light;
            ChangeState(charged ? eMeleeWeaponState.AttackChargeReleaseLeft : eMeleeWeaponState.AttackMissLeft);
        }

        /// <summary>The swing's hit: the first limb the attack sphere, swept from the camera, meets within reach.</summary>
        private void Hit()
        {
            var charged = CurrentStateName is eMeleeWeaponState.AttackChargeReleaseLeft or eMeleeWeaponState.AttackChargeReleaseRight;
            var cam = Owner!.FPSCamera.transform;
            if (!Physics.SphereCast(cam.position, MeleeArchetypeData?.AttackSphereRadius ?? 0.5f, cam.forward, out var hit, MeleeArchetypeData?.CameraDamageRayLength ?? 2f, LayerManager.MASK_ENEMY_DAMAGABLE | LayerManager.MASK_WORLD)
                || hit.collider.GetComponent<Dam_EnemyDamageLimb>() == null) return;
            ChangeState(charged ? eMeleeWeaponState.AttackChargeHitLeft : eMeleeWeaponState.AttackHitLeft);
            DoAttackDamage(new MeleeWeaponDamageData { damageGO = hit.collider.gameObject, hitPos = hit.point }, false);
        }
    }
}
