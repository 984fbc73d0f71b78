using System;
using System.Collections.Generic;
using GTFO.API;
using SNetwork;

namespace WelraDor.GTFO.Shared;

// Keeps infinite health and ammo the same for everyone while a toggle is on, and
// tells the team about every change. The host owns the switches; everyone else
// asks it for a change and follows what it sends.
internal static class InfiniteSync
{
    /// <summary>
    /// Peers only exchange messages under identical names, so renaming any of these cuts off peers
    /// that still use the old one.
    /// </summary>
    private const string HelloEvent = "WelraDor.GTFO.InfiniteToggles.Hello";
    private const string RequestEvent = "WelraDor.GTFO.InfiniteToggles.Request.v2";
    private const string StateEvent = "WelraDor.GTFO.InfiniteToggles.State.v2";

    /// <summary>
    /// Every Hello, Request and State carries this. A peer sending any other number is flagged and
    /// listed as missing.
    /// </summary>
    private const int Version = 2;
    /// <summary>
    /// Each bit is also an index into PendingAt and PendingOn, which have three slots: Health uses
    /// [1], Ammo uses [2], and [0] stays unused.
    /// </summary>
    private const byte HealthBit = 1;
    private const byte AmmoBit = 2;
    private const float HeartbeatSeconds = 5f;
    private const float RosterCheckSeconds = 0.5f;
    private const float RequestGraceSeconds = 2f;
    private const float RehelloSeconds = 5f;

    private static readonly byte[] Bits = { HealthBit, AmmoBit };
    private static readonly Dictionary<ulong, int> PeerVersions = new();
    private static readonly HashSet<ulong> Roster = new();
    private static readonly HashSet<ulong> FlaggedPeers = new();
    // Indexed by bit; below zero means no request is waiting.
    private static readonly float[] PendingAt = { -100f, -100f, -100f };
    private static readonly bool[] PendingOn = new bool[3];

    private static bool _registered;
    private static float _lastTick = -100f;
    private static float _nextHeartbeat;
    private static float _nextRosterCheck;
    private static ulong _helloTo;
    private static float _nextHello;
    private static int _flaggedHostVersion;

    // The host watches the roster and sends its switches on a heartbeat; a joiner
    // says hello to each new host and reports requests the host never answered.
    internal static void Tick()
    {
        Register();
        float now = UnityEngine.Time.unscaledTime;
        // This is also true on the very first call, since _lastTick starts at -100. Any gap longer
        // than the grace period is treated as a fresh level.
        bool firstTick = now - _lastTick > RequestGraceSeconds;
        _lastTick = now;

        if (SNet.IsMaster)
        {
            HostTick(now, firstTick);
            return;
        }

        SNet_Player? master = SNet.Master;
        if (master == null) return;

        if (firstTick || master.Lookup != _helloTo)
            SayHello(master, now);

        // A host without team sync drops a toggle without saying so. Tell the player
        // it didn't take rather than let them assume it did.
        foreach (byte bit in new[] { HealthBit, AmmoBit })
        {
            if (PendingAt[bit] < 0f) continue;
            if (now - PendingAt[bit] < RequestGraceSeconds) continue;

            PendingAt[bit] = -100f;
            // _flaggedHostVersion is non-zero only after a State arrived from a host on another
            // version since our last hello.
            string reason = _flaggedHostVersion != 0
                ? "the host's GTFO.* mods are on a different version"
                : "the host doesn't have team sync";
            InfiniteToggles.Show($"{InfiniteToggles.Name(Key(bit))}: {InfiniteToggles.OnOff(PendingOn[bit])} - {reason}, only you have it");
        }
    }

