/*
 * A position in double precision that can be shifted by an integer voxel offset and divided by a
 * count.
 */
using System;

namespace Geometry
{
    [Serializable]
    public struct DoublePoint3D
    {
        public double x, y, z;

        public DoublePoint3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static DoublePoint3D operator +(DoublePoint3D p, IntPoint3D q)
        {
            return new DoublePoint3D(p.x + q.x, p.y + q.y, p.z + q.z);
        }

        /// <summary>
        /// The division is done in double, so (2,4,6)/4 gives (0.5,1,1.5); n = 0 gives infinities
        /// or NaN, not an exception.
        /// </summary>
        public static DoublePoint3D operator /(DoublePoint3D p, int n)
        {
            return new DoublePoint3D(p.x / n, p.y / n, p.z / n);
        }
    }
}
