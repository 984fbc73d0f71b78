// Stand-in for UnityEngine's rendering types (Renderer, Mesh, Material, Shader, Light) and Matrix4x4: they hold what they are given; nothing is drawn.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material? sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = value == null ? Array.Empty<Material>() : new[] { value }; }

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

    public class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh? sharedMesh { get; set; }
    }

    public class Mesh : Object { }

    public class Shader : Object
    {
        /// <summary>Every shader name resolves; the shader is just its name.</summary>
        public static Shader Find(string name) => new() { name = name };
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
        }

        public Shader? shader { get; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => name is "_Color" or "_EmissionColor";
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Light : Behaviour
    {
        public Light() { }
        public Light(IntPtr pointer) : base(pointer) { }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    }

    /// <summary>A 4x4 matrix, row-major m[row, column], acting on column vectors as Unity's does.</summary>
    public struct Matrix4x4
    {
        private float[,] _m;
        private float[,] M => _m ??= new float[4, 4];

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var r = new Matrix4x4();
            Vector3[] axes = { q * new Vector3(s.x, 0, 0), q * new Vector3(0, s.y, 0), q * new Vector3(0, 0, s.z), pos };
            for (var c = 0; c < 4; c++)
                for (var row = 0; row < 3; row++) r.M[row, c] = axes[c][row];
            r.M[3, 3] = 1f;
            return r;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    for (var k = 0; k < 4; k++) r.M[i, j] += a.M[i, k] * b.M[k, j];
            return r;
        }

        public Vector4 GetColumn(int i) => new(M[0, i], M[1, i], M[2, i], M[3, i]);
        public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
        public Quaternion rotation => Quaternion.LookRotation(GetColumn(2), GetColumn(1));
    }
}
