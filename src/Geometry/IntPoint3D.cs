using System;

namespace Geometry
{
    /// <summary>
    /// a voxel position
    /// </summary>
    [Serializable]
    public struct IntPoint3D
    {
        public int x, y, z;

        public IntPoint3D(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// the nearest voxel position (e.g. of a position in mm divided by the voxel size)
        /// </summary>
        public IntPoint3D(double x, double y, double z)
        {
            this.x = (int)Math.Round(x);
            this.y = (int)Math.Round(y);
            this.z = (int)Math.Round(z);
        }
    }
}
