namespace Interfaces
{
    /// <summary>
    /// a 1 bit (mask) image volume stored slice by slice
    /// </summary>
    public interface IImageVolume1bitSlices : IImageVolume
    {
    }
}
