using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GTFO.EZ.Core;

/// <summary>
/// The level-settings sync's payloads. A kind byte (hello or host), the version byte, then the
/// fingerprints (a uint count; each Name, Installed, SettingsHash, InjectedMask) and, for the
/// host, the settings (a uint count; each Key, Value). Strings are UTF-8 with BinaryWriter's
/// length prefix, numbers little-endian. Decoding refuses - returns false, never throws - another
/// kind, another version, truncated input and trailing bytes.
/// </summary>
public static class LevelSettingsCodec
{
    public const byte Version = 1;
    private const byte HelloKind = 0xE1, HostKind = 0xE2;

    public static byte[] EncodeHello(List<ModFingerprint> mods) => Encode(HelloKind, mods, null);

    public static byte[] EncodeHost(List<ModFingerprint> mods, List<LevelSetting> settings) => Encode(HostKind, mods, settings);

    public static bool TryDecodeHello(byte[] bytes, out List<ModFingerprint> mods) => TryDecode(bytes, HelloKind, out mods, out _);

    public static bool TryDecodeHost(byte[] bytes, out List<ModFingerprint> mods, out List<LevelSetting> settings)
        => TryDecode(bytes, HostKind, out mods, out settings);

    private static byte[] Encode(byte kind, List<ModFingerprint> mods, List<LevelSetting>? settings)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.UTF8))
        {
            w.Write(kind);
            w.Write(Version);
            w.Write((uint)mods.Count);
            foreach (var m in mods)
            {
                w.Write(m.Name);
                w.Write(m.Installed);
                w.Write(m.SettingsHash);
                w.Write(m.InjectedMask);
            }

            if (settings != null)
            {
                w.Write((uint)settings.Count);
                foreach (var s in settings)
                {
                    w.Write(s.Key);
                    w.Write(s.Value);
                }
            }
        }

        return stream.ToArray();
    }

    private static bool TryDecode(byte[] bytes, byte kind, out List<ModFingerprint> mods, out List<LevelSetting> settings)
    {
        mods = new List<ModFingerprint>();
        settings = new List<LevelSetting>();
        try
        {
            using var r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            if (r.ReadByte() != kind || r.ReadByte() != Version) return false;
            // Counts aren't trusted for sizing: a count past the data ends at the stream's end.
            for (uint n = r.ReadUInt32(); n > 0; n--)
                mods.Add(new ModFingerprint(r.ReadString(), r.ReadBoolean(), r.ReadUInt64(), r.ReadUInt64()));
            if (kind == HostKind)
                for (uint n = r.ReadUInt32(); n > 0; n--)
                    settings.Add(new LevelSetting(r.ReadString(), r.ReadSingle()));
            return r.BaseStream.Position == bytes.Length;
        }
        catch (Exception)
        {
            // Truncated or malformed (EndOfStreamException, a bad length prefix, null input).
            return false;
        }
    }
}
