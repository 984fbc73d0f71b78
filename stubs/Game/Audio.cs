// Stand-in for the game's sound (CellSound, CellSoundPlayer) and Wwise's AkSoundEngine: events are accepted and nothing
// plays; the global mix parameters (RTPCs) keep the values set.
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

public static class CellSound
{
    private static readonly Dictionary<uint, float> GlobalRtpcs = new();

    /// <summary>Every event posted, by id or name, with where.</summary>
    public static List<(string Event, Vector3 Position)> Posted { get; } = new();

    public static uint Post(uint eventID, Vector3 pos) { Posted.Add((eventID.ToString(), pos)); return eventID; }
    public static uint Post(string eventName, Vector3 pos) { Posted.Add((eventName, pos)); return 0u; }
    public static float GetGlobalRTPCValue(uint id) => GlobalRtpcs.TryGetValue(id, out var value) ? value : 0f;
    public static void SetGlobalRTPCValue(uint id, float value) => GlobalRtpcs[id] = value;
}

/// <summary>A sound source at a position, reused from a pool.</summary>
public class CellSoundPlayer
{
    public CellSoundPlayer(Vector3 position) => Position = position;

    public Vector3 Position { get; private set; }

    public void Post(string eventName, Vector3 position) => Position = position;
    public void UpdatePosition(Vector3 position) => Position = position;
    public void Stop() { }
    public void Recycle() { }
}
