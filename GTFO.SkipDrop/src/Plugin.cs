using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace GTFO.SkipDrop
{
    /// <summary>
    /// Cuts down the waiting pre-deployment. GTFO takes ~2 minutes before a level actually
    /// starts when dropping from the lobby:
    ///
    ///   StartPreReleaseSequence ......... skippable ("Space - Skip opening animation")
    ///   StartElevatorRide ................ elevator descent, ~30 seconds
    ///   ChangeState
    ///     enter Released ................. non-interactive "preparing level" intro, ~30 seconds (needs skipping)
    ///     enter CommandPromptBeforeStart . prompt that waits for you to press Enter  <- drop starts here
    ///     enter CommandPromptStart ....... the drop, a few seconds
    ///     enter InLevel .................. in game
    ///
    /// The drop happens some while after CommandPromptBeforeStart. The waiting between Released
    /// and CommandPromptBeforeStart is only the elevator's descent, so the drop can be speeded up
    /// by shortening that.
    ///
    /// How:
    ///
    ///   StartPreReleaseSequence ............................ SkipPreReleaseSequence is called right away
    ///   m_startDelay / m_engineStartDelay / m_endDur ....... Plugin.RideTimings       (the ride)
    ///   Global.FastElevator / MinTimeLooping ............... fast elevator + no looping delay
    ///
    ///   FastElevator is restored once StopElevatorRide has run.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInProcess("GTFO.exe")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "WelraDor.GTFO.SkipDrop";
        public const string NAME = "GTFO.SkipDrop";
        public const string VERSION = "4.0.0";

        // (property, seconds) on ElevatorRide.Current.
        private static readonly (string Property, float Seconds)[] RideTimings = new[]
        {
            ("m_startDelay",       0.0f),   // the main wait before the elevator moves
            ("m_engineStartDelay", 0.0f),   // before the engine audio kicks in
            ("m_endDur",           0.1f),   // the descent phase itself
        };

        private static ManualLogSource _log = null;
        private static MethodInfo _skipPreRelease = null;
        private static PropertyInfo _fastElevator = null;
        private static PropertyInfo _minTimeLooping = null;
        private static PropertyInfo _current = null;
        private static readonly List<PropertyInfo> _rideTimings = new List<PropertyInfo>();
        private static readonly Stopwatch _dropTimer = new Stopwatch();
        private static object _savedFastElevator = null; // the flag value, so it can be restored after the drop

        // The current phase and when it started, so each log line reports how long the last phase took.
        private static double _phaseStart = 0;
        private static string _phase = null;

        public override void Load()
        {
            _log = Log;
            var rideType = AccessTools.TypeByName("ElevatorRide");
            var preReleaseMethod = AccessTools.Method(rideType, "StartPreReleaseSequence");
            var rideMethod = AccessTools.Method(rideType, "StartElevatorRide");
            var finishMethod = AccessTools.Method(rideType, "StopElevatorRide");
            var changeState = AccessTools.Method(rideType, "ChangeState");
            _skipPreRelease = AccessTools.Method(rideType, "SkipPreReleaseSequence");
            _minTimeLooping = AccessTools.Property(rideType, "MinTimeLooping");
            _current = AccessTools.Property(rideType, "Current");
            _fastElevator = AccessTools.Property(AccessTools.TypeByName("Globals.Global"), "FastElevator");

            foreach (var (property, _) in RideTimings)
                _rideTimings.Add(AccessTools.Property(rideType, property));

            // Any null member means the game no longer matches these names; every patch is skipped
            // so nothing half-applies.
            if (new object[] { preReleaseMethod, rideMethod, finishMethod, changeState, _skipPreRelease, _minTimeLooping, _fastElevator, _current }.Concat(_rideTimings).Any(m => m == null))
            {
                Log.LogError("Elevator members not found - game update? Drop will not be skipped.");
                return;
            }

            var harmony = new Harmony(GUID);
            harmony.Patch(preReleaseMethod, postfix: new HarmonyMethod(typeof(Plugin), nameof(SkipPreRelease)));
            harmony.Patch(rideMethod, prefix: new HarmonyMethod(typeof(Plugin), nameof(SpeedUpDrop)));
            harmony.Patch(finishMethod, postfix: new HarmonyMethod(typeof(Plugin), nameof(RestoreAfterDrop)));

            // Log when we enter each phase, so the log shows how long each one takes.
            harmony.Patch(changeState, prefix: new HarmonyMethod(typeof(Plugin), nameof(LogPhase)));

            Log.LogInfo($"{NAME} v{VERSION} loaded.");
        }

        // The opening animation while the drop is being set up. Patched onto
        // StartPreReleaseSequence.
        private static void SkipPreRelease()
        {
            // Invoked as a static method with no arguments; an exception is logged and the
            // sequence plays normally.
            try
            {
                _skipPreRelease.Invoke(null, null);
            }
            catch (Exception ex)
            {
                _log.LogError($"Couldn't skip the opening animation: {ex}");
            }
        }

        /// <summary>
        /// Prefix on StartElevatorRide, so the flag and timings are set before the ride reads them.
        /// A failure partway leaves whatever was already set, and the timer keeps running.
        /// </summary>
        private static void SpeedUpDrop()
        {
            // Restart plus clearing the phase makes each drop's timing start from zero even if an
            // earlier drop never reached StopElevatorRide.
            _dropTimer.Restart();
            _phaseStart = 0;
            _phase = null;
            try
            {
                // Save the flag's original value so it can be put back once the drop is done.
                if (_savedFastElevator == null)
                    _savedFastElevator = _fastElevator.GetValue(null);

                _fastElevator.SetValue(null, true);
                // ChangeType fits the literal 0 to whatever numeric type the property declares, so
                // an int or a float both work.
                _minTimeLooping.SetValue(null, Convert.ChangeType(0, _minTimeLooping.PropertyType));

                var current = _current.GetValue(null);
                // With no current ride only the global flag and MinTimeLooping are changed; the
                // per-ride delays stay as they are.
                if (current == null)
                {
                    _log.LogWarning("ElevatorRide.Current is null - ride delays not cut.");
                    return;
                }

                // RideTimings and _rideTimings share an index, since Load filled _rideTimings in
                // the same order; reordering one without the other sets the wrong delay.
                for (int i = 0; i < RideTimings.Length; i++)
                    _rideTimings[i].SetValue(current, Convert.ChangeType(RideTimings[i].Seconds, _rideTimings[i].PropertyType));
            }
            catch (Exception ex)
            {
                _log.LogError($"Couldn't speed up the drop, leaving it vanilla: {ex}");
            }
        }

        // Called on every state change. Logs how long the previous phase took, so the log shows
        // where the time actually goes before and after the drop. __0 is the new state.
        private static void LogPhase(object __0)
        {
            // Phases are only timed between SpeedUpDrop and RestoreAfterDrop; state changes
            // outside a drop are ignored.
            if (!_dropTimer.IsRunning)
                return;

            try
            {
                double now = _dropTimer.Elapsed.TotalSeconds;

                // The first state change after the timer starts has no previous phase, so it only
                // records a start. For example, entering Released at 2.0s and
                // CommandPromptBeforeStart at 5.5s logs "Drop phase Released: 3.5s".
                if (_phase != null)
                    _log.LogInfo($"Drop phase {_phase}: {now - _phaseStart:0.0}s");

                // A null state leaves _phase null, so the following change logs nothing for it.
                _phase = __0?.ToString();
                _phaseStart = now;
            }
            catch (Exception ex)
            {
                _log.LogError($"Couldn't log drop phase: {ex}");
            }
        }

        // Handed back once the elevator has stopped, so nothing is left changed for the rest of
        // the session.
        private static void RestoreAfterDrop()
        {
            try
            {
                // Null means SpeedUpDrop never saved a value, so there is nothing to put back.
                if (_savedFastElevator != null)
                    _fastElevator.SetValue(null, _savedFastElevator);
            }
            catch (Exception ex)
            {
                _log.LogError($"Couldn't restore FastElevator: {ex}");
            }

            // Cleared even if restoring threw, so the next drop saves a fresh original.
            _savedFastElevator = null;

            if (_dropTimer.IsRunning)
                _log.LogInfo($"Drop took {_dropTimer.Elapsed.TotalSeconds:0.0}s.");

            // Reset stops the timer, which makes LogPhase ignore later state changes until the
            // next ride.
            _dropTimer.Reset();
        }
    }
}
