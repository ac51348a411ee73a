/*
 * The core's own 3D vector, so the rules need no game types: world axes with y up, plain float
 * components and the few operations the rules use. UnityV3 copies it to and from Unity's Vector3.
 */
using System;

namespace ShieldGolf.Core
{
    public struct V3
    {
        public float X;
        public float Y;
        public float Z;

        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static readonly V3 Zero = new V3(0f, 0f, 0f);
        public static readonly V3 Up = new V3(0f, 1f, 0f);

        public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }

        /// <summary>
        /// The unit vector along this one; a zero vector stays zero.
        /// </summary>
        public V3 Normalized
        {
            get
            {
                float l = Length;
                return l > 1e-6f ? new V3(X / l, Y / l, Z / l) : Zero;
            }
        }

        public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// The distance between two points seen from above, height left out.
        /// </summary>
        public static float DistXz(V3 a, V3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator -(V3 a) { return new V3(-a.X, -a.Y, -a.Z); }
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
        public static V3 operator *(float s, V3 a) { return new V3(a.X * s, a.Y * s, a.Z * s); }
        public static V3 operator /(V3 a, float s) { return new V3(a.X / s, a.Y / s, a.Z / s); }
    }
}
