using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GameData;
using GTFO.EZ.Core;
using WelraDor.GTFO.Shared;

namespace GTFO.EZ.Patches
{
    // Fingerprints for this mod and its companions. Each companion that is loaded
    // and enabled contributes its own level-affecting settings and a mask of which
    // of its items exist on this client; an inactive one contributes nothing.
    //
    // Companions are discovered by plugin GUID, not by referencing their assemblies.
    internal static class ModFingerprints
    {
        private const string AbsurdItemsGuid = "WelraDor.GTFO.EZ.AbsurdItems";
        private const string AbsurdWeaponsGuid = "WelraDor.GTFO.EZ.AbsurdWeapons";

        // AbsurdItems' item IDs and AbsurdWeapons' gear IDs.
        private static readonly uint[] AbsurdItemsItems = { 1203, 1204, 1205 };
        /// <summary>
        /// Each id's index here matches its flag's index in the array passed to
        /// LevelFingerprint.Mask, so reordering or inserting ids moves the flags.
        /// </summary>
        private static readonly uint[] AbsurdWeaponsGear = { 1002, 1003, 1005, 1006, 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108, 1109, 1115, 1116, 1118, 1119, 1202 };

        internal static List<ModFingerprint> Local() => new List<ModFingerprint>
        {
            new ModFingerprint("GTFO.EZ", true, LevelFingerprint.Compute(LevelSettings.Local()), 0),

            Other("GTFO.EZ.AbsurdItems", AbsurdItemsGuid, d => AbsurdItemsLevel.IsLevelSetting(d),
                () => Mask(AbsurdItemsItems, id => GameDataBlockBase<ItemDataBlock>.HasBlock(id))),

            // AbsurdWeapons contributes no settings, only its gear mask.
            Other("GTFO.EZ.AbsurdWeapons", AbsurdWeaponsGuid, _ => false,
                () => Mask(AbsurdWeaponsGear, id => GameDataBlockBase<GearCategoryDataBlock>.HasBlock(id))),
        };

        internal static BasePlugin? ActivePlugin(string guid)
        {
            // A plugin not active per SharedOwner counts as absent even if it is loaded.
            if (!SharedOwner.IsActive(guid)) return null;
            // A missing entry, or an instance that isn't a BasePlugin, also reads as absent.
            return IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out PluginInfo info)
                ? info.Instance as BasePlugin
                : null;
        }

        // The plugin's level-affecting config entries that hold numbers.
        internal static List<LevelSetting> Settings(BasePlugin plugin, Func<ConfigDefinition, bool> isLevel)
        {
            var settings = new List<LevelSetting>();
            foreach (var kvp in plugin.Config)
            {
                if (!isLevel(kvp.Key)) continue;
                float? value = LevelSettings.ToFloat(kvp.Value.BoxedValue);
                if (value != null) settings.Add(new LevelSetting(LevelSettings.Key(kvp.Key), value.Value));
            }
            return settings;
        }

        private static ModFingerprint Other(string name, string guid, Func<ConfigDefinition, bool> isLevel, Func<ulong> mask)
        {
            // Any failure reads as inactive.
            try
            {
                BasePlugin? plugin = ActivePlugin(guid);
                // Every client without the companion reports the same name, false, 0, 0, so those
                // clients compare equal.
                if (plugin == null) return new ModFingerprint(name, false, 0, 0);
                var settings = Settings(plugin, isLevel);
                ulong bits = mask();
                return new ModFingerprint(name, true, LevelFingerprint.Compute(settings, bits), bits);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"Level settings sync: couldn't fingerprint {name}: {ex.Message}");
                // A throw from the settings read or the mask also reports inactive, just like an
                // absent plugin. Only the warning tells the two apart.
                return new ModFingerprint(name, false, 0, 0);
            }
        }

        // One flag per id, set where this client has the block.
        private static ulong Mask(uint[] ids, Func<uint, bool> has)
        {
            var present = new bool[ids.Length];
            for (int i = 0; i < ids.Length; i++) present[i] = has(ids[i]);
            return LevelFingerprint.Mask(present);
        }
    }
}
