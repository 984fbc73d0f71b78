// Stand-in for the game's effects: EffectLight (a light the game drives), sound event ids, the
// FX pools and asset shards. They hold what they are given; nothing is lit, played or loaded.
using UnityEngine;

public class EffectLight : MonoBehaviour
{
    public EffectLight() { }
    public EffectLight(IntPtr pointer) : base(pointer) { }
    public Color Color { get; set; } = Color.white;
    public float Range { get; set; }
    public float Intensity { get; set; }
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
    public enum FX_GroupName { HitVFX }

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
        public static void PlayEffect(bool networked, FX_GroupName group, Vector3 position, Quaternion rotation, bool randomize) { }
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
