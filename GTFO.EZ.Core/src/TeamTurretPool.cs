using System.Collections.Generic;

namespace GTFO.EZ.Core;

// Team turret pool rules, extracted so the complicated bits are unit-tested:
// cycle-with-skip-unavailable selection, the QuickDrop pick, bot placement
// fallback, host accept/refuse, and the client pool states. Plain
// structs/ints only - no Il2Cpp types or UnityEngine here.
public enum HostPoolStatus
{
    Unknown, // not yet told by the host, or the host went quiet recently
    Live,    // fresh state from a host that runs the pool
    Off      // host disabled the pool, or said nothing for NoHostPoolSeconds
}

// Classification of one team-placement authority response.
public enum TurretPlaceResult
{
    /// <summary>
    /// Explicit values pin the numbers, so reordering the members leaves them unchanged.
    /// </summary>
    Refused = 0,
    Placed = 1,
    Taken = 2,
    Failed = 3,
    Disabled = 4,
}

public enum ToolKeyAction
{
    None,  // normal tool-wield handling
    Cycle  // swallow: cycle the selected team turret instead
}

public static class TeamTurretPool
{
    public const float ClientRequestTimeoutSeconds = 5;
    public const float HostStateFreshSeconds = 3;
    public const float NoHostPoolSeconds = 10;
    // Client cooldown after a host response shows the selected turret unusable.
    public const float FailedCooldownSeconds = 5;
    // Minimum time after a recall before a stale deployment marker is cleared.
    public const float RecallVerifySeconds = 0.5f;
    // Selection indices: -1 = none, 0 = your own turret.
    public const int None = -1;
    public const int Own = 0;

    /// <summary>
    /// Never heard from the host: the pool is Unknown until 10 s in the level, then Off. Once heard
    /// and enabled: under 3 s it is Live, from 3 s to 10 s Unknown, and after that Off.
    /// </summary>
    public static HostPoolStatus ClientPoolStatus(bool everReceived, float secondsSinceLastState, bool hostSaysEnabled, float secondsInLevel)
    {
        if (!everReceived)
        {
            // Nothing heard yet: stay Unknown, and flip to Off once
            // NoHostPoolSeconds pass in the level with no report.
            return secondsInLevel >= NoHostPoolSeconds ? HostPoolStatus.Off : HostPoolStatus.Unknown;
        }

        if (!hostSaysEnabled)
        {
            // A disabled report holds regardless of its age.
            return HostPoolStatus.Off; // host switched the pool off: own turrets only
        }

        if (secondsSinceLastState < HostStateFreshSeconds)
        {
            return HostPoolStatus.Live;
        }

        // Host stopped refreshing: go quiet, then off.
        return secondsSinceLastState >= NoHostPoolSeconds ? HostPoolStatus.Off : HostPoolStatus.Unknown;
    }

    /// <summary>
    /// Uses a signed difference. With lastSeq 4294967295 and incoming 1, the difference is 2, so
    /// the state is newer. An equal sequence is not newer, and a jump of 2^31 or more counts as
    /// older.
    /// </summary>
    public static bool IsNewerState(bool haveLast, uint lastSeq, uint incomingSeq)
        => !haveLast || (int)(incomingSeq - lastSeq) > 0; // wraparound-safe

    /// <summary>
    /// Exactly 5 s already counts as timed out.
    /// </summary>
    public static bool RequestTimedOut(float secondsSinceSent)
        => secondsSinceSent >= ClientRequestTimeoutSeconds;

    // Guard order: Disabled first, then Taken, then Failed.
    public static TurretPlaceResult HostDecide(bool poolEnabled, bool botFound, bool carriesSentry, bool alreadyDeployed, bool coolingDown)
    {
        if (!poolEnabled)
        {
            return TurretPlaceResult.Disabled;
        }

        // Taken outranks the cooldown, so a deployed turret reports Taken even while cooling down.
        // A missing bot or sentry yields Failed. Refused is never returned here.
        if (botFound && carriesSentry && alreadyDeployed)
        {
            return TurretPlaceResult.Taken;
        }

        return coolingDown || !HostAccepts(botFound, carriesSentry, alreadyDeployed)
            ? TurretPlaceResult.Failed
            : TurretPlaceResult.Placed;
    }

