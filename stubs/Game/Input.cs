// Stand-in for the game's InputMapper and InputAction: each action is answered from its key in the game's default
// bindings (an axis from its two keys), only in the focus state asked for.
using UnityEngine;

public enum InputAction { Jump, Crouch, Run, Fire, MoveVertical, MoveHorizontal }

public static class InputMapper
{
    /// <summary>An action's key; for an axis, its positive key.</summary>
    public static KeyCode KeyFor(InputAction action) => action switch
    {
        InputAction.Jump => KeyCode.Space,
        InputAction.Crouch => KeyCode.LeftControl,
        InputAction.Run => KeyCode.LeftShift,
        InputAction.Fire => KeyCode.Mouse0,
        InputAction.MoveVertical => KeyCode.W,
        InputAction.MoveHorizontal => KeyCode.D,
        _ => KeyCode.None,
    };

    private static KeyCode NegativeKeyFor(InputAction action)
        => action == InputAction.MoveVertical ? KeyCode.S : action == InputAction.MoveHorizontal ? KeyCode.A : KeyCode.None;

    private static bool InFocus(eFocusState focus) => FocusStateManager.CurrentState == focus;

    public static Func<InputAction, eFocusState, bool> GetButtonDown { get; set; } = (action, focus) => InFocus(focus) && Input.GetKeyDown(KeyFor(action));
    public static Func<InputAction, eFocusState, bool> GetButton { get; set; } = (action, focus) => InFocus(focus) && Input.GetKey(KeyFor(action));
    public static Func<InputAction, eFocusState, float> GetAxis { get; set; } = (action, focus)
        => !InFocus(focus) ? 0f : (Input.GetKey(KeyFor(action)) ? 1f : 0f) - (Input.GetKey(NegativeKeyFor(action)) ? 1f : 0f);
}
