/*
 * Checks upsampling and isotropic resampling of 16-bit volumes built by Volumes.make16. Flat data
 * must stay flat, and linear ramps must be reproduced at the fractional source positions each
 * target voxel maps to. For upsampling, targets are preallocated with the finer voxel sizes and
 * filled by the method under test; the resampling tests read counts and sizes off the returned
 * volume.
 */
using System;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class UpsamplingTests
    {
        [Fact]
        public void Upsampling16_FlatStaysFlat_RampStaysRamp()
        {
            var flat = Volumes.make16(4, 4, 4, (x, y, z) => 100);
            var big = new ImageRWslices16(7, 7, 7, 0.5, 0.5, 0.5);
            flat.upsampling16_tricubic(big);
            Volumes.assertValues(big, 7, 7, 7, (x, y, z) => 100);
            var bigZ = new ImageRWslices16(4, 4, 7, 1, 1, 0.5);
            flat.upsampling16_tricubic_slicewiseOnly(bigZ);
            Volumes.assertValues(bigZ, 4, 4, 7, (x, y, z) => 100);

            var ramp = Volumes.make16(5, 5, 5, (x, y, z) => 100 + 10 * x + 20 * z);
            var bigRamp = new ImageRWslices16(9, 9, 9, 0.5, 0.5, 0.5);
            ramp.upsampling16_tricubic(bigRamp);
            // Indexing is [z, y, x]. At 0.5 spacing, z index 4 is z = 2 and x index 3 is x = 1.5,
            // so 100 + 15 + 40 = 155.
            Assert.Equal(155, bigRamp[4, 4, 3]);     // x = 1.5, z = 2
            Assert.Equal(190, bigRamp[5, 0, 8]);     // x = 4, z = 2.5
            var rampZ = new ImageRWslices16(5, 5, 9, 1, 1, 0.5);
            // Only z is refined here, so x and y indices map one to one, and slice 5 is z = 2.5.
            ramp.upsampling16_tricubic_slicewiseOnly(rampZ);
            Assert.Equal(180, rampZ[5, 2, 3]);       // x = 3, z = 2.5
        }

        [Fact]
        public void Upsampling8_FlatAndRamp()
        {
            var ramp = Volumes.make16(5, 5, 5, (x, y, z) => 10 * x + 5 * y);
            var big = new ImageRWslices8(9, 9, 9, 0.5, 0.5, 0.5);
            ramp.upsampling8(big, InterpolationType.tricubic);
            Assert.Equal(15, big[4, 0, 3]);
            Assert.Equal(52, big[3, 5, 8]);          // x = 4, y = 2.5: 52.5
            var big1 = new ImageRWslices8(9, 9, 9, 0.5, 0.5, 0.5);
            // upsampling8_1 must agree with upsampling8 at the same voxels.
            ramp.upsampling8_1(big1, InterpolationType.tricubic);
            Assert.Equal(big[3, 5, 8], big1[3, 5, 8]);
            Assert.Equal(big[4, 4, 3], big1[4, 4, 3]);

            var flat = new ImageRWslices8(7, 7, 7, 1, 1, 1);
            Volumes.make16(4, 4, 4, (x, y, z) => 60).upsampling8_1(flat, InterpolationType.tricubic);
            Assert.Equal(60, flat[3, 3, 3]);
            Assert.Equal(60, flat[6, 0, 5]);
        }

        [Fact]
        public void IsotropicResampling_InZ()
        {
            var im = Volumes.make16(3, 2, 5, (x, y, z) => 100 * z + 7, 1, 0.8, 2);
            // Slices of 2 mm become 1 mm, doubling 5 slices to 10, while y keeps 0.8. Slice 3 sits
            // at z = 1.5, giving 100 * 1.5 + 7 = 157.
            ImageRWslices16 iso = im.resamplingIso16_CatmullRomSpline();
            Assert.Equal(10, iso.NrOfVoxelsZ);
            Assert.Equal(new[] { 1, 0.8, 1 }, new[] { iso.VoxelSizeX, iso.VoxelSizeY, iso.VoxelSizeZ });
            Assert.Equal(157, iso[3, 1, 2]);   // z = 1.5
            Assert.Equal(257, iso[5, 0, 0]);   // z = 2.5
            Assert.Equal(207, iso[4, 0, 0]);

            var labels = Volumes.make8(3, 2, 5, (x, y, z) => z + 1, 1, 0.8, 2);
            ImageRWslices8 iso8 = labels.resamplingIso8_NearestNeighbor();
            Assert.Equal(10, iso8.NrOfVoxelsZ);
            Assert.Equal(1, iso8[0, 0, 0]);
            Assert.Equal(2, iso8[2, 1, 1]);
            // The last slice, 9, lies at z = 4.5 and gets the last source label, z + 1 = 5.
            Assert.Equal(5, iso8[9, 1, 2]);
        }
    }
}
