/*
 * Checks ImageRWslices-style float volumes (ImageRWfloatSlices) on small synthetic data. It covers
 * voxel-wise arithmetic and its size checks, min, max, sum, clamp and scaling, Gaussian smoothing,
 * the Laplacian and gradients, the downhill operations on distance maps, and writing ICS/IDS files
 * in 16-bit and float form and reading them back. make fills a volume from f(x, y, z), so expected
 * values can be written as formulas. The file test runs under a German culture so that decimal
 * commas would show up.
 */
using System;
using System.IO;
using Geometry;
using ImageClasses;
using ImageClasses.Filters;
using Xunit;

namespace ImageClasses.Tests
{
    public class FloatVolumeTests : TempDirTest
    {
        /// <summary>
        /// Fills through the [z, y, x] indexer; voxel sizes default to 1 mm.
        /// </summary>
        static ImageRWfloatSlices make(int nx, int ny, int nz, Func<int, int, int, float> f, double vx = 1, double vy = 1, double vz = 1)
        {
            var im = new ImageRWfloatSlices(nx, ny, nz, vx, vy, vz);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        im[z, y, x] = f(x, y, z);
            return im;
        }

        static ImageRWfloatSlices spike()
        {
            return make(9, 9, 9, (x, y, z) => x == 4 && y == 4 && z == 4 ? 1000f : 0f);
        }

        [Fact]
        public void Arithmetic_Clamp_MinMaxSum_Copy()
        {
            var a = make(3, 2, 2, (x, y, z) => x + 10 * y + 100 * z);
            var b = make(3, 2, 2, (x, y, z) => 2);
            // a at (1, 1, 1) is 1 + 10 + 100 = 111, so the sum, difference, product and half are
            // 113, 109, 222 and 55.5.
            Assert.Equal(113, (a + b)[1, 1, 1]);
            Assert.Equal(109, (a - b)[1, 1, 1]);
            Assert.Equal(222, (a * b)[1, 1, 1]);
            Assert.Equal(55.5f, (0.5f * a)[1, 1, 1]);
            // Both a different voxel count and a different voxel size (0.5 in x) throw.
            Assert.Throws<InvalidOperationException>(() => a + make(3, 2, 1, (x, y, z) => 0));
            Assert.Throws<InvalidOperationException>(() => a * make(3, 2, 2, (x, y, z) => 0, 0.5));

            Assert.Equal(0, a.min());
            Assert.Equal(112, a.max());
            Assert.Equal(12 + 60 + 600, a.sum());   // x, 10y and 100z summed over the 12 voxels

            var c = a.copy();
            // clamp returns true when it changes voxels: 1 caps from above at 50, -1 raises from
            // below to 5, and 0 returns false.
            Assert.True(c.clamp(50, 1));
            Assert.Equal(50, c.max());
            Assert.True(c.clamp(5, -1));
            Assert.Equal(5, c.min());
            Assert.False(c.clamp(5, 0));
            Assert.Equal(112, a.max());   // the copy is independent

            // Scaling the maximum of 112 to 56 halves every voxel, so 111 becomes 55.5.
            a.scaleToMax(56);
            Assert.Equal(56, a.max());
            Assert.Equal(55.5f, a[1, 1, 1]);
        }

