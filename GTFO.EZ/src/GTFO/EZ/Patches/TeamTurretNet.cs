/*
 * Keeps the team turret pool in step across players: the host owns the pool and places or recalls
 * the bots' turrets, while the other games send requests and mirror what the host broadcasts. Tick
 * runs every frame. It registers the four network events on first use and detects level entry. On
 * the host it also verifies recalls and sends a pool snapshot whenever the snapshot changes or the
 * one-second heartbeat falls due. Clients accept a snapshot only from the current master and only
 * when TeamTurretPool's sequence check passes, and then rebuild HostView from it. Placement
 * requests wait in _pending per bot until a matching Result arrives, a snapshot shows the bot
 * deployed, or the timeout check drops them.
 */
using System;
using System.Collections.Generic;
using Agents;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GameData;
using GTFO.API;
using GTFO.EZ.Core;
using ManualLogSource = BepInEx.Logging.ManualLogSource;
using Il2CppInterop.Runtime;
using WelraDor.GTFO.Shared;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.EZ.Patches;

/// <summary>
/// Team placement and recall. The host decides everything and sends plain facts to the room:
/// a request gets an answer, the pool is sent whenever it changes and on a heartbeat, and the
/// notices are shown as messages in every player's game.
/// </summary>
internal static class TeamTurretNet
{
    /// <summary>
    /// Event names shared by every game in the room; the host and the clients must use the same
    /// strings to hear each other.
    /// </summary>
    private const string StateEvent = "GTFO.EZ.TeamTurrets.State.v2";
    private const string RequestEvent = "GTFO.EZ.TeamTurrets.Request.v2";
    private const string ResultEvent = "GTFO.EZ.TeamTurrets.Result.v2";
    private const string TeamEvent = "GTFO.EZ.TeamTurrets.Event.v2";

    /// <summary>
    /// Values of Request.Kind.
    /// </summary>
    private const byte KindPlace = 1;
    private const byte KindRecallBots = 2;

    /// <summary>
    /// Values of TeamNotice.Kind; ShowNotice shows nothing for any other value.
    /// </summary>
    private const byte EventPlaced = 1;
    private const byte EventRecalled = 2;
    private const byte EventFailed = 3;

    /// <summary>
    /// Bit in PoolState.Flags that tells clients the host has the feature on.
    /// </summary>
    private const byte FlagEnabled = 1;

    /// <summary>
    /// PoolState has four fixed bot slots and one bit per slot in each mask, so any sentries past
    /// the fourth are left out of the snapshot.
    /// </summary>
    private const int MaxBots = 4;

    private const float HeartbeatSeconds = 1f;

    /// <summary>
    /// Host side: maps a bot lookup to the unscaledTime until which a refused spot keeps that bot
    /// cooling; cleared on each new level.
    /// </summary>
    private static readonly Dictionary<ulong, float> _failedUntil = new();
    /// <summary>
    /// Host side: recalls waiting for their verification delay to pass.
    /// </summary>
    private static readonly List<RecallBatch> _recalls = new();

    /// <summary>The host's pool as this game last heard it.</summary>
    private static readonly List<ViewEntry> _hostView = new();

    /// <summary>The host's pool as this game last heard it.</summary>
    internal static IReadOnlyList<ViewEntry> HostView => _hostView;

    /// <summary>True while a request for this bot is waiting for the host's answer.</summary>
    internal static bool Pending(ulong bot) => _pending.ContainsKey(bot);

    /// <summary>True while a failed spot for this bot is still cooling down.</summary>
    internal static bool HostCooling(ulong bot) => _failedUntil.TryGetValue(bot, out var until) && Time.unscaledTime < until;

    /// <summary>
    /// Recomputed on every read from whether any state has arrived, the age of the latest state,
    /// the host's enabled flag and how long the level has run.
    /// </summary>
    internal static HostPoolStatus Status => TeamTurretPool.ClientPoolStatus(
        _haveState, Time.unscaledTime - _lastStateAt, _hostEnabled, Time.unscaledTime - _levelStartAt);

    /// <summary>
    /// Starting at -100 makes the state look old before any state arrives: at unscaledTime 5 the
    /// age is 105 seconds.
    /// </summary>
    private static float _lastStateAt = -100f;

