// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: an IL2CPP array, made from a managed one and enumerated like it.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) => _items = items;

        public static implicit operator Il2CppArrayBase<T>(T[] items) => new(items);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
