// Stand-in for the game's effects and sound: EffectLight (a light the game drives), CellSound and its event ids, the
// FX pools and asset shards. They hold what they are given; nothing is lit, played or loaded.
using UnityEngine;

public class EffectLight : MonoBehaviour
{
    public EffectLight(IntPtr pointer) : base(pointer) { }
    public Color Color { get; set; } = Color.white;
    public float Range { get; set; }
    public float Intensity { get; set; }
}

public static class CellSound
{
    /// <summary>Every event posted, by id or name, with where.</summary>
    public static List<(string Event, Vector3 Position)> Posted { get; } = new();

    public static uint Post(uint eventID, Vector3 pos) { Posted.Add((eventID.ToString(), pos)); return eventID; }
    public static uint Post(string eventName, Vector3 pos) { Posted.Add((eventName, pos)); return 0u; }
}

namespace AK
{
    public static class EVENTS
    {
        public const uint FRAGGRENADEEXPLODE = 1203u;
        public const uint DEPLOYER_BEEP_TARGET_ACQUIRED = 1204u;
    }
}

namespace FX_EffectSystem
{
    public class FX_EffectBase : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public void Play(Transform? parent, Vector3 position, Quaternion rotation) { }
    }

    public class FX_Pool : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public FX_EffectBase AquireEffect() => new();
    }

    public static class FX_Manager
    {
        public static FX_Pool GetEffectPool(GameObject prefab) => new();
    }
}

/// <summary>The mine's explosion; its effect pool is made when a mine is first set up, which never happens here.</summary>
public class MineDeployerInstance_Detonate_Explosive
{
    public static FX_EffectSystem.FX_Pool? s_explosionPool { get; set; }
}

namespace AssetShards
{
    public static class AssetShardManager
    {
        /// <summary>The assets loaded from the game's shards, by path; none are, here.</summary>
        public static Dictionary<string, UnityEngine.Object> Loaded { get; } = new();

        public static T? GetLoadedAsset<T>(string path, bool isFirstPersonAsset = false) where T : UnityEngine.Object
            => Loaded.TryGetValue(path, out var asset) ? asset as T : null;
    }
}
