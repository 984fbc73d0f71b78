using System.Text.RegularExpressions;

namespace GTFO.EZ;

// Edits made directly to a gear entry's JSON text: its component values and the names it shows.
internal static class GearJson
{
    /// <summary>
    /// Marks a rewritten entry's shown name, e.g. "Rifle" becomes "Rifle (!)".
    /// </summary>
    internal static string DisplayName(string name) => $"{name} (!)";

    // the value of one "c"/"v" component pair, or null when the entry has none.
    internal static uint? Component(string json, int component)
    {
        // Only the first "c":N,"v":digits pair counts, with any whitespace allowed, e.g. {"c": 2,
        // "v": 14} gives 14 for component 2. uint.Parse throws if the digits exceed uint range.
        var match = Regex.Match(json, $@"""c""\s*:\s*{component}\s*,\s*""v""\s*:\s*(\d+)");
        return match.Success ? uint.Parse(match.Groups[1].Value) : null;
    }

    internal static uint? CategoryId(string json) => Component(json, 2);

    /// <summary>
    /// Every matching pair is replaced, not only the first. Matching that runs past one second
    /// throws RegexMatchTimeoutException.
    /// </summary>
    internal static string SetComponent(string json, int component, uint value) =>
        Regex.Replace(json, $@"(""c""\s*:\s*{component}\s*,\s*""v""\s*:\s*)\d+", $"${{1}}{value}",
            RegexOptions.None, TimeSpan.FromSeconds(1));

    // moves the first entry of one category to another and stamps the new name on it; null when
    // nothing in the text belongs to the source category.
    internal static string Rewrite(string json, uint fromCategory, uint toCategory, string name)
    {
        // The \b keeps a source category of 1 from matching a value of 12.
        var category = new Regex($@"""c""\s*:\s*2\s*,\s*""v""\s*:\s*{fromCategory}\b");
        if (!category.IsMatch(json)) return null;

        // Backslashes are escaped before quotes so the quotes' added backslashes aren't doubled
        // again. The $ is doubled because the text is used as a replacement, where $ would start a
        // group reference.
        var escaped = name.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "$$");
        // A count of 1 moves only the first entry of the category.
        json = category.Replace(json, $"\"c\":2,\"v\":{toCategory}", 1);
        json = Regex.Replace(json, @"""Name""\s*:\s*""[^""]*""", "\"Name\":\"" + escaped + "\"");
        json = Regex.Replace(json, @"(""publicName""\s*:\s*\{\s*""data""\s*:\s*)""[^""]*""",
            "$1\"" + escaped + "\"");
        return json;
    }
}
