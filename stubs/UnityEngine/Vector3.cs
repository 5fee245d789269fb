// Stand-in for the Unity engine's math types; System.Numerics does the math.
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => (x * x) + (y * y) + (z * z);
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        /// <summary>
        /// A zero vector gives NaN here, while Unity's normalized returns zero for a vector too
        /// short to normalize.
        /// </summary>
        public Vector3 normalized => this / magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        internal Num.Vector3 ToNumerics() => new Num.Vector3(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        private readonly Num.Quaternion _q;

        private Quaternion(Num.Quaternion q)
        {
            _q = q;
        }

        public static Quaternion identity => new Quaternion(Num.Quaternion.Identity);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a._q * b._q);

        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(Num.Vector3.Transform(point.ToNumerics(), rotation._q));

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(Num.Quaternion.Inverse(rotation._q));

        /// <summary>
        /// Degrees about z, then x, then y.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(Num.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Num.Vector3 f = Num.Vector3.Normalize(forward.ToNumerics());
            Num.Vector3 right = Num.Vector3.Normalize(Num.Vector3.Cross(upwards.ToNumerics(), f));
            Num.Vector3 up = Num.Vector3.Cross(f, right);
            var basis = new Num.Matrix4x4(
                right.X, right.Y, right.Z, 0f,
                up.X, up.Y, up.Z, 0f,
                f.X, f.Y, f.Z, 0f,
                0f, 0f, 0f, 1f);
            return new Quaternion(Num.Quaternion.CreateFromRotationMatrix(basis));
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }
        public Vector3 min => center - (size * 0.5f);
        public Vector3 max => center + (size * 0.5f);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(System.Math.PI / 180.0);

        public static float Sqrt(float f) => System.MathF.Sqrt(f);
        public static float Abs(float f) => System.MathF.Abs(f);
        public static float Min(float a, float b) => System.MathF.Min(a, b);
        public static float Max(float a, float b) => System.MathF.Max(a, b);

        /// <summary>
        /// 1 for zero or more, else -1.
        /// </summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
