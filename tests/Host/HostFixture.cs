using System.Text;
using BepInEx.Unity.IL2CPP;
using Xunit;

namespace Tests.Host;

/// <summary>Loads every plugin once, through the host's own loader, and starts the game; keeps what is logged.</summary>
public sealed class HostFixture : IDisposable
{
    public HostFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "gtfo-tests-" + Guid.NewGuid().ToString("N"));
        var config = Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config")).FullName;
        foreach (var (guid, text) in OldDefaults) File.WriteAllText(Path.Combine(config, guid + ".cfg"), text);
        Console.SetOut(Log);
        Plugins = global::Host.PluginLoader.LoadAll(Root, global::Host.PluginLoader.FindPlugins());
        Game = new global::Host.Game();
        Game.Start();
    }

    /// <summary>Settings left at a default an earlier release shipped, in the .cfg files the plugins load with, for their Load to migrate.</summary>
    public static readonly Dictionary<string, string> OldDefaults = new()
    {
        ["WelraDor.GTFO.EZ.AbsurdWeapons"] = "[Railgun]\nPenetrationRange = 200\n[Sounds]\nShrinkLoopStop = CHOSEN\n",
        ["WelraDor.GTFO.EZ.AbsurdMoves"] = "[Moves Toggle]\nToggleAbsurdMovesKey = End\n",
    };

    public string Root { get; }
    public LogCapture Log { get; } = new(Console.Out);
    public List<BasePlugin> Plugins { get; }
    public global::Host.Game Game { get; }

    public BasePlugin Plugin(string guid) => Plugins.First(p => p.GetType().GetCustomAttributes(typeof(BepInEx.BepInPlugin), false).Cast<BepInEx.BepInPlugin>().Single().GUID == guid);

    /// <summary>Sets a plugin's setting, as editing its .cfg would.</summary>
    public void Set<T>(string guid, string section, string key, T value)
    {
        Assert.True(Plugin(guid).Config.TryGetEntry<T>(section, key, out var entry), $"[{section}] {key}");
        entry.Value = value;
    }

    /// <summary>A fresh copy of a plugin's assembly, so a second Load (another config) touches none of the loaded copy's statics.</summary>
    public static Type FreshCopy(Type plugin)
        => new System.Runtime.Loader.AssemblyLoadContext(Guid.NewGuid().ToString()).LoadFromAssemblyPath(plugin.Assembly.Location).GetType(plugin.FullName!)!;

    /// <summary>
    /// A fresh copy of a plugin loaded once more under its own root, from this .cfg text (the loaded copy stays the
    /// registered one); with the number of Harmony patches in the process before and after, and the .cfg path.
    /// </summary>
    public (BasePlugin Plugin, string Cfg, int PatchesBefore, int PatchesAfter) LoadCopy(Type plugin, string name, string cfgText)
    {
        var guid = plugin.GetCustomAttributes(typeof(BepInEx.BepInPlugin), false).Cast<BepInEx.BepInPlugin>().Single().GUID;
        var root = Path.Combine(Root, name);
        var cfg = Path.Combine(root, "BepInEx", "config", guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        File.WriteAllText(cfg, cfgText);
        static int Patches() => HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo).Sum(i => i!.Prefixes.Count + i.Postfixes.Count + i.Finalizers.Count);
        var loaded = IL2CPPChainloader.Instance.Plugins[guid];
        var before = Patches();
        try { return (global::Host.PluginLoader.LoadAll(root, new[] { FreshCopy(plugin) }).Single(), cfg, before, Patches()); }
        finally { IL2CPPChainloader.Instance.Plugins[guid] = loaded; }
    }

    public const string SwitchedOff = "[0. Mod]\nEnabled = false\n";

    /// <summary>A plugin's private network struct, filled by field name and packed as GTFO.API sends it.</summary>
    public static byte[] Packet(Type owner, string structName, string eventName, params (string Field, object Value)[] fields)
    {
        var type = owner.GetNestedType(structName, System.Reflection.BindingFlags.NonPublic)!;
        var value = Activator.CreateInstance(type)!;
        foreach (var (name, v) in fields)
        {
            var field = type.GetField(name)!;
            field.SetValue(value, Convert.ChangeType(v, field.FieldType));
        }
        var bytes = new byte[System.Runtime.InteropServices.Marshal.SizeOf(type)];
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        System.Runtime.InteropServices.Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
        handle.Free();
        return GTFO.API.NetworkAPI.Packet(eventName, bytes);
    }

    /// <summary>The messages sent under an event since a mark, read back as the plugin's struct (a field by name).</summary>
    public static List<Func<string, object>> Sent(int since, Type owner, string structName, string eventName)
    {
        var type = owner.GetNestedType(structName, System.Reflection.BindingFlags.NonPublic)!;
        return SNetwork.SNet_Transport.Sent.Skip(since).Select(p => GTFO.API.NetworkAPI.Unpack(p.Bytes)).Where(p => p.EventName == eventName)
            .Select(p =>
            {
                var handle = System.Runtime.InteropServices.GCHandle.Alloc(p.Payload, System.Runtime.InteropServices.GCHandleType.Pinned);
                var value = System.Runtime.InteropServices.Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type)!;
                handle.Free();
                return (Func<string, object>)(f => type.GetField(f)!.GetValue(value)!);
            }).ToList();
    }

    public void Dispose()
    {
        Console.SetOut(Log.Inner);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>Standard output, line by line, still passed on.</summary>
public sealed class LogCapture : TextWriter
{
    private readonly List<string> _lines = new();
    private readonly StringBuilder _current = new();

    public LogCapture(TextWriter inner) => Inner = inner;

    public TextWriter Inner { get; }
    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value)
    {
        lock (_lines)
        {
            if (value == '\n') { _lines.Add(_current.ToString().TrimEnd('\r')); _current.Clear(); }
            else _current.Append(value);
        }
    }

    public override void WriteLine(string? value)
    {
        lock (_lines) _lines.Add(value ?? "");
    }

    /// <summary>Where the log stands now; Since(mark) gives the lines written after it.</summary>
    public int Mark() { lock (_lines) return _lines.Count; }

    public List<string> Since(int mark) { lock (_lines) return _lines.Skip(mark).ToList(); }
}
