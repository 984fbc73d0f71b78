// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: Il2CppReferenceArray, a fixed-length array of runtime objects.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}
