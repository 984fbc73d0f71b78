// Stand-in for Il2CppInterop.Runtime.Injection.ClassInjector: records which managed types were registered with the runtime.
namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// Registration only adds the type to a locked set, unlike Il2CppInterop, which builds a native
    /// IL2CPP class for it.
    /// </summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        public static void RegisterTypeInIl2Cpp(Type type)
        {
            lock (Registered) Registered.Add(type);
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (Registered) return Registered.Contains(type);
        }
    }
}
