/*
 * Reports whether another installed plugin's gear cycler has its private active flag set, using
 * reflection across the loaded assemblies and an Il2Cpp object lookup. The first call checks the
 * chainloader's plugin table for that plugin's id, finds the cycler type by full name and then its
 * non-public instance field. The type, field and component instance are cached in static fields
 * for later calls. A missing plugin, type or field, or any exception, sets a flag that makes every
 * later call return false at once. Only a missing component leaves that flag clear, so the search
 * runs again on the next call.
 */
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using ManualLogSource = BepInEx.Logging.ManualLogSource;
using System;
using System.Reflection;
using Il2CppInterop.Runtime.Runtime;
using Player;
using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// Reads whether the AbsurdWeapons plugin's gear cycling is on, so the Tool key doesn't
/// cycle turrets at the same time.
/// </summary>
internal static class AbsurdWeaponsCompat
{
    private const string Guid = "WelraDor.GTFO.EZ.AbsurdWeapons";

    /// <summary>
    /// Once set it stays set for the process; nothing here clears it.
    /// </summary>
    private static bool _unavailable;
    private static FieldInfo _active;
    private static Type _type;
    /// <summary>
    /// The managed wrapper of the scene's cycler component; once found it is reused and not
    /// searched for again.
    /// </summary>
    private static object _instance;

    internal static bool CyclingOn()
    {
        if (_unavailable)
        {
            return false;
        }
        try
        {
            if (_type == null)
            {
                // The plugin isn't loaded, so give up for good without a warning.
                if (!global::BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.ContainsKey(Guid))
                {
                    _unavailable = true;
                    return false;
                }
                // Stops at the first loaded assembly that defines a type with that full name.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    _type = assembly.GetType("GTFO.EZ.AbsurdWeapons.GearCycler");
                    if (_type != null)
                    {
                        break;
                    }
                }
                _active = _type?.GetField("active", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_type == null || _active == null)
                {
                    _unavailable = true;
                    Plugin.Logger.LogWarning("Team turrets: GTFO.EZ.AbsurdWeapons is installed but its gear cycling state wasn't found; the Tool key cycles turrets regardless.");
                    return false;
                }
            }
            // Il2Cpp component added at runtime - resolve the MonoBehaviour by pointer.
            if (_instance == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects; each native pointer is
                // mapped back to its managed injected instance, and the first non-null one is
                // kept.
                foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.From(_type)))
                {
                    _instance = Il2CppInterop.Runtime.Runtime.ClassInjectorBase.GetMonoObjectFromIl2CppPointer(found.Pointer);
                    if (_instance != null)
                    {
                        break;
                    }
                }
                if (_instance == null)
                {
                    // No component exists yet, for example outside a level: report off without
                    // marking unavailable.
                    return false;
                }
            }
            var value = _active.GetValue(_instance);
            // Anything but a boxed true, including null, counts as off.
            return value is bool && (bool)value;
        }
        catch (Exception exception)
        {
            _unavailable = true;
            Plugin.Logger.LogWarning($"Team turrets: couldn't read GTFO.EZ.AbsurdWeapons' gear cycling state; the Tool key cycles turrets regardless. {exception}");
            return false;
        }
    }
}
