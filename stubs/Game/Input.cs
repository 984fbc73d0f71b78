// Stand-in for the game's mapped input: each InputAction answers from a key the host holds; nothing else reads the focus.
using UnityEngine;

public enum InputAction { None, Fire, Aim, Use, Reload, SelectMelee, SelectStandard, SelectSpecial, SelectTool }

public static class InputMapper
{
    /// <summary>The key each action is bound to, as the game's default bindings.</summary>
    public static KeyCode KeyOf(InputAction action) => action switch
    {
        InputAction.Fire => KeyCode.Mouse0,
        InputAction.Aim => KeyCode.Mouse1,
        InputAction.Use => KeyCode.E,
        InputAction.Reload => KeyCode.R,
        InputAction.SelectMelee => KeyCode.Alpha1,
        InputAction.SelectStandard => KeyCode.Alpha2,
        InputAction.SelectSpecial => KeyCode.Alpha3,
        InputAction.SelectTool => KeyCode.Alpha4,
        _ => KeyCode.None,
    };

    public static bool GetButtonKeyMouse(InputAction action, eFocusState state) => FocusStateManager.CurrentState == state && Input.GetKey(KeyOf(action));
    public static bool GetButtonDownKeyMouse(InputAction action, eFocusState state) => FocusStateManager.CurrentState == state && Input.GetKeyDown(KeyOf(action));
}