    private static void HostTick(float now, bool levelStart)
    {
        bool changed = false;
        if (levelStart || now >= _nextRosterCheck)
        {
            _nextRosterCheck = now + RosterCheckSeconds;
            HashSet<ulong> humans = Humans();
            foreach (ulong h in humans)
            {
                // Only arrivals count as a change. Departures wait for the next heartbeat.
                if (!Roster.Contains(h)) changed = true;
            }
            foreach (ulong h in Roster)
            {
                // A player who left the lobby has no version to carry - dropping it
                // stops a rejoiner's stale entry from reading as "already flagged".
                if (!humans.Contains(h) && !InLobby(h))
                {
                    PeerVersions.Remove(h);
                    FlaggedPeers.Remove(h);
                }
            }
            // The roster is replaced only after both loops, because they compare against the
            // previous roster.
            Roster.Clear();
            Roster.UnionWith(humans);
        }
        if (!changed && now < _nextHeartbeat) return;

        _nextHeartbeat = now + HeartbeatSeconds;
        // Changed 0 marks a heartbeat. No bit is 0, so no client reads it as the answer to its
        // request.
        Broadcast(0, 0);
    }

    internal static void Pressed(string key, bool on)
    {
        Register();
        // Any key other than "InfiniteHealth" maps to ammo.
        byte bit = Bit(key);

        if (SNet.IsMaster)
        {
            // Flags() reads the current switches, so the local toggle must already be flipped when
            // this runs.
            Broadcast(bit, SNet.LocalPlayer == null ? 0UL : SNet.LocalPlayer.Lookup);
            InfiniteToggles.Show($"{InfiniteToggles.Name(key)}: {InfiniteToggles.OnOff(on)} for the whole team{Except(MissingPeers())}");
            return;
        }

        SNet_Player? master = SNet.Master;
        if (master == null)
        {
            InfiniteToggles.Show($"{InfiniteToggles.Name(key)}: {InfiniteToggles.OnOff(on)} - no host to share it with, only you have it");
            return;
        }

        // Ask, and wait for the host to confirm before showing this as anything more
        // than a request. A change that has to be negotiated over the network can
        // fail, and a message saying it worked when it didn't is the failure to avoid.
        PendingAt[bit] = UnityEngine.Time.unscaledTime;
        PendingOn[bit] = on;
        // The request carries our version so a host on another version can flag us instead of
        // applying it.
        NetworkAPI.InvokeEvent(RequestEvent, new Request { Version = Version, Key = bit, On = (byte)(on ? 1 : 0) }, master, SNet_ChannelType.GameOrderCritical);
        InfiniteToggles.Show($"{InfiniteToggles.Name(key)}: {InfiniteToggles.OnOff(on)} - requested from the host...");
    }

    private static void Register()
    {
        if (_registered) return;
        if (!NetworkAPI.IsEventRegistered(HelloEvent))
            RemoteEvents.Register<Hello>(HelloEvent, OnHello);
        if (!NetworkAPI.IsEventRegistered(RequestEvent))
            RemoteEvents.Register<Request>(RequestEvent, OnRequest);
        if (!NetworkAPI.IsEventRegistered(StateEvent))
            RemoteEvents.Register<State>(StateEvent, OnState);
        _registered = true;
    }

    // A joiner says hello; the host answers with the switches, which is also all a
    // joiner needs to know it has been heard.
    private static void OnHello(ulong sender, Hello hello)
    {
        if (!SNet.IsMaster) return;
        // The version is stored even when it doesn't match, so MissingPeers keeps listing this
        // peer.
        PeerVersions[sender] = hello.Version;
        if (hello.Version != Version)
        {
            Flag(sender, hello.Version);
            return;
        }
        FlaggedPeers.Remove(sender);
        if (SNet.TryGetPlayer(sender, out SNet_Player? player) && player != null)
            Send(player, 0, 0);
    }

    private static void OnRequest(ulong sender, Request request)
    {
        if (!SNet.IsMaster) return;
        if (request.Version != Version)
        {
            Flag(sender, request.Version);
            return;
        }
        PeerVersions[sender] = request.Version;

        string? name = Key(request.Key);
        if (name is null) return;

        bool on = request.On != 0;
        SharedOwner.Set(name, on);
        Broadcast(request.Key, sender);
        InfiniteToggles.Show($"{InfiniteToggles.Name(name)}: {InfiniteToggles.OnOff(on)} for the whole team{By(sender)}{Except(MissingPeers())}");
    }

