// Stand-in for BepInEx.Core.Logging.Interpolation and BepInEx.Unity.IL2CPP.UnityEngine: the namespaces the plugins import.
namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>BepInEx's interpolated log message; the stand-in log takes plain strings.</summary>
    public sealed class BepInExLogInterpolatedStringHandler { }
}

namespace BepInEx.Unity.IL2CPP.UnityEngine
{
    /// <summary>BepInEx's key input for IL2CPP games: Unity's, answered from the host's keys.</summary>
    public static class Input
    {
        public static bool GetKeyDown(global::UnityEngine.KeyCode key) => global::UnityEngine.Input.GetKeyDown(key);
    }
}
