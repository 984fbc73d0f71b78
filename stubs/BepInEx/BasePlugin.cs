// Stand-in for BepInEx.Unity.IL2CPP: BasePlugin (log, config, AddComponent) and IL2CPPChainloader's loaded plugins.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject? _manager;

        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin].");
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>Registers the type with the runtime, then adds it to BepInEx's own object, kept across levels.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                global::UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            ClassInjector.RegisterTypeInIl2Cpp(typeof(T));
            return (T)(object)_manager.AddComponent(typeof(T));
        }
    }

    public class IL2CPPChainloader : BepInEx.Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }
}
