/*
 * A plain 3-vector for the Core geometry (DiskMath, BodyMath), so that Core needs no engine type.
 */
using System;
using System.Globalization;

namespace ManaShield.Core
{
    public readonly struct V3
    {
        public static readonly V3 Zero = new V3(0f, 0f, 0f);

        public V3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float s) => new V3(a.X * s, a.Y * s, a.Z * s);

        internal static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        internal float Length => MathF.Sqrt(Dot(this, this));

        /// <summary>Unit vector, or Zero for a vector too short to have a direction.</summary>
        internal V3 Normalized => Length > 1e-6f ? this * (1f / Length) : Zero;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
        }
    }
}
