// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: IL2CPP arrays, made from managed ones and used like them.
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

    /// <summary>
    /// Because it is a List here, it can Add, Remove and change length. A real IL2CPP array keeps
    /// the size it was made with.
    /// </summary>
    public class Il2CppReferenceArray<T> : List<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
        public static implicit operator T[](Il2CppReferenceArray<T> array) => array.ToArray();
        public int Length => Count;
    }

    public class Il2CppStructArray<T> : List<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
        public int Length => Count;
    }
}
