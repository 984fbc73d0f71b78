// Stand-in for Il2CppSystem.Collections.Generic: the IL2CPP list, here a managed list.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
