/*
 * builds small volumes for tests by filling each voxel from a function f(x, y, z), then reads them
 * back as sums or checked values. make16 and make8 fill voxels through the indexer in [z, y, x]
 * order, with x as the innermost loop. spike16 uses make16 to set one bright voxel. sum and
 * assertValues read any 16 bit slice volume through its interface.
 */
using System;
using ImageClasses;

namespace ImageClasses.Tests
{
    /// <summary>
    /// small volumes for the tests, value f(x, y, z) at each voxel
    /// </summary>
    static class Volumes
    {
        public static ImageRWslices16 make16(int nx, int ny, int nz, Func<int, int, int, int> f, double vx = 1, double vy = 1, double vz = 1)
        {
            var im = new ImageRWslices16(nx, ny, nz, vx, vy, vz);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        im[z, y, x] = f(x, y, z);
            return im;
        }

        public static ImageRWslices8 make8(int nx, int ny, int nz, Func<int, int, int, int> f, double vx = 1, double vy = 1, double vz = 1)
        {
            var im = new ImageRWslices8(nx, ny, nz, vx, vy, vz);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        im[z, y, x] = (byte)f(x, y, z);
            return im;
        }

        /// <summary>
        /// a 9 x 9 x 9 volume of zeros with 10000 in the centre
        /// </summary>
        public static ImageRWslices16 spike16()
        {
            // index 4 is the middle of 0..8, so exactly one voxel is nonzero and sum gives 10000.
            return make16(9, 9, 9, (x, y, z) => x == 4 && y == 4 && z == 4 ? 10000 : 0);
        }

        public static int sum(Interfaces.IImageVolume16bitSlices im)
        {
            int s = 0;
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                        s += im[z, y, x];
            return s;
        }

        /// <summary>
        /// asserts a volume holds f(x, y, z) at each voxel
        /// </summary>
        public static void assertValues(Interfaces.IImageVolume16bitSlices im, int nx, int ny, int nz, Func<int, int, int, int> f)
        {
            // sizes are checked first, so a wrong size fails here instead of indexing outside the
            // volume below.
            Xunit.Assert.Equal(nx, im.NrOfVoxelsX);
            Xunit.Assert.Equal(ny, im.NrOfVoxelsY);
            Xunit.Assert.Equal(nz, im.NrOfVoxelsZ);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        Xunit.Assert.Equal(f(x, y, z), im[z, y, x]);
        }
    }
}
