using System.Numerics;

namespace ClumsyCore.Utilities
{
    /// <summary>
    /// A point or direction in mm, as the core's UI hooks hand it over.
    /// </summary>
    public struct Vector
    {
        public float X, Y, Z;

        public Vector(float x, float y, float z = 0)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector operator /(Vector v, float f) => new Vector(v.X / f, v.Y / f, v.Z / f);

        public static implicit operator Vector3(Vector v) => new Vector3(v.X, v.Y, v.Z);
        public static implicit operator Vector(Vector2 v) => new Vector(v.X, v.Y);
        public static explicit operator Vector(Vector3 v) => new Vector(v.X, v.Y, v.Z);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
