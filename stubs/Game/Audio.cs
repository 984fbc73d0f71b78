// Stand-in for Wwise's AkSoundEngine: ids of event names (CellSound and CellSoundPlayer are in FX.cs).
using System.Text;
using UnityEngine;

public static class AkSoundEngine
{
    /// <summary>Wwise's id of a name: the 32-bit FNV-1 hash of its lower-case bytes.</summary>
    public static uint GetIDFromString(string name)
    {
        var hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(name.ToLowerInvariant())) hash = (hash * 16777619u) ^ b;
        return hash;
    }
}


