using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using GTFO.EZ.Core;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.Patches
{
    /// <summary>
    /// Makes the lobby host's GTFO.EZ level settings the ones the level is built from on every
    /// peer, and this client's own when there is no other host. A client says hello with its mod
    /// fingerprints; the host answers with its fingerprints and level settings, and re-sends them
    /// while no level is built. Differences are logged and shown as in-game notices.
    ///
    /// Only level settings travel; the rest stay each player's own. Absurd Items's level numbers
    /// travel too (AbsurdItemsLevel), under a prefixed key.
    /// </summary>
    internal static class LevelSettingsSync
    {
        /// <summary>
        /// Every peer must use the same event names, or hellos and host messages go unheard.
        /// </summary>
        private const string HelloEvent = "WelraDor.GTFO.EZ.LevelSettings.Hello";
        private const string HostEvent = "WelraDor.GTFO.EZ.LevelSettings.Host";

        /// <summary>The host's values are re-sent this often in case a broadcast was missed.</summary>
        private const float HostHeartbeatSeconds = 5f;
        private const float HelloRetrySeconds = 5f;
        private const float CheckSeconds = 1f;

        private static bool _registered;
        private static bool _broken;
        private static ulong _master;
        private static bool _hostValuesReceived;
        private static float _nextHello;
        private static float _nextHeartbeat;
        private static float _nextCheck;
        private static string _lastHostDifferences = "";
        private static ulong _lastBroadcastHash;

        /// <summary>Between a build starting and its cleanup - the one window where re-applying needs a restart.</summary>
        private static bool _levelBuilt;
        /// <summary>
        /// Cleared on a successful apply and at cleanup, so the too-late notice shows at most once
        /// per built level.
        /// </summary>
        private static bool _tooLateWarned;
        private static readonly List<string> Notices = new();

        /// <summary>A handler or tick that throws shouldn't be retried every frame - or kill the loop.</summary>
        private const float BackoffSeconds = 5f;
        private static float _backoffUntil;
        private static int _errors;

        /// <summary>
        /// Hellos a non-host sends in a lobby, then it gives up - a host that still has nothing
        /// then is running without this version (which the level-build warning covers).
        /// </summary>
        private const int MaxHellos = 6;
        private static int _hellos;

        internal static void Init()
        {
            try
            {
                LevelAPI.OnBuildStart += OnBuildStart;
                LevelAPI.OnEnterLevel += OnEnterLevel;
                LevelAPI.OnLevelCleanup += OnLevelCleanup;
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Logger.LogWarning($"Level settings sync is off (GTFO-API unavailable?): {e.Message}");
            }
        }

        internal static void Tick()
        {
            // Unscaled time, so timers keep running while the game's time scale is changed.
            if (_broken || Time.unscaledTime < _backoffUntil) return;
            try
            {
                Register();
                var now = Time.unscaledTime;
                var master = SNetwork.SNet.Master;
                // 0 stands for having no master, so leaving a lobby also counts as a master
                // change.
                var lookup = master != null ? master.Lookup : (ulong)0;
                if (lookup != _master) OnMasterChanged(lookup);

                // Hellos stop once values arrive, or after MaxHellos tries 5 s apart: about 25 s,
                // first at 0 s and last at 25 s.
                if (IsClientOfAnotherHost() && !_hostValuesReceived && now >= _nextHello && _hellos < MaxHellos)
                {
                    _nextHello = now + HelloRetrySeconds;
                    _hellos++;
                    NetworkAPI.InvokeFreeSizedEvent(HelloEvent, LevelSettingsCodec.EncodeHello(ModFingerprints.Local()),
                        master, SNetwork.SNet_ChannelType.GameNonCritical);
                }

                // Only while no level is built the host re-sends its values - at once when they changed.
                if (SNetwork.SNet.IsMaster && master != null && !_levelBuilt)
                {
                    var payload = HostPayload(out var hash);
                    // A change in the hash sends at once. Otherwise it is a heartbeat every 5 s.
                    if (now >= _nextHeartbeat || hash != _lastBroadcastHash)
                    {
                        _nextHeartbeat = now + HostHeartbeatSeconds;
                        _lastBroadcastHash = hash;
                        NetworkAPI.InvokeFreeSizedEvent(HostEvent, payload, SNetwork.SNet_ChannelType.GameNonCritical);
                    }
                }

                if (now >= _nextCheck)
                {
                    _nextCheck = now + CheckSeconds;
                    EnsureApplied();
                }
            }
            catch (Exception e)
            {
                // A failing tick pauses the loop for 5 s. Only the first three failures are
                // logged, to keep the log readable.
                _backoffUntil = Time.unscaledTime + BackoffSeconds;
                if (_errors++ < 3)
                    Plugin.Logger.LogWarning($"Level settings sync hit an error (retrying in {BackoffSeconds:0} s): {e.Message}");
            }
        }

        /// <summary>In a lobby with a host that isn't this client.</summary>
        private static bool IsClientOfAnotherHost() =>
            SNetwork.SNet.IsMaster == false && SNetwork.SNet.Master != null &&
            SNetwork.SNet.LocalPlayer != null && SNetwork.SNet.Master.Lookup != SNetwork.SNet.LocalPlayer.Lookup;

        private static void Register()
        {
            if (_registered) return;
            _registered = true;

            // These checks avoid registering an event name that is already on the bus.
            if (!NetworkAPI.IsEventRegistered(HelloEvent))
                NetworkAPI.RegisterFreeSizedEvent(HelloEvent, Safe(OnHello, HelloEvent));

            if (!NetworkAPI.IsEventRegistered(HostEvent))
                NetworkAPI.RegisterFreeSizedEvent(HostEvent, Safe(OnHost, HostEvent));
        }

        /// <summary>A malformed packet can't break the bus or the loop.</summary>
        private static Action<ulong, byte[]> Safe(Action<ulong, byte[]> handler, string name) =>
            (sender, bytes) =>
            {
                try { handler(sender, bytes); }
                catch (Exception e) { Plugin.Logger.LogError($"Couldn't handle {name} from {sender}: {e}"); }
            };

        /// <summary>Level settings plus fingerprints - the payload the host's messages carry.</summary>
        private static byte[] HostPayload(out ulong hash)
        {
            var mods = ModFingerprints.Local();
            var settings = LevelSettings.Local();
            // AbsurdItems's keys carry the wire prefix, so they can't collide with GTFO.EZ's own
            // keys.
            settings.AddRange(AbsurdItemsLevel.Wire());
            hash = LevelFingerprint.Compute(settings);
            // Fold in the mod fingerprints too.
            foreach (var mod in mods)
                hash = hash * 31 + mod.SettingsHash + mod.InjectedMask + (mod.Installed ? 1uL : 0uL);
            return LevelSettingsCodec.EncodeHost(mods, settings);
        }

        /// <summary>A new master means a new lobby: what was heard from the old one is forgotten.</summary>
        private static void OnMasterChanged(ulong master)
        {
            _master = master;
            _hostValuesReceived = false;
            _nextHello = 0f;
            _hellos = 0;
            _nextHeartbeat = 0f;
            _lastHostDifferences = "";
            Notices.Clear();

            // The host's values are dropped only when they were in force, and then this client's
            // own values are applied again.
            if (!LevelSettings.Host.Active) return;
            LevelSettings.Host.Clear();
            Plugin.Logger.LogInfo("Level settings sync: no longer in that host's lobby - back to your own level settings.");
            EnsureApplied();
        }

        private static void OnHello(ulong sender, byte[] bytes)
        {
            // Only the host answers hellos. A client that receives one ignores it.
            if (!SNetwork.SNet.IsMaster) return;

            if (!LevelSettingsCodec.TryDecodeHello(bytes, out var theirs))
            {
                Plugin.Logger.LogWarning(
                    $"Level settings sync: {Name(sender)} sent fingerprints this GTFO.EZ version can't read (a different GTFO.EZ version?).");
                return;
            }

            var differences = FingerprintComparison.Differences(ModFingerprints.Local(), theirs, Name(sender));
            foreach (var d in differences)
                Notify(Name(sender) + ": " + d +
                       (d.StartsWith("GTFO.EZ:") ? " - their game uses your GTFO.EZ level settings" :
                        d.StartsWith($"{AbsurdItemsLevel.Name}: level settings differ", StringComparison.Ordinal)
                            ? " - their game uses yours if its GTFO.EZ.AbsurdItems is up to date"
                            : " - their level may differ from yours"));
            if (differences.Count == 0)
                Plugin.Logger.LogInfo($"Level settings sync: {Name(sender)}'s level settings match yours.");

            // The reply goes to the sender alone, so a joining client gets values without waiting
            // for the heartbeat.
            if (SNetwork.SNet.TryGetPlayer(sender, out var player) && player != null)
                NetworkAPI.InvokeFreeSizedEvent(HostEvent, HostPayload(out _), player, SNetwork.SNet_ChannelType.GameNonCritical);
        }

        private static void OnHost(ulong sender, byte[] bytes)
        {
            if (SNetwork.SNet.IsMaster) return;
            var host = SNetwork.SNet.Master;
            // Host messages from anyone but the current master are ignored.
            if (host == null || host.Lookup != sender) return;

            if (!LevelSettingsCodec.TryDecodeHost(bytes, out var theirs, out var values))
            {
                // An unreadable payload still counts as received. That stops the hellos and the
                // build-start "no values" warning, and the notice shows only once per lobby.
                if (!_hostValuesReceived)
                    Notify("The host's GTFO.EZ is a version whose level settings this one can't read - this level is " +
                           "built from your own and may differ from the host's");
                _hostValuesReceived = true;
                return;
            }

            var firstValues = !_hostValuesReceived;
            _hostValuesReceived = true;
            LevelSettings.Host.Set(values);

            var differences = FingerprintComparison.Differences(ModFingerprints.Local(), theirs, "the host");
            var joined = string.Join("\n", differences);
            // Heartbeats repeat the same differences every 5 s, so notices go out only when the
            // set of differences changes.
            if (joined != _lastHostDifferences)
            {
                _lastHostDifferences = joined;
                foreach (var d in differences)
                    Notify(d + (AbsurdItemsLevel.Fixes(d) ? " - using the host's" : " - your level may differ from the host's"));
            }

            // The per-key log is written once per lobby, on the first values.
            if (firstValues)
            {
                var local = LevelSettings.Local();
                // AbsurdItems's numbers are compared only when it actually takes the host's
                // values.
                if (AbsurdItemsLevel.FollowsHost)
                    local.AddRange(AbsurdItemsLevel.Wire());

                var changed = LevelSettings.Host.Differences(local);
                foreach (var (key, own, hosts) in changed)
                    Plugin.Logger.LogInfo($"Level settings sync: [{key}] {own} -> host's {hosts}");
                foreach (var key in LevelSettings.Host.Missing(local))
                    Plugin.Logger.LogInfo($"Level settings sync: the host didn't send [{key}] - your own value stays.");
                Plugin.Logger.LogInfo($"Level settings sync: host's level settings received ({changed.Count} differ from yours).");
            }
            EnsureApplied();
        }

        /// <summary>
        /// Applies whatever effective values should be in force now - the host's in a lobby, this
        /// client's own otherwise - redoing the level tweaks, or saying they apply from the next
        /// level when this level was already built from other values.
        /// </summary>
        private static void EnsureApplied()
        {
            // Absurd Items's own level numbers follow the host's the same way.
            AbsurdItemsLevel.Push();
            // AbsurdItems is pushed first, so its values are current when the level tweaks are
            // decided.
            switch (LevelSyncRules.Decide(GameDataInit_Initialize_Patch.LevelSnapshotTaken,
                        GameDataInit_Initialize_Patch.AppliedLevelSignature,
                        LevelSettings.EffectiveSignature(), _levelBuilt))
            {
                case LevelReapply.Apply:
                    GameDataInit_Initialize_Patch.ReapplyLevelTweaks(LevelSettings.Host.Active
                        ? "the host's level settings"
                        : "your own level settings");
                    _tooLateWarned = false;
                    break;
                // Warned once, until an apply succeeds or the level is cleaned up.
                case LevelReapply.NeedsRejoin when !_tooLateWarned:
                    _tooLateWarned = true;
                    Notify("The host's GTFO.EZ level settings changed after this level was built - they apply from the next level");
                    break;
            }
        }

        private static void OnBuildStart()
        {
            try
            {
                if (!_broken)
                {
                    EnsureApplied();
                    // A client whose host sent no values builds the level from its own settings - say so.
                    if (LevelSyncRules.WarnNoHostValues(IsClientOfAnotherHost(), _hostValuesReceived))
                        Notify("No level settings came from the host's GTFO.EZ (not installed, or an older version?) - " +
                               "this level is built from your own settings and may not match the host's");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Level settings sync: build-start check failed: {e.Message}");
            }
            // Set after EnsureApplied, so the build-start apply still counts as before the build.
            // It is set even when the check throws.
            _levelBuilt = true;
        }

        /// <summary>Shows notices queued during a build now that the player is in the level proper.</summary>
        private static void OnEnterLevel()
        {
            // Notices shown during the build may have been missed, so they are shown again here.
            foreach (var n in Notices)
                MessageHelper.Show(n, MessageType.EventLog, 5f);
            Notices.Clear();
        }

        private static void OnLevelCleanup()
        {
            _levelBuilt = false;
            _tooLateWarned = false;
        }

        /// <summary>The one warning channel for this feature: warning log, then a readable in-game notice.</summary>
        private static void Notify(string message)
        {
            Plugin.Logger.LogWarning("Level settings sync: " + message);
            // The queue drops duplicates, but the notice is still shown every time.
            if (!Notices.Contains(message)) Notices.Add(message);
            MessageHelper.Show(message, MessageType.EventLog, 5f);
        }

        private static string Name(ulong lookup)
        {
            try
            {
                return SNetwork.SNet.TryGetPlayer(lookup, out var p) && p != null && !string.IsNullOrWhiteSpace(p.NickName)
                    ? p.NickName
                    : "A player";
            }
            catch (Exception)
            {
                return "A player";
            }
        }
    }

    /// <summary>Runs LevelSettingsSync.Tick every frame.</summary>
    internal sealed class LevelSettingsSyncDriver : MonoBehaviour
    {
        public LevelSettingsSyncDriver(IntPtr pointer) : base(pointer) { }

        void Update() => LevelSettingsSync.Tick();
    }
}