    /// <summary>
    /// Requests waiting for the host's answer, by bot: the request id and when it was sent.
    /// </summary>
    private static readonly Dictionary<ulong, (uint RequestId, float SentAt)> _pending = new();
    /// <summary>
    /// The local agent pointer seen when the current level began; a different pointer while in
    /// level counts as a new level.
    /// </summary>
    private static nint _levelKey = IntPtr.Zero;
    /// <summary>
    /// Starts true, so the first in-level frame counts as a new level.
    /// </summary>
    private static bool _leftLevel = true;

    /// <summary>
    /// Runs every frame; true when a new level or a new host has just started.
    /// </summary>
    internal static bool Tick(nint localAgent, bool enabled)
    {
        // Registration is lazy and runs on the first frame, whether this game is the host or a
        // client.
        Register();
        var newLevel = TrackLevel(localAgent);

        if (SNet.IsMaster)
        {
            if (enabled)
            {
                // Recalls are verified only while the feature is on; the snapshot below still goes
                // out, so clients learn that the feature is off.
                VerifyRecalls();
            }
            var host = Snapshot(enabled);
            // Sending on every change and on the heartbeat lets a client that missed a snapshot
            // catch up within about HeartbeatSeconds.
            if (Time.unscaledTime >= _nextHeartbeat || !Same(host, _lastSent))
            {
                Send(host);
            }
            return newLevel;
        }

        var master = SNet.Master;
        // This is checked only after a state has been accepted; a master whose lookup differs from
        // the sender of that state wipes the mirror and counts as a new level.
        if (_haveState && master != null && master.Lookup != _stateMaster)
        {
            // Another host's levels don't share a sequence.
            ResetClient();
            _levelStartAt = Time.unscaledTime;
            newLevel = true;
        }
        // Only clients reach this line, and it times out their own waiting placement requests.
        ExpirePending();
        return newLevel;
    }

    /// <summary>
    /// Keeps the sync running while the feature is off, so a host who switched it off still tells the room.
    /// </summary>
    internal static void TickDisabled()
    {
        // Without a local agent, for example outside a level, the frame is skipped entirely, sync
        // included.
        if (!PlayerManager.TryGetLocalPlayerAgent(out var agent) || agent == null)
        {
            return;
        }

        Tick(agent.Pointer, false);
    }

    /// <summary>
    /// Returns true on the first in-level frame after leaving a level, or when the local agent
    /// pointer changes while in a level. That frame clears the client mirror, the cooldowns and the
    /// queued recalls.
    /// </summary>
    private static bool TrackLevel(nint localAgent)
    {
        var playing = GameStateManager.CurrentStateName == eGameStateName.InLevel;
        if (!playing)
        {
            _leftLevel = true;
            return false;
        }
        if (!_leftLevel && localAgent == _levelKey)
        {
            return false;
        }
        _leftLevel = false;
        _levelKey = localAgent;
        _levelStartAt = Time.unscaledTime;
        ResetClient();
        _failedUntil.Clear();
        _recalls.Clear();
        // Zero makes the host send a snapshot later in this same Tick.
        _nextHeartbeat = 0f;
        return true;
    }

    /// <summary>
    /// Forgets everything learnt from the host, including pending requests; _levelStartAt and the
    /// host-side sequence, cooldowns and recalls are left as they are.
    /// </summary>
    private static void ResetClient()
    {
        _hostView.Clear();
        _haveState = false;
        _haveSeq = false;
        _lastSeq = 0;
        _hostEnabled = false;
        _lastStateAt = -100f;
        // Zero means no host is known yet; OnState and Tick compare it only once _haveState is
        // set.
        _stateMaster = 0;
        _pending.Clear();
    }

    private static void ExpirePending()
    {
        if (_pending.Count == 0)
        {
            return;
        }
        // Keys are gathered first because removing entries from a Dictionary while enumerating it
        // throws.
        List<ulong> expired = null;
        foreach (var attempt in _pending)
        {
            if (TeamTurretPool.RequestTimedOut(Time.unscaledTime - attempt.Value.SentAt))
            {
                (expired ?? (expired = new List<ulong>())).Add(attempt.Key);
            }
        }
        if (expired == null)
        {
            return;
        }
        foreach (var bot in expired)
        {
            _pending.Remove(bot);
            Plugin.Logger.LogInfo($"Team turrets: no answer from the host about {TeamTurrets.Label(bot)}.");
            MessageHelper.Show($"No answer from the host about {TeamTurrets.Label(bot)}", MessageType.Center, 2.5f);
        }
    }

