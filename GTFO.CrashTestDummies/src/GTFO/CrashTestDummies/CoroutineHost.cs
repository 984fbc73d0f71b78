using UnityEngine;

namespace GTFO.CrashTestDummies;

/// <summary>
/// Hosts the mod's coroutines.
/// </summary>
internal class CoroutineHost : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap an injected MonoBehaviour created by
    /// the native side.
    /// </summary>
    public CoroutineHost(IntPtr ptr) : base(ptr) { }
}
