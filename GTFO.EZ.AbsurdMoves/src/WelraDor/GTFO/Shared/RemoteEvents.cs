using System;
using GTFO.API;

namespace WelraDor.GTFO.Shared;

/// <summary>Network events whose handlers can't take the game down with them.</summary>
internal static class RemoteEvents
{
	internal static void Register<T>(string eventName, Action<ulong, T> onReceive) where T : struct
	{
		// Every handler is wrapped, so an exception is logged with the event name and sender and
		// never reaches the network dispatch.
		NetworkAPI.RegisterEvent<T>(eventName, (sender, message) =>
		{
			try
			{
				onReceive(sender, message);
			}
			catch (Exception e)
			{
				SharedOwner.Log.LogError($"Couldn't handle network event {eventName} from {sender}: {e}");
			}
		});
	}
}
