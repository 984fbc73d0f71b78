/*
 * Tests the level-settings sync rules without the game. They cover a binary codec for the host
 * message (mod fingerprints plus settings) and the hello message (fingerprints only), and an
 * FNV-1a fingerprint over ordered settings plus a presence mask. They also cover the client's
 * override store, per-mod comparison lines and the reapply and warning decisions. The fixtures
 * include a multi-byte UTF-8 key, a negative value, float.MaxValue and ulong.MaxValue, so the
 * codec and hash are tested across full ranges.
 */
using GTFO.EZ.Core;
using Xunit;

namespace Tests.Rules;

public class LevelSyncTests
{
    /// <summary>
    /// Keeps the given order, which the fingerprint depends on.
    /// </summary>
    static List<LevelSetting> S(params (string Key, float Value)[] s) => s.Select(x => new LevelSetting(x.Key, x.Value)).ToList();

    /// <summary>
    /// Fields are passed in the order the comparison test uses them: name, installed, hash, mask.
    /// </summary>
    static readonly List<ModFingerprint> Mods = new()
    {
        new("GTFO.EZ", true, 123, 0), new("GTFO.EZ.AbsurdItems", true, ulong.MaxValue, 5), new("GTFO.EZ.AbsurdWeapons", false, 0, 0),
    };

    static readonly List<LevelSetting> Settings =
        S(("Expedition Resources/HealthPerZone", 2f), ("Loot/Größe ✓", -0.5f), ("GTFO.EZ.AbsurdItems|Loot/x", float.MaxValue));

    [Theory]
    [InlineData(0, 0)]
    [InlineData(3, 0)]
    [InlineData(0, 3)]
    [InlineData(3, 3)]
    public void CodecRoundTrips(int mods, int settings)
    {
        var m = Mods.Take(mods).ToList();
        var s = Settings.Take(settings).ToList();
        // All four combinations round-trip, including empty mod and setting lists.
        Assert.True(LevelSettingsCodec.TryDecodeHost(LevelSettingsCodec.EncodeHost(m, s), out var m2, out var s2));
        Assert.Equal(m, m2);
        Assert.Equal(s, s2);
        Assert.True(LevelSettingsCodec.TryDecodeHello(LevelSettingsCodec.EncodeHello(m), out var m3));
        Assert.Equal(m, m3);
    }

    [Fact]
    public void CodecRefusesWhatItCannotRead()
    {
        var host = LevelSettingsCodec.EncodeHost(Mods, Settings);
        var hello = LevelSettingsCodec.EncodeHello(Mods);
        // Every strict prefix is refused, so truncation at any point, including empty input, is
        // detected.
        for (int n = 0; n < host.Length; n++) Assert.False(LevelSettingsCodec.TryDecodeHost(host[..n], out _, out _));
        for (int n = 0; n < hello.Length; n++) Assert.False(LevelSettingsCodec.TryDecodeHello(hello[..n], out _));
        Assert.False(LevelSettingsCodec.TryDecodeHost(hello, out _, out _));
        Assert.False(LevelSettingsCodec.TryDecodeHello(host, out _));
        // One trailing byte is refused, so the decoder requires the buffer to be used up exactly.
        Assert.False(LevelSettingsCodec.TryDecodeHost([.. host, 0], out _, out _));
        host[1]++;
        Assert.False(LevelSettingsCodec.TryDecodeHost(host, out _, out _));
    }

    [Fact]
    public void FingerprintIsFnv1aOfTheSettingsInOrder()
    {
        // FNV-1a 64 over: key byte count (LE 4), UTF-8 key, float bits (LE 4), ..., mask (LE 8); computed independently.
        var s = S(("Loot/Größe", 1.5f), ("b", -2f));
        Assert.Equal(13817805245004653049ul, LevelFingerprint.Compute(s));
        // Passing mask 5 changes the hash, so the mask is part of the fingerprint.
        Assert.Equal(2068007392197869660ul, LevelFingerprint.Compute(s, 5));
    }

    /// <summary>
    /// Each row differs from a then b, mask 0, in one way: swapped order, a slightly changed value,
    /// key case, a dropped entry, or mask 1.
    /// </summary>
    public static TheoryData<List<LevelSetting>, ulong> Changed => new()
    {
        { S(("b", 2f), ("a", 1f)), 0 },
        { S(("a", 1.0001f), ("b", 2f)), 0 },
        { S(("A", 1f), ("b", 2f)), 0 },
        { S(("a", 1f)), 0 },
        { S(("a", 1f), ("b", 2f)), 1 },
    };

    [Theory]
    [MemberData(nameof(Changed))]
    public void FingerprintChangesWithOrderValuesKeysAndMask(List<LevelSetting> changed, ulong mask)
    {
        var a = S(("a", 1f), ("b", 2f));
        // Leaving the mask out hashes the same as an explicit 0.
        Assert.Equal(LevelFingerprint.Compute(a), LevelFingerprint.Compute(S(("a", 1f), ("b", 2f)), 0));
        Assert.NotEqual(LevelFingerprint.Compute(a), LevelFingerprint.Compute(changed, mask));
    }

