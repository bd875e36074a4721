namespace Interfaces
{
    /// <summary>
    /// an image volume: its size in voxels and its voxel size in mm
    /// </summary>
    public interface IImageVolume
    {
        int NrOfVoxelsX { get; }
        int NrOfVoxelsY { get; }
        int NrOfVoxelsZ { get; }
        double VoxelSizeX { get; set; }
        double VoxelSizeY { get; set; }
        double VoxelSizeZ { get; set; }

        bool HasEqualDimensionsTo(IImageVolume imageVolume);
    }
}
