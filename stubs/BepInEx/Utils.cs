// Stand-in for BepInEx.Unity.IL2CPP.Utils: a managed routine needs no wrapping in the stand-in engine.
namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static System.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => self;
    }
}

