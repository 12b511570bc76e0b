/*
 * A mutable double-precision 3D vector with length, dot and cross products, distances and
 * component-wise arithmetic. Its operators build new values and leave their operands unchanged.
 */
using System;

namespace g3
{
    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static readonly Vector3d Zero = new Vector3d(0, 0, 0);

        public double LengthSquared => x * x + y * y + z * z;

        public double Length => Math.Sqrt(LengthSquared);

        /// <summary>
        /// Forwards to the ref overload, which reads the argument without copying it again.
        /// </summary>
        public double Dot(Vector3d v2) => Dot(ref v2);

        public double Dot(ref Vector3d v2) => x * v2.x + y * v2.y + z * v2.z;

        public Vector3d Cross(Vector3d v2)
        {
            // Right-handed: (1,0,0) crossed with (0,1,0) gives (0,0,1).
            return new Vector3d(y * v2.z - z * v2.y, z * v2.x - x * v2.z, x * v2.y - y * v2.x);
        }

        public double DistanceSquared(Vector3d v2) => (this - v2).LengthSquared;

        public double Distance(Vector3d v2) => Math.Sqrt(DistanceSquared(v2));

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);

        /// <summary>
        /// Only scalar-times-vector is declared, so writing v * f does not compile.
        /// </summary>
        public static Vector3d operator *(double f, Vector3d v) => new Vector3d(f * v.x, f * v.y, f * v.z);

        /// <summary>
        /// A zero divisor gives infinities or NaN by IEEE rules rather than an exception.
        /// </summary>
        public static Vector3d operator /(Vector3d v, double f) => new Vector3d(v.x / f, v.y / f, v.z / f);
    }
}
