namespace GTFO.EZ.Core;

// Decision logic for the 'place team sentry' action, extracted so it's unit-tested.
public enum TeamSentryPlacement
{
    PlaceOwn,        // your own sentry
    PlaceBotInstead, // a shared team turret
    HoldOwn          // place nothing for now
}

public static class TeamSentryRules
{
    /// <summary>
    /// Minimum gap between a client's own team placements.
    /// </summary>
    public const float TeamPlaceCooldown = 0.4f;

    // Shift+E, an unknown pool, or a placement within the cooldown holds;
    // otherwise the selection decides between own and team turret.
    public static TeamSentryPlacement Decide(bool shiftEActive, float secondsSinceLastTeamPlace, bool selectedIsBot, bool poolUnknown = false)
    {
        // Checked first, so Shift+E wins even when every later check would place.
        if (shiftEActive)
        {
            return TeamSentryPlacement.HoldOwn;
        }

        // An unknown pool holds even when your own turret is selected.
        if (poolUnknown)
        {
            return TeamSentryPlacement.HoldOwn;
        }

        // The cooldown gates your own placement too. At 0.39 s the action holds, and at 0.4 s it
        // proceeds.
        if (secondsSinceLastTeamPlace < TeamPlaceCooldown)
        {
            return TeamSentryPlacement.HoldOwn;
        }

        if (!selectedIsBot)
        {
            return TeamSentryPlacement.PlaceOwn;
        }

        return TeamSentryPlacement.PlaceBotInstead;
    }
}