    internal static void BroadcastNow()
    {
        if (SNet.IsMaster)
        {
            // Uses the live config value, so switching the feature off still broadcasts a disabled
            // snapshot.
            Send(Snapshot(Plugin.BotsDeployOnShiftE.Value));
        }
    }

    /// <summary>Host: tells everyone what the pool is, stamped with the next sequence number.</summary>
    private static uint Send(PoolState state)
    {
        // Pre-increment: the first snapshot carries Seq 1, the next 2, and so on; level changes
        // don't reset the counter.
        state.Seq = ++_hostSeq;
        try
        {
            NetworkAPI.InvokeEvent(StateEvent, state, SNet_ChannelType.GameOrderCritical);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"Team turrets: couldn't send the pool state. {exception}");
        }
        // Recorded even when sending throws, so Tick doesn't resend until the state changes or the
        // heartbeat falls due.
        _lastSent = state;
        _nextHeartbeat = Time.unscaledTime + HeartbeatSeconds;
        return state.Seq;
    }

    private static uint _hostSeq;
    private static float _nextHeartbeat;
    private static PoolState _lastSent;
    private static bool _haveState;
    private static bool _haveSeq;
    private static uint _lastSeq;
    private static bool _hostEnabled;
    private static ulong _stateMaster;
    private static uint _nextRequestId;
    private static float _levelStartAt;

    /// <summary>Host: the pool as it stands now.</summary>
    private static PoolState Snapshot(bool enabled)
    {
        // When the feature is off, only Flags is set; Count stays 0 and every slot and mask stays
        // empty.
        var state = new PoolState
        {
            Flags = enabled ? FlagEnabled : (byte)0
        };
        if (!enabled)
        {
            return state;
        }
        foreach (var sentry in Bots.Sentries())
        {
            if (state.Count >= MaxBots)
            {
                break;
            }
            // Count doubles as the slot index. For example, the third sentry goes to Bot2 and sets
            // bit 1 << 2 = 4 in its masks.
            switch (state.Count)
            {
                case 0: state.Bot0 = sentry.Lookup; break;
                case 1: state.Bot1 = sentry.Lookup; break;
                case 2: state.Bot2 = sentry.Lookup; break;
                // The default case covers only Count 3, because the check above stops at four.
                default: state.Bot3 = sentry.Lookup; break;
            }
            if (sentry.Deployed)
            {
                state.DeployedMask |= (byte)(1 << state.Count);
            }
            if (HostCooling(sentry.Lookup))
            {
                state.CoolingMask |= (byte)(1 << state.Count);
            }
            state.Count++;
        }
        return state;
    }

    /// <summary>
    /// Seq isn't compared, so a re-stamped but otherwise equal snapshot counts as the same.
    /// </summary>
    private static bool Same(PoolState a, PoolState b)
    {
        return a.Flags == b.Flags && a.Count == b.Count &&
            a.DeployedMask == b.DeployedMask && a.CoolingMask == b.CoolingMask &&
            a.Bot0 == b.Bot0 && a.Bot1 == b.Bot1 && a.Bot2 == b.Bot2 && a.Bot3 == b.Bot3;
    }

    /// <summary>
    /// Counts the sentries that are neither deployed nor cooling; notices carry this count as Left,
    /// cast to a byte.
    /// </summary>
    private static int HostBotsLeft()
    {
        var left = 0;
        foreach (var sentry in Bots.Sentries())
        {
            if (!sentry.Deployed && !HostCooling(sentry.Lookup))
            {
                left++;
            }
        }
        return left;
    }

    /// <summary>A refused spot is remembered briefly so the bot cools down before it is tried again.</summary>
    internal static TurretPlaceResult HostPlaceAndAnnounce(ulong actor, ulong bot, Pose pose, string logTag, out uint stateSeq)
    {
        var outcome = TeamTurrets.HostPlaceBot(bot, pose, logTag);
        if (outcome is TurretPlaceResult.Refused or TurretPlaceResult.Failed)
        {
            // Stored before the snapshot is taken, so the snapshot below already carries this
            // bot's cooling bit.
            _failedUntil[bot] = Time.unscaledTime + TeamTurretPool.FailedCooldownSeconds;
        }
        // This snapshot's sequence goes back to the caller, so the requester's Result can refer to
        // it.
        stateSeq = Send(Snapshot(Plugin.BotsDeployOnShiftE.Value));

        // Outcomes other than Placed, Refused and Failed, such as Taken, send no notice.
        if (outcome is TurretPlaceResult.Refused or TurretPlaceResult.Failed)
        {
            Announce(new TeamNotice { Kind = EventFailed, Actor = actor, Bot = bot, Left = (byte)HostBotsLeft() });
        }
        else if (outcome == TurretPlaceResult.Placed)
        {
            Announce(new TeamNotice { Kind = EventPlaced, Actor = actor, Bot = bot, Left = (byte)HostBotsLeft() });
        }
        return outcome;
    }

    internal static void HostRecall(ulong actor, bool ownToo)
    {
        if (!SNet.IsMaster)
        {
            return;
        }
        // At marks when the recall started; VerifyRecalls handles the batch once
        // RecallVerifySeconds have passed.
        var batch = new RecallBatch { Actor = actor, OwnToo = ownToo, At = Time.unscaledTime };
        batch.Bots.AddRange(PickupAllBotTools.Activate());
        // The pool changed whatever the count - every game should know now.
        BroadcastNow();
        // A batch is queued only when bots were picked up or the actor's own turret is included;
        // otherwise no recall notice follows.
        if (batch.Bots.Count > 0 | ownToo)
        {
            _recalls.Add(batch);
        }
    }

    private sealed class RecallBatch
    {
        public ulong Actor;
        public bool OwnToo;
        public float At;
        public readonly List<ulong> Bots = new();
    }

    /// <summary>
    /// Host: a beat after a recall, checks which turrets actually came back, sends the pool
    /// and tells the team how many returned.
    /// </summary>
    private static void VerifyRecalls()
    {
        if (_recalls.Count == 0)
        {
            return;
        }
        var now = Time.unscaledTime;
        // Walks backwards so that RemoveAt doesn't shift batches that haven't been visited yet.
        for (var i = _recalls.Count - 1; i >= 0; i--)
        {
            var batch = _recalls[i];
            if (now - batch.At < TeamTurretPool.RecallVerifySeconds)
            {
                continue;
            }
            _recalls.RemoveAt(i);
            var returned = 0;
            foreach (var bot in batch.Bots)
            {
                // EnsureBackInPool receives the time since the recall, and only the bots for which
                // it returns true count as returned.
                if (PickupAllBotTools.EnsureBackInPool(bot, now - batch.At))
                {
                    returned++;
                }
            }
            // Each finished batch sends a fresh snapshot before its notice.
            BroadcastNow();
            Announce(new TeamNotice
            {
                Kind = EventRecalled,
                Actor = batch.Actor,
                Count = (byte)returned,
                OwnToo = (byte)(batch.OwnToo ? 1 : 0),
                Left = (byte)HostBotsLeft()
            });
        }
    }

    /// <summary>
    /// OnNotice ignores everything on the host, because FromMaster is false there, so the host
    /// shows its own notice directly after sending.
    /// </summary>
    private static void Announce(TeamNotice notice)
    {
        try
        {
            NetworkAPI.InvokeEvent(TeamEvent, notice, SNet_ChannelType.GameOrderCritical);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"Team turrets: couldn't tell the team. {exception}");
        }
        ShowNotice(notice);
    }

    private static void ShowNotice(TeamNotice n)
    {
        // Notices about the local player's own action read "You"; otherwise the actor's name is
        // used, or "a teammate".
        var mine = SNet.LocalPlayer != null && n.Actor == SNet.LocalPlayer.Lookup;
        var who = mine ? "You" : Bots.PlayerName(n.Actor, "a teammate");
        var line = n.Kind switch
        {
            EventPlaced => TeamTurretMessages.Placed(who, TeamTurrets.Label(n.Bot), n.Left),
            EventRecalled => TeamTurretMessages.Recalled(who, n.Count, n.OwnToo != 0, n.Left, mine),
            EventFailed => TeamTurrets.Capital(TeamTurretMessages.Failed(
                TeamTurrets.Label(n.Bot), TeamTurretPool.FailedCooldownSeconds)),
            _ => null
        };
        // An unknown Kind gives null and shows nothing.
        if (line != null)
        {
            MessageHelper.Show(line, MessageType.EventLog, 5f);
        }
    }

    internal static bool RequestPlace(ulong bot, Pose pose)
    {
        var master = SNet.Master;
        if (master == null)
        {
            return false;
        }
        Register();
        // Ids count up per game. OnResult clears a pending entry only when the answer carries the
        // same id, so a late answer to an older request leaves a newer one waiting.
        var id = ++_nextRequestId;
        try
        {
            NetworkAPI.InvokeEvent(RequestEvent, new Request
            {
                Kind = KindPlace,
                Id = id,
                Bot = bot,
                Px = pose.position.x, Py = pose.position.y, Pz = pose.position.z,
                Rx = pose.rotation.x, Ry = pose.rotation.y, Rz = pose.rotation.z, Rw = pose.rotation.w
            }, master, SNet_ChannelType.GameOrderCritical);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"Team turrets: couldn't ask the host to place {TeamTurrets.Label(bot)}. {exception}");
            return false;
        }
        // A second request for the same bot replaces the first entry and restarts its timeout.
        _pending[bot] = (id, Time.unscaledTime);
        return true;
    }

    /// <summary>Only asks while the host is telling this game its pool.</summary>
    internal static bool RequestRecallBots(bool ownToo)
    {
        var master = SNet.Master;
        if (master == null || Status != HostPoolStatus.Live)
        {
            return false;
        }
        Register();
        try
        {
            // Recall requests aren't tracked in _pending, so no timeout message appears if the
            // host stays silent.
            NetworkAPI.InvokeEvent(RequestEvent, new Request
            {
                Kind = KindRecallBots,
                OwnToo = (byte)(ownToo ? 1 : 0),
                Id = ++_nextRequestId
            }, master, SNet_ChannelType.GameOrderCritical);
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"Team turrets: couldn't ask the host to recall the bots' turrets. {exception}");
            return false;
        }
    }

    private static void Register()
    {
        if (_registered)
        {
            return;
        }
        // Set before registering, so a registration that throws isn't retried on every frame; each
        // name is registered only if NetworkAPI doesn't already have it.
        _registered = true;
        if (!NetworkAPI.IsEventRegistered(StateEvent))
        {
            global::WelraDor.GTFO.Shared.RemoteEvents.Register<PoolState>(StateEvent, OnState);
        }
        if (!NetworkAPI.IsEventRegistered(RequestEvent))
        {
            global::WelraDor.GTFO.Shared.RemoteEvents.Register<Request>(RequestEvent, OnRequest);
        }
        if (!NetworkAPI.IsEventRegistered(ResultEvent))
        {
            global::WelraDor.GTFO.Shared.RemoteEvents.Register<Result>(ResultEvent, OnResult);
        }
        if (!NetworkAPI.IsEventRegistered(TeamEvent))
        {
            global::WelraDor.GTFO.Shared.RemoteEvents.Register<TeamNotice>(TeamEvent, OnNotice);
        }
    }

    private static bool _registered;

    /// <summary>
    /// Returns false on the host, so OnState, OnResult and OnNotice do nothing there; on a client,
    /// only events whose sender is the current master pass.
    /// </summary>
    private static bool FromMaster(ulong sender)
    {
        if (SNet.IsMaster)
        {
            return false;
        }
        var master = SNet.Master;
        return master != null && master.Lookup == sender;
    }

    private static void OnState(ulong sender, PoolState state)
    {
        if (!FromMaster(sender))
        {
            return;
        }
        // A different sender from the one the mirror came from: start over, so its sequence
        // numbers aren't compared with the old host's.
        if (_haveState && sender != _stateMaster)
        {
            ResetClient();
        }
        if (!TeamTurretPool.IsNewerState(_haveSeq, _lastSeq, state.Seq))
        {
            return;
        }
        _haveSeq = true;
        _lastSeq = state.Seq;
        _haveState = true;
        _stateMaster = sender;
        _lastStateAt = Time.unscaledTime;
        _hostEnabled = (state.Flags & FlagEnabled) != 0;
        _hostView.Clear();
        // Count is clamped to the four slots even if a larger value arrives.
        for (var i = 0; i < Math.Min((int)state.Count, MaxBots); i++)
        {
            var bot = i switch { 0 => state.Bot0, 1 => state.Bot1, 2 => state.Bot2, _ => state.Bot3 };
            var deployed = (state.DeployedMask & (1 << i)) != 0;
            _hostView.Add(new ViewEntry { Bot = bot, Deployed = deployed, Cooling = (state.CoolingMask & (1 << i)) != 0 });
            if (deployed)
            {
                // A deployed bot needs no further answer, so its waiting request is dropped
                // whatever its id.
                _pending.Remove(bot);
            }
        }
    }

    private static void OnRequest(ulong sender, Request request)
    {
        if (!SNet.IsMaster)
        {
            return;
        }
        // With the feature off, place requests get a Disabled answer stamped with the current
        // sequence, and recall requests are dropped without a reply.
        if (!Plugin.BotsDeployOnShiftE.Value)
        {
            if (request.Kind == KindPlace)
            {
                Reply(sender, request, TurretPlaceResult.Disabled, _hostSeq);
            }
            return;
        }

        if (request.Kind == KindRecallBots)
        {
            HostRecall(sender, request.OwnToo != 0);
            return;
        }
        // Unknown kinds are ignored and get no answer.
        if (request.Kind != KindPlace)
        {
            return;
        }

        var position = new Vector3(request.Px, request.Py, request.Pz);
        var rotation = new Quaternion(request.Rx, request.Ry, request.Rz, request.Rw);
        var actor = $"Request from {Bots.PlayerName(sender, "a teammate")}";
        TurretPlaceResult outcome;
        uint stateSeq;
        // Non-finite floats from the network never reach placement; such a request is refused and
        // cooled down just as a refused spot is in HostPlaceAndAnnounce.
        if (Finite(position) && Finite(rotation))
        {
            // The rotation is normalized before placing, and a quaternion with length under 0.0001
            // becomes identity.
            outcome = HostPlaceAndAnnounce(sender, request.Bot, new Pose(position, Normalized(rotation)), actor, out stateSeq);
        }
        else
        {
            Plugin.Logger.LogInfo($"{actor}: refused {TeamTurrets.Label(request.Bot)} - not a valid spot.");
            outcome = TurretPlaceResult.Refused;
            _failedUntil[request.Bot] = Time.unscaledTime + TeamTurretPool.FailedCooldownSeconds;
            // Snapshot(true) is used because this branch only runs while the feature is on.
            stateSeq = Send(Snapshot(true));
            Announce(new TeamNotice { Kind = EventFailed, Actor = sender, Bot = request.Bot, Left = (byte)HostBotsLeft() });
        }

        // Every valid place request gets one Result, broadcast to the whole room; clients filter
        // it by Requester.
        Reply(sender, request, outcome, stateSeq);
    }

    private static void Reply(ulong requester, Request request, TurretPlaceResult reason, uint stateSeq)
    {
        try
        {
            NetworkAPI.InvokeEvent(ResultEvent, new Result
            {
                Requester = requester,
                Bot = request.Bot,
                RequestId = request.Id,
                StateSeq = stateSeq,
                Reason = (byte)reason
            }, SNet_ChannelType.GameOrderCritical);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning($"Team turrets: couldn't answer a placement request. {exception}");
        }
    }

    private static void OnResult(ulong sender, Result result)
    {
        if (!FromMaster(sender))
        {
            return;
        }
        // Results go to everyone, and only the game that made the request acts on one.
        if (SNet.LocalPlayer == null || result.Requester != SNet.LocalPlayer.Lookup)
        {
            return;
        }
        if (_pending.TryGetValue(result.Bot, out var attempt) && attempt.RequestId == result.RequestId)
        {
            _pending.Remove(result.Bot);
        }
        // The answer carries the sequence of the state it was based on; keep that state acceptable.
        if (TeamTurretPool.IsNewerState(_haveSeq, _lastSeq, result.StateSeq - 1))
        {
            _haveSeq = true;
            _lastSeq = result.StateSeq - 1;
        }
        var outcome = (TurretPlaceResult)result.Reason;
        switch (outcome)
        {
            case TurretPlaceResult.Placed:
            case TurretPlaceResult.Taken:
                // Until the next snapshot arrives.
                foreach (var entry in _hostView)
                {
                    if (entry.Bot == result.Bot)
                    {
                        entry.Deployed = true;
                    }
                }
                break;
            // Refused and Failed mark the bot as cooling in the mirror until a snapshot says
            // otherwise.
            case TurretPlaceResult.Refused:
            case TurretPlaceResult.Failed:
                foreach (var entry in _hostView)
                {
                    if (entry.Bot == result.Bot)
                    {
                        entry.Cooling = true;
                    }
                }
                break;
            case TurretPlaceResult.Disabled:
                // This also changes Status before the next snapshot arrives.
                _hostEnabled = false;
                break;
        }
        // Taken, Refused, Failed, Disabled and any unknown reason all go to OnRefused.
        if (outcome != TurretPlaceResult.Placed)
        {
            TeamTurrets.OnRefused(result.Bot, outcome);
        }
    }

    private static void OnNotice(ulong sender, TeamNotice notice)
    {
        if (!FromMaster(sender))
        {
            return;
        }
        ShowNotice(notice);
    }

    /// <summary>
    /// A class rather than a struct, so OnResult can change entries inside _hostView in place.
    /// </summary>
    internal sealed class ViewEntry
    {
        public ulong Bot;
        public bool Deployed;
        public bool Cooling;
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    private static bool Finite(Quaternion q) =>
        float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w);

    private static Quaternion Normalized(Quaternion q)
    {
        // The near-zero guard avoids dividing by a length of about zero; such input becomes
        // Quaternion.identity.
        var m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return m < 0.0001f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    /// <summary>The host's pool as the room hears it.</summary>
    private struct PoolState
    {
        /// <summary>
        /// Set by Send just before the snapshot goes out; Snapshot leaves it at 0.
        /// </summary>
        public uint Seq;
        public byte Flags;
        /// <summary>
        /// How many of Bot0 to Bot3 are filled; bit i of each mask belongs to slot i.
        /// </summary>
        public byte Count;
        public byte DeployedMask;
        public byte CoolingMask;
        public ulong Bot0;
        public ulong Bot1;
        public ulong Bot2;
        public ulong Bot3;
    }

    private struct Request
    {
        /// <summary>
        /// KindPlace or KindRecallBots. Place requests use Bot and the pose floats; recall requests
        /// use only OwnToo.
        /// </summary>
        public byte Kind;
        public byte OwnToo;
        public uint Id;
        public ulong Bot;

        /// <summary>
        /// The pose's position and rotation quaternion, checked for finite values by the host
        /// before use.
        /// </summary>
        public float Px;
        public float Py;
        public float Pz;
        public float Rx;
        public float Ry;
        public float Rz;
        public float Rw;
    }

    private struct Result
    {
        public ulong Requester;
        public ulong Bot;
        public uint RequestId;
        /// <summary>
        /// Sequence of the snapshot the host sent after handling the request, or its current
        /// sequence for a Disabled answer.
        /// </summary>
        public uint StateSeq;
        /// <summary>
        /// A TurretPlaceResult cast to a byte; OnResult casts it back, and any unknown value still
        /// goes to OnRefused.
        /// </summary>
        public byte Reason;
    }

    /// <summary>
    /// One line, told once by the host and shown by every game.
    /// </summary>
    private struct TeamNotice
    {
        /// <summary>
        /// EventPlaced, EventRecalled or EventFailed. Count and OwnToo are used only by recall
        /// notices, Bot only by placed and failed ones, and Left by placed and recall ones.
        /// </summary>
        public byte Kind;

        public byte Count;
        public byte Left;
        public byte OwnToo;
        public ulong Actor;
        public ulong Bot;
    }
}
