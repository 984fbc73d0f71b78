// Stand-in for Il2CppInterop.Runtime.Attributes: HideFromIl2Cpp keeps a member out of the runtime's view; here it only marks it.
namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
