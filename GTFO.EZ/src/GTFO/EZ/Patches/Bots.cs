using GTFO.EZ.Core;
using Player;
using UnityEngine;

namespace GTFO.EZ.Patches;

#pragma warning disable CS8625
internal static class Bots
{
    // every bot currently in the level - there's no dedicated type for them, only a plain player
    // agent whose owner is a bot
    internal static List<PlayerAIBot> List()
    {
        var bots = new List<PlayerAIBot>();
        foreach (var agent in PlayerManager.PlayerAgentsInLevel)
        {
            if (agent == null || agent.Owner == null || !agent.Owner.IsBot) continue;
            var ai = agent.GetComponent<PlayerAIBot>();
            if (ai != null) bots.Add(ai);
        }

        return bots;
    }

    /// <summary>
    /// A value of -1 never equals a real frame count, so the first call always scans.
    /// </summary>
    private static int _sentriesFrame = -1;
    private static readonly List<BotSentry> _sentries = new();

    internal readonly struct BotSentry
    {
        public ulong Lookup { get; }
        public bool Deployed { get; }

        public BotSentry(ulong lookup, bool deployed)
        {
            Lookup = lookup;
            Deployed = deployed;
        }
    }

    // a placement changed a bot's Tool slot: the next read passes over the level again
    internal static void Refresh() => _sentriesFrame = -1;

    // several reads in the same frame all answer from the same one pass instead of each walking
    // the whole level's agents again.
    internal static List<BotSentry> Sentries()
    {
        // The same list instance is returned every time and is cleared on the first call of a
        // later frame. A caller holding it sees it change.
        if (_sentriesFrame == Time.frameCount) return _sentries;
        _sentriesFrame = Time.frameCount;
        _sentries.Clear();

        foreach (var agent in PlayerManager.PlayerAgentsInLevel)
        {
            // Each bot gets its own try, so one unreadable bot doesn't drop the rest.
            try
            {
                if (agent == null || agent.Owner == null || !agent.Owner.IsBot) continue;
                if (!PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) ||
                    backpack == null) continue;
                // Bots whose Tool slot holds something other than a sentry are left out.
                if (!backpack.TryGetBackpackItem(InventorySlot.GearClass, out var item) ||
                    item?.Instance?.TryCast<SentryGunFirstPerson>() == null) continue;

                _sentries.Add(new BotSentry(agent.Owner.Lookup,
                    backpack.IsDeployed(InventorySlot.GearClass)));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(
                    $"Team turrets: couldn't read a bot's Tool slot, skipping it. {e}");
            }
        }

        return _sentries;
    }

    // finds a bot by its lookup, along with its backpack and Tool slot item.
    internal static bool Find(ulong lookup, out PlayerAIBot bot, out PlayerBackpack backpack,
        out BackpackItem item, out bool isSentry)
    {
        // The outs are reset first, so every false return leaves them null or false.
        bot = null;
        backpack = null;
        item = null;
        isSentry = false;
        foreach (var agent in PlayerManager.PlayerAgentsInLevel)
        {
            if (agent == null || agent.Owner == null || !agent.Owner.IsBot ||
                agent.Owner.Lookup != lookup) continue;

            bot = agent.GetComponent<PlayerAIBot>();
            backpack = bot?.Backpack;
            // A matching bot with no AI component or no backpack ends the search with false; later
            // agents aren't checked.
            if (bot == null || backpack == null) return false;

            if (backpack.TryGetBackpackItem(InventorySlot.GearClass, out var i) && i != null)
            {
                item = i;
                isSentry = i.Instance?.TryCast<SentryGunFirstPerson>() != null;
            }

            // Returns true even when the Tool slot is empty or isn't a sentry, so callers must
            // check isSentry.
            return true;
        }

        return false;
    }

    internal static string NameOf(ulong lookup) => PlayerName(lookup, "a bot");

    // a player's name, bot or not
    internal static string PlayerName(ulong lookup, string fallback = "a teammate")
    {
        // A failure while reading agents falls back to the default name, and so does an empty
        // nickname.
        try
        {
            foreach (var agent in PlayerManager.PlayerAgentsInLevel)
            {
                if (agent?.Owner != null && agent.Owner.Lookup == lookup &&
                    !string.IsNullOrEmpty(agent.Owner.NickName)) return agent.Owner.NickName;
            }
        }
        catch (Exception)
        {
        }

        return fallback;
    }
}
