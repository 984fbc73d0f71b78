using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// Key state shared by the hotkey patches. Keys count only in first-person focus, and either shift
/// key counts.
/// </summary>
internal static class Hotkeys
{
    internal const float ShiftEPressWindow = 0.25f;
    internal static bool InPlay => FocusStateManager.CurrentState == eFocusState.FPS;
    internal static bool ShiftHeld =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    // the last time a shift+e press was started.
    internal static float ShiftEPressedAt = -10f;
}
