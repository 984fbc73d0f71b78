/*
 * Enemy type data, spawnable only if enabled, prefabbed and with positive health.
 */
namespace GTFO.CrashTestDummies.Core;

public sealed record EnemyCandidate(uint Id, string Name, bool Enabled, bool HasPrefab, float HealthMax)
{
    public bool IsSpawnable => Enabled && HasPrefab && HealthMax > 0f;
}