        [Fact]
        public void GaussianSmoothing_SpreadsASpikeSymmetrically()
        {
            var xyz = spike();
            xyz.SmoothGaussXYZ(1.0, BoundaryType.reflected);
            // Float voxels keep the total to one decimal, without the rounding window of the
            // 16-bit filter test.
            Assert.Equal(1000, xyz.sum(), 1);
            Assert.Equal(xyz[4, 4, 3], xyz[4, 4, 5], 3);
            Assert.Equal(xyz[4, 4, 3], xyz[4, 3, 4], 3);
            Assert.Equal(xyz[4, 4, 3], xyz[3, 4, 4], 3);
            Assert.True(xyz[4, 4, 4] > xyz[4, 4, 3]);

            var x = spike();
            x.SmoothGaussX(1.0, BoundaryType.reflected);
            Assert.True(x[4, 4, 3] > 0);
            Assert.Equal(0, x[4, 3, 4]);
            var y = spike();
            y.SmoothGaussY(1.0, BoundaryType.reflected);
            Assert.True(y[4, 3, 4] > 0);
            Assert.Equal(0, y[4, 4, 3]);
            var xy = spike();
            xy.SmoothGaussXY(1.0, BoundaryType.reflected);
            Assert.Equal(xy[4, 3, 4], xy[4, 4, 5], 3);
            Assert.Equal(0, xy[3, 4, 4]);

            var src = spike();
            // Each copy variant must give what the in-place one gave, while leaving src untouched.
            Assert.Equal(x[4, 4, 3], src.SmoothGaussXcopy(1.0, BoundaryType.reflected)[4, 4, 3]);
            Assert.Equal(y[4, 3, 4], src.SmoothGaussYcopy(1.0, BoundaryType.reflected)[4, 3, 4]);
            Assert.Equal(xy[4, 3, 3], src.SmoothGaussXYcopy(1.0, BoundaryType.reflected)[4, 3, 3], 3);
            Assert.Equal(1000, src[4, 4, 4]);   // the copies leave the source alone
        }

        [Fact]
        public void LaplaceOfGaussian_IsNegativeOnABrightSpot()
        {
            var xy = spike();
            // The Laplacian of a bright spot is negative at its centre; on a flat volume it is 0.
            xy.LaplaceGaussXY(1.0, BoundaryType.reflected);
            Assert.True(xy[4, 4, 4] < 0);
            Assert.Equal(xy[4, 4, 3], xy[4, 3, 4], 3);
            var flat = make(9, 9, 9, (x, y, z) => 100);
            flat.LaplaceGaussXYZ(1.0, BoundaryType.reflected);
            Assert.Equal(0, flat[4, 4, 4], 3);
            var xyz = spike();
            xyz.LaplaceGaussXYZ(1.0, BoundaryType.reflected);
            Assert.True(xyz[4, 4, 4] < 0);
            Assert.Equal(xyz[3, 4, 4], xyz[4, 4, 5], 3);
        }

        [Fact]
        public void Gradients_OfARamp()
        {
            // Slopes are 3 per voxel in x with 0.5 mm voxels and 2 per voxel in y, with none in z.
            var ramp = make(5, 4, 3, (x, y, z) => 3 * x + 2 * y, 0.5, 1, 1);
            ImageRWfloat gx = ramp.gradient(1);
            Assert.Equal(6, gx[1, 1, 2]);      // 3 per voxel of 0.5 mm
            Assert.Equal(6, gx[1, 1, 0]);      // one-sided at the border
            // Axis 2 is y, giving 2 per 1 mm voxel; axis 3, z, gives 0, and axis 4 throws.
            Assert.Equal(2, ramp.gradient(2)[1, 2, 2]);
            Assert.Equal(0, ramp.gradient(3)[1, 2, 2]);
            Assert.Throws<InvalidOperationException>(() => ramp.gradient(4));

            // The point form returns all three components in mm; the float point (2.5, 1.5, 1)
            // lies between voxels and must give the same slopes, since the field is linear.
            DoublePoint3D g = ramp.gradient(new IntPoint3D(2, 2, 1));
            Assert.Equal(6, g.x);
            Assert.Equal(2, g.y);
            Assert.Equal(0, g.z);
            DoublePoint3D gf = ramp.gradient(new FloatPoint3D(2.5f, 1.5f, 1f));
            Assert.Equal(6, gf.x, 4);
            Assert.Equal(2, gf.y, 4);
            DoublePoint3D gl = ramp.gradient(new FloatPoint3D(3f, 2f, 1f));   // neighbours on the last planes in x and y
            Assert.Equal(6, gl.x, 4);
            Assert.Equal(2, gl.y, 4);
            Assert.Equal(0, ramp[1f, 1f, 5f]);   // outside the volume

            // Gaussian derivatives (sigma 2) of a ramp rising 3 per voxel in x and in y
            var gaussX = make(17, 17, 1, (x, y, z) => 3 * x + 3 * y);
            ImageRWfloat gaussY = gaussX.copy();
            gaussX.GradientGaussX(2, BoundaryType.reflected);
            gaussY.GradientGaussY(2, BoundaryType.reflected);
            Assert.Equal(2.51, gaussX[0, 8, 8], 2);
            Assert.Equal(2.51, gaussY[0, 8, 8], 2);
            var gaussXY = make(17, 17, 1, (x, y, z) => 3 * x + 4 * y);
            gaussXY.GradientGaussXY(2, BoundaryType.reflected);
            Assert.Equal(gaussX[0, 8, 8] * 5 / 3, gaussXY[0, 8, 8], 3);   // length of the gradient (3, 4)
        }

