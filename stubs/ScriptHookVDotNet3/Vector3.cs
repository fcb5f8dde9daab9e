// Stand-in for the script hook's GTA.Math.Vector3: only what the script calls. See README.md.
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vector3 Zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 WorldUp { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 RelativeRight { get { return new Vector3(1f, 0f, 0f); } }

        public float Length()
        {
            return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public Vector3 Normalized
        {
            get
            {
                float l = Length();
                return l == 0f ? Zero : this * (1f / l);
            }
        }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

        public override bool Equals(object obj) { return obj is Vector3 && (Vector3)obj == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13; }

        /// <summary>
        /// Prints "(x, y, z)" with two decimals in the invariant culture; the hook's Vector3 prints
        /// "X:… Y:… Z:…" in the current culture.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
        }
    }
}
