// Stand-in for UnityEngine's rendering: materials, shaders, renderers, meshes, lines, lights, particles and cameras hold what they are given; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Texture : Object { }

    /// <summary>A shader by name; its properties are the colour and texture every material here has.</summary>
    public class Shader : Object
    {
        private static readonly (string Name, Rendering.ShaderPropertyType Type)[] Properties = { ("_Color", Rendering.ShaderPropertyType.Color), ("_MainTex", Rendering.ShaderPropertyType.Texture) };
        /// <summary>
        /// A new Shader is returned for any name, never null as Unity returns for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
        public int GetPropertyCount() => Properties.Length;
        public string GetPropertyName(int index) => Properties[index].Name;
        public Rendering.ShaderPropertyType GetPropertyType(int index) => Properties[index].Type;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        private readonly HashSet<string> _keywords = new();
        public Material(Shader? shader) => this.shader = shader;
        public Material(Material source) : this(source.shader)
        {
            foreach (var (k, v) in source._colors) _colors[k] = v;
            _keywords.UnionWith(source._keywords);
            mainTexture = source.mainTexture;
        }
        public Shader? shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture? mainTexture { get; set; }
        /// <summary>
        /// The three built-in names report true whatever the shader, unlike Unity, which answers
        /// from the shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => name is "_Color" or "_MainTex" or "_EmissionColor" || _colors.ContainsKey(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new(Vector3.zero, Vector3.one);
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    }

    public class Renderer : Component
    {
        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new(Array.Empty<Material>());
        /// <summary>
        /// The getter hands back the shared array itself; Unity's materials getter gives this
        /// renderer its own copies of every material.
        /// </summary>
        public Il2CppReferenceArray<Material> materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material? sharedMaterial { get => sharedMaterials.Count > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new(value == null ? Array.Empty<Material>() : new[] { value }); }

        /// <summary>This renderer's own copy of its first material, made on first use, as Unity does.</summary>
        public Material material
        {
            get
            {
                if (_own == null) sharedMaterial = _own = sharedMaterial is { } m ? new Material(m) : new Material((Shader?)null);
                return _own;
            }
            set => sharedMaterial = _own = value;
        }

        private Material? _own;
    }

    public class MeshRenderer : Renderer { public MeshRenderer() { } public MeshRenderer(IntPtr pointer) : base(pointer) { } }
    public class TrailRenderer : Renderer
    {
        public TrailRenderer() { }
        public TrailRenderer(IntPtr pointer) : base(pointer) { }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();
        public LineRenderer() { }
        public LineRenderer(IntPtr pointer) : base(pointer) { }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh? sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public Light() { }
        public Light(IntPtr pointer) : base(pointer) { }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
    /// <summary>
    /// Stop has an empty body here, whereas Unity's stops the system emitting.
    /// </summary>
    public class ParticleSystem : Component { public ParticleSystem() { } public ParticleSystem(IntPtr pointer) : base(pointer) { } public void Stop() { } }
    public class Animator : Behaviour
    {
        public Animator() { }
        public Animator(IntPtr pointer) : base(pointer) { }
        public float speed { get; set; } = 1f;
    }
}
