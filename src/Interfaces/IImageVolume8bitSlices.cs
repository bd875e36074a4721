namespace Interfaces
{
    /// <summary>
    /// an 8 bit (label) image volume stored slice by slice
    /// </summary>
    public interface IImageVolume8bitSlices : IImageVolume
    {
        byte this[int z, int y, int x] { get; set; }

        /// <summary>
        /// sampling between voxel centres
        /// </summary>
        byte this[double zd, double yd, double xd] { get; }
    }
}
