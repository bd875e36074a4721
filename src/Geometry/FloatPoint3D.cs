/*
 * A plain single-precision position holding three coordinates.
 */
using System;

namespace Geometry
{
    [Serializable]
    public struct FloatPoint3D
    {
        public float x, y, z;

        public FloatPoint3D(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
