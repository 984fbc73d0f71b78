// Stand-in for the game's input mapper: each InputAction is bound to a key; a button counts only in the focus state asked for.
using UnityEngine;

public enum InputAction { None, Fire, FireMouse, Fire_Charge, Aim, Jump, Crouch, Interact, Use, SelectMelee, SelectStandard, SelectSpecial, SelectTool, MoveVertical, MoveHorizontal }

public static class InputMapper
{
    public static Dictionary<InputAction, KeyCode> Bindings { get; } = new()
    {
        [InputAction.Fire] = KeyCode.Mouse0, [InputAction.FireMouse] = KeyCode.Mouse0, [InputAction.Fire_Charge] = KeyCode.Mouse0,
        [InputAction.Aim] = KeyCode.Mouse1, [InputAction.Jump] = KeyCode.Space, [InputAction.Crouch] = KeyCode.LeftControl,
        [InputAction.Interact] = KeyCode.E, [InputAction.Use] = KeyCode.E, [InputAction.SelectStandard] = KeyCode.Alpha1,
        [InputAction.SelectSpecial] = KeyCode.Alpha2, [InputAction.SelectTool] = KeyCode.Alpha3, [InputAction.SelectMelee] = KeyCode.Alpha4,
        [InputAction.MoveVertical] = KeyCode.W, [InputAction.MoveHorizontal] = KeyCode.D,
    };

    private static bool Bound(InputAction action, eFocusState focus, Func<KeyCode, bool> key)
        => FocusStateManager.CurrentState == focus && Bindings.TryGetValue(action, out var k) && key(k);

    public static bool GetButtonDownKeyMouse(InputAction action, eFocusState focus) => Bound(action, focus, Input.GetKeyDown);
    public static bool GetButtonKeyMouse(InputAction action, eFocusState focus) => Bound(action, focus, Input.GetKey);
}
