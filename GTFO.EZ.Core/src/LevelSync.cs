using System;
using System.Collections.Generic;
using System.Text;

namespace GTFO.EZ.Core;

/// <summary>
/// One mod's share in how a level is generated. A mod that isn't installed reports (Name, false,
/// 0, 0), so every client without it compares equal.
/// </summary>
public readonly record struct ModFingerprint(string Name, bool Installed, ulong SettingsHash, ulong InjectedMask);

/// <summary>
/// A stable hash of level settings: FNV-1a 64 over, in list order, each key's UTF-8 byte count
/// (4 bytes), its UTF-8 bytes and the value's float bits (4 bytes), then the mask (8 bytes), all
/// little-endian. The same settings give the same number on every machine and in every process.
/// </summary>
public static class LevelFingerprint
{
    private const ulong Offset = 14695981039346656037, Prime = 1099511628211;

    public static ulong Compute(List<LevelSetting> settings) => Compute(settings, 0);

    public static ulong Compute(List<LevelSetting> settings, ulong mask)
    {
        ulong h = Offset;
        foreach (var s in settings)
        {
            var key = Encoding.UTF8.GetBytes(s.Key);
            // The length first, so ("ab", x) and ("a", y) can't run into each other's bytes.
            h = Mix(h, (ulong)key.Length, 4);
            foreach (var b in key) h = (h ^ b) * Prime;
            h = Mix(h, BitConverter.SingleToUInt32Bits(s.Value), 4);
        }

        // A mask of 0 is hashed too, so Compute(settings) equals Compute(settings, 0).
        return Mix(h, mask, 8);
    }

    /// <summary>Bit i is set where present[i] is true; flags past the 64th are not counted.</summary>
    public static ulong Mask(bool[] present)
    {
        ulong mask = 0;
        for (int i = 0; i < present.Length && i < 64; i++)
            if (present[i]) mask |= 1UL << i;
        return mask;
    }

    private static ulong Mix(ulong h, ulong value, int bytes)
    {
        for (int i = 0; i < bytes; i++) h = (h ^ ((value >> (8 * i)) & 0xFF)) * Prime;
        return h;
    }
}

/// <summary>
/// The host's level settings in force on this client. Active from Set (even with no values) to
/// Clear; each Set replaces the values before it. Keys match ordinally.
/// </summary>
public sealed class LevelOverrides
{
    private readonly Dictionary<string, float> _values = new(StringComparer.Ordinal);

    public bool Active { get; private set; }

    public void Set(IEnumerable<LevelSetting> values)
    {
        _values.Clear();
        // A key sent twice keeps its last value.
        foreach (var s in values) _values[s.Key] = s.Value;
        Active = true;
    }

    public void Clear()
    {
        _values.Clear();
        Active = false;
    }

    /// <summary>The host's value for key while active and sent, else local.</summary>
    public float Resolve(string key, float local) => TryGet(key, out var value) ? value : local;

    public bool TryGet(string key, out float value)
    {
        value = 0f;
        return Active && _values.TryGetValue(key, out value);
    }

    /// <summary>The keys the host sent whose value differs from ours (exactly, as LevelSetting compares), in local's order.</summary>
    public List<(string Key, float Own, float Host)> Differences(List<LevelSetting> local)
    {
        var differences = new List<(string Key, float Own, float Host)>();
        foreach (var s in local)
            if (TryGet(s.Key, out var host) && !host.Equals(s.Value))
                differences.Add((s.Key, s.Value, host));
        return differences;
    }

    /// <summary>Our keys the host didn't send, in local's order.</summary>
    public List<string> Missing(List<LevelSetting> local)
    {
        var missing = new List<string>();
        foreach (var s in local)
            if (!TryGet(s.Key, out _)) missing.Add(s.Key);
        return missing;
    }
}

public static class FingerprintComparison
{
    /// <summary>
    /// One readable line per mod whose fingerprint differs, matched by Name (ordinal); a mod
    /// missing from one side counts as not installed there. Mine's mods come first, in order, then
    /// theirs' others. Each line starts "&lt;Name&gt;:" and names who:
    /// "X: installed here but not for who", "X: installed for who but not here",
    /// "X: items present differ from who's" (the mask is checked first, as a companion's settings
    /// hash folds its mask in), "X: level settings differ from who's". Mods installed on
    /// neither side give no line.
    /// </summary>
    public static List<string> Differences(List<ModFingerprint> mine, List<ModFingerprint> theirs, string who)
    {
        var theirsByName = new Dictionary<string, ModFingerprint>(StringComparer.Ordinal);
        foreach (var m in theirs) theirsByName.TryAdd(m.Name, m);
        var lines = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in mine)
            if (seen.Add(m.Name))
                Compare(m, theirsByName.TryGetValue(m.Name, out var t) ? t : new ModFingerprint(m.Name, false, 0, 0), who, lines);
        foreach (var t in theirs)
            if (seen.Add(t.Name))
                Compare(new ModFingerprint(t.Name, false, 0, 0), t, who, lines);
        return lines;
    }

    private static void Compare(ModFingerprint mine, ModFingerprint theirs, string who, List<string> lines)
    {
        if (mine.Installed != theirs.Installed)
            lines.Add(mine.Installed
                ? $"{mine.Name}: installed here but not for {who}"
                : $"{mine.Name}: installed for {who} but not here");
        else if (mine.Installed && mine.InjectedMask != theirs.InjectedMask)
            lines.Add($"{mine.Name}: items present differ from {who}'s");
        else if (mine.Installed && mine.SettingsHash != theirs.SettingsHash)
            lines.Add($"{mine.Name}: level settings differ from {who}'s");
    }
}

public enum LevelReapply
{
    None,        // nothing to do
    Apply,       // re-apply the level tweaks now
    NeedsRejoin  // the level was built from other values: they apply from the next level
}

public static class LevelSyncRules
{
    /// <summary>
    /// None before the vanilla snapshot is taken or while the applied signature matches the
    /// effective one; otherwise Apply with no level built, NeedsRejoin with one built.
    /// </summary>
    public static LevelReapply Decide(bool snapshotTaken, ulong appliedSignature, ulong effectiveSignature, bool levelBuilt)
        => !snapshotTaken || appliedSignature == effectiveSignature ? LevelReapply.None
            : levelBuilt ? LevelReapply.NeedsRejoin : LevelReapply.Apply;

    /// <summary>Only a client of another host that received nothing from it is warned.</summary>
    public static bool WarnNoHostValues(bool isClientOfAnotherHost, bool hostValuesReceived)
        => isClientOfAnotherHost && !hostValuesReceived;
}
