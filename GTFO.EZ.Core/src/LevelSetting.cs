/*
 * A value-equal record struct pairing a string key with a float value.
 */
namespace GTFO.EZ.Core;

public record struct LevelSetting(string Key, float Value);
