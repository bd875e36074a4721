namespace Interfaces
{
    /// <summary>
    /// a 16 bit image volume stored slice by slice
    /// </summary>
    public interface IImageVolume16bitSlices : IImageVolume
    {
        int this[int z, int y, int x] { get; set; }

        /// <summary>
        /// sampling between voxel centres
        /// </summary>
        int this[double zd, double yd, double xd] { get; }

        double Intercept { get; set; }
        double Slope { get; set; }
    }
}
