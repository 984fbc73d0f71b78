using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GTFO.EZ.Core;

namespace GTFO.EZ.Patches
{
    /// <summary>
    /// GTFO.EZ.AbsurdItems's level numbers (its loot, grenade and stim pack settings) under host-follow.
    ///
    /// Our side sends its level settings under prefixed keys in the sync's level-settings list, and
    /// sends nothing when it isn't installed. The host's values are handed to AbsurdItems through a
    /// type it declares for that handshake, found by name - GTFO.EZ doesn't reference AbsurdItems,
    /// so a version of AbsurdItems without the hook only gets a difference warned about.
    /// </summary>
    internal static class AbsurdItemsLevel
    {
        /// <summary>AbsurdItems's GUID, and its name in the sync's messages.</summary>
        internal const string Name = "GTFO.EZ.AbsurdItems";

        /// <summary>The prefix its level settings carry when they travel in GTFO.EZ's sync.</summary>
        internal const string WirePrefix = "GTFO.EZ.AbsurdItems|";

        private const string Guid = "WelraDor.GTFO.EZ.AbsurdItems";

        // The type AbsurdItems declares for the handshake; looked up by name in its assembly.
        private const string HookType = "GTFO.EZ.AbsurdItems.HostLevelSettings";

        /// <summary>
        /// Set only once AbsurdItems is found, so a lookup made before it has loaded is tried again
        /// on a later call. After that, the result is kept for the session, even when it is null.
        /// </summary>
        private static bool _looked;
        private static MethodInfo _set;
        /// <summary>
        /// Starts as null, so even an empty first set differs from it and gets handed over.
        /// </summary>
        private static string _pushed;

        /// <summary>Which of AbsurdItems's settings are levels' - what the sync shares.</summary>
        internal static bool IsLevelSetting(ConfigDefinition d)
        {
            // Every Loot key counts. A grenade section counts only for its enabled flags and
            // pickup counts.
            var loot = d.Section == "Loot" ||
                       (d.Section is "Frag Grenade" or "Plasma Grenade" or "Hand Grenade" &&
                        d.Key is "Frag Grenade Enabled" or "Plasma Grenade Enabled" or "Hand Grenade Enabled"
                                 or "PickupCountMin" or "PickupCountMax");
            return loot || (d.Section == "Stim Pack" && d.Key == "Stim Pack Enabled");
        }

        /// <summary>AbsurdItems's own level settings, read off its own config.</summary>
        internal static List<LevelSetting> Local()
        {
            try
            {
                var plugin = ModFingerprints.ActivePlugin(Guid);
                return plugin == null
                    ? new List<LevelSetting>()
                    : ModFingerprints.Settings(plugin, IsLevelSetting);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(
                    $"Level settings sync: couldn't read {Name}'s settings: {e.Message}");
                return new List<LevelSetting>();
            }
        }

        /// <summary>AbsurdItems's level settings, keyed as they travel in GTFO.EZ's sync.</summary>
        internal static List<LevelSetting> Wire()
        {
            var wire = Local();
            for (var i = 0; i < wire.Count; i++)
            {
                var setting = wire[i];
                // The element is read, changed and stored back, so the list is updated whether
                // LevelSetting is a class or a struct.
                setting.Key = WirePrefix + wire[i].Key;
                wire[i] = setting;
            }

            return wire;
        }

        /// <summary>True when AbsurdItems can take the host's level settings.</summary>
        internal static bool FollowsHost => Hook() != null;

        /// <summary>AbsurdItems's level settings as the level is built this round: the host's where followed.</summary>
        internal static List<LevelSetting> Effective()
        {
            var wire = Wire();
            if (!FollowsHost) return wire;
            for (var i = 0; i < wire.Count; i++)
            {
                var setting = wire[i];
                // Keys still carry the wire prefix here, matching how the host's values are
                // stored.
                setting.Value = LevelSettings.Host.Resolve(wire[i].Key, wire[i].Value);
                wire[i] = setting;
            }

            return wire;
        }

        /// <summary>
        /// Gives AbsurdItems the host's level settings, in its own keys, or takes them back (an
        /// empty dictionary). A set identical to the last one handed over is not applied again.
        /// </summary>
        internal static void Push()
        {
            var set = Hook();
            if (set == null) return;

            var values = new Dictionary<string, float>(StringComparer.Ordinal);
            // With no host values active, the dictionary stays empty, which hands AbsurdItems back
            // its own settings.
            if (LevelSettings.Host.Active)
            {
                foreach (var setting in Local())
                {
                    // The host's value is looked up under the prefixed key and handed over under
                    // AbsurdItems's own key. A key the host didn't send is left out.
                    if (LevelSettings.Host.TryGet(WirePrefix + setting.Key, out float value))
                        values[setting.Key] = value;
                }
            }

            // Ordinal sort plus round-trip invariant formatting make the same set give the same
            // string, whatever the dictionary order or culture. For example, {b=2, a=1.5} gives
            // "a=1.5;b=2".
            var keys = new List<string>(values.Keys);
            keys.Sort(StringComparer.Ordinal);
            var signature = string.Join(";", keys.ConvertAll(k =>
                k + "=" + values[k].ToString("R", CultureInfo.InvariantCulture)));
            if (signature == _pushed) return;
            // Recorded before the call, so a set that failed isn't tried again until the values
            // change.
            _pushed = signature;

            try
            {
                set.Invoke(null, new object[] { values });
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(
                    $"Level settings sync: couldn't hand {Name} the host's values - its loot uses your own: " +
                    (e.InnerException?.Message ?? e.Message));
            }
        }

        private static MethodInfo Hook()
        {
            if (_looked) return _set;

            var plugin = ModFingerprints.ActivePlugin(Guid);
            if (plugin == null) return null;

            // Reached only once the plugin is found, so the lookup and its log line happen once.
            _looked = true;
            try
            {
                var type = plugin.GetType().Assembly.GetType(HookType, throwOnError: false);
                // Only a public static Set taking exactly IDictionary<string, float> matches.
                // Anything else leaves _set null.
                _set = type?.GetMethod("Set",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(IDictionary<string, float>) }, null);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(
                    $"Level settings sync: couldn't look for {Name}'s host-settings hook: {e.Message}");
            }
            Plugin.Logger.LogInfo(_set != null
                ? $"Level settings sync: {Name}'s level settings follow the host too."
                : $"Level settings sync: this {Name} can't take the host's level settings " +
                  "(an older version?) - a difference there is only warned about.");
            return _set;
        }

        /// <summary>True for a difference line that following the host clears.</summary>
        internal static bool Fixes(string line) =>
            // GTFO.EZ's own differences, and AbsurdItems's level settings while it follows the host.
            line.StartsWith("GTFO.EZ:", StringComparison.Ordinal) ||
            (FollowsHost && line.StartsWith($"{Name}: level settings differ", StringComparison.Ordinal));
    }
}
