/*
 * Picks the spawnable enemy candidate with the lowest maximum health, optionally narrowed by a
 * case-insensitive name substring. The result also reports whether a given filter matched nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTFO.CrashTestDummies.Core;

public sealed record DummySelection(EnemyCandidate? Chosen, bool FilterUnmatched);

public static class DummySelector
{
    public static DummySelection Select(IEnumerable<EnemyCandidate> candidates, string? nameFilter)
    {
        var pool = candidates.Where(c => c.IsSpawnable).ToList();
        var filterUnmatched = false;
        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            var filtered = pool.Where(c => c.Name != null && c.Name.Contains(nameFilter!, StringComparison.OrdinalIgnoreCase)).ToList();
            // A filter that matches nothing falls back to the whole spawnable pool, so a choice is
            // still made.
            if (filtered.Count > 0) pool = filtered;
            else filterUnmatched = true;
        }
        EnemyCandidate? chosen = null;
        foreach (var c in pool)
            if (chosen == null || c.HealthMax < chosen.HealthMax) chosen = c;
        return new DummySelection(chosen, filterUnmatched);
    }
}
