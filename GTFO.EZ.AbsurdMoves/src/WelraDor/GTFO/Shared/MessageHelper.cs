using System;
using UnityEngine;

namespace WelraDor.GTFO.Shared;

/// <summary>Puts a line of text on screen in one of the game's message places.</summary>
internal static partial class MessageHelper
{
	internal const float DefaultSeconds = 5f;

	private const string UpUntilKey = "WelraDor.GTFO.WardenMessageUpUntil";
	private const string RoutineKey = "WelraDor.GTFO.WardenMessageRoutine";
	private const float RevealSpeed = 200f;
	private const float StaleMargin = 3f;

	/// <summary>Shows the text; false when the place for it isn't there (or failed).</summary>
	internal static bool Show(string text, MessageType type = MessageType.Warden, float seconds = DefaultSeconds)
	{
		try
		{
			// Times are raised to at least half a second, so a zero or negative time still shows.
			seconds = Mathf.Max(0.5f, seconds);
			return type switch
			{
				MessageType.Warden => Warden(text, seconds),
				MessageType.EventLog => EventLog(text),
				MessageType.Center => Center(text, seconds),
				MessageType.Subtitle => Subtitle(text, seconds),
				_ => false,
			};
		}
		catch (Exception e)
		{
			SharedOwner.Log.LogInfo($"{text} (no {type} message: {e.Message})");
			return false;
		}
	}

	private static bool EventLog(string text)
	{
		PUI_GameEventLog log = GuiManager.PlayerLayer?.m_gameEventLog;
		if (log == null)
		{
			return false;
		}

		log.AddLogItem(text, eGameEventChatLogType.GameEvent);
		return true;
	}

	private static bool Center(string text, float seconds)
	{
		InteractionGuiLayer layer = GuiManager.InteractionLayer;
		if (layer is null)
		{
			return false;
		}

		layer.SetTimedMessage(text, seconds, default(ePUIMessageStyle), 0);
		return true;
	}

	private static bool Subtitle(string text, float seconds)
	{
		PUI_Subtitles subtitles = GuiManager.PlayerLayer?.m_subtitles;
		if (subtitles == null)
		{
			return false;
		}

		subtitles.ShowSingleLineSubtitle(text, seconds);
		return true;
	}

	/// <summary>Until when the current warden message is up - shared across the mods in this process.</summary>
	private static float UpUntil
	{
		// These values live in AppDomain data, not in statics, because each sibling mod has its
		// own copy of this class and static fields would not be shared between them.
		get => AppDomain.CurrentDomain.GetData(UpUntilKey) is float until ? until : 0f;
		set => AppDomain.CurrentDomain.SetData(UpUntilKey, value);
	}

	/// <summary>The routine that runs the current warden message - shared across the mods in this process.</summary>
	private static nint Routine
	{
		get => AppDomain.CurrentDomain.GetData(RoutineKey) is nint routine ? routine : IntPtr.Zero;
		set => AppDomain.CurrentDomain.SetData(RoutineKey, value);
	}
}
