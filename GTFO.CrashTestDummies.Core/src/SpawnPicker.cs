/*
 * Greedily picks up to count candidate indices, in list order. Each pick lies within skipMeters to
 * maxMeters of origin and at least minSpacing from every earlier pick.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace GTFO.CrashTestDummies.Core;

public static class SpawnPicker
{
    public static List<int> Pick(IReadOnlyList<Vector3> candidates, Vector3 origin, float skipMeters, float maxMeters, float minSpacing, int count)
    {
        var result = new List<int>();
        var chosenPositions = new List<Vector3>();
        // Comparing squared distances avoids square roots in each pair check, so a spacing of 2
        // compares against 4.
        var spacingSq = minSpacing * minSpacing;
        for (int i = 0; i < candidates.Count && result.Count < count; i++)
        {
            var c = candidates[i];
            var d = Vector3.Distance(c, origin);
            if (d < skipMeters || d > maxMeters) continue;
            if (chosenPositions.Any(p => Vector3.DistanceSquared(c, p) < spacingSq)) continue;
            result.Add(i);
            chosenPositions.Add(c);
        }
        return result;
    }
}
