// Stand-in for Il2CppInterop.Runtime (InteropTypes): a managed object with a stable Pointer id; Cast and TryCast are type checks.
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;

        /// <summary>A new id for an object made outside a constructor that takes one.</summary>
        public static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref _nextPointer));

        public Il2CppObjectBase() => Pointer = NewPointer();

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;

        public IntPtr Pointer { get; }

        /// <summary>A managed object here lives while anything holds it, so none is ever collected under its wrapper.</summary>
        public bool WasCollected => false;

        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
