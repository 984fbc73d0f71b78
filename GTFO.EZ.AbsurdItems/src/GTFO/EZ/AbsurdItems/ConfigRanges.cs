/*
 * Two BepInEx value ranges for config settings: floats are held at 0 or more and ints at 1 or
 * more. Each range is one shared instance, and its Bind helper passes that instance into the
 * ConfigDescription, so the config system clamps stored values and writes the range line into the
 * file.
 */
using System;
using BepInEx.Configuration;

namespace GTFO.EZ.AbsurdItems;

/// <summary>A float setting that can't go below 0; anything lower is clamped to 0.</summary>
internal sealed class NonNegative : AcceptableValueBase
{
    internal static readonly NonNegative Instance = new NonNegative();

    private NonNegative() : base(typeof(float))
    {
    }

    /// <summary>
    /// !(number &gt;= 0f) also catches NaN, because NaN &gt;= 0 is false. NaN therefore clamps to
    /// 0, and IsValid rejects it. A value of any other type is returned unchanged.
    /// </summary>
    public override object Clamp(object value) => value is float number && !(number >= 0f) ? 0f : value;

    public override bool IsValid(object value) => value is float number && number >= 0f;

    public override string ToDescriptionString() => "# Acceptable value range: 0 or more";

    internal static ConfigEntry<float> Bind(ConfigFile config, string section, string key, float defaultValue, string description)
        => config.Bind(section, key, defaultValue, new ConfigDescription(description, Instance, Array.Empty<object>()));
}

/// <summary>An int setting that can't go below 1; anything lower is clamped to 1.</summary>
internal sealed class AtLeastOne : AcceptableValueBase
{
    internal static readonly AtLeastOne Instance = new AtLeastOne();

    private AtLeastOne() : base(typeof(int))
    {
    }

    /// <summary>
    /// Example: -5 or 0 becomes 1, and 1 or more passes through as it is.
    /// </summary>
    public override object Clamp(object value) => value is int number && number < 1 ? 1 : value;

    public override bool IsValid(object value) => value is int number && number >= 1;

    public override string ToDescriptionString() => "# Acceptable value range: 1 or more";

    internal static ConfigEntry<int> Bind(ConfigFile config, string section, string key, int defaultValue, string description)
        => config.Bind(section, key, defaultValue, new ConfigDescription(description, Instance, Array.Empty<object>()));
}
