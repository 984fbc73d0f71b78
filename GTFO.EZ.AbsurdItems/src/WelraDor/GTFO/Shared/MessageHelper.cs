/*
 * Shows text on one of four HUD channels, picked by MessageType, and reports whether the text
 * reached one. It returns false when the target layer doesn't exist yet, or, after logging, when
 * the call throws. UpUntil and Routine keep their values in AppDomain data, so every plugin loaded
 * in the process sees the same ones.
 */
using GameData;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

/// <summary>
/// Shows short messages on the in-game HUD: warden text, event log, center text or subtitle.
/// </summary>
internal static partial class MessageHelper
{
    internal const float DefaultSeconds = 5f;

    private const string UpUntilKey = "WelraDor.GTFO.WardenMessageUpUntil";
    private const string RoutineKey = "WelraDor.GTFO.WardenMessageRoutine";

    private const float RevealSpeed = 200f;
    private const float StaleMargin = 3f;

    internal static bool Show(string text, MessageType type = MessageType.Warden, float seconds = DefaultSeconds)
    {
        try
        {
            // A very short duration is raised to half a second. For example, 0.1 becomes 0.5.
            seconds = Mathf.Max(0.5f, seconds);

            // An unrecognised MessageType shows nothing and returns false.
            return type switch
            {
                MessageType.Warden => Warden(text, seconds),
                MessageType.EventLog => EventLog(text),
                MessageType.Center => Center(text, seconds),
                MessageType.Subtitle => Subtitle(text, seconds),
                _ => false
            };
        }
        catch (Exception ex)
        {
            SharedOwner.Log.LogInfo(text + " (no " + type + " message: " + ex.Message + ")");
            return false;
        }
    }

    private static bool EventLog(string text)
    {
        var log = GuiManager.PlayerLayer?.m_gameEventLog;
        if (log == null) return false;

        // The event log takes no duration, so seconds is ignored here.
        log.AddLogItem(text, eGameEventChatLogType.AUTOLOG);
        return true;
    }

    private static bool Center(string text, float seconds)
    {
        var layer = GuiManager.InteractionLayer;
        if (layer == null) return false;

        layer.SetTimedMessage(text, seconds, ePUIMessageStyle.Default);
        return true;
    }

    private static bool Subtitle(string text, float seconds)
    {
        var subs = GuiManager.PlayerLayer?.m_subtitles;
        if (subs == null) return false;

        subs.ShowSingleLineSubtitle(text, seconds);
        return true;
    }

    private static float UpUntil
    {
        // Returns 0 when nothing is stored yet or the stored value isn't a float.
        get => AppDomain.CurrentDomain.GetData(UpUntilKey) is float f ? f : 0f;
        set => AppDomain.CurrentDomain.SetData(UpUntilKey, value);
    }

    private static IntPtr Routine
    {
        // Returns IntPtr.Zero when nothing is stored yet or the stored value isn't an IntPtr.
        get => AppDomain.CurrentDomain.GetData(RoutineKey) is IntPtr p ? p : IntPtr.Zero;
        set => AppDomain.CurrentDomain.SetData(RoutineKey, value);
    }
}
