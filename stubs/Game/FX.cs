// Stand-in for the game's effects and sound: effect lights, pooled effects, Wwise sound posts (kept in a list to read)
// and the loaded assets; nothing is shown or played.
using FX_EffectSystem;
using UnityEngine;

public class EffectLight : MonoBehaviour
{
    public EffectLight() { }
    public EffectLight(IntPtr pointer) : base(pointer) { }
    public Color Color { get; set; } = Color.white;
    public float Range { get; set; } = 1f;
    public float Intensity { get; set; } = 1f;
}

/// <summary>A sound event posted at a point: by Wwise id or by name.</summary>
public sealed record PostedSound(uint Id, string? Name, Vector3 Position)
{
    public string Event => Name ?? Id.ToString();
}

public static class CellSound
{
    private static readonly Dictionary<uint, float> GlobalRtpcs = new();
    public static List<PostedSound> Posted { get; } = new();
    /// <summary>
    /// The game posts these events to Wwise and they are heard, but this stub plays nothing and
    /// only records each post in Posted.
    /// </summary>
    public static uint Post(uint eventID, Vector3 position) { Posted.Add(new PostedSound(eventID, null, position)); return eventID; }
    public static uint Post(string eventName, Vector3 position) { Posted.Add(new PostedSound(0, eventName, position)); return 0u; }
    public static float GetGlobalRTPCValue(uint id) => GlobalRtpcs.TryGetValue(id, out var value) ? value : 0f;
    public static void SetGlobalRTPCValue(uint id, float value) => GlobalRtpcs[id] = value;
}

/// <summary>A sound source that follows a point; each post goes to CellSound's list.</summary>
public class CellSoundPlayer
{
    public CellSoundPlayer(Vector3 position) => Position = position;
    public Vector3 Position { get; private set; }
    public bool Playing { get; private set; }
    public void Post(string eventName, Vector3 position) { Position = position; Playing = true; CellSound.Post(eventName, position); }
    public void UpdatePosition(Vector3 position) => Position = position;
    public void Stop() => Playing = false;
    public void Recycle() => Playing = false;
}

public class MineDeployerInstance_Detonate_Explosive : MonoBehaviour
{
    public MineDeployerInstance_Detonate_Explosive(IntPtr pointer) : base(pointer) { }
    public static FX_Pool? s_explosionPool { get; set; }
}

public class MineDeployerInstance_Detect_Laser : MonoBehaviour
{
    public MineDeployerInstance_Detect_Laser(IntPtr pointer) : base(pointer) { }
    public LineRenderer? m_lineRenderer { get; set; }
}

namespace FX_EffectSystem
{
    public enum FX_GroupName { COMBAT, IMPACT, OTWDAMAGE, ENEMY_IMPACT, Hit_WEAPON_Environment, TempGroup1_ElectricShock, Bullethit_Flesh, MarkDestructible, HitVFX }

    public class FX_EffectBase : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public void Play(FX_Trigger? trigger, Vector3 position, Quaternion rotation) => FX_Manager.Played.Add(position);
    }

    public class FX_Trigger { }

    public class FX_Pool : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public FX_EffectBase AquireEffect() => new();
    }

    public static class FX_Manager
    {
        /// <summary>Where effects were played.</summary>
        public static List<Vector3> Played { get; } = new();
        public static FX_Pool GetEffectPool(GameObject prefab) => new();
        /// <summary>
        /// The game plays the effect and, with doSync, shares it with the other players, but this
        /// stub plays nothing and ignores every argument but position, which it adds to Played.
        /// </summary>
        public static void PlayEffect(bool doSync, FX_GroupName group, Vector3 position, Quaternion rotation, bool playSound = true) => Played.Add(position);
    }
}

namespace AK
{
    public static class EVENTS
    {
        public const uint FRAGGRENADEEXPLODE = 1;
        public const uint FRAGGRENADEBOUNCE = 2;
        public const uint DEPLOYER_BEEP_TARGET_ACQUIRED = 3;
    }
}

namespace AssetShards
{
    /// <summary>The game's loaded assets by path; the stand-in loads none.</summary>
    public static class AssetShardManager
    {
        public static Dictionary<string, Object> Loaded { get; } = new();
        public static T? GetLoadedAsset<T>(string path, bool forceReload = false) where T : Object => Loaded.TryGetValue(path, out var a) ? a as T : null;
    }
}
