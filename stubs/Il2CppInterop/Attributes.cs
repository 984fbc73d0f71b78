// Stand-in for Il2CppInterop.Runtime.Attributes: marks members the runtime does not expose to IL2CPP.
namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
