using System;
using System.Collections.Generic;
using GTFO.EZ.Core;
using WelraDor.GTFO.Shared;
using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// The shared stack of bot sentry turrets, and placing from it. Shift+E places the next bot
/// turret at the player's own aim; X drops the next one at a given pose.
/// </summary>
internal static class TeamTurrets
{
    /// <summary>
    /// -10 until the first accepted placement; then Time.time of the latest one.
    /// </summary>
    private static float _lastTeamPlaceAt = -10f;
    internal static float LastTeamPlaceAt => _lastTeamPlaceAt;
    /// <summary>
    /// Only meaningful while _hasSelection is set; bot 0 is the player's own turret, so 0 alone
    /// can't mean no selection.
    /// </summary>
    private static ulong _selected;
    private static bool _hasSelection;
    private static ulong _justPlaced;
    private static bool _toolWieldedLastFrame;
    private static GTFO.EZ.Core.HostPoolStatus _lastStatus = GTFO.EZ.Core.HostPoolStatus.Unknown;
    /// Whether "mod missing on host" has been said this level - said once, not on every press.
    private static bool _offShown;

    /// <summary>
    /// Bot 0 is the player's own turret; any other value is a bot's lookup.
    /// </summary>
    internal sealed class Entry
    {
        public ulong Bot;
        public bool Available;
        public string Name = "";
    }

    /// <summary>The host runs the pool itself; a client reads what the host announced.</summary>
    internal static GTFO.EZ.Core.HostPoolStatus Status =>
        SNetwork.SNet.IsMaster ? GTFO.EZ.Core.HostPoolStatus.Live : TeamTurretNet.Status;

    internal static bool PoolUnknown => Status == GTFO.EZ.Core.HostPoolStatus.Unknown;

    /// <summary>"your turret", or "&lt;name&gt;'s turret".</summary>
    internal static string Label(ulong bot) => bot == 0 ? "your turret" : $"{Bots.NameOf(bot)}'s turret";

    /// The pool's state for a new level.
    internal static void ResetLevel()
    {
        _selected = 0;
        _hasSelection = false;
        _justPlaced = 0;
        _toolWieldedLastFrame = false;
        _lastTeamPlaceAt = -10f;
        _lastStatus = GTFO.EZ.Core.HostPoolStatus.Unknown;
        _offShown = false;
    }

