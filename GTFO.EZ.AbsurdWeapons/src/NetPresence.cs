using System;
using System.Collections.Generic;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using WelraDor.GTFO.Shared;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// Keeps track of which players run this mod, so a client can warn when the
/// host lacks it. In a level it says hello to everyone now and then and
/// answers the hellos of others.
/// </summary>
internal sealed class NetPresence : MonoBehaviour
{
    /// <summary>
    /// Every copy of the mod must use this exact name. A peer listening on any other name never
    /// sees these hellos.
    /// </summary>
    private const string HelloEvent = "WelraDor.GTFO.EZ.AbsurdWeapons.Hello.v2";

    /// <summary>Seconds between hellos while in a level.</summary>
    private const float HelloEverySeconds = 5f;

    /// <summary>Hellos go out regardless for this long after a level starts.</summary>
    private const float LevelStartHelloSeconds = 30f;

    /// <summary>No warning before this long into a level.</summary>
    private const float WarnGraceSeconds = 10f;

    private static readonly HashSet<ulong> withMod = new();

    private static bool inLevel;
    private static bool warned;
    private static float levelStartedAt;
    private static float nextHello;

    public NetPresence(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    internal static void Init()
    {
        // Only plain hellos (Reply 0) are answered. Answering replies as well would make two
        // modded players echo each other without end.
        Wire.Register<Hello>(HelloEvent, (sender, message) =>
        {
            if (message.Reply != 0) return;

            // The answer goes to the sender alone. A sender that can't be found as a player gets
            // no answer.
            var player = SNet.TryGetPlayer(sender, out var found) ? found : null;
            if (player != null)
            {
                NetworkAPI.InvokeEvent(HelloEvent, new Hello(1), player,
                                       SNet_ChannelType.GameNonCritical);
            }
        });
    }

    /// <summary>Notes that a player runs this mod.</summary>
    [HideFromIl2Cpp]
    internal static void Seen(ulong sender)
    {
        withMod.Add(sender);
    }

    /// <summary>True when we are the host, or the host has said hello.</summary>
    [HideFromIl2Cpp]
    internal static bool HostHasMod
    {
        get
        {
            if (SNet.IsMaster) return true;
            var master = SNet.Master;
            // With no master known, the host counts as lacking the mod.
            return master != null && withMod.Contains(master.Lookup);
        }
    }

    /// <summary>
    /// Warns once per level, after a grace period, that <paramref name="what"/>
    /// will not work because the host lacks the mod.
    /// </summary>
    [HideFromIl2Cpp]
    internal static void WarnIfHostLacksMod(string what)
    {
        // A failing check is only logged and never reaches the caller.
        try
        {
            // The warned flag is reset only when the level state changes, so this warns at most
            // once per level. The grace period gives the host's hello time to arrive first.
            if (warned || !inLevel || HostHasMod || Time.time - levelStartedAt < WarnGraceSeconds) return;

            warned = true;
            var text = "GTFO.EZ.AbsurdWeapons: the host isn't running this mod - " + what +
                       " won't reach enemies (knockback, Shadow Dagger stealth and Shrink Beam slowdown all need it on the host).";
            MessageHelper.Show(text, MessageType.EventLog, 5f);
            Plugin.Logger.LogWarning(text);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons host check failed: {ex.Message}");
        }
    }

    private void Update()
    {
        try
        {
            var nowInLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
            // Entering or leaving a level re-arms the warning, restarts the grace clock and
            // schedules the first hello one second later.
            if (nowInLevel != inLevel)
            {
                inLevel = nowInLevel;
                warned = false;
                levelStartedAt = Time.time;
                nextHello = Time.time + 1f;
            }

            if (!inLevel || Time.time < nextHello) return;

            nextHello = Time.time + HelloEverySeconds;
            // A level starting at t=100 sends hellos at 101, 106, … 126. From 131 on, hellos go
            // out only while the host is still not known to have the mod.
            if (Time.time - levelStartedAt < LevelStartHelloSeconds || !HostHasMod)
            {
                NetworkAPI.InvokeEvent(HelloEvent, new Hello(0), SNet_ChannelType.GameNonCritical);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdWeapons hello failed: {ex.Message}");
            // After an error this backs off 30 s rather than retrying every frame.
            nextHello = Time.time + LevelStartHelloSeconds;
        }
    }

    /// <summary>A hello, or (Reply 1) the answer to one.</summary>
    private readonly struct Hello
    {
        public readonly byte Reply;

        public Hello(byte reply)
        {
            Reply = reply;
        }
    }
}