    /// <summary>
    /// All three must hold. Within 0.5 s of a recall the marker stays, even if the turret is
    /// already gone.
    /// </summary>
    public static bool ClearDeployedAfterRecall(bool backpackSaysDeployed, bool turretStillInLevel, float secondsSinceRecall)
        => backpackSaysDeployed && !turretStillInLevel && secondsSinceRecall >= RecallVerifySeconds;

    // Cycle next: from current+1 wrapping, first available. With nothing
    // available, the result is None.
    public static int Next(IReadOnlyList<bool> available, int current)
    {
        int n = available.Count;
        if (n == 0)
        {
            return None;
        }

        // For example, with [T, F, T, F] and current 2, the scan checks 3 and then picks 0. If
        // only the current entry is available, the last step returns it.
        int start = current < 0 || current >= n ? n - 1 : current; // out of range: scan starts at index 0
        for (int step = 1; step <= n; step++)
        {
            int i = (start + step) % n;
            if (available[i])
            {
                return i;
            }
        }

        return None;
    }

    // Resolve the selection to one available entry in the current cycle:
    // current if still available, else Next.
    public static int Resolve(IReadOnlyList<bool> available, int current)
    {
        // An out-of-range current goes to Next, which scans from 0.
        return current >= 0 && current < available.Count && available[current]
            ? current
            : Next(available, current);
    }

    public static int CountAvailable(IReadOnlyList<bool> available)
    {
        int count = 0;
        foreach (bool a in available)
        {
            if (a)
            {
                count++;
            }
        }

        return count;
    }

    // QuickDrop: the first available BOT turret after your own.
    public static int QuickDropPick(IReadOnlyList<bool> available)
    {
        // Starts at 1 because index 0 is your own turret.
        for (int i = 1; i < available.Count; i++)
        {
            if (available[i])
            {
                return i;
            }
        }

        // No bot turret available: your own if available, else none.
        return available.Count > 0 && available[0] ? Own : None;
    }

    public static int BotPick(IReadOnlyList<bool> available, int selected)
    {
        // A selection of 0 (your own turret) never passes, so it falls through to the first
        // available bot.
        if (selected > 0 && selected < available.Count && available[selected])
        {
            return selected;
        }

        for (int i = 1; i < available.Count; i++)
        {
            if (available[i])
            {
                return i;
            }
        }

        // With no bot available, the result is None, never Own.
        return None;
    }

    // Host placement acceptance: pack holder known, carries the requested
    // sentry type, type not already deployed.
    public static bool HostAccepts(bool botFound, bool carriesSentry, bool alreadyDeployed)
        => botFound && carriesSentry && !alreadyDeployed;

    // Remote-client selection availability: only with a live pool, and not
    // deployed, cooling down or with a request already pending.
    public static bool ClientBotAvailable(HostPoolStatus status, bool hostSaysDeployed, bool coolingDown, bool requestPending)
        => status == HostPoolStatus.Live && !hostSaysDeployed && !coolingDown && !requestPending;

    // Own is selectable when undeployed and, with a live pool, no bot turret
    // is available; with the pool off, whenever undeployed; never while unknown.
    public static bool OwnSelectable(bool ownUndeployed, int availableBotTurrets)
        => OwnSelectable(ownUndeployed, availableBotTurrets, HostPoolStatus.Live);

    public static bool OwnSelectable(bool ownUndeployed, int availableBotTurrets, HostPoolStatus status)
    {
        // Unknown always blocks your own turret. A negative bot count counts as none.
        return status switch
        {
            HostPoolStatus.Live => ownUndeployed && availableBotTurrets <= 0,
            HostPoolStatus.Off => ownUndeployed,
            _ => false,
        };
    }

    // Routing for the Turret tool key: cycles only while wielding your own
    // sentry, having wielded the tool last frame, with cycling not disabled.
    public static ToolKeyAction DecideToolKey(bool absurdWeaponsCyclingOn, bool wieldingOwnSentry, bool wieldedToolLastFrame)
    {
        // Any one failing condition leaves normal wield handling in place.
        return absurdWeaponsCyclingOn || !wieldingOwnSentry || !wieldedToolLastFrame
            ? ToolKeyAction.None
            : ToolKeyAction.Cycle;
    }
}
