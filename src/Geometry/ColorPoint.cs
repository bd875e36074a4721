using System;

namespace Geometry
{
    /// <summary>
    /// a voxel position of a colored point
    /// </summary>
    [Serializable]
    public struct ColorPoint
    {
        public int x, y, z;
    }
}
