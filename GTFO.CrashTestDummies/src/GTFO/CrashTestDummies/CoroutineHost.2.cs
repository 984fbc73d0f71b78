using UnityEngine;

namespace GTFO.CrashTestDummies
{
    // MonoBehaviour owned by the mod that the Il2Cpp-wrapped spawn coroutines run on.
    internal class CoroutineHost : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap the native object for an injected
        /// MonoBehaviour type.
        /// </summary>
        public CoroutineHost(System.IntPtr ptr) : base(ptr)
        {
        }
    }
}