    private static void Flag(ulong lookup, int version)
    {
        // Add returns false for a peer already flagged, so each peer is announced once until a
        // matching hello clears it.
        if (!FlaggedPeers.Add(lookup)) return;
        InfiniteToggles.Show($"{PlayerName(lookup, "a player")}'s GTFO.* mods are on a different version (team sync v{version}, yours v{Version}) - infinite health/ammo won't reach them");
    }

    // The host has its own switches and never receives a State, so it has to send one.
    private static void Broadcast(byte changed, ulong by)
        => NetworkAPI.InvokeEvent(StateEvent, MakeState(changed, by), SNet_ChannelType.GameOrderCritical);

    private static void Send(SNet_Player player, byte changed, ulong by)
        => NetworkAPI.InvokeEvent(StateEvent, MakeState(changed, by), player, SNet_ChannelType.GameOrderCritical);

    private static State MakeState(byte changed, ulong by)
    {
        // Only the first three missing peers fit in a State. With five missing, the last two go
        // unnamed to clients.
        List<ulong> missing = MissingPeers();
        return new State
        {
            Version = Version,
            Flags = Flags(),
            Changed = changed,
            By = by,
            // Zero marks an empty slot.
            Missing1 = missing.Count > 0 ? missing[0] : 0uL,
            Missing2 = missing.Count > 1 ? missing[1] : 0uL,
            Missing3 = missing.Count > 2 ? missing[2] : 0uL,
        };
    }

    // Human players in the level other than this one, by their SNet lookup.
    private static HashSet<ulong> Humans()
    {
        HashSet<ulong> humans = new();
        foreach (Player.PlayerAgent? agent in Player.PlayerManager.PlayerAgentsInLevel)
        {
            SNet_Player? owner = agent?.Owner;
            if (owner != null && !owner.IsBot && !owner.IsLocal)
                humans.Add(owner.Lookup);
        }
        return humans;
    }

    // People who are here but whose latest message wasn't this version. They're the
    // ones who'd miss the switch, so the host tells the whole team who they are. A
    // peer this session has never heard from counts as missing too.
    private static List<ulong> MissingPeers()
    {
        List<ulong> missing = new();
        foreach (ulong human in Humans())
        {
            bool known = PeerVersions.TryGetValue(human, out int version);
            if (!known || version != Version) missing.Add(human);
        }
        return missing;
    }

    // Sent to a new host, at a level start, and when the host lists us as missing -
    // at most once per RehelloSeconds to the same host.
    private static void SayHello(SNet_Player master, float now)
    {
        // A different host bypasses the throttle. The same host gets at most one hello per
        // RehelloSeconds.
        if (master.Lookup == _helloTo && now < _nextHello) return;
        _helloTo = master.Lookup;
        _nextHello = now + RehelloSeconds;
        // Cleared so that a mismatched State arriving after this hello is reported again.
        _flaggedHostVersion = 0;
        NetworkAPI.InvokeEvent(HelloEvent, new Hello { Version = Version }, master, SNet_ChannelType.GameOrderCritical);
    }

