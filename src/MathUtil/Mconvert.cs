using System;

namespace MathUtil
{
    /// <summary>
    /// conversions of computed values into voxel value ranges
    /// </summary>
    public static class Mconvert
    {
        /// <summary>
        /// rounds and clamps into the ushort range
        /// </summary>
        public static ushort toUshort(double val)
        {
            return (ushort)Math.Max(ushort.MinValue, Math.Min(ushort.MaxValue, Math.Round(val)));
        }
    }
}
