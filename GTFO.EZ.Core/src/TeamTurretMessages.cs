/*
 * Builds player-facing team turret texts, with counts pluralized by hand: Left(1) reads '1 bot
 * turret left' and Left(0) reads 'no bot turrets left'.
 */
namespace GTFO.EZ.Core;

public static class TeamTurretMessages
{
    public const string Unknown = "Team turret pool unavailable (host)";
    public const string HostOff = "Host isn't running the team turret pool - placing your own";

    public static string Left(int botTurretsLeft)
        => botTurretsLeft > 0 ? $"{botTurretsLeft} bot turret{(botTurretsLeft == 1 ? "" : "s")} left" : "no bot turrets left";
    public static string Placed(string actor, string turret, int botTurretsLeft)
        => $"{actor} placed {turret} - {Left(botTurretsLeft)}";

    /// <summary>
    /// With botTurrets 2 and ownToo true, the scope reads '2 bot turrets and their own'. Zero or
    /// fewer bot turrets reports only the own turret and ignores ownToo.
    /// </summary>
    public static string Recalled(string actor, int botTurrets, bool ownToo, int botTurretsLeft, bool actorIsYou = false)
    {
        string subject = actorIsYou ? "your" : "their";
        string scope = botTurrets <= 0
            ? $"{subject} own turret"
            : $"{botTurrets} bot turret{(botTurrets == 1 ? "" : "s")}{(ownToo ? $" and {subject} own" : "")}";
        return $"{actor} recalled {scope} - {Left(botTurretsLeft)}";
    }

    public static string Failed(string turret, float seconds)
        => $"{turret} couldn't be placed - out of the pool for {seconds:0} s";

    /// <summary>
    /// Only Taken and Disabled have their own wording; every other result, Placed included, falls
    /// back to Failed's text, whose seconds format rounds to a whole number.
    /// </summary>
    public static string Refused(TurretPlaceResult reason, string turret, float failedSeconds)
        => reason switch
        {
            TurretPlaceResult.Taken => $"Someone else got {turret} first",
            TurretPlaceResult.Disabled => "The host has the team turret pool switched off",
            _ => Failed(turret, failedSeconds),
        };
}
