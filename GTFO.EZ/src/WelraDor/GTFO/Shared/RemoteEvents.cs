using System;
using GTFO.API;

namespace WelraDor.GTFO.Shared
{
    /// <summary>
    /// Typed network event registration. GTFO.API exposes base registration and
    /// invocation only; this helper adds shared exception logging for the callback.
    /// </summary>
    internal static class RemoteEvents
    {
        /// <summary>
        /// Registers a typed network event. <typeparamref name="T"/> must be
        /// a struct, per <see cref="NetworkAPI.RegisterEvent{T}"/>'s constraint.
        /// </summary>
        internal static void Register<T>(string eventName, Action<ulong, T> onReceive) where T : struct
        {
            // The wrapper catches and logs a failing handler, so the exception never propagates
            // into NetworkAPI's dispatch.
            NetworkAPI.RegisterEvent<T>(eventName, (sender, message) =>
            {
                try
                {
                    onReceive(sender, message);
                }
                catch (Exception e)
                {
                    // The event name and sender lookup tell failing handlers apart in the log.
                    SharedOwner.Log.LogError(
                        $"Couldn't handle network event {eventName} from {sender}: {e}");
                }
            });
        }
    }
}