    /// <summary>
    /// Bit i is set where flag i is true: "FTFT" sets bits 1 and 3, giving 2 + 8 = 10.
    /// </summary>
    [Theory]
    [InlineData("", 0ul)]
    [InlineData("T", 1ul)]
    [InlineData("FTFT", 10ul)]
    public void MaskSetsBitIWherePresent(string flags, ulong expected)
        => Assert.Equal(expected, LevelFingerprint.Mask(flags.Select(c => c == 'T').ToArray()));

    /// <summary>
    /// Set replaces earlier values outright, so "x" from the first Set falls back to its default of
    /// 5. Resolve returns the default while inactive or when a key is missing.
    /// </summary>
    [Fact]
    public void OverridesResolveOnlyWhileActive()
    {
        var o = new LevelOverrides();
        Assert.Equal(1f, o.Resolve("a", 1f));
        o.Set(S(("x", 7f)));
        o.Set(S(("a", 2f), ("b", 3f)));
        Assert.True(o.Active);
        Assert.Equal(2f, o.Resolve("a", 1f));
        Assert.Equal(5f, o.Resolve("x", 5f));
        Assert.True(o.TryGet("b", out var b));
        Assert.Equal(3f, b);
        o.Clear();
        Assert.False(o.Active);
        Assert.Equal(1f, o.Resolve("a", 1f));
        Assert.False(o.TryGet("b", out _));
    }

    /// <summary>
    /// Differences lists (key, local, host) in local order for keys both sides hold with different
    /// values. Missing lists local keys the host lacks. Host-only keys appear in neither list.
    /// </summary>
    [Fact]
    public void OverridesListDifferencesAndMissingInLocalOrder()
    {
        var o = new LevelOverrides();
        o.Set(S(("b", 2f), ("c", 3f), ("a", 9f), ("host only", 1f)));
        var local = S(("a", 1f), ("b", 2f), ("d", 4f), ("c", 0f));
        Assert.Equal([("a", 1f, 9f), ("c", 0f, 3f)], o.Differences(local));
        Assert.Equal(["d"], o.Missing(local));
    }

    /// <summary>
    /// A hash mismatch reads "level settings differ". When the mask also differs, "items present
    /// differ" is reported instead. Installed here but not for the host, or absent there, gives one
    /// wording; the reverse, or an unknown mod, gives the other. Not installed on both sides gives
    /// no line even when hash and mask differ.
    /// </summary>
    [Theory]
    [InlineData("GTFO.EZ", true, 124ul, 0ul, "GTFO.EZ: level settings differ from the host's")]
    [InlineData("GTFO.EZ.AbsurdItems", true, 1ul, 5ul, "GTFO.EZ.AbsurdItems: level settings differ from the host's")]
    [InlineData("GTFO.EZ.AbsurdItems", true, 1ul, 4ul, "GTFO.EZ.AbsurdItems: items present differ from the host's")]
    [InlineData("GTFO.EZ.AbsurdItems", false, 0ul, 0ul, "GTFO.EZ.AbsurdItems: installed here but not for the host")]
    [InlineData("GTFO.EZ.AbsurdItems", null, 0ul, 0ul, "GTFO.EZ.AbsurdItems: installed here but not for the host")]
    [InlineData("GTFO.EZ.AbsurdWeapons", true, 0ul, 0ul, "GTFO.EZ.AbsurdWeapons: installed for the host but not here")]
    [InlineData("Other", true, 0ul, 0ul, "Other: installed for the host but not here")]
    [InlineData("GTFO.EZ.AbsurdWeapons", false, 9ul, 9ul, null)]
    public void ComparisonGivesOneLinePerDifferingMod(string name, bool? installed, ulong hash, ulong mask, string? expected)
    {
        // The named mod is removed and appended again at the end, so matching must go by name and
        // not by position.
        var theirs = Mods.Where(m => m.Name != name).ToList();
        if (installed != null) theirs.Add(new(name, installed.Value, hash, mask));
        Assert.Empty(FingerprintComparison.Differences(Mods, Mods, "the host"));
        Assert.Equal(expected == null ? [] : [expected], FingerprintComparison.Differences(Mods, theirs, "the host"));
    }

    /// <summary>
    /// Nothing is done without a snapshot or when the applied and effective values agree. Otherwise
    /// the result is Apply, or NeedsRejoin once the level is built.
    /// </summary>
    [Theory]
    [InlineData(false, 1ul, 2ul, false, LevelReapply.None)]
    [InlineData(false, 1ul, 2ul, true, LevelReapply.None)]
    [InlineData(true, 1ul, 1ul, false, LevelReapply.None)]
    [InlineData(true, 1ul, 1ul, true, LevelReapply.None)]
    [InlineData(true, 1ul, 2ul, false, LevelReapply.Apply)]
    [InlineData(true, 1ul, 2ul, true, LevelReapply.NeedsRejoin)]
    public void DecideTable(bool snapshot, ulong applied, ulong effective, bool built, LevelReapply expected)
        => Assert.Equal(expected, LevelSyncRules.Decide(snapshot, applied, effective, built));

    /// <summary>
    /// Warns only a client that has received no host values.
    /// </summary>
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void WarnsOnlyAClientWithNoHostValues(bool client, bool received, bool expected)
        => Assert.Equal(expected, LevelSyncRules.WarnNoHostValues(client, received));
}
