// Stand-in for UnityEngine's Camera, LayerMask and Resources lookups: state only; nothing is rendered.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }
        public int cullingMask { get; set; } = -1;
        public static Camera? main => StandIn.Engine.Live<Camera>().FirstOrDefault(c => c.tag == "MainCamera");
    }

    public static class LayerMask
    {
        private static readonly Dictionary<int, string> Names = new();
        public static void SetName(int layer, string name) => Names[layer] = name;
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out var n) ? n : "";
        public static int NameToLayer(string name) => Names.FirstOrDefault(p => p.Value == name) is { Value: not null } p ? p.Key : -1;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.FindObjectsOfType(type);
    }
}
