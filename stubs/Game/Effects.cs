// Stand-in for the game's effects: the effect lights and FX_Manager's effects accept their settings and calls; nothing is drawn.
using UnityEngine;

public class EffectLight : Behaviour
{
    public EffectLight() { }
    public EffectLight(IntPtr pointer) : base(pointer) { }
    public Color Color { get; set; }
    public float Range { get; set; }
    public float Intensity { get; set; }
}

namespace FX_EffectSystem
{
    public enum FX_GroupName { HitVFX }

    public static class FX_Manager
    {
        public static void PlayEffect(bool networked, FX_GroupName group, Vector3 position, Quaternion rotation, bool randomize) { }
    }
}
