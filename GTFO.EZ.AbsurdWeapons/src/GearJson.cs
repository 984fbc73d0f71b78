using System;
using System.Text.RegularExpressions;

namespace GTFO.EZ.AbsurdWeapons;

/// <summary>
/// JSON surgery on tool-gear files: regex rewrites of the serialised object,
/// kept pure (no game state) so they are easy to reason about.
/// </summary>
internal static class GearJson
{
    /// <summary>The suffix that marks a real gun in the cycle menu.</summary>
    internal static string DisplayName(string name) => name + " (!)";

    /// <summary>
    /// The integer value of a wrapped component (<c>{"c": n, "v": x}</c>) in a
    /// gear definition, or null when that component is not there.
    /// </summary>
    internal static uint? Component(string json, int component)
    {
        // Matches only a wrapper with "c" written before "v", and only its first occurrence.
        // Whitespace around the colons and comma is allowed.
        var match = Regex.Match(json,
            $"\"c\"\\s*:\\s*{component}\\s*,\\s*\"v\"\\s*:\\s*(\\d+)");
        // A digit run too big for uint makes uint.Parse throw.
        return match.Success ? uint.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>The weapon category id of a gear file (component 2). Null when
    /// the file does not say - callers should treat that as "unknown" rather
    /// than "no category".</summary>
    internal static uint? CategoryId(string json) => Component(json, 2);

    /// <summary>Fire mode id of a gear file (component 1). Missing defaults
    /// to 0.</summary>
    internal static int FireModeId(string json) =>
        (int)(Component(json, 1) ?? 0);

    /// <summary>Rewrites a wrapped component's value in place; the rest of the
    /// file is untouched.</summary>
    internal static string SetComponent(string json, int component, uint value) =>
        Regex.Replace(json, $"(\"c\"\\s*:\\s*{component}\\s*,\\s*\"v\"\\s*:\\s*)\\d+",
                      $"${{1}}{value}", RegexOptions.None, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Rewrites the gear's weapon-category component (and both name fields) in
    /// a copy of its JSON. Null if the gear is not in the expected
    /// <paramref name="fromCategory"/>, so the caller can refuse rather than
    /// write garbage.
    /// </summary>
    internal static string Rewrite(string json, uint fromCategory, uint toCategory, string name)
    {
        // \b stops category 1 from matching a value of 12.
        var categoryPattern = $"\"c\"\\s*:\\s*2\\s*,\\s*\"v\"\\s*:\\s*{fromCategory}\\b";
        var categoryRegex = new Regex(categoryPattern);
        // Nothing is rewritten unless component 2 holds fromCategory.
        if (!categoryRegex.IsMatch(json)) return null;

        // Replacement strings treat $ specially, and weapon names are not
        // guaranteed to be dollar-free.
        var escaped = name.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "$$");

        // Only the first category match is replaced, and it is written back in compact form
        // whatever the original spacing.
        json = categoryRegex.Replace(json, $"\"c\":2,\"v\":{toCategory}", 1);
        // Every "Name" field in the file is replaced, not just the first.
        json = Regex.Replace(json, "\"Name\"\\s*:\\s*\"[^\"]*\"", "\"Name\":\"" + escaped + "\"");
        // $1 keeps the publicName/data prefix, so only the string value changes.
        json = Regex.Replace(json, "(\"publicName\"\\s*:\\s*\\{\\s*\"data\"\\s*:\\s*)\"[^\"]*\"",
                             "$1\"" + escaped + "\"");
        return json;
    }
}
