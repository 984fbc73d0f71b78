// Stand-in for the game's InputMapper and InputAction: each action is answered from its key in the game's default
// bindings (an axis from its two keys), only in the focus state asked for.
using UnityEngine;

public enum InputAction { None, Fire, FireMouse, Fire_Charge, Aim, Jump, Crouch, Run, Interact, Use, Reload, SelectMelee, SelectStandard, SelectSpecial, SelectTool, MoveVertical, MoveHorizontal }

public static class InputMapper
{
    /// <summary>Each action's key; for an axis, its positive key.</summary>
    public static Dictionary<InputAction, KeyCode> Bindings { get; } = new()
    {
        [InputAction.Fire] = KeyCode.Mouse0, [InputAction.FireMouse] = KeyCode.Mouse0, [InputAction.Fire_Charge] = KeyCode.Mouse0,
        [InputAction.Aim] = KeyCode.Mouse1, [InputAction.Jump] = KeyCode.Space, [InputAction.Crouch] = KeyCode.LeftControl,
        [InputAction.Run] = KeyCode.LeftShift, [InputAction.Interact] = KeyCode.E, [InputAction.Use] = KeyCode.E, [InputAction.Reload] = KeyCode.R,
        [InputAction.SelectStandard] = KeyCode.Alpha1, [InputAction.SelectSpecial] = KeyCode.Alpha2, [InputAction.SelectTool] = KeyCode.Alpha3,
        [InputAction.SelectMelee] = KeyCode.Alpha4, [InputAction.MoveVertical] = KeyCode.W, [InputAction.MoveHorizontal] = KeyCode.D,
    };

    public static KeyCode KeyFor(InputAction action) => Bindings.TryGetValue(action, out var key) ? key : KeyCode.None;

    private static KeyCode NegativeKeyFor(InputAction action)
        => action == InputAction.MoveVertical ? KeyCode.S : action == InputAction.MoveHorizontal ? KeyCode.A : KeyCode.None;

    private static bool InFocus(eFocusState focus) => FocusStateManager.CurrentState == focus;

    public static Func<InputAction, eFocusState, bool> GetButtonDown { get; set; } = (action, focus) => InFocus(focus) && Input.GetKeyDown(KeyFor(action));
    public static Func<InputAction, eFocusState, bool> GetButton { get; set; } = (action, focus) => InFocus(focus) && Input.GetKey(KeyFor(action));
    public static Func<InputAction, eFocusState, float> GetAxis { get; set; } = (action, focus)
        => !InFocus(focus) ? 0f : (Input.GetKey(KeyFor(action)) ? 1f : 0f) - (Input.GetKey(NegativeKeyFor(action)) ? 1f : 0f);

    public static bool GetButtonDownKeyMouse(InputAction action, eFocusState focus) => InFocus(focus) && Input.GetKeyDown(KeyFor(action));
    public static bool GetButtonKeyMouse(InputAction action, eFocusState focus) => InFocus(focus) && Input.GetKey(KeyFor(action));
}
