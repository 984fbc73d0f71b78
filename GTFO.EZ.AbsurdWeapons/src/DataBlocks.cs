using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.UnityEngine;
using GameData;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace GTFO.EZ.AbsurdWeapons;

internal static class DataBlocks {
    // Category ids of the module's own weapon blocks, so gear cycling can tell
    // GTFO.EZ.AbsurdWeapons weapons from vanilla ones.
    internal static readonly HashSet<uint> AddedCategories = [];

    // Category id -> whether the loadout offers it, for weapons that are built but can be switched off.
    internal static readonly Dictionary<uint, Func<bool>> InLoadout = new();

    internal static T Lookup<T>(string name) where T : GameDataBlockBase<T> {
        // An unknown name throws here instead of handing back null.
        T block = GameDataBlockBase<T>.GetBlock(GameDataBlockBase<T>.GetBlockID(name));
        if (block == null) {
            throw new InvalidOperationException($"vanilla {typeof(T).Name} '{name}' not found");
        }

        return block;
    }

    // a clone is a copy of the block's public properties
    internal static T Clone<T>(T source) where T : GameDataBlockBase<T>, new() {
        // Reference-valued properties such as lists stay shared with the source, so mutate them on
        // a clone only after replacing them.
        return CopyObject(source);
    }

    // fresh instance with the public read/write properties copied over - reference
    // values are shared with the source
    internal static T CopyObject<T>(T source) where T : new() {
        T copy = new();
        foreach (System.Reflection.PropertyInfo property in typeof(T).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
            // Indexers and properties that are read-only or write-only are skipped.
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0) {
                property.SetValue(copy, property.GetValue(source));
            }
        }

        return copy;
    }

    // PlayerOfflineGearDataBlock.GearJSON carries the fire mode and the category id.
    internal static uint? CategoryIdOf(PlayerOfflineGearDataBlock gear) => GearJson.CategoryId(gear.GearJSON);

    /// <summary>
    /// The cast is unchecked: any id becomes an eWeaponFireMode, even one with no named member.
    /// </summary>
    internal static eWeaponFireMode FireModeOf(PlayerOfflineGearDataBlock gear) => (eWeaponFireMode)GearJson.FireModeId(gear.GearJSON);

    internal static string DisplayName(string name) => GearJson.DisplayName(name);

    internal static string SetGearComponent(string json, int component, uint value) => GearJson.SetComponent(json, component, value);

    internal static string RewriteGearJson(string json, uint fromCategory, uint toCategory, string name) => GearJson.Rewrite(json, fromCategory, toCategory, name);

}
