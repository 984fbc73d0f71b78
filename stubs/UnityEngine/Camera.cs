// Stand-in for UnityEngine's Camera (with its viewport maths), LayerMask and Resources lookups: nothing is rendered.
namespace UnityEngine
{
    /// <summary>A camera looking along its forward with a 60 degree square view; viewport x and y run 0..1, z is depth.</summary>
    public class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }
        public int cullingMask { get; set; } = -1;
        public static Camera? main => StandIn.Engine.Live<Camera>().FirstOrDefault(c => c.tag == "MainCamera");
        public float fieldOfView { get; set; } = 60f;
        private float Half => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            return local.z == 0f ? new Vector3(0.5f, 0.5f, 0f) : new Vector3(0.5f + local.x / (local.z * Half) * 0.5f, 0.5f + local.y / (local.z * Half) * 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
            => transform.TransformPoint(new Vector3((position.x - 0.5f) * 2f * Half * position.z, (position.y - 0.5f) * 2f * Half * position.z, position.z));
    }

    public static class LayerMask
    {
        private static readonly Dictionary<int, string> Names = new();
        public static void SetName(int layer, string name) => Names[layer] = name;
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out var n) ? n : "";
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.FindObjectsOfType(type);
    }
}
