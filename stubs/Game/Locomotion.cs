// Stand-in for the game's player locomotion: the state machine (stand, crouch, run, jump, fall), its velocities and
// fall damage, the character controller that moves the player and stops at world colliders, and the first-person
// item holder's run pose. Driven each frame by the local player's own input; nothing is animated.
using System.Runtime.CompilerServices;
using GameData;
using UnityEngine;

namespace Player
{
    public class PLOC_Base : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    /// <summary>The fall: where it began (fall damage counts from there) and the fastest it lets you drift.</summary>
    public class PLOC_Fall : PLOC_Base
    {
        public Vector3 m_startPos { get; set; }
        public float m_maxHorizontalVelocity { get; set; }
    }

    public class PlayerLocomotion : MonoBehaviour
    {
        public enum PLOC_State { Stand, Crouch, Run, Jump, Fall, ClimbLadder, Slide }

        public const float WalkSpeed = 3f, CrouchSpeed = 1.5f, JumpSpeed = 4.5f, SafeFallHeight = 4f, FallDamagePerMeter = 2f;

        public PlayerLocomotion(IntPtr pointer) : base(pointer) { }

        public PlayerAgent m_owner { get; set; } = null!;
        public PLOC_State m_currentStateEnum { get; set; }
        public PLOC_Base CurrentState { get; private set; } = new();
        public Vector3 m_horizontalVelocity { get; set; }
        public Vector3 m_verticalVelocity { get; set; }
        public Vector3 HorizontalVelocity => m_horizontalVelocity;
        public bool IsRunning { get; set; }
        public bool DisableFallDamageTemporarily { get; set; }
        public bool LocallyOwned => m_owner != null && m_owner.IsLocallyOwned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeState(PLOC_State state, bool wasWarpedIntoState = false)
        {
            m_currentStateEnum = state;
            CurrentState = state == PLOC_State.Fall
                ? new PLOC_Fall { m_startPos = transform.position, m_maxHorizontalVelocity = m_horizontalVelocity.magnitude }
                : new PLOC_Base();
            if (state == PLOC_State.Jump) m_verticalVelocity = Vector3.up * JumpSpeed;
            IsRunning = state == PLOC_State.Run;
            if (m_owner?.FPItemHolder != null) m_owner.FPItemHolder.IsRunning = IsRunning;
        }

        /// <summary>The move keys in the player's own frame: x right, z forward.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetInputMoveVector()
            => Vector3.ClampMagnitude(new Vector3(InputMapper.GetAxis(InputAction.MoveHorizontal, eFocusState.FPS), 0f, InputMapper.GetAxis(InputAction.MoveVertical, eFocusState.FPS)), 1f);

        public void ResetExternalPushForce() { }

        /// <summary>A frame: on the ground the keys pick the state and speed (no jumping out of a crouch); in the air
        /// gravity pulls; the controller moves the player; a fall that reaches the ground lands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!LocallyOwned) return;
            var controller = m_owner.PlayerCharacterController;
            var state = m_currentStateEnum;
            if (state is PLOC_State.Jump or PLOC_State.Fall)
            {
                m_verticalVelocity += Physics.gravity * Time.deltaTime;
                if (CurrentState is PLOC_Fall fall) m_horizontalVelocity = Vector3.ClampMagnitude(m_horizontalVelocity, fall.m_maxHorizontalVelocity);
            }
            else if (!controller.isGrounded) ChangeState(PLOC_State.Fall);
            else if (state != PLOC_State.Crouch && InputMapper.GetButtonDown(InputAction.Jump, eFocusState.FPS)) ChangeState(PLOC_State.Jump);
            else
            {
                var move = GetInputMoveVector();
                var next = InputMapper.GetButton(InputAction.Crouch, eFocusState.FPS) ? PLOC_State.Crouch
                    : InputMapper.GetButton(InputAction.Run, eFocusState.FPS) && move.z > 0f ? PLOC_State.Run : PLOC_State.Stand;
                if (next != state) ChangeState(next);
                var speed = next == PLOC_State.Run ? GameDataBlockBase<PlayerDataBlock>.GetBlock(1u)?.runMoveSpeed ?? WalkSpeed : next == PLOC_State.Crouch ? CrouchSpeed : WalkSpeed;
                m_horizontalVelocity = transform.rotation * move * speed;
                m_verticalVelocity = Vector3.zero;
            }
            controller.Move((m_horizontalVelocity + m_verticalVelocity) * Time.deltaTime);
            if (m_currentStateEnum == PLOC_State.Jump && m_verticalVelocity.y <= 0f) ChangeState(PLOC_State.Fall);
            else if (m_currentStateEnum == PLOC_State.Fall && m_verticalVelocity.y <= 0f && controller.isGrounded) Land();
        }

        private void Land()
        {
            var height = ((PLOC_Fall)CurrentState).m_startPos.y - transform.position.y;
            if (height > SafeFallHeight && !DisableFallDamageTemporarily) (m_owner.Damage as Dam_PlayerDamageLocal)?.ReceiveFallDamage((height - SafeFallHeight) * FallDamagePerMeter);
            m_verticalVelocity = Vector3.zero;
            ChangeState(PLOC_State.Stand);
        }
    }

    /// <summary>Moves the player: along the ground it stops short of world colliders and slides along them; down it stops on them or the floor (y = 0).</summary>
    public class PlayerCharacterController : MonoBehaviour
    {
        private const float Skin = 0.05f;

        public PlayerCharacterController(IntPtr pointer) : base(pointer) { }

        public bool isGrounded => transform.position.y <= 0.001f || Physics.Raycast(transform.position + Vector3.up * 0.05f, Vector3.down, 0.06f, LayerManager.MASK_WORLD);

        public void Move(Vector3 motion)
        {
            var p = transform.position;
            var flat = new Vector3(motion.x, 0f, motion.z);
            if (flat.sqrMagnitude > 0f && Physics.Raycast(p + Vector3.up * 0.5f, flat, out var wall, flat.magnitude + Skin, LayerManager.MASK_WORLD))
            {
                var reach = flat.normalized * Mathf.Max(0f, wall.distance - Skin);
                flat = reach + Vector3.ProjectOnPlane(flat - reach, wall.normal);
            }
            p += flat;
            var y = p.y + motion.y;
            if (motion.y < 0f && Physics.Raycast(p + Vector3.up * 0.05f, Vector3.down, out var floor, 0.05f - motion.y, LayerManager.MASK_WORLD))
                y = Mathf.Max(y, floor.point.y);
            transform.position = new Vector3(p.x, Mathf.Max(0f, y), p.z);
        }
    }
}
