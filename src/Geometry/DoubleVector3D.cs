/*
 * A double-precision 3D vector with length, normalization, dot product, scaling and difference.
 * Operators return new values and leave their operands unchanged.
 */
using System;

namespace Geometry
{
    [Serializable]
    public struct DoubleVector3D
    {
        public double x, y, z;

        public DoubleVector3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public DoubleVector3D(DoubleVector3D v)
        {
            x = v.x;
            y = v.y;
            z = v.z;
        }

        public double LengthSquared()
        {
            return x * x + y * y + z * z;
        }

        public double Length()
        {
            return Math.Sqrt(LengthSquared());
        }

        /// <summary>
        /// Divides by the length, so (3,4,0) becomes (0.6,0.8,0); a zero vector gives NaN in every
        /// component.
        /// </summary>
        public DoubleVector3D Normalized()
        {
            return this / Length();
        }

        /// <summary>
        /// dot product
        /// </summary>
        public static double operator *(DoubleVector3D a, DoubleVector3D b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static DoubleVector3D operator *(DoubleVector3D a, double s)
        {
            return new DoubleVector3D(a.x * s, a.y * s, a.z * s);
        }

        /// <summary>
        /// Delegates to the vector-times-scalar form, so both operand orders give the same result.
        /// </summary>
        public static DoubleVector3D operator *(double s, DoubleVector3D a)
        {
            return a * s;
        }

        public static DoubleVector3D operator /(DoubleVector3D a, double s)
        {
            return new DoubleVector3D(a.x / s, a.y / s, a.z / s);
        }

        public static DoubleVector3D operator -(DoubleVector3D a, DoubleVector3D b)
        {
            return new DoubleVector3D(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }
}