    // The host's switches. Only the host sends them, so anyone else is ignored.
    private static void OnState(ulong sender, State state)
    {
        if (SNet.IsMaster) return;
        SNet_Player? master = SNet.Master;
        if (master == null || master.Lookup != sender) return;

        if (state.Version != Version)
        {
            // One message per differing host version, until the next hello resets it.
            if (_flaggedHostVersion == state.Version) return;
            _flaggedHostVersion = state.Version;
            InfiniteToggles.Show($"The host's GTFO.* mods are on a different version (team sync v{state.Version}, yours v{Version}) - infinite health/ammo only reach you");
            return;
        }

        List<ulong> missing = new();
        foreach (ulong lookup in new[] { state.Missing1, state.Missing2, state.Missing3 })
        {
            if (lookup == 0) continue;
            // Being listed means the host has no matching version from us, so say hello again;
            // SayHello throttles this.
            if (lookup == (SNet.LocalPlayer == null ? 0UL : SNet.LocalPlayer.Lookup))
                SayHello(master, UnityEngine.Time.unscaledTime);
            else
                missing.Add(lookup);
        }

        float now = UnityEngine.Time.unscaledTime;
        foreach (byte bit in Bits)
        {
            // Never null, because Bits holds only known bits.
            string n = Key(bit)!;
            bool value = (state.Flags & bit) != 0;
            // True only for a broadcast answering a request for this bit. Heartbeats and hello
            // replies carry 0.
            bool broadcast = state.Changed == bit;

            if (PendingAt[bit] >= 0f)
            {
                if (broadcast)
                {
                    // Our own switch flipped: the host took it, and everyone else is
                    // being told too.
                    PendingAt[bit] = -100f;
                    SharedOwner.Set(n, value);
                    InfiniteToggles.Show($"{InfiniteToggles.Name(n)}: {InfiniteToggles.OnOff(value)} for the whole team{By(state.By)}{Except(missing)}");
                    continue;
                }
                // A heartbeat that doesn't cover us means the host refused. Wait a
                // beat first - a request and a heartbeat can cross in flight on a
                // perfectly good host, and that's not a refusal.
                if (now - PendingAt[bit] < RequestGraceSeconds) continue;
                PendingAt[bit] = -100f;
            }

            // The host refused ours or changed it otherwise; show the host's answer.
            if (SharedOwner.Get(n) != value)
            {
                SharedOwner.Set(n, value);
                InfiniteToggles.Show($"{InfiniteToggles.Name(n)}: {InfiniteToggles.OnOff(value)} for the whole team{(broadcast ? By(state.By) : "")}{Except(missing)}");
            }
        }
    }

    /// <summary>
    /// Health on and ammo off gives 1; both on gives 3.
    /// </summary>
    private static byte Flags()
        => (byte)((InfiniteToggles.InfiniteHealthOn ? HealthBit : 0) | (InfiniteToggles.InfiniteAmmoOn ? AmmoBit : 0));

    private static byte Bit(string key) => key == "InfiniteHealth" ? HealthBit : AmmoBit;

    private static string? Key(byte bit) => bit switch
    {
        HealthBit => "InfiniteHealth",
        AmmoBit => "InfiniteAmmo",
        _ => null,
    };

    // Naming who changed it only matters when somebody else did, so a host's own
    // switch stays short.
    private static string By(ulong lookup)
    {
        if (lookup == 0 || (SNet.LocalPlayer != null && SNet.LocalPlayer.Lookup == lookup)) return "";
        string name = PlayerName(lookup, "");
        return name.Length > 0 ? $" ({name})" : "";
    }

    private static string Except(List<ulong> missing)
    {
        if (missing.Count == 0) return "";
        List<string> names = new();
        foreach (ulong lookup in missing)
            names.Add(PlayerName(lookup, "a player"));
        // Two missing players give " - except A, B (GTFO.* mod missing/outdated)".
        return $" - except {string.Join(", ", names)} (GTFO.* mod missing/outdated)";
    }

    private static bool InLobby(ulong lookup)
    {
        // Any exception from the lookup counts as not in the lobby, so the peer's stored version
        // is dropped.
        try
        {
            return SNet.TryGetPlayer(lookup, out SNet_Player? player) && player != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string PlayerName(ulong lookup, string unknown = "a player")
    {
        try
        {
            return SNet.TryGetPlayer(lookup, out SNet_Player? player) && player != null
                && !string.IsNullOrWhiteSpace(player.NickName) ? player.NickName : unknown;
        }
        catch (Exception)
        {
            return unknown;
        }
    }

    /// <summary>
    /// These layouts are what goes over the network. A peer with a different layout under the same
    /// event name would misread the message.
    /// </summary>
    private struct Hello
    {
        public int Version;
    }

    private struct Request
    {
        public int Version;
        public byte Key;
        public byte On;
    }

    private struct State
    {
        public int Version;
        public byte Flags;
        public byte Changed;
        public ulong By;   // 0 for nobody, or whoever asked for the change
        // 0 for nobody: Nullable<ulong> doesn't survive this transport.
        public ulong Missing1;
        public ulong Missing2;
        public ulong Missing3;   // whoever is still without a matching mod
    }
}
