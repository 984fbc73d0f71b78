using System;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

// One way to put a message in any of the game's on-screen places: the warden
// chat popup, the event log, the center text or a subtitle.
internal static partial class MessageHelper
{
    internal const float DefaultSeconds = 5f;

    // When the warden message on screen runs out, kept in the AppDomain rather than
    // on the class. Each mod carries its own copy of this class - anything it keeps
    // on itself is per-mod, so one mod's pending timeout would blank whatever a
    // different mod had put there.
    private const string UpUntilKey = "WelraDor.GTFO.WardenMessageUpUntil";

    // The routine that types the warden chat out, kept the same cross-mod way as the
    // timeout above - a second mod's message must be able to stop the first one's
    // typing, not just its own.
    private const string RoutineKey = "WelraDor.GTFO.WardenMessageRoutine";
    private const float RevealSpeed = 200f;
    private const float StaleMargin = 3f;

    // Returns whether the message was put on screen, so a caller can skip a sound
    // for a message that didn't appear.
    internal static bool Show(string text, MessageType type = MessageType.Warden, float seconds = DefaultSeconds)
    {
        // Any exception below is logged and reported as not shown, so callers never see it.
        try
        {
            // Durations below half a second are raised to it; 0 becomes 0.5.
            seconds = Mathf.Max(0.5f, seconds);
            bool shown;
            switch (type)
            {
                case MessageType.Warden: shown = Warden(text, seconds); break;
                case MessageType.EventLog: shown = EventLog(text); break;
                case MessageType.Center: shown = Center(text, seconds); break;
                case MessageType.Subtitle: shown = Subtitle(text, seconds); break;
                // An unknown type shows nothing and returns false.
                default: shown = false; break;
            }
            return shown;
        }
        catch (Exception e)
        {
            // Info, not an error: a message with nowhere to go is a normal state.
            SharedOwner.Log.LogInfo($"{text} (no {type} message: {e.Message})");
            return false;
        }
    }

    private static bool EventLog(string text)
    {
        // This is null before the player HUD exists, and the caller then gets false.
        PUI_GameEventLog? log = GuiManager.PlayerLayer?.m_gameEventLog;
        if (log == null) return false;

        log.AddLogItem(text, eGameEventChatLogType.GameEvent);
        return true;
    }

    private static bool Center(string text, float seconds)
    {
        InteractionGuiLayer? layer = GuiManager.InteractionLayer;
        if (layer is null) return false;

        layer.SetTimedMessage(text, seconds, ePUIMessageStyle.Default, 0);
        return true;
    }

    // A single subtitle line on the player's HUD.
    private static bool Subtitle(string text, float seconds)
    {
        PUI_Subtitles? subtitles = GuiManager.PlayerLayer?.m_subtitles;
        if (subtitles == null) return false;

        subtitles.ShowSingleLineSubtitle(text, seconds);
        return true;
    }

    private static float UpUntil
    {
        // A missing entry, or one holding another type, reads as 0, which is already past.
        get => AppDomain.CurrentDomain.GetData(UpUntilKey) is float v ? v : 0f;
        set => AppDomain.CurrentDomain.SetData(UpUntilKey, value);
    }

    private static nint Routine
    {
        // Zero means no routine is recorded.
        get => AppDomain.CurrentDomain.GetData(RoutineKey) is nint r ? r : IntPtr.Zero;
        set => AppDomain.CurrentDomain.SetData(RoutineKey, value);
    }
}
