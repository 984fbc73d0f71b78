// Stand-in for the game's bullet weapon archetype: the trigger logic of a wielded gun, run each frame by its weapon.
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

namespace Gear
{
    public class BulletWeaponArchetype : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public const float ShotDelay = 0.1f;
        private float _nextShotAt;

        public PlayerAgent m_owner { get; set; } = null!;
        public BulletWeapon m_weapon { get; set; } = null!;

        /// <summary>While the owner holds Fire, a shot from the clip every ShotDelay; none while running or in the air.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var loc = m_owner.Locomotion;
            if (!m_owner.IsLocallyOwned || !InputMapper.GetButton(InputAction.Fire, eFocusState.FPS) || Time.time < _nextShotAt) return;
            if (loc.IsRunning || loc.m_currentStateEnum is PlayerLocomotion.PLOC_State.Jump or PlayerLocomotion.PLOC_State.Fall || m_weapon.GetCurrentClip() <= 0) return;
            _nextShotAt = Time.time + ShotDelay;
            m_weapon.SetCurrentClip(m_weapon.GetCurrentClip() - 1);
        }
    }
}
