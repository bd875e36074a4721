/*
 * Checks each interpolation mode on volumes that vary only along x: a straight ramp of 100 + 10x
 * and a parabola of 100 + 4x². Every mode must reproduce the ramp between voxels, for example 125
 * at x = 2.5 and 132 at x = 3.2, and give the stored value 140 at x = 4.0. Nearest neighbour must
 * round to the closer voxel. The cubic and quadratic modes must follow the parabola, while
 * trilinear gives the chord midpoint of 116 and 136.
 */
using System;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class SamplingTests
    {
        static ImageRWslices16 ramp()
        {
            var im = new ImageRWslices16(6, 5, 5, 1, 1, 1);
            for (int z = 0; z < 5; z++)
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 6; x++)
                        im[z, y, x] = 100 + 10 * x;
            // The values reach 150 at x = 5, and the samples at x = 2.5 and 3.2 keep the
            // four-voxel cubic support within 0 to 5.
            return im;
        }

        [Theory]
        [InlineData(InterpolationType.trilinear)]
        [InlineData(InterpolationType.tricubic)]
        [InlineData(InterpolationType.Catmull_Rom)]
        [InlineData(InterpolationType.triquadratic)]
        [InlineData(InterpolationType.Franz_quadratic_cubic)]
        public void SamplingBetweenVoxels_FollowsALinearRamp(InterpolationType mode)
        {
            var im = ramp();
            im.interpolationMode = mode;
            Assert.Equal(125, im[2.0, 2.0, 2.5]);
            Assert.Equal(132, im[2.0, 2.0, 3.2]);
            Assert.Equal(140, im[2.0, 2.0, 4.0]);
        }

        [Fact]
        public void NearestNeighborSampling_TakesTheNearestVoxel()
        {
            var im = ramp();
            im.interpolationMode = InterpolationType.nearestNeighbor;
            // 2.6 rounds up to voxel 3 (130), and 2.4 rounds down to voxel 2 (120).
            Assert.Equal(130, im[2.0, 2.0, 2.6]);
            Assert.Equal(120, im[2.0, 2.0, 2.4]);
        }

        [Fact]
        public void CubicSampling_ReproducesAParabolaBetweenVoxels()
        {
            var im = new ImageRWslices16(6, 4, 4, 1, 1, 1);
            for (int z = 0; z < 4; z++)
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 6; x++)
                        im[z, y, x] = 100 + 4 * x * x;
            im.interpolationMode = InterpolationType.tricubic;
            Assert.Equal(125, im[1.0, 1.0, 2.5]);   // 100 + 4 * 6.25
            im.interpolationMode = InterpolationType.triquadratic;
            Assert.Equal(125, im[1.0, 1.0, 2.5]);
            im.interpolationMode = InterpolationType.trilinear;
            Assert.Equal(126, im[1.0, 1.0, 2.5]);   // chord: 100 + 4 * 6.5
        }
    }
}
