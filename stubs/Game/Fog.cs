// Stand-in for the game's fog volumes: a fog sphere slot that can be allocated, placed and sized, and the level's
// Fog Repeller with its density. Nothing is rendered.
using UnityEngine;

public class FogSphereAllocator
{
    public const int Slots = 8;
    public static List<FogSphereAllocator> Allocated { get; } = new();

    public Vector3 Position { get; private set; }
    public float Range { get; private set; }
    public float Density { get; private set; }

    public bool TryAllocate()
    {
        if (Allocated.Count >= Slots) return false;
        Allocated.Add(this);
        return true;
    }

    public void Deallocate() => Allocated.Remove(this);
    public void SetDensity(float density) => Density = density;

    public void SetPositionRange(Vector3 position, float range)
    {
        Position = position;
        Range = range;
    }
}

public class FogRepeller_Sphere : MonoBehaviour
{
    public FogRepeller_Sphere(IntPtr pointer) : base(pointer) { }
    public float Density { get; set; }
    public float Range { get; set; }
    public float GrowDuration { get; set; }
}
