// Stand-in for the game's GUI and focus state: each place a message can go keeps what it was given; nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum eFocusState { None, MainMenu, FPS, Map, Dead, ComputerTerminal, GlobalPopupMessage, InLevel = FPS }

public static class FocusStateManager
{
    public static eFocusState CurrentState { get; private set; } = eFocusState.MainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eFocusState state, bool force = false) => CurrentState = state;
}

public enum eGameEventChatLogType { GameEvent, System, IncomingChat, OutgoingChat }

public enum ePUIMessageStyle { Default, Warning, Bioscan, Message }

public class PUI_GameEventLog : MonoBehaviour
{
    public PUI_GameEventLog(IntPtr pointer) : base(pointer) { }
    public List<string> Items { get; } = new();
    public void AddLogItem(string log, eGameEventChatLogType type = eGameEventChatLogType.GameEvent) => Items.Add(log);
}

public class PUI_Subtitles : MonoBehaviour
{
    public PUI_Subtitles(IntPtr pointer) : base(pointer) { }
    public string? Line { get; private set; }
    public void ShowSingleLineSubtitle(string text, float duration) => Line = text;
}

/// <summary>The warden's message box: the text currently in it, and whether it is up.</summary>
public class PUI_WardenIntel : MonoBehaviour
{
    public PUI_WardenIntel(IntPtr pointer) : base(pointer) { }
    public string Text { get; private set; } = "";
    public bool Visible { get; private set; }
    public void SetIntelText(string text) => Text = text;
    public void SetVisible(bool visible) => Visible = visible;
}

public class PlayerGuiLayer : MonoBehaviour
{
    public PlayerGuiLayer(IntPtr pointer) : base(pointer) { }

    /// <summary>Warden intel: after the delay, the message stands in the warden box for its duration.</summary>
    public void ShowWardenIntel(string message, float delay, float duration) => StartCoroutine(Intel(message, delay, duration));

    private System.Collections.IEnumerator Intel(string message, float delay, float duration)
    {
        yield return new WaitForSeconds(delay);
        m_wardenIntel.SetIntelText(message);
        m_wardenIntel.SetVisible(true);
        yield return new WaitForSeconds(duration);
        m_wardenIntel.SetVisible(false);
    }

    public PUI_GameEventLog m_gameEventLog { get; set; } = null!;
    public PUI_Subtitles m_subtitles { get; set; } = null!;
    public PUI_WardenIntel m_wardenIntel { get; set; } = null!;
}

public partial class InteractionGuiLayer : MonoBehaviour
{
    public InteractionGuiLayer(IntPtr pointer) : base(pointer) { }
    public string? TimedMessage { get; private set; }
    public string? InteractPrompt { get; private set; }
    public bool InteractPromptVisible { get; set; }
    public void SetInteractPrompt(string text, string button, ePUIMessageStyle style) => InteractPrompt = text;
    public float TimedMessageUntil { get; private set; }
    public void SetTimedMessage(string text, float duration, ePUIMessageStyle style, int priority)
    {
        TimedMessage = text;
        TimedMessageUntil = Time.time + duration;
    }
}

public static class GuiManager
{
    /// <summary>The last locator beacon and terminal ping set: where, and for which terminal item.</summary>
    public static (Vector3 At, uint Id)? LocatorBeacon { get; private set; }
    public static (Vector3 At, uint Id)? TerminalPing { get; private set; }
    public static void AttemptSetLocatorBeacon(bool active, Vector3 position, uint id) => LocatorBeacon = active ? (position, id) : null;
    public static void AttemptSetTerminalPing(bool active, Vector3 position, uint id) => TerminalPing = active ? (position, id) : null;

    public static PlayerGuiLayer? PlayerLayer { get; private set; }
    public static InteractionGuiLayer? InteractionLayer { get; private set; }

    /// <summary>The HUD's layers, made at the game's start-up and kept across levels.</summary>
    public static void Setup()
    {
        var gui = new GameObject("GuiManager");
        Object.DontDestroyOnLoad(gui);
        PlayerLayer = gui.AddComponent<PlayerGuiLayer>();
        PlayerLayer.m_gameEventLog = gui.AddComponent<PUI_GameEventLog>();
        PlayerLayer.m_subtitles = gui.AddComponent<PUI_Subtitles>();
        PlayerLayer.m_wardenIntel = gui.AddComponent<PUI_WardenIntel>();
        InteractionLayer = gui.AddComponent<InteractionGuiLayer>();
    }
}

/// <summary>The game state of being in a level; Enter runs once the drop lands.</summary>
public class GS_InLevel
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enter()
    {
        GameStateManager.ChangeState(eGameStateName.InLevel);
        FocusStateManager.ChangeState(eFocusState.FPS);
    }
}