    /// <summary>
    /// Every frame: keeps the pool's sync running, starts afresh on a new level or host, lets the Tool
    /// key cycle the selection while your own sentry is already in hand, and shows a change of the
    /// pool's status once.
    /// </summary>
    internal static void Tick()
    {
        if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var localAgent) || localAgent == null) return;
        if (TeamTurretNet.Tick(localAgent.Pointer, true)) ResetLevel();

        var toolWielded = BotDeployAtAim.IsWielded(Player.InventorySlot.GearClass);
        if (Hotkeys.InPlay && InputMapper.GetButtonDownKeyMouse(InputAction.SelectTool, eFocusState.FPS)
            && TeamTurretPool.DecideToolKey(AbsurdWeaponsCompat.CyclingOn(), toolWielded && BotDeployAtAim.LocalSentry() != null, _toolWieldedLastFrame) == ToolKeyAction.Cycle)
        {
            var entries = Build();
            var available = Availability(entries);
            Select(entries, TeamTurretPool.Next(available, _hasSelection ? IndexOf(entries, _selected) : TeamTurretPool.None));
            ShowSelection(entries, available, Status, pressed: true);
        }
        _toolWieldedLastFrame = toolWielded;

        var status = Status;
        if (status == _lastStatus) return;
        _lastStatus = status;
        ResolveNow();
        var now = Build();
        ShowSelection(now, Availability(now), status);
    }

    /// <summary>
    /// The cycle order: your own turret first, then every bot turret. The host builds it from
    /// its own view; a client builds it from what the host last announced.
    /// </summary>
    internal static List<Entry> Build()
    {
        // Index 0 is always the player's own turret and bot entries start at 1; AvailableBots and
        // Describe count from 1 on that basis.
        var entries = new List<Entry> { new() { Bot = 0, Name = Label(0) } };
        var status = Status;

        if (SNetwork.SNet.IsMaster)
        {
            // A bot whose turret is still cooling down is held back until the cooling lapses.
            foreach (var s in Bots.Sentries())
                entries.Add(new Entry { Bot = s.Lookup, Name = Label(s.Lookup), Available = !s.Deployed && !TeamTurretNet.HostCooling(s.Lookup) });
        }
        else
        {
            // The host's last announcement, held against what that turret has shown since
            // (TeamTurretNet.Pending).
            foreach (var view in TeamTurretNet.HostView)
                entries.Add(new Entry { Bot = view.Bot, Name = Label(view.Bot), Available = TeamTurretPool.ClientBotAvailable(status, view.Deployed, view.Cooling, TeamTurretNet.Pending(view.Bot)) });
        }

        // Your own turret counts when you hold a sentry that isn't deployed; whether it can be
        // picked is TeamTurretPool.OwnSelectable's call.
        var backpack = Player.PlayerBackpackManager.LocalBackpack;
        var ownInSocket = BotDeployAtAim.LocalSentry() != null && backpack != null
            && !backpack.IsDeployed(Player.InventorySlot.GearClass);
        // Set last because whether your own turret can be picked depends on how many bot entries
        // are available.
        entries[0].Available = TeamTurretPool.OwnSelectable(ownInSocket, AvailableBots(Availability(entries)), status);

        return entries;
    }

    private static bool[] Availability(List<Entry> entries)
    {
        var available = new bool[entries.Count];
        for (int i = 0; i < available.Length; i++) available[i] = entries[i].Available;
        return available;
    }

    private static int IndexOf(List<Entry> entries, ulong bot)
    {
        for (int i = 0; i < entries.Count; i++) if (entries[i].Bot == bot) return i;
        return -1;
    }

    private static int AvailableBots(bool[] available)
    {
        int n = 0;
        for (int i = 1; i < available.Length; i++) if (available[i]) n++;
        return n;
    }

    /// <summary>
    /// Rebuilds the stack and settles the selection on it; returns the selected bot, or 0.
    /// </summary>
    internal static ulong ResolveNow()
    {
        var entries = Build();
        // The previous choice goes in as an index into the fresh list, -1 when there was none or
        // that bot is no longer listed.
        Select(entries, TeamTurretPool.Resolve(Availability(entries), _hasSelection ? IndexOf(entries, _selected) : TeamTurretPool.None));
        return _hasSelection ? _selected : 0;
    }

    private static void Select(List<Entry> entries, int index)
    {
        _hasSelection = index >= 0;
        // Index -1 clears the selection.
        _selected = index >= 0 ? entries[index].Bot : 0;
    }

    /// <summary>
    /// The selection line, shown centre-screen.
    /// </summary>
    private static void ShowSelection(List<Entry> entries, bool[] available, GTFO.EZ.Core.HostPoolStatus status, bool pressed = false)
    {
        if (status == GTFO.EZ.Core.HostPoolStatus.Unknown) { ShowUnknown(); return; }

        // With the pool off on the host there is no cycle to show; this is said once per
        // level, or again on a press.
        if (status == GTFO.EZ.Core.HostPoolStatus.Off)
        {
            // A key press repeats the notice even after it was shown once this level.
            if (!_offShown || pressed)
                MessageHelper.Show("Host isn't running the team turret pool - placing your own", MessageType.Center, 3f);
            _offShown = true;
            return;
        }

        int index = _hasSelection ? IndexOf(entries, _selected) : TeamTurretPool.None;
        MessageHelper.Show(index < 0 ? "No turrets left to place" : "Turret: " + Describe(entries, available, index), MessageType.Center, 3f);
    }

    internal static void ShowUnknown() => MessageHelper.Show("Team turret pool unavailable (host)", MessageType.Center, 2.5f);

    /// "(last one)" for your own turret; for a bot's, its place among the available bot turrets.
    private static string Describe(List<Entry> entries, bool[] available, int index)
    {
        if (entries[index].Bot == 0) return entries[index].Name + " (last one)";

        int bots = AvailableBots(available);
        int atBottom = 0;
        // Example: available [own, true, false, true] at index 3 gives 2/2; the loop starts at 1
        // to leave out your own entry.
        for (int i = 1; i <= index; i++) if (available[i]) atBottom++;
        return $"{entries[index].Name}  [{atBottom}/{bots}] - {bots} bot turret{(bots == 1 ? "" : "s")} before yours";
    }

    /// <summary>
    /// An empty string is returned as is, since s[0] would throw.
    /// </summary>
    internal static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The host places and announces it, saying why if it is refused; a client asks the host.
    /// </summary>
    internal static bool PlaceBot(ulong bot, Pose pose, string logTag)
    {
        // Bot 0 is the player's own turret, which this never places.
        if (bot == 0) return false;

        bool accepted;

        if (SNetwork.SNet.IsMaster)
        {
            // With no local player the host passes 0 as the requester.
            var result = TeamTurretNet.HostPlaceAndAnnounce(SNetwork.SNet.LocalPlayer != null ? SNetwork.SNet.LocalPlayer.Lookup : 0UL, bot, pose, logTag, out _);
            accepted = result == GTFO.EZ.Core.TurretPlaceResult.Placed;
            if (!accepted) OnRefused(bot, result);
        }
        else
            accepted = TeamTurretNet.RequestPlace(bot, pose);

        // Time and bot are recorded only for an accepted placement.
        if (accepted)
        {
            _justPlaced = bot;
            _lastTeamPlaceAt = Time.time;
        }

        return accepted;
    }

    /// <summary>
    /// Host only: places a bot's carried turret at the pose, or says why it can't.
    /// </summary>
    internal static GTFO.EZ.Core.TurretPlaceResult HostPlaceBot(
        ulong lookup,
        Pose pose,
        string logTag
    )
    {
        // A client gets Failed and nothing is placed.
        if (!SNetwork.SNet.IsMaster) return GTFO.EZ.Core.TurretPlaceResult.Failed;

        var found = Bots.Find(lookup, out Player.PlayerAIBot pab, out Player.PlayerBackpack bp,
            out Player.BackpackItem bpItem, out bool carrying);
        // found is checked first because bp is only read when the bot was found.
        var socketOccupied = found && bp.IsDeployed(Player.InventorySlot.GearClass);
        GTFO.EZ.Core.TurretPlaceResult refusal = GTFO.EZ.Core.TeamTurretPool.HostDecide(
            Plugin.BotsDeployOnShiftE.Value, found, carrying, socketOccupied,
            TeamTurretNet.HostCooling(lookup));

        if (refusal != GTFO.EZ.Core.TurretPlaceResult.Placed)
        {
            Plugin.Logger.LogInfo($"{logTag}: refused {Label(lookup)} ({refusal}) - " +
                (!found ? "no such bot"
                 : !carrying ? "it isn't carrying a sentry"
                 : socketOccupied ? "already deployed" : "sitting out a failed placement or the pool is off") + ".");
            return refusal;
        }
        if (!TeamTurretPool.HostAccepts(found, carrying, socketOccupied))
            return GTFO.EZ.Core.TurretPlaceResult.Taken;

        try
        {
            // The bot's own deploy action, placed at the given pose.
            new Player.PlayerBotActionDeploySentryGun(new Player.PlayerBotActionDeploySentryGun.Descriptor(pab)
            {
                InstallationPose = pose,
            })
            { m_backpackItem = bpItem }.PlaceSentryGunOnGround();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{logTag}: couldn't place {Label(lookup)}. {e}");
            // A placement that throws reports Failed, and the slot is left unmarked.
            return GTFO.EZ.Core.TurretPlaceResult.Failed;
        }

        // Marked deployed in the bot's tool slot, so it isn't picked again.
        bp.SetDeployed(Player.InventorySlot.GearClass, true);
        Bots.Refresh();

        Plugin.Logger.LogInfo($"{logTag}: placed {Label(lookup)}.");
        return GTFO.EZ.Core.TurretPlaceResult.Placed;
    }

    /// <summary>Shift+E: the next bot turret, placed at the player's own aim.</summary>
    internal static void ShiftE()
    {
        if (PoolUnknown) { ShowUnknown(); return; }

        var entries = Build();
        // The current selection's index, or -1 when there is none or that bot is no longer listed.
        int index = TeamTurretPool.BotPick(Availability(entries), _hasSelection ? IndexOf(entries, _selected) : TeamTurretPool.None);
        // -1 means no bot entry can be placed; with the pool off on the host the host wording is
        // shown instead of the empty-stack line.
        if (index == TeamTurretPool.None) { Plugin.Logger.LogInfo("Shift+E: no bot turret left to place."); MessageHelper.Show(Status == GTFO.EZ.Core.HostPoolStatus.Off ? "Host isn't running the team turret pool - placing your own" : "No bot turrets left to place", MessageType.Center, 2.5f); return; }

        Pose aim;
        try
        {
            // A bot's turret goes where the player's own equipped sentry is aimed; with no valid
            // aim, nothing is placed. The aim is read again on every press.
            if (!BotDeployAtAim.TryGetAimPose(out aim)) { Plugin.Logger.LogInfo("Shift+E: aim your own equipped sentry at a valid placement spot first - that's the aim this reuses."); return; }
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Shift+E: couldn't read your placement aim. {e}"); return; }

        PlaceBot(entries[index].Bot, aim, "Shift+E");
    }

    /// <summary>
    /// X: drops the next turret the pool picks at the given pose - a bot's through PlaceBot,
    /// or your own.
    /// </summary>
    internal static void QuickDrop(Pose pose)
    {
        if (PoolUnknown) { ShowUnknown(); return; }

        var entries = Build();
        // Index 0 is your own turret, placed locally; any other index goes through PlaceBot.
        int index = TeamTurretPool.QuickDropPick(Availability(entries));
        if (index == TeamTurretPool.None)
        {
            Plugin.Logger.LogInfo("X: nothing left to drop - every turret is already placed.");
            return;
        }

        if (index != TeamTurretPool.Own) PlaceBot(entries[index].Bot, pose, "X");
        else if (OwnSentryAutoPlace.TryPlaceAt(pose)) Plugin.Logger.LogInfo("X: placed your sentry.");
    }

    /// <summary>
    /// One refusal's line, shown centre-screen. <see cref="TeamTurretMessages.Refused"/>
    /// is the wording.
    /// </summary>
    internal static void OnRefused(ulong bot, GTFO.EZ.Core.TurretPlaceResult reason)
    {
        MessageHelper.Show(TeamTurretMessages.Refused(reason, Label(bot), TeamTurretPool.FailedCooldownSeconds), MessageType.Center, 2.5f);
    }
}
