// The host's BepInEx part (a stand-in, not BepInEx): finds the [BepInPlugin] classes in the plugin assemblies the host
// was built with, orders them by [BepInDependency], gives each its config and log, and calls Load.
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace Host
{
    public static class PluginLoader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>Every plugin class in the assemblies beside the host, in dependency order.</summary>
        public static List<Type> FindPlugins()
        {
            var found = new List<Type>();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                catch (Exception) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
                found.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            return Order(found);
        }

        /// <summary>Dependencies first; a plugin whose hard dependency is missing is left out with an error.</summary>
        public static List<Type> Order(List<Type> plugins)
        {
            var byGuid = plugins.ToDictionary(p => p.GetCustomAttribute<BepInPlugin>()!.GUID);
            var ordered = new List<Type>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (!byGuid.TryGetValue(guid, out var type) || ordered.Contains(type) || !visiting.Add(guid)) return;
                var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                var missing = deps.FirstOrDefault(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !byGuid.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{type.GetCustomAttribute<BepInPlugin>()!.Name}] because it has missing dependencies: {missing.DependencyGUID}");
                    byGuid.Remove(guid);
                    return;
                }
                foreach (var d in deps) Visit(d.DependencyGUID);
                if (deps.Any(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !byGuid.ContainsKey(d.DependencyGUID)))
                {
                    byGuid.Remove(guid);
                    return;
                }
                ordered.Add(type);
            }
            foreach (var guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList()) Visit(guid);
            return ordered;
        }

        /// <summary>Loads the plugins with their configs under root/BepInEx/config; one that throws is logged and dropped, and the rest go on.</summary>
        public static List<BasePlugin> LoadAll(string root, IEnumerable<Type> plugins)
        {
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            var loaded = new List<BasePlugin>();
            foreach (var type in plugins)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>()!;
                try
                {
                    var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                    IL2CPPChainloader.Instance.Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin, TypeName = type.FullName! };
                    Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    plugin.Load();
                    loaded.Add(plugin);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                    IL2CPPChainloader.Instance.Plugins.Remove(metadata.GUID);
                }
            }
            return loaded;
        }
    }
}
