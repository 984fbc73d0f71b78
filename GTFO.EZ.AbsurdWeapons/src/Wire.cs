using System;
using System.Collections.Generic;
using GTFO.API;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Pairs of co-op events: a current one and an older legacy one, both sent for each call.
/// Once a player has been heard on a current event, their legacy copies are ignored, so each
/// call is acted on once.
/// </summary>
internal static class Wire
{
    /// <summary>The players heard from on a current event.</summary>
    private static readonly HashSet<ulong> current = [];

    internal static bool IsCurrent(ulong sender) => current.Contains(sender);

    internal static void Register<T>(string eventName, Action<ulong, T> onReceive) where T : struct =>
        RemoteEvents.Register<T>(eventName, (sender, message) =>
        {
            // Marked before handling, so this sender's legacy copies are dropped from now on.
            current.Add(sender);
            NetPresence.Seen(sender);
            onReceive(sender, message);
        });

    internal static void RegisterLegacy<T>(string eventName, Action<ulong, T> onReceive) where T : struct =>
        RemoteEvents.Register<T>(eventName, (sender, message) =>
        {
            NetPresence.Seen(sender);
            // A player heard only on legacy events is acted on through them.
            if (current.Contains(sender)) return;
            onReceive(sender, message);
        });

    /// <summary>
    /// Sends both versions of a call, current first; see the class note.
    /// </summary>
    internal static void Send<TCurrent, TLegacy>(string eventName, TCurrent message,
        string legacyEventName, TLegacy legacy)
        where TCurrent : struct where TLegacy : struct
    {
        // Current goes first, so a receiver handling the two in order has marked the sender before
        // the legacy copy comes.
        NetworkAPI.InvokeEvent(eventName, message);
        NetworkAPI.InvokeEvent(legacyEventName, legacy);
    }

    /// <summary>Sends both versions of a call, current first, to one player's own game; see the
    /// class note.</summary>
    internal static void SendTo<TCurrent, TLegacy>(SNet_Player target, string eventName,
        TCurrent message, string legacyEventName, TLegacy legacy)
        where TCurrent : struct where TLegacy : struct
    {
        NetworkAPI.InvokeEvent(eventName, message, target);
        NetworkAPI.InvokeEvent(legacyEventName, legacy, target);
    }

    /// <summary>
    /// The player a current event names, or `sender` when it names none (0).
    /// </summary>
    internal static ulong Actor(ulong named, ulong sender) => named == 0 ? sender : named;

    /// <summary>A player's lookup for a current event; 0 when the player or its owner is missing,
    /// so the receiver falls back to the sender.</summary>
    internal static ulong LookupOf(PlayerAgent? player) =>
        player != null && player.Owner != null ? player.Owner.Lookup : 0;
}
