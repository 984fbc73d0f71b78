// Stand-in for the game's GPU curvy tentacles: pools per type set up with a limit, tentacles allocated from them holding their control points; nothing is drawn.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum GPUCurvyType { Type1, Type2, Type3 }

public struct GPUC_ControlPoint
{
    public Vector3 pos;
}

public class GPUCurvy : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public int GPUC_ID { get; set; }
    public GPUCurvyType Type { get; set; }
    public int m_pointCount { get; set; } = 8;
    public bool m_isVisible { get; set; }
    public bool IsVisible => m_isVisible;
    public int CurrentBodyTileCount { get; private set; }
    public Il2CppStructArray<GPUC_ControlPoint> Points { get; private set; } = new(0);
    public float Extend { get; private set; }

    public void FeedControlPositions(Il2CppStructArray<GPUC_ControlPoint> points) => Points = points;
    public void FeedSettings(float extend, float thickness, Vector3 right) => Extend = extend;
    public void CalculateEndPointsAndUpdateGPU() => CurrentBodyTileCount = Math.Max(0, Points.Count - 1);

    /// <summary>The point along the tentacle at that share of its length.</summary>
    public void GetHeadPos(float extend, ref Vector3 pos, ref Vector3 normal)
    {
        if (Points.Count == 0) return;
        var f = Mathf.Clamp01(extend) * (Points.Count - 1);
        var i = Math.Min((int)f, Points.Count - 2 < 0 ? 0 : Points.Count - 2);
        pos = Points.Count == 1 ? Points[0].pos : Vector3.Lerp(Points[i].pos, Points[i + 1].pos, f - i);
    }
}

public static class GPUCurvyManager
{
    private static readonly List<GPUCurvy> InUse = new();

    public static bool TryAllocateGPUCurvy(GPUCurvyType type, out GPUCurvy? curvy)
    {
        var limit = GPUC_Setup.Limits.TryGetValue(type, out var l) ? l : 0;
        curvy = InUse.Count(c => c.Type == type) < limit ? new GPUCurvy { Type = type, GPUC_ID = InUse.Count } : null;
        if (curvy != null) InUse.Add(curvy);
        return curvy != null;
    }

    public static void DeallocateGPUCurvy(GPUCurvy curvy) => InUse.Remove(curvy);
}

public class GPUC_Setup : MonoBehaviour
{
    public GPUC_Setup(IntPtr pointer) : base(pointer) { }

    /// <summary>Each type's pool size, as its setup left it.</summary>
    public static Dictionary<GPUCurvyType, int> Limits { get; } = new();

    public GPUCurvyType m_type { get; set; }
    public int m_globalLimit { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() => Limits[m_type] = m_globalLimit;

    /// <summary>The game's start-up sets up a pool of each tentacle type, 20 tentacles each.</summary>
    public static void SetupPools()
    {
        foreach (var type in Enum.GetValues<GPUCurvyType>())
        {
            var go = new GameObject($"GPUC_Setup {type}");
            Object.DontDestroyOnLoad(go);
            var setup = go.AddComponent<GPUC_Setup>();
            setup.m_type = type;
            setup.m_globalLimit = 20;
            setup.Setup();
        }
    }
}

/// <summary>A tentacle striker's attack, with its reach.</summary>
public class EAB_MovingEnemeyTentacle : MonoBehaviour
{
    public EAB_MovingEnemeyTentacle(IntPtr pointer) : base(pointer) { }
    public float m_absoluteMaxDistanceToHitTarget { get; set; }
}
