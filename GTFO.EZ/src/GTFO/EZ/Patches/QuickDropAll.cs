using Player;

namespace GTFO.EZ.Patches;

// X: drops a sentry onto clear ground in front of the player.
internal static class QuickDropAll
{
    // called from Dam_PlayerDamageLocal.Update on the key's own press
    internal static void Activate()
    {
        try
        {
            // A missing or dead agent drops nothing; the press is only logged.
            if (!PlayerManager.TryGetLocalPlayerAgent(out var agent) || agent == null || !agent.Alive)
            {
                Plugin.Logger.LogInfo("X: you can't drop a turret while downed.");
                return;
            }

            if (!OwnSentryAutoPlace.TryGroundAhead(agent, out var pose))
            {
                Plugin.Logger.LogInfo("X: no clear ground in front of you to place on.");
                return;
            }

            // Any throw in the whole press ends up as a single warning in the catch below.
            TeamTurrets.QuickDrop(pose);
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"X: couldn't drop a turret. {e}"); }
    }
}
