using UnityEngine;

namespace WelraDor.GTFO.Shared;

/// <summary>How a mod message is shown.</summary>
internal enum MessageType
{
    Warden,    // the warden message box
    EventLog,  // chat-style game event log
    Center,    // timed centre prompt; needs the interaction layer
    Subtitle,  // single-line subtitle
}

/// <summary>
/// Mod messages in the game's own UI, chosen per call. Plugin-owned state lives in the AppDomain, so
/// every copy of the shared module reads and writes the same values.
/// </summary>
internal static partial class MessageHelper
{
    /// <summary>
    /// Returns false when the chosen UI is missing or throws. Callers can then fall back to the
    /// plugin log, as InfiniteToggles.Show does.
    /// </summary>
    internal static bool Show(string text, MessageType type = MessageType.Warden, float seconds = DefaultSeconds)
    {
        try
        {
            // Durations under half a second are raised: 0 or a negative value becomes 0.5, while 5
            // stays 5.
            seconds = Mathf.Max(MinSeconds, seconds);
            return type switch
            {
                MessageType.Warden => Warden(text, seconds),
                MessageType.EventLog => EventLog(text),
                MessageType.Center => Center(text, seconds),
                MessageType.Subtitle => Subtitle(text, seconds),
                _ => false,
            };
        }
        catch (Exception exception)
        {
            SharedOwner.Log.LogInfo($"{text} (no {type} message: {exception.Message})");
            return false;
        }
    }

    // The chat-style game event log.

    private static bool EventLog(string text)
    {
        // The player layer or its event log may be absent, in which case nothing is shown and
        // false goes back to the caller.
        var log = GuiManager.PlayerLayer?.m_gameEventLog;
        if (log == null) return false;

        log.AddLogItem(text, eGameEventChatLogType.System);
        return true;
    }

    /// <summary>The timed centre prompt.</summary>
    private static bool Center(string text, float seconds)
    {
        var layer = GuiManager.InteractionLayer;
        if (layer == null) return false;

        layer.SetTimedMessage(text, seconds, ePUIMessageStyle.Default, 0);
        return true;
    }

    /// <summary>A single subtitle line.</summary>
    private static bool Subtitle(string text, float seconds)
    {
        var subtitles = GuiManager.PlayerLayer?.m_subtitles;
        if (subtitles == null) return false;

        subtitles.ShowSingleLineSubtitle(text, seconds);
        return true;
    }

    internal const float DefaultSeconds = 5f;
    private const float MinSeconds = 0.5f;
    private const string UpUntilKey = "WelraDor.GTFO.WardenMessageUpUntil";
    private const string RoutineKey = "WelraDor.GTFO.WardenMessageRoutine";

    private const float RevealSpeed = 200f;
    private const float StaleMargin = 3f;

    /// <summary>
    /// Kept in the AppDomain rather than a static field so all copies in sibling plugins share one
    /// value; a missing entry reads as 0.
    /// </summary>
    private static float UpUntil { get => AppDomain.CurrentDomain.GetData(UpUntilKey) is float value ? value : 0f; set => AppDomain.CurrentDomain.SetData(UpUntilKey, value); }
    /// <summary>
    /// Shared the same way; a missing entry reads as IntPtr.Zero.
    /// </summary>
    private static IntPtr Routine { get => AppDomain.CurrentDomain.GetData(RoutineKey) is IntPtr value ? value : IntPtr.Zero; set => AppDomain.CurrentDomain.SetData(RoutineKey, value); }
}
