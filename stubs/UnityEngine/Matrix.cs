// Stand-in for UnityEngine.Matrix4x4: a 4x4 affine matrix with real math (TRS, product, inverse, columns, rotation and scale).
namespace UnityEngine
{
    public struct Matrix4x4
    {
        /// <summary>
        /// A default Matrix4x4 here has no array, so reading or multiplying it throws. Unity's
        /// default is a usable all-zero matrix.
        /// </summary>
        private readonly float[,] m;
        private Matrix4x4(float[,] values) => m = values;
        private float this[int r, int c] => m[r, c];

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var v = new float[4, 4];
            Vector3[] axes = { q * Vector3.right * s.x, q * Vector3.up * s.y, q * Vector3.forward * s.z, pos };
            for (var c = 0; c < 4; c++) { v[0, c] = axes[c].x; v[1, c] = axes[c].y; v[2, c] = axes[c].z; }
            v[3, 3] = 1f;
            return new Matrix4x4(v);
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var v = new float[4, 4];
            for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) for (var k = 0; k < 4; k++) v[r, c] += a[r, k] * b[k, c];
            return new Matrix4x4(v);
        }

        public Vector4 GetColumn(int c) => new(m[0, c], m[1, c], m[2, c], m[3, c]);
        private Vector3 Axis(int c) => new(m[0, c], m[1, c], m[2, c]);
        public Vector3 lossyScale => new(Axis(0).magnitude, Axis(1).magnitude, Axis(2).magnitude);
        public Quaternion rotation => Quaternion.LookRotation(Axis(2), Axis(1));

        /// <summary>The inverse of an affine matrix: the 3x3 part inverted, the translation carried back.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                var v = new float[4, 4];
                float a = m[0, 0], b = m[0, 1], c = m[0, 2], d = m[1, 0], e = m[1, 1], f = m[1, 2], g = m[2, 0], h = m[2, 1], i = m[2, 2];
                var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                float[,] inv = { { e * i - f * h, c * h - b * i, b * f - c * e }, { f * g - d * i, a * i - c * g, c * d - a * f }, { d * h - e * g, b * g - a * h, a * e - b * d } };
                for (var r = 0; r < 3; r++)
                {
                    for (var k = 0; k < 3; k++) v[r, k] = inv[r, k] / det;
                    v[r, 3] = -(v[r, 0] * m[0, 3] + v[r, 1] * m[1, 3] + v[r, 2] * m[2, 3]);
                }
                v[3, 3] = 1f;
                return new Matrix4x4(v);
            }
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    }
}