        [Fact]
        public void DownhillRegions_InADistanceMap()
        {
            // A single peak of 5 at x = 4 and a valley of 0 at x = 9, rising again up to x = 11.
            float[] hill = { 1, 2, 3, 4, 5, 4, 3, 2, 1, 0, 1, 2 };
            var removed = make(12, 1, 1, (x, y, z) => hill[x]);
            // Everything downhill from voxels above 4.5 is zeroed, down to the valley on both
            // sides; x = 10 and 11 climb again and keep their values.
            removed.removeLargeDistancesDownHill(4.5f);
            for (int x = 0; x < 12; x++)
                Assert.Equal(x < 10 ? 0 : hill[x], removed[0, 0, x]);

            var smeared = make(12, 1, 1, (x, y, z) => hill[x]);
            // Smearing sets the downhill voxels to 4.5 instead, through x = 8, while the valley
            // value 0 at x = 9 stays.
            smeared.smearOutLargeDistances(4.5f);
            for (int x = 0; x < 12; x++)
                Assert.Equal(x < 9 ? 4.5f : hill[x], smeared[0, 0, x]);
            // the 6 at x = 1 is reached twice; the 8 beside it is uphill and stays
            float[] twice = { 20, 6, 8, 6, 5, 0 };
            // Laid out as rows y = 0: 20, 6, 8 and y = 1: 6, 5, 0.
            var smearedTwice = make(3, 2, 1, (x, y, z) => twice[3 * y + x]);
            smearedTwice.smearOutLargeDistances(10);
            Assert.Equal(8, smearedTwice[0, 0, 2]);
            Assert.Equal(10, smearedTwice[0, 0, 1]);

            float[] peak = { 1, 2, 3, 2, 1 };
            var dist = make(5, 1, 1, (x, y, z) => peak[x]);
            // Only the peak differs from the input in the result, and the input map must come back
            // unchanged.
            ImageRWfloat reach = dist.trickleDownSteepest();
            Assert.Equal(new float[] { 1, 2, 5, 2, 1 }, new[] { reach[0, 0, 0], reach[0, 0, 1], reach[0, 0, 2], reach[0, 0, 3], reach[0, 0, 4] });
            Assert.Equal(3, dist[0, 0, 2]);   // the map is restored

            // spread a value down the hill of a distance map that rises to x = 3
            float[] rise = { 1, 2, 3, 4, 3, 2, 1 };
            var map = make(7, 5, 5, (x, y, z) => rise[x]);
            // Value 9 sits at the top (3, 2, 2), which the [z, y, x] asserts below address as [2,
            // 2, 3].
            var values = make(7, 5, 5, (x, y, z) => x == 3 && y == 2 && z == 2 ? 9 : 0);
            map.smearOutDownHill(values);
            Assert.Equal(9, values[2, 2, 3]);
            Assert.Equal(0, values[2, 0, 3]);   // same height: not downhill
            // One step down, at x = 2, the value reaches (y, z) = (1, 1) but not (0, 0), while at
            // x = 0 and x = 6 the far corners are reached.
            Assert.Equal(9, values[1, 1, 2]);
            Assert.Equal(0, values[0, 0, 2]);   // out of reach at x = 2
            Assert.Equal(9, values[0, 0, 0]);
            Assert.Equal(9, values[4, 4, 6]);
        }

        [Fact]
        public void FloatFiles_WrittenAndReadBack()
        {
            underGermanCulture(writeAndReadBack);   // voxel sizes are written in en-US all the same
        }

