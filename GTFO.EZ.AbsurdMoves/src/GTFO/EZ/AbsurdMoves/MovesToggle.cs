/*
 * A configurable hotkey flips one shared flag that turns all the mod's moves on or off together.
 * Tick polls the key with GetKeyDown, which is true only on the frame of the press. Turning the
 * flag off also resets every move and ends bullet time at once. Each change is shown on screen and
 * logged, and ResetForLevel forces the flag off.
 */
using BepInEx.Configuration;
using WelraDor.GTFO.Shared;
using Player;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves;

internal static class MovesToggle
{
    /// <summary>
    /// Bind must run before Tick, or reading key.Value throws.
    /// </summary>
    private static ConfigEntry<KeyCode> key = null!;

    internal static bool Active { get; private set; }

    internal static void Bind(ConfigFile config)
    {
        key = config.Bind(
            "Moves Toggle",
            "ToggleAbsurdMovesKey",
            KeyCode.Home,
            "Switches every Absurd Move on or off, all at once. Off: the dodge, bullet time, fire mid-air/while running, " +
            "ground pound, mantle, double jump, slide and high jump all do nothing, and whichever of them is in progress " +
            "is cancelled right away. Off at the start of every level.");
    }

    internal static void Tick(PlayerLocomotion loc)
    {
        // Presses are ignored unless Moves.InPlay is true, so the flag cannot change then.
        if (!Moves.InPlay || !Input.GetKeyDown(key.Value))
            return;

        Active = !Active;
        // Only switching off cancels anything; switching on just lets moves start again.
        if (!Active)
            CancelAll(loc);

        Announce(Active ? "Absurd Moves: ON" : "Absurd Moves: OFF");
    }

    /// <summary>
    /// This assigns false rather than toggling, so every level starts with the moves off, whatever
    /// the previous state.
    /// </summary>
    internal static void ResetForLevel() => Active = false;

    /// <summary>The player's nickname from SNet; "someone" when no player has that lookup (0: no local player).</summary>
    internal static string PlayerName(ulong lookup)
        => SNetwork.SNet.TryGetPlayer(lookup, out var player) && player != null ? player.NickName : "someone";

    private static void CancelAll(PlayerLocomotion loc)
    {
        GroundPound.Reset(loc);
        Mantle.Reset();
        AirMoves.Reset();
        Slide.Reset();
        HighJump.Reset();
        DodgeRunner.Cancel();
        BulletTime.ForceEnd();
    }

    private static void Announce(string message)
    {
        MessageHelper.Show(message, MessageType.Center, 3f);
        Plugin.Logger.LogInfo($"GTFO.EZ.AbsurdMoves: {message}");
    }
}
