/*
 * Works out which of several sibling mods, each carrying its own copy of this class, runs the
 * shared keys, and reads the others' config. IsOwner walks Order once, checks each active plugin's
 * assembly for a type with this class's full name, and caches the answer. Get and Set keep flags
 * in AppDomain data, so every copy in the process sees the same values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace WelraDor.GTFO.Shared;

/// <summary>Decides which of the installed sibling mods runs the shared keys, and reads the others' settings.</summary>
internal static class SharedOwner
{
	internal const string MasterSection = "0. Mod";
	internal const string MasterKey = "Enabled";

	internal static readonly ManualLogSource Log = Logger.CreateLogSource("WelraDor.GTFO.Shared");

	/// <summary>
	/// Earlier entries win, so the first active GUID here that carries this class becomes the
	/// owner.
	/// </summary>
	private static readonly string[] Order =
	{
		"WelraDor.GTFO.EZ",
		"WelraDor.GTFO.EZ.AbsurdWeapons",
		"WelraDor.GTFO.EZ.AbsurdMoves",
		"WelraDor.GTFO.EZ.AbsurdItems",
		"WelraDor.GTFO.CrashTestDummies",
	};

	private static bool? _isOwner;

	/// <summary>True when this assembly is the first active mod (in <see cref="Order"/>) that carries the shared code.</summary>
	internal static bool IsOwner
	{
		get
		{
			// The answer sticks for the process, including a false caused by a caught exception.
			_isOwner ??= FindOwner();
			return _isOwner.Value;
		}
	}

	private static bool FindOwner()
	{
		try
		{
			Assembly self = Assembly.GetExecutingAssembly();
			foreach (string guid in Order)
			{
				if (!TryGetActive(guid, out BasePlugin plugin))
				{
					continue;
				}

				Assembly theirs = plugin.GetType().Assembly;
				if (theirs.GetType(typeof(SharedOwner).FullName!) != null)
				{
					// The first matching assembly settles it, so a later entry is never checked,
					// even if it is this one.
					return theirs == self;
				}
			}
		}
		catch (Exception e)
		{
			Log.LogWarning($"Couldn't tell which GTFO.* mod runs the shared keys. {e.Message}");
		}

		return false;
	}

	internal static bool IsActive(string guid)
	{
		try
		{
			return TryGetActive(guid, out _);
		}
		catch (Exception e)
		{
			Log.LogWarning($"Couldn't check whether {guid} is installed. {e.Message}");
			return false;
		}
	}

	internal static bool TryGetSetting<T>(string guid, string section, string key, [NotNullWhen(true)] out ConfigEntry<T>? entry)
	{
		entry = null;
		try
		{
			return TryGetActive(guid, out BasePlugin plugin) && plugin.Config.TryGetEntry(section, key, out entry);
		}
		catch (Exception e)
		{
			Log.LogWarning($"Couldn't read [{section}] {key} from {guid}. {e.Message}");
			entry = null;
			return false;
		}
	}

	private static bool TryGetActive(string guid, [NotNullWhen(true)] out BasePlugin? plugin)
	{
		plugin = null;
		if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out PluginInfo info) || info.Instance is not BasePlugin found)
		{
			return false;
		}

		// A plugin without the master key counts as active; only an explicit false turns it off.
		if (found.Config.TryGetEntry(MasterSection, MasterKey, out ConfigEntry<bool> master) && !master.Value)
		{
			return false;
		}

		plugin = found;
		return true;
	}

	internal static bool Get(string key)
	{
		// A missing key, or data that isn't a bool, reads as false.
		return AppDomain.CurrentDomain.GetData("WelraDor.GTFO." + key) is bool value && value;
	}

	internal static void Set(string key, bool value)
	{
		AppDomain.CurrentDomain.SetData("WelraDor.GTFO." + key, value);
	}
}
