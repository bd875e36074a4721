using System;

namespace Geometry
{
    /// <summary>
    /// a 3D transform as homogeneous 4x4 matrix, identity when new
    /// </summary>
    [Serializable]
    public class Transform3D
    {
        public double[,] matrix = { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

        public void set(int row, int col, double value)
        {
            matrix[row, col] = value;
        }
    }
}
