// Stand-in for GTFO.API (a BepInEx plugin of its own): named network events. A sent struct becomes bytes
// (the event name, a zero byte, the struct's memory) handed to the game's transport; arriving bytes become the struct again.
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SNetwork;

namespace GTFO.API
{
    [BepInPlugin("dev.gtfomodding.gtfo-api", "GTFO-API", "0.4.1")]
    public class APIPlugin : BasePlugin
    {
        public override void Load() { }
    }

    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, byte[]>> Handlers = new();

        static NetworkAPI() => SNet_Transport.Received += Dispatch;

        public static bool IsEventRegistered(string eventName) => Handlers.ContainsKey(eventName);

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct
        {
            if (Handlers.ContainsKey(eventName)) throw new ArgumentException($"An event named {eventName} is already registered.");
            Handlers[eventName] = (sender, payload) => onReceive(sender, FromBytes<T>(payload));
        }

        public static void InvokeEvent<T>(string eventName, T payload, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical) where T : struct
            => SNet_Transport.Send(Packet(eventName, ToBytes(payload)), null, channelType);

        public static void InvokeEvent<T>(string eventName, T payload, SNet_Player target, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical) where T : struct
            => SNet_Transport.Send(Packet(eventName, ToBytes(payload)), target, channelType);

        public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceive)
        {
            if (Handlers.ContainsKey(eventName)) throw new ArgumentException($"An event named {eventName} is already registered.");
            Handlers[eventName] = onReceive;
        }

        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical)
            => SNet_Transport.Send(Packet(eventName, payload), null, channelType);

        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_Player target, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical)
            => SNet_Transport.Send(Packet(eventName, payload), target, channelType);

        /// <summary>The event name a packet carries, and its payload.</summary>
        public static (string EventName, byte[] Payload) Unpack(byte[] packet)
        {
            var zero = Array.IndexOf(packet, (byte)0);
            return (Encoding.UTF8.GetString(packet, 0, zero), packet[(zero + 1)..]);
        }

        public static byte[] Packet(string eventName, byte[] payload) => Encoding.UTF8.GetBytes(eventName).Append((byte)0).Concat(payload).ToArray();

        public static byte[] ToBytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
            finally { handle.Free(); }
            return bytes;
        }

        public static T FromBytes<T>(byte[] bytes) where T : struct
        {
            if (bytes.Length < Marshal.SizeOf<T>()) throw new ArgumentException($"{bytes.Length} bytes are too few for a {typeof(T).Name}.");
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject()); }
            finally { handle.Free(); }
        }

        private static void Dispatch(ulong sender, byte[] packet)
        {
            var (name, payload) = Unpack(packet);
            if (Handlers.TryGetValue(name, out var handler)) handler(sender, payload);
        }
    }
}

namespace GTFO.API
{
    /// <summary>The level's milestones, raised by the host's game when its drop and leave reach them.</summary>
    public static class LevelAPI
    {
        public static event Action? OnBuildStart;
        public static event Action? OnEnterLevel;
        public static event Action? OnLevelCleanup;

        public static void BuildStart() => OnBuildStart?.Invoke();
        public static void EnterLevel() => OnEnterLevel?.Invoke();
        public static void LevelCleanup() => OnLevelCleanup?.Invoke();
    }
}