        void writeAndReadBack()
        {
            // Values 1.5x + 10y + 100z with voxel sizes 0.5, 0.6 and 2 mm.
            var im = make(3, 2, 2, (x, y, z) => 1.5f * x + 10 * y + 100 * z, 0.5, 0.6, 2);
            // Written as 16-bit with offset 1000 and factor 2, then truncated: (1, 1, 1) gives
            // (int)(2 * 111.5 + 1000) = 1223.
            im.WriteIdsImage(path("s"), 1000, 2f);
            Volumes.assertValues(new ImageRWslices16(path("s")), 3, 2, 2, (x, y, z) => (int)(2 * (1.5f * x + 10 * y + 100 * z) + 1000));
            Assert.Equal(0.6, new ImageRWslices16(path("s")).VoxelSizeY);
            Assert.Equal(2 * im[1, 1, 2] + 1000, ImageRWfloat.readIdsImage(path("s.ics"))[1, 1, 2]);   // 16 bits
            im.WriteIdsImageScaleSliceWise(path("sw"));
            Assert.Equal(0.5, new ImageRWslices16(path("sw")).VoxelSizeX);
            // Offset 0 and factor 1: -600 is raised to 0, while 20000 fits in 16 bits.
            make(1, 1, 2, (x, y, z) => z == 0 ? -600 : 20000).WriteIdsImage(path("c"), 0, 1f);
            Volumes.assertValues(new ImageRWslices16(path("c")), 1, 1, 2, (x, y, z) => z == 0 ? 0 : 20000);   // clamped

            // The float form reads back exactly, and the header's layout sizes line gives 32 bits.
            im.WriteIdsImageFloat(path("f"));
            Assert.Equal(im[1, 1, 2], ImageRWfloat.readIdsImage(path("f.ics"))[1, 1, 2]);
            Assert.Equal(0.6, ImageRWfloat.readIdsImage(path("f.ics")).VoxelSizeY);
            Assert.Equal(32, int.Parse(Array.Find(File.ReadAllLines(path("f.ics")), l => l.StartsWith("layout\tsizes")).Split('\t')[2]));
            // Writing into a folder that doesn't exist throws an IOException.
            Assert.ThrowsAny<IOException>(() => im.WriteIdsImage(path("missing/f")));

            // With two rows, inverted y maps y to 1 - y; the voxel sizes stay.
            im.WriteIdsImageInvertedY(path("iy"), 0, 1f);
            Volumes.assertValues(new ImageRWslices16(path("iy")), 3, 2, 2, (x, y, z) => (int)(1.5f * x + 10 * (1 - y) + 100 * z));
            Assert.Equal(0.6, new ImageRWslices16(path("iy")).VoxelSizeY);
            // Coronal writing swaps y and z and reverses z, so the file's second axis is 1 - z and
            // its third is y; the voxel sizes follow, 2 mm in y and 0.6 in z.
            im.WriteIdsImageCoronal(path("cor"), 0, 1f);
            var cor = new ImageRWslices16(path("cor"));
            Volumes.assertValues(cor, 3, 2, 2, (x, zr, y) => (int)(1.5f * x + 10 * y + 100 * (1 - zr)));
            Assert.Equal(2, cor.VoxelSizeY);
            Assert.Equal(0.6, cor.VoxelSizeZ);

            // Taking the maximum along z gives a single slice; at y = 1, x = 2 it is 1.5 * 2 + 10
            // + 100 = 113.
            im.WriteIdsImageMaxProjectionZ(path("mip"));
            ImageRWfloat mip = ImageRWfloat.readIdsImage(path("mip.ics"));
            Assert.Equal(1, mip.NrOfVoxelsZ);
            Assert.Equal(113f, mip[0, 1, 2]);
            // All-negative voxels keep their maximum of -3 rather than being clamped to 0.
            make(1, 1, 2, (x, y, z) => z == 0 ? -7 : -3).WriteIdsImageMaxProjectionZ(path("neg"));
            Assert.Equal(-3f, ImageRWfloat.readIdsImage(path("neg.ics"))[0, 0, 0]);
        }
    }
}
