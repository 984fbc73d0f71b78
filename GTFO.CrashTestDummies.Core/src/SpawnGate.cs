/*
 * One-shot latch where TryBegin succeeds once per Reset, and only for an enabled mod on the host.
 */
namespace GTFO.CrashTestDummies.Core;

public sealed class SpawnGate
{
    private bool _consumed;
    public void Reset() => _consumed = false;
    public bool TryBegin(bool modEnabled, bool isHost)
    {
        if (!modEnabled || !isHost || _consumed) return false;
        _consumed = true;
        return true;
    }
}
