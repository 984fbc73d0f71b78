// Stand-in for Il2CppInterop.Runtime.Il2CppType and Il2CppSystem.Type: a runtime type handle over the managed type.
namespace Il2CppSystem
{
    public class Type : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type(System.Type managed) => Managed = managed;
        public System.Type Managed { get; }
        public string Name => Managed.Name;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static class ClassInjectorBase
    {
        /// <summary>The managed object behind a native pointer: here, the live object with that Pointer.</summary>
        public static object? GetMonoObjectFromIl2CppPointer(IntPtr pointer)
            => StandIn.Engine.Live<UnityEngine.Object>().FirstOrDefault(o => o.Pointer == pointer);
    }
}
