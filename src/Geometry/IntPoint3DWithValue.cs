using System;

namespace Geometry
{
    /// <summary>
    /// a voxel position with its intensity
    /// </summary>
    [Serializable]
    public struct IntPoint3DWithValue
    {
        public int x, y, z;
        public int val;
    }
}
