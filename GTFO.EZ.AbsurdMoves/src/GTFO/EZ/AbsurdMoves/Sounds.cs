using System;
using System.Collections.Generic;
using UnityEngine;

namespace GTFO.EZ.AbsurdMoves
{
    // Shared plumbing for the moves: post a vanilla Wwise event by name at a position, and keep one looping cell
    // sound alive per continuously-emitting move.
    internal static class Sounds
    {
        /// <summary>
        /// Names that failed once, so each failing event is logged a single time; the set only
        /// grows.
        /// </summary>
        private static readonly HashSet<string> failed = new HashSet<string>();

        // Posts a vanilla Wwise event by name; a failure is logged once per event name.
        internal static void Play(string eventName, Vector3 position)
        {
            // Null or blank names are ignored without a log.
            if (String.IsNullOrWhiteSpace(eventName) == true) return;
            try
            {
                CellSound.Post(eventName.Trim(), position);
            }
            catch (Exception e)
            {
                if (failed.Add(eventName)) Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves couldn't play sound '{eventName}': {e.Message}");
            }
        }
    }

    // A looping cell sound for one continuous emission (a move that stays active frame after frame), one
    // CellSoundPlayer per key, so one loop's release can't cut into another's.
    internal sealed class LoopSounds : MonoBehaviour
    {
        private sealed class Loop
        {
            public CellSoundPlayer Player;
            public Vector3 Position;
            public float LastTouch;
            public string StopEvent = "";
        }

        /// <summary>
        /// Shared by every LoopSounds instance; one key holds one loop.
        /// </summary>
        private static readonly Dictionary<string, Loop> loops = new Dictionary<string, Loop>();
        private const float StopAfter = 0.25f; // stop once the move hasn't touched its loop for this long

        public LoopSounds(IntPtr ptr) : base(ptr) { }

        // Start the loop (named by move) or keep it alive: call every frame the move is active; it stops itself
        // shortly after the move goes idle, posting its stop event if it has one.
        internal static void Touch(string key, string startEvent, string stopEvent, Vector3 position)
        {
            // With a blank start event the loop is neither created nor refreshed, so an existing
            // one under this key expires.
            if (String.IsNullOrWhiteSpace(startEvent)) return;
            try
            {
                if (!loops.TryGetValue(key, out Loop loop))
                {
                    // The stop event is fixed when the loop is created; later calls can't change
                    // it.
                    loop = new Loop { Player = new CellSoundPlayer(position), StopEvent = stopEvent };
                    loop.Player.Post(startEvent.Trim(), position);
                    loops[key] = loop;
                }
                else
                {
                    loop.Player.UpdatePosition(position);
                }
                loop.Position = position;
                loop.LastTouch = Time.time;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves couldn't run loop sound '{startEvent}': {e.Message}");
                // A loop that fails is dropped without being recycled; the next call under the key
                // starts a new one.
                loops.Remove(key);
            }
        }

        private void Update()
        {
            if (loops.Count == 0) return;
            // Keys are collected first because removing entries while enumerating the dictionary
            // would throw.
            List<string> stale = null; // allocates only while expirations are actually pending
            foreach (KeyValuePair<string, Loop> kv in loops)
            {
                // 0.25 s covers several frames at 30 fps (0.033 s each), so a briefly skipped
                // frame doesn't stop the loop.
                if (Time.time - kv.Value.LastTouch > StopAfter) (stale ?? (stale = new List<string>())).Add(kv.Key);
            }
            if (stale == null) return;
            foreach (string key in stale)
            {
                Loop loop = loops[key];
                loops.Remove(key);
                try
                {
                    // With a stop event, post it at this loop's position; without one, just stop the player.
                    if (!String.IsNullOrWhiteSpace(loop.StopEvent))
                        loop.Player.Post(loop.StopEvent.Trim(), loop.Position);
                    else
                        loop.Player.Stop();
                    // The player is recycled whichever way it was stopped.
                    loop.Player.Recycle();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning($"GTFO.EZ.AbsurdMoves couldn't stop a loop sound: {e.Message}");
                }
            }
        }
    }
}
