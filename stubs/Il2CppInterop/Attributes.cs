// Stand-in for Il2CppInterop.Runtime.Attributes: HideFromIl2Cpp marks a member the runtime does not expose; nothing reads it here.
namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
