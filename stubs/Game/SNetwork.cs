// Stand-in for the game's SNetwork: the players of the session (local, remote, bots), who is master, and the
// transport that records what was sent and to whom, and delivers what arrives from other players.
namespace SNetwork
{
    public enum SNet_ChannelType { GameOrderCritical, GameNonCritical, GameReceiveCritical, SessionOrderCritical }

    public class SNet_Player : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public SNet_Player(ulong lookup, string nickName, bool isBot, bool isLocal)
        {
            Lookup = lookup;
            NickName = nickName;
            IsBot = isBot;
            IsLocal = isLocal;
        }

        public ulong Lookup { get; }
        public string NickName { get; set; }
        public bool IsBot { get; }
        public bool IsLocal { get; }
        public bool IsMaster => SNet.Master == this;
        public int PlayerSlotIndex() => SNet.Slots.IndexOf(this);
        /// <summary>The colour of the player's slot, as the game shows it.</summary>
        public UnityEngine.Color PlayerColor => PlayerSlotIndex() switch
        {
            0 => new UnityEngine.Color(0.8f, 0.2f, 0.2f), 1 => new UnityEngine.Color(0.2f, 0.7f, 0.3f),
            2 => new UnityEngine.Color(0.2f, 0.4f, 0.9f), _ => new UnityEngine.Color(0.7f, 0.3f, 0.8f),
        };
        public override string ToString() => NickName;
    }

    public static class SNet
    {
        /// <summary>The session's players by slot; the local player is the first.</summary>
        public static List<SNet_Player> Slots { get; } = new() { new SNet_Player(1, "Player", false, true) };

        public static SNet_Player LocalPlayer => Slots[0];
        public static SNet_Player? Master { get; set; } = Slots[0];
        public static bool IsMaster => Master != null && Master.IsLocal;
        /// <summary>The session is a lobby (the game makes one even to play alone).</summary>
        public static bool IsInLobby { get; set; } = true;

        public static bool TryGetPlayer(ulong lookup, out SNet_Player? player)
        {
            player = Slots.FirstOrDefault(p => p.Lookup == lookup);
            return player != null;
        }

        /// <summary>Seats a player (a remote human, or a bot filling an empty slot).</summary>
        public static SNet_Player AddPlayer(ulong lookup, string nickName, bool isBot)
        {
            var player = new SNet_Player(lookup, nickName, isBot, false);
            Slots.Add(player);
            return player;
        }

        public static void RemovePlayer(SNet_Player player)
        {
            Slots.Remove(player);
            if (Master == player) Master = LocalPlayer;
        }
    }

    /// <summary>What this game sent, and to whom (null: everyone).</summary>
    public sealed record SentPacket(byte[] Bytes, SNet_Player? To, SNet_ChannelType Channel);

    /// <summary>The wire: bytes out are recorded; bytes in are handed to whoever listens, with the sender's lookup.</summary>
    public static class SNet_Transport
    {
        public static List<SentPacket> Sent { get; } = new();
        public static event Action<ulong, byte[]>? Received;

        public static void Send(byte[] bytes, SNet_Player? to, SNet_ChannelType channel)
        {
            lock (Sent) Sent.Add(new SentPacket(bytes, to, channel));
        }

        public static void Deliver(ulong sender, byte[] bytes) => Received?.Invoke(sender, bytes);
    }
}
