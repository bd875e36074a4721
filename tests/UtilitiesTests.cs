/*
 * Exercises the volume utilities on small synthetic volumes whose voxel values are simple formulas
 * of x, y and z, so most expected numbers can be worked out by hand. Volumes come from
 * Volumes.make16 or make8 (sizes, value function, optional voxel sizes) and are indexed as [z, y,
 * x]. assertSize checks the counts and sizes of derived volumes, and assertRotated locates a moved
 * origin. Methods that change a volume in place are applied in sequence, so later assertions
 * depend on the values left by earlier steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using ImageClasses;
using Interfaces;
using Xunit;

namespace ImageClasses.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Compares the voxel counts, then the voxel sizes, each as a whole triple, so a swap of
        /// axes shows up as a mismatch.
        /// </summary>
        static void assertSize(IImageVolume im, int nx, int ny, int nz, double vx, double vy, double vz)
        {
            Assert.Equal(new[] { nx, ny, nz }, new[] { im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ });
            Assert.Equal(new[] { vx, vy, vz }, new[] { im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ });
        }

        [Fact]
        public void Subsampling_Binomial()
        {
            var ramp = Volumes.make16(6, 4, 2, (x, y, z) => 10 * x, 1, 1, 3);
            var xy = ramp.subsampledBinomialXYimageType(0);
            assertSize(xy, 3, 2, 2, 2, 2, 3);
            // At x = 5 the result 47 fits the last voxel 50 standing in for the missing x = 6: (40
            // + 100 + 50) / 4 = 47.5.
            Volumes.assertValues(xy, 3, 2, 2, (x, y, z) => new[] { 10, 30, 47 }[x]);   // (1 2 1)/4 around x = 1, 3, 5
            Assert.Equal(2, ramp.subsampledBinomialIsoImageType(0).NrOfVoxelsZ);       // thick slices: x and y only
            Assert.Null(ramp.subsampledBinomialXYimageType(2));

            var odd = Volumes.make16(6, 4, 3, (x, y, z) => 10 * x + 100, 1, 1, 1);
            var xyz = odd.subsampledBinomialIsoImageType(0);
            assertSize(xyz, 3, 2, 2, 2, 2, 2);
            // 105 equals the mean of the x pair 100 and 110. Likewise 125 and 145 come from the
            // pairs at x = 2, 3 and x = 4, 5, and three slices become two.
            Volumes.assertValues(xyz, 3, 2, 2, (x, y, z) => new[] { 105, 125, 145 }[x]);   // the odd last slice too
            Assert.Null(odd.subsampledBinomialXYZimageType(3));

            var two = odd.subsample2XY();
            assertSize(two, 3, 2, 3, 2, 2, 1);
            Volumes.assertValues(two, 3, 2, 3, (x, y, z) => new[] { 105, 125, 145 }[x]);
            var zRamp = Volumes.make16(2, 2, 3, (x, y, z) => 100 * z);
            var z2 = zRamp.subsample2Z();
            assertSize(z2, 2, 2, 2, 1, 1, 2);
            // Three slices become two: the first holds the mean of 0 and 100, the second the lone
            // last slice, 200.
            Volumes.assertValues(z2, 2, 2, 2, (x, y, z) => z == 0 ? 50 : 200);
        }

        [Fact]
        public void Subsampling_NearestNeighbor8()
        {
            var labels = Volumes.make8(5, 4, 3, (x, y, z) => x + 5 * y + 20 * z, 1, 1, 2);
            var all = labels.subsampledNearestNeighbor8();
            // Each kept voxel is the source voxel at doubled indices, so output [1, 1, 2] is
            // source [2, 2, 4], and the z voxel size doubles from 2 to 4.
            assertSize(all, 3, 2, 2, 2, 2, 4);
            Assert.Equal(labels[2, 2, 4], all[1, 1, 2]);
            var xy = labels.subsampledNearestNeighbor8XY();
            assertSize(xy, 3, 2, 3, 2, 2, 2);
            Assert.Equal(labels[1, 2, 2], xy[1, 1, 1]);
            var z = labels.subsampledNearestNeighbor8Z();
            assertSize(z, 5, 4, 2, 1, 1, 4);
            Assert.Equal(labels[2, 3, 1], z[1, 3, 1]);
            // With a 2 mm target, x and y halve, but z already has 2 mm slices and keeps all
            // three. So output [1, 1, 2] is source [1, 2, 4].
            var iso = labels.subsampleIsoNearestNeighbor8(2);
            assertSize(iso, 3, 2, 3, 2, 2, 2);
            Assert.Equal(labels[1, 2, 4], iso[1, 1, 2]);
        }

        [Fact]
        public void Subsampling_IsotropicCubicSpline()
        {
            var im = Volumes.make16(6, 6, 3, (x, y, z) => 10 * x + 5 * y + 100, 0.5, 0.5, 2);
            im.Intercept = -1000;
            var iso = im.subsampleIsoSplineTriCubic(1.0);
            // Going from 0.5 mm in plane and 2 mm slices to 1 mm, x and y halve and z doubles to
            // six slices. Output x index i lies at source x 2i, so 10 * 2i gives 20x.
            assertSize(iso, 3, 3, 6, 1, 1, 1);
            Volumes.assertValues(iso, 3, 3, 6, (x, y, z) => 20 * x + 10 * y + 100);
            Assert.Equal(-1000, iso.Intercept);
            // The box runs from (2,2,0) up to (6,6,3): four source voxels in x and y, which become
            // two. Its origin adds 10 * 2 + 5 * 2 = 30 to the full-volume formula.
            var box = im.subsampleIsoSplineTriCubic(new IntPoint3D(2, 2, 0), new IntPoint3D(6, 6, 3), 1.0);
            assertSize(box, 2, 2, 6, 1, 1, 1);
            Volumes.assertValues(box, 2, 2, 6, (x, y, z) => 20 * x + 10 * y + 130);
        }

        /// <summary>
        /// Every voxel holds a different value, and only the origin holds 1, so assertRotated can
        /// find where the origin went.
        /// </summary>
        static ImageRWslices16 distinct()
        {
            return Volumes.make16(4, 3, 2, (x, y, z) => 1 + x + 10 * y + 100 * z);
        }

        /// <summary>
        /// finds where the value at the source origin went; expects source (x,y,z) at the output index it maps to
        /// </summary>
        static void assertRotated(IImageVolume rotated, Func<int, int, int, int[]> offset)
        {
            // The scan keeps the last voxel holding 1. Every source voxel is then compared with
            // the output at that position plus its offset, which the lambda gives as x, y, z.
            var im = (IImageVolume16bitSlices)rotated;
            int[] o = null;
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                        if (im[z, y, x] == 1)
                            o = new[] { x, y, z };
            Assert.NotNull(o);
            var src = distinct();
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        int[] d = offset(x, y, z);
                        Assert.Equal(src[z, y, x], im[o[2] + d[2], o[1] + d[1], o[0] + d[0]]);
                    }
        }

        [Fact]
        public void Rotation_ByAQuarterTurn()
        {
            foreach (bool cubic in new[] { false, true })
            {
                // A quarter turn in the axial plane sends a step in x to minus one step in y, and
                // a step in y to plus one step in x. Both the linear and the cubic path must give
                // exactly the source values.
                assertRotated(distinct().rotateCubicSplineAx(Math.PI / 2, cubic), (x, y, z) => new[] { y, -x, z });
                assertRotated(distinct().rotateCubicSplineCor(Math.PI / 2, cubic), (x, y, z) => new[] { z, y, -x });
                Transform3D t;
                assertRotated(distinct().rotateCubicSplineSag(Math.PI / 2, cubic, out t), (x, y, z) => new[] { x, z, -y });
            }
            Transform3D trans;
            // The sagittal rotation turns about x: the first row of its matrix stays the unit row,
            // and the y-z block holds the cosine and sine of the angle.
            distinct().rotateCubicSplineSag(0.3, false, out trans);
            Assert.Equal(1, trans.matrix[0, 0]);
            Assert.Equal(0, trans.matrix[0, 1]);
            Assert.Equal(Math.Cos(0.3), trans.matrix[1, 1]);
            Assert.Equal(Math.Sin(0.3), trans.matrix[1, 2]);
            Assert.Equal(-Math.Sin(0.3), trans.matrix[2, 1]);
            Assert.Equal(Math.Cos(0.3), trans.matrix[2, 2]);
        }

        [Fact]
        public void Arithmetic_ClampingAndCopies()
        {
            IImageVolume16bitSlices im = Volumes.make16(3, 2, 2, (x, y, z) => 100 * x + 10 * y + z);
            im.Intercept = -1000;
            // Voxel [1, 1, 2] is x = 2, y = 1, z = 1, so 211 + 5 = 216, then 206 after subtracting
            // 10.
            im.add(5);
            Assert.Equal(216, im[1, 1, 2]);
            im.subtract(10);
            Assert.Equal(206, im[1, 1, 2]);
            Assert.Equal(0, im[0, 0, 0]);            // not below 0
            // Subtracting a volume of 6 works voxel by voxel: 206 - 6 = 200.
            im.subtract(Volumes.make16(3, 2, 2, (x, y, z) => 6));
            Assert.Equal(200, im[1, 1, 2]);

            IImageVolume16bitSlices copy = im.Copy();
            // The copy must carry both the voxels and the intercept, and writing to it must leave
            // the source unchanged.
            Assert.True(copy.CheckIfEqual(im));
            Assert.Equal(-1000, copy.Intercept);
            copy[0, 0, 1] = 7;
            Assert.False(copy.CheckIfEqual(im));

            // The bound is in HU; with intercept -1000 it is raw 100. So 200 drops to 100, while
            // [0, 0, 1], at 100 + 5 - 10 - 6 = 89, stays.
            var clamped = im.copyClampUpper(-900);   // raw 100
            Assert.Equal(100, clamped[1, 1, 2]);
            Assert.Equal(89, clamped[0, 0, 1]);
            im.clampUpper(150);
            im.clampLower(90);
            Assert.Equal(150, im[1, 1, 2]);
            Assert.Equal(90, im[0, 0, 0]);
            // After thresh(100), the voxel at 150 holds 100 and the one at 90 holds 0.
            im.thresh(100);
            Assert.Equal(100, im[1, 1, 2]);
            Assert.Equal(0, im[0, 0, 0]);
            im.fill(300);
            // Filling with 300 and converting to 8 bits clamps to 255.
            Assert.Equal(255, im.clampTo8bit()[1, 1, 1]);
            im.Clear(4);
            Assert.Equal(4, im[1, 0, 2]);

            IImageVolume16bitSlices layers = Volumes.make16(2, 2, 3, (x, y, z) => z);
            // The slice order reverses: slice z receives what slice 2 - z held.
            layers.invertSlices();
            Volumes.assertValues(layers, 2, 2, 3, (x, y, z) => 2 - z);

            IImageVolume8bitSlices labels = Volumes.make8(3, 2, 2, (x, y, z) => z == 1 && x == 2 ? 9 : 0, 0.5, 0.5, 2);
            Assert.False(labels.sliceHasNonZeroEntry(0));
            Assert.True(labels.sliceHasNonZeroEntry(1));
            IImageVolume8bitSlices copy8 = labels.Copy();
            Assert.Equal(9, copy8[1, 0, 2]);
            // The single-slice copies are indexed with z = 0; the 8-bit and the 16-bit copy both
            // keep the 9 from slice 1.
            Assert.Equal(9, labels.copyOneSlice8(1)[0, 1, 2]);
            Assert.Equal(9, labels.copyOneSlice16(1)[0, 0, 2]);
            labels.Clear(3);
            Assert.Equal(3, labels[0, 0, 0]);
            // Clearing the original leaves the earlier copy untouched.
            Assert.Equal(9, copy8[1, 1, 2]);

            // Blank volumes made like this keep the counts and voxel sizes, and the 16-bit one
            // made from im also keeps the intercept -1000.
            assertSize(labels.newImageSlices16LikeThis(), 3, 2, 2, 0.5, 0.5, 2);
            assertSize(labels.newImageSlices8LikeThis(), 3, 2, 2, 0.5, 0.5, 2);
            Assert.Equal(-1000, im.newImageSlices16LikeThis().Intercept);
            ImageRWfloat f = labels.newFloatSlicesImageLikeThis();
            Assert.Equal(2, f.VoxelSizeZ);

            var aniso = Volumes.make16(4, 4, 4, (x, y, z) => 0, 0.5, 1, 2);
            // Steps of 2, 2 and 2 voxels at 0.5, 1 and 2 mm are 1, 2 and 4 mm, so the distance is
            // the square root of 21. distVec gives the signed millimetre difference, first point
            // minus second.
            Assert.Equal(Math.Sqrt(1 + 4 + 16), aniso.pointDist(new IntPoint3D(3, 2, 2), new IntPoint3D(1, 0, 0)), 9);
            Assert.Equal(new DoubleVector3D(1, 2, -4), aniso.distVec(new IntPoint3D(3, 2, 0), new IntPoint3D(1, 0, 2)));
        }

        [Fact]
        public void HUAndCoordinates()
        {
            var im = Volumes.make16(4, 3, 2, (x, y, z) => 0, 0.5, 0.25, 2);
            im.Intercept = -1024;
            // Raw and HU values differ by the intercept -1024: HU 0 is raw 1024, and -1000.4 HU is
            // raw 23.6, returned as 24.
            Assert.Equal(1024, im.toRawVal(0));
            Assert.Equal(24, im.toRawVal(-1000.4));
            Assert.Equal(-24, im.toHUVal(1000));
            // Voxel (2, 2, 1) times sizes 0.5, 0.25 and 2 mm gives (1, 0.5, 2). toVox divides back
            // to (2.2, 2.4, 1.2) and lands on (2, 2, 1).
            Assert.Equal(new DoublePoint3D(1, 0.5, 2), im.toMM(2, 2, 1));
            Assert.Equal(new DoublePoint3D(1, 0.5, 2), im.toMM(new IntPoint3D(2, 2, 1)));
            Assert.Equal(new DoublePoint3D(0.75, 0, 3), im.toMM(new DoublePoint3D(1.5, 0, 1.5)));
            Assert.Equal(new IntPoint3D(2, 2, 1), im.toVox(new DoublePoint3D(1.1, 0.6, 2.4)));
            // The extent is counts times sizes: 4 * 0.5, 3 * 0.25 and 2 * 2.
            Assert.Equal(new DoublePoint3D(2, 0.75, 4), im.extentMM());
            Assert.True(im.isInside(new IntPoint3D(3, 0, 1)));
            Assert.False(im.isInside(new IntPoint3D(4, 0, 1)));
            Assert.False(im.isInside(new IntPoint3D(0, -1, 0)));
            // isInside1 also rejects voxels on the outer layer, so only (1, 1, 1) of a 3 x 3 x 3
            // volume passes.
            Assert.True(Volumes.make16(3, 3, 3, (x, y, z) => 0).isInside1(new IntPoint3D(1, 1, 1)));
            Assert.False(Volumes.make16(3, 3, 3, (x, y, z) => 0).isInside1(new IntPoint3D(1, 1, 0)));
        }

        [Fact]
        public void PointDerivatives()
        {
            IImageVolume16bitSlices im = Volumes.make16(5, 5, 5, (x, y, z) => 100 + 10 * x + 20 * y + 30 * z);
            var p = new IntPoint3D(2, 2, 2);
            // The simple gradient is the central difference without halving: f(3) - f(1) in x is
            // 20. At x = 0 that component is 0.
            Assert.Equal(new DoubleVector3D(20, 40, 60), im.gradientSimple(p));
            Assert.Equal(new DoubleVector3D(0, 40, 60), im.gradientSimple(new IntPoint3D(0, 2, 2)));
            Assert.Equal(new DoubleVector3D(20, 40, 60), im.GetGradVectorSimple(2, 2, 2));
            // At the border point GetGradVectorSimple returns the zero vector as a whole.
            Assert.Equal(new DoubleVector3D(), im.GetGradVectorSimple(0, 2, 2));
            // One-sided differences of the ramp give the plain steps 10, 20 and 30, since the
            // clamp of 1000 lies above every value.
            Assert.Equal(new DoubleVector3D(10, 20, 30), im.GradVectorOneSided(2, 2, 2, 1000));
            // clamped at 250: centre 220; x neighbours 210/230, y 200/240, z 190/250
            Assert.Equal(new DoubleVector3D(20, 40, 60), im.GetGradVectorSimpleClamped(2, 2, 2, 250));
            // At 230 the larger neighbours clamp: x gives 230 - 210 = 20, y gives 230 - 200 = 30,
            // z gives 230 - 190 = 40.
            Assert.Equal(new DoubleVector3D(20, 30, 40), im.GetGradVectorSimpleClamped(2, 2, 2, 230));
            // A lower bound of 215 and an upper bound of 225 clamp every neighbour, leaving 225 -
            // 215 = 10 on each axis.
            Assert.Equal(new DoubleVector3D(10, 10, 10), im.gradientSimpleClamped(p, 215, 225));
            // the largest clamped gradient of p and its 6 neighbours: at (2,1,2) the clamp bites less
            Assert.Equal(new DoubleVector3D(20, 40, 60), im.GetMaxGradVectorSimpleClamped(2, 2, 2, 230));

            IImageVolume16bitSlices peak = Volumes.make16(3, 3, 3, (x, y, z) => x == 1 && y == 1 && z == 1 ? 700 : 100);
            // The Laplacian is the mean of the six neighbours minus the centre: 100 - 700 = -600.
            // Clamping the centre to 200 gives 100 - 200 = -100, and a border voxel yields 0.
            Assert.Equal(-600, peak.GetLaplaceSimple(new IntPoint3D(1, 1, 1)));
            Assert.Equal(-100, peak.GetLaplaceSimpleClamped(1, 1, 1, 200));
            Assert.Equal(0, peak.GetLaplaceSimple(0, 1, 1));
        }

        [Fact]
        public void BinomialSmoothing_KeepsAFlatVolumeFlat()
        {
            // Each smoother runs on a fresh flat volume, since each call changes the volume it is
            // given.
            var smoothers = new Action<IImageVolume16bitSlices>[] {
                im => im.smoothBinomialXYZ(2), im => im.smoothBinomialXY(1), im => im.smoothBinomialX(1),
                im => im.smoothBinomialY(1), im => im.smoothBinomialZ(1),
                im => im.smoothBinomial5ParallelXYZ(), im => im.smoothBinomial5ParallelX(),
                im => im.smoothBinomial5ParallelXY(), im => im.smoothBinomial5ParallelZ(),
                im => im.smoothBinomial3ParallelXYZ(), im => im.smoothBinomial3ParallelX(),
                im => im.smoothBinomial3ParallelXY(), im => im.smoothBinomial3ParallelZ(),
                im => im.smooth11XY(), im => im.smooth11Z() };
            foreach (var smooth in smoothers)
            {
                var flat = Volumes.make16(6, 6, 6, (x, y, z) => 100);
                smooth(flat);
                Volumes.assertValues(flat, 6, 6, 6, (x, y, z) => 100);
            }
            // a step spreads in x only
            var step = Volumes.make16(6, 3, 3, (x, y, z) => x < 3 ? 0 : 400);
            step.smoothBinomial3ParallelX();
            // [1, 1, 2] is x = 2, left of the step: (0 + 0 + 400) / 4 = 100. x = 3 gives (0 + 800
            // + 400) / 4 = 300.
            Assert.Equal(100, step[1, 1, 2]);
            Assert.Equal(300, step[1, 1, 3]);   // (1 2 1) / 4 of the unsmoothed neighbours
            Assert.Equal(400, step[1, 1, 4]);
            Assert.Equal(0, step[1, 1, 0]);
            // weights 1 1 4 6 4 6 4 1 1 over 28: a spike spreads alike to both sides
            var spike = Volumes.make16(11, 1, 1, (x, y, z) => x == 5 ? 2800 : 0);
            spike.smoothBinomial5ParallelX();
            // 2800 * 6 / 28 = 600 reaches each direct neighbour, and 2800 * 4 / 28 = 400 stays at
            // the spike.
            Assert.Equal(new[] { 600, 400, 600 }, new int[] { spike[0, 0, 4], spike[0, 0, 5], spike[0, 0, 6] });
        }



        [Fact]
        public void GaussianConvolution()
        {
            // The kernel must have five taps, sum to 1 within five places and be symmetric.
            float[] kernel = Volumes.spike16().KernelX(1.0, 2.0, 0);
            Assert.Equal(5, kernel.Length);
            Assert.Equal(1, kernel.Sum(), 5);
            Assert.Equal(kernel[0], kernel[4]);

            IImageVolume16bitSlices xyz = Volumes.spike16();
            xyz.SmoothGaussXYZ(1.0);
            // The total of 10000 is kept within 1 percent, and the three direct neighbours of the
            // spike come out equal.
            Assert.InRange(Volumes.sum(xyz), 9900, 10100);
            Assert.Equal(xyz[4, 4, 3], xyz[4, 3, 4]);
            Assert.Equal(xyz[4, 4, 3], xyz[3, 4, 4]);

            IImageVolume16bitSlices xy = Volumes.spike16();
            xy.SmoothGaussXY(1.0);
            Assert.Equal(xy[4, 4, 3], xy[4, 5, 4]);
            // XY smoothing spreads within the slice only, so the slice below stays 0 while the x
            // and y neighbours match.
            Assert.Equal(0, xy[3, 4, 4]);
            IImageVolume16bitSlices one = Volumes.spike16();
            // The last argument picks one slice. Smoothing slice 3 leaves the spike in slice 4
            // intact; smoothing slice 4 then matches the full XY result there.
            one.SmoothGaussXY(1.0, BoundaryType.zero, 3);   // another slice only
            Assert.Equal(10000, one[4, 4, 4]);
            one.SmoothGaussXY(1.0, BoundaryType.zero, 4);
            Assert.Equal(xy[4, 4, 3], one[4, 4, 3]);

            IImageVolume16bitSlices yz = Volumes.spike16();
            yz.SmoothGaussYZ(1.0);
            Assert.Equal(yz[3, 4, 4], yz[4, 5, 4]);
            // YZ smoothing leaves the x neighbour at 0.
            Assert.Equal(0, yz[4, 4, 3]);

            IImageVolume16bitSlices copy = Volumes.spike16();
            IImageVolume16bitSlices target = copy.newImageSlices16LikeThis();
            // Smoothing into a target must give the in-place XYZ result, while the source keeps
            // its spike.
            copy.SmoothGaussXYZintoCopy(target, 1.0, BoundaryType.zero);
            Assert.True(target.CheckIfEqual(xyz));
            Assert.Equal(10000, copy[4, 4, 4]);

            IImageVolume8bitSlices labels = Volumes.make8(9, 9, 9, (x, y, z) => x == 4 && y == 4 && z == 4 ? 250 : 0);
            labels.SmoothGaussXYZ(1.0);
            // In 8 bits the spike of 250 must drop and spread, equally along z and x.
            Assert.True(labels[4, 4, 4] < 250 && labels[4, 4, 3] > 0);
            Assert.Equal(labels[4, 4, 3], labels[3, 4, 4]);

            // with a mask only the mask voxels change
            IImageVolume16bitSlices masked = Volumes.spike16();
            var mask = Volumes.make8(9, 9, 9, (x, y, z) => x >= 4 ? 1 : 0);
            masked.SmoothGaussXYZ(mask, 1.0);
            // Mask voxels are those with x >= 4, so the x = 3 neighbour stays 0 while the x = 5
            // one gains.
            Assert.Equal(0, masked[4, 4, 3]);
            Assert.True(masked[4, 4, 5] > 0);
            Assert.True(masked[4, 4, 4] < 10000);
        }

        [Fact]
        public void MaximumIntensityProjections()
        {
            IImageVolume16bitSlices im = Volumes.make16(3, 4, 2, (x, y, z) => y == 2 ? 500 + x + 10 * z : 100 * y);
            // The coronal projection takes the maximum along y. The result is 3 wide in x, 2 high
            // for the source z, and 1 deep; [0, 1, 2] is z = 1, x = 2, so 500 + 2 + 10 = 512.
            var mip = im.MIPcoronal();
            Assert.Equal(3, mip.NrOfVoxelsX);
            Assert.Equal(2, mip.NrOfVoxelsY);
            Assert.Equal(1, mip.NrOfVoxelsZ);
            Assert.Equal(512, mip[0, 1, 2]);
            // With the range 3 to 4 the bright row y = 2 is left out, and row 3 gives 300.
            Assert.Equal(300, im.MIPcoronal(3, 4)[0, 1, 2]);

            var mask = Volumes.make16(3, 4, 2, (x, y, z) => y == 1 || y == 3 ? 1 : 0);
            // The mask admits rows 1 and 3 only, so row 3's 300 is the maximum instead of 512.
            Assert.Equal(300, im.MIPmaskedCoronal(mask)[0, 1, 0]);
            Assert.Equal(512, im.MIPmaskedCoronal(null)[0, 1, 2]);   // no mask: every voxel above 0
            Assert.Equal(512, im.MIPmaskedSagittal(Volumes.make16(3, 4, 2, (x, y, z) => x == 2 ? 1 : 0))[0, 1, 2]);
            // The sagittal projection takes the maximum along x and is as wide as the y count, 4.
            Assert.Equal(4, im.MIPmaskedSagittal(null).NrOfVoxelsX);
            var vessels = Volumes.make16(3, 4, 2, (x, y, z) => y == 2 ? 500 : 0);
            // Taking off the row of 500 leaves that row at most 12, so row 3's 300 is the maximum.
            Assert.Equal(300, im.MIPsubtractedCoronal(vessels)[0, 0, 1]);
        }

        [Fact]
        public void Lines()
        {
            IImageVolume16bitSlices im = Volumes.make16(6, 6, 6, (x, y, z) => 0);
            // The line from (4, 2, 0) to (0, 0, 0) sets (0, 0), (2, 1) and (4, 2) in x and y,
            // while (4, 0) is off the line.
            im.drawLine(new IntPoint3D(4, 2, 0), new IntPoint3D(0, 0, 0), 9);
            Assert.Equal(9, im[0, 0, 0]);
            Assert.Equal(9, im[0, 1, 2]);
            Assert.Equal(9, im[0, 2, 4]);
            Assert.Equal(0, im[0, 0, 4]);

            // The points run from (0, 0, 0) to (4, 2, 0), one per step in x, though the line was
            // given from the other end.
            List<DoublePoint3D> pts = im.drawLineCollectPoints(new IntPoint3D(4, 2, 0), new IntPoint3D(0, 0, 0));
            Assert.Equal(5, pts.Count);
            Assert.Equal(new DoublePoint3D(0, 0, 0), pts[0]);
            Assert.Equal(new DoublePoint3D(4, 2, 0), pts[4]);

            var aniso = Volumes.make16(6, 6, 6, (x, y, z) => 0, 0.5, 0.5, 1);
            // The points cover 2 mm in x, so the second one lies 0.5 mm from the first.
            List<DoublePoint3D> mm = aniso.drawLineCollectPointsMM(2, 0, 0, 0, 0, 0);
            Assert.Equal(5, mm.Count);                  // 2 mm in steps of 0.5 mm
            Assert.Equal(0.5, mm[1].x);
        }

        [Fact]
        public void CurvatureOfASphere()
        {
            // f = 10 r^2 around (3,3,3); at (6,3,3) the gradient points along x and the isophote is a sphere
            IImageVolume16bitSlices im = Volumes.make16(9, 7, 7, (x, y, z) => 10 * ((x - 3) * (x - 3) + (y - 3) * (y - 3) + (z - 3) * (z - 3)));
            var p = new IntPoint3D(6, 3, 3);
            // The first entry, 120, matches the central difference 160 - 40 of f along x at x = 6.
            // The other two are equal by the symmetry in y and z.
            double[] frob = im.isophoteCurvatureFrobenius(p, 10000, 1);
            Assert.Equal(new[] { 120.0, 40, 40 }, frob);
            // The slow reference path must give the very same three values.
            Assert.Equal(frob, im.isophoteCurvatureFrobenius_origSlow(p, 10000, 1));
            // A direction along the gradient gives 0 in the first entry and 4800 in both others.
            Assert.Equal(new[] { 0.0, 4800, 4800 }, im.isophoteCurvatureDirectional(p, 10000, new DoubleVector3D(1, 0, 0)));
            Assert.Equal(new double[3], im.isophoteCurvatureFrobenius(p, 10000, 500));   // gradient too weak
            Assert.Equal(new double[3], im.isophoteCurvatureFrobenius(new IntPoint3D(1, 3, 3), 10000, 1));   // too near the border
        }

        [Fact]
        public void HessianEigenvalues()
        {
            Func<int, int, int, int> paraboloid = (x, y, z) => 1000 + 10 * ((x - 3) * (x - 3) + (y - 3) * (y - 3) + (z - 3) * (z - 3));
            Func<int, int, int, int> cylinder = (x, y, z) => 1000 + 10 * ((x - 3) * (x - 3) + (y - 3) * (y - 3));
            Func<int, int, int, int> saddle = (x, y, z) => 1000 + 10 * (x - 3) * (y - 3);
            var c = new IntPoint3D(3, 3, 3);

            // The paraboloid is curved alike along every axis, giving three eigenvalues of 80. The
            // fourth entry is their length, the square root of 3 * 6400.
            double[] ev = Volumes.make16(7, 7, 7, paraboloid).HesseEigenvaluesClampCubic(c, 10000, 1);
            Assert.Equal(new[] { 80.0, 80, 80 }, ev.Take(3));
            Assert.Equal(Math.Sqrt(3 * 6400), ev[3], 9);
            // The cylinder has no curvature along z, so its third eigenvalue is 0.
            Assert.Equal(new[] { 80.0, 80, 0 }, Volumes.make16(7, 7, 7, cylinder).HesseEigenvaluesClampCubic(c, 10000, 1).Take(3));
            Assert.Equal(new double[5], Volumes.make16(7, 7, 7, saddle).HesseEigenvaluesClampCubic(c, 10000, 1));   // Laplacian 0
            // With a last argument of -1 the saddle yields +40 and -40 in either order, and 0
            // along z. With 1, the zero Laplacian leaves all five entries 0.
            double[] s = Volumes.make16(7, 7, 7, saddle).HesseEigenvaluesClampCubic(c, 10000, -1);
            Assert.Equal(40, Math.Abs(s[0]), 6);
            Assert.Equal(0, s[0] + s[1], 6);
            Assert.Equal(0, s[2], 6);
            // The simple variant gives the same magnitude 40 and 0 as its fifth entry.
            double[] simple = Volumes.make16(7, 7, 7, saddle).HesseEigenvaluesClampCubicSimple(c, 10000);
            Assert.Equal(40, Math.Abs(simple[0]), 6);
            Assert.Equal(0, simple[4]);
            Assert.Equal(new[] { 80.0, 80, 0 }, Volumes.make16(7, 7, 7, cylinder).HesseEigenvaluesClampCubicSimple(c, 10000).Take(3));

            double[] ordered = { 1, -5, 3 };
            // Sorted by absolute value, largest first: 5, 3, 1.
            ImageVolumeUtilities.orderEigenvalues(ordered);
            Assert.Equal(new double[] { -5, 3, 1 }, ordered);
            // The matrix has eigenvalue 5 along z, plus 3 and 1 from its 2 x 2 block, returned
            // largest first.
            double[] cubic = ImageVolumeUtilities.pfh_cl_eigenVec3D(new double[,] { { 2, 1, 0 }, { 1, 2, 0 }, { 0, 0, 5 } });
            Assert.Equal(5, cubic[0], 6);
            Assert.Equal(3, cubic[1], 6);
            Assert.Equal(1, cubic[2], 6);
            // The six arguments are the upper triangle of the same matrix, row by row, and the
            // roots are reached to four places.
            double[] nr = ImageVolumeUtilities.eigenValuesNewtonRaphson(2, 1, 0, 2, 0, 5);
            Assert.Equal(5, nr[0], 4);
            Assert.Equal(3, nr[1], 4);
            Assert.Equal(1, nr[2], 4);
            // A diagonal matrix gives its own diagonal back, also with a zero on it.
            Assert.Equal(new double[] { 80, 80, 80 }, ImageVolumeUtilities.eigenValuesNewtonRaphson(80, 0, 0, 80, 0, 80));   // the start is already the root
            Assert.Equal(new double[] { 80, 80, 0 }, ImageVolumeUtilities.eigenValuesNewtonRaphson(80, 0, 0, 80, 0, 0));

            // a bright plate across x: its normal is the x axis
            var plate = Volumes.make16(7, 7, 7, (x, y, z) => 2000 - 10 * (x - 3) * (x - 3));
            // The plate is curved only along x, so the normal is the x axis up to sign. A ridge
            // curved along both x and y gives the zero vector.
            DoubleVector3D normal = plate.getHesseNormal(c, 10000);
            Assert.Equal(1, Math.Abs(normal.x), 9);
            Assert.Equal(0, normal.y, 9);
            Assert.Equal(new DoubleVector3D(), Volumes.make16(7, 7, 7, (x, y, z) => 2000 - 10 * ((x - 3) * (x - 3) + (y - 3) * (y - 3))).getHesseNormal(c, 10000));
        }

        static ImageRWslices16 tube()
        {
            // a bright line along z at x = y = 4
            return Volumes.make16(9, 9, 9, (x, y, z) => x == 4 && y == 4 ? 2000 : 1000);
        }

        [Fact]
        public void Ridgeness_OfATube()
        {
            var im = tube();
            // Across the line along x: the mean of 1000 and 1000 minus 2000 gives -1000. Along z
            // nothing changes. Clamping at 1500 gives 1000 - 1500 = -500.
            Assert.Equal(-1000, im.LaplaceDirectional(4, 4, 4, new DoubleVector3D(2, 0, 0)));
            Assert.Equal(0, im.LaplaceDirectional(4, 4, 4, new DoubleVector3D(0, 0, 2)));
            Assert.Equal(-500, im.LaplaceDirectionalClamped(4, 4, 4, new DoubleVector3D(2, 0, 0), 1500));
            // A line along the tube axis gives -1000 and one across it gives 0; the median variant
            // agrees.
            Assert.Equal(-1000, im.LaplaceLine(4, 4, 4, new DoubleVector3D(0, 0, 1), 2, 5000));
            Assert.Equal(0, im.LaplaceLine(4, 4, 4, new DoubleVector3D(0, 1, 0), 2, 5000));
            Assert.Equal(-1000, im.LaplaceLineMedian(4, 4, 4, new DoubleVector3D(0, 0, 1), 2, 5000));
            // Over the sampled angles the largest response on the tube is 1000. At (1, 1), away
            // from the tube, the volume is flat and gives 0.
            Assert.Equal(1000, im.LaplaceLineMaxOfAngles(4, 4, 4, 2, 4, 5000));
            Assert.Equal(0, im.LaplaceLineMaxOfAngles(1, 1, 4, 2, 4, 5000));
            // The unhalved second difference 1000 + 1000 - 2 * 2000 = -2000 appears along both x
            // and y. In the sagittal plane z runs along the tube and gives 0, and clamping to
            // 1000..1500 gives 2000 - 3000 = -1000.
            Assert.Equal(new double[] { -2000, -2000 }, im.Hesse2DAxClampedHighLow(4, 4, 4, 0, 5000));
            Assert.Equal(new double[] { -2000, 0 }, im.Hesse2DSagClampedHighLow(4, 4, 4, 0, 5000));
            Assert.Equal(new double[] { -1000, 0 }, im.Hesse2DSagClampedHighLow(4, 4, 4, 1000, 1500));
        }

        [Fact]
        public void Morphology_Binary()
        {
            Func<int, int, int, int> block = (x, y, z) => x >= 2 && x <= 4 && y >= 2 && y <= 4 && z >= 2 && z <= 4 ? 1 : 0;
            // Erosion of the 3 x 3 x 3 block leaves only its centre. Dilation grows the block by
            // one voxel across its faces, but [1, 1, 1], touching it only at a corner, stays 0.
            ImageRWslices8 eroded = ImageVolumeUtilities.erodeImageXYZ(Volumes.make8(7, 7, 7, block));
            Assert.Equal(1, eroded[3, 3, 3]);
            Assert.Equal(0, eroded[3, 3, 2]);
            ImageRWslices8 dilated = ImageVolumeUtilities.dilateImageXYZ(Volumes.make8(7, 7, 7, block));
            Assert.Equal(1, dilated[3, 3, 1]);
            Assert.Equal(1, dilated[3, 3, 4]);
            Assert.Equal(0, dilated[1, 1, 1]);
            // Foreground in the x = 0 plane is kept and grows to x = 1.
            ImageRWslices8 border = ImageVolumeUtilities.dilateImageXYZ(Volumes.make8(5, 5, 5, (x, y, z) => x == 0 ? 1 : 0));
            Assert.Equal(1, border[2, 2, 0]);   // the foreground on the border stays
            Assert.Equal(1, border[2, 2, 1]);

            var xy = Volumes.make8(7, 7, 3, (x, y, z) => x >= 2 && x <= 4 && y >= 2 && y <= 4 ? 1 : 0);
            // In-plane erosion works per slice: [1, 3, 3] keeps 1, and the edge voxel at y = 2 is
            // cleared.
            ImageVolumeUtilities.erodeImageXY(xy);
            Assert.Equal(1, xy[1, 3, 3]);
            Assert.Equal(0, xy[1, 2, 3]);

            var labels = Volumes.make8(7, 7, 3, (x, y, z) => x == 3 && y == 3 ? 5 : 0);
            // In-plane dilation spreads label 5 to the four side neighbours, not to the diagonal
            // (4, 4).
            ImageVolumeUtilities.dilateImageXY(labels);
            Assert.Equal(5, labels[1, 3, 2]);
            Assert.Equal(5, labels[1, 4, 3]);
            Assert.Equal(0, labels[1, 4, 4]);
            Assert.Equal(0, labels[0, 3, 2]);    // the first and last slice stay
        }

        [Fact]
        public void CropWithInclusiveBounds()
        {
            var im = Volumes.make16(5, 4, 3, (x, y, z) => x + 10 * y + 100 * z, 0.5, 0.6, 2);
            // Bounds come in pairs per axis, both ends included: x 1 to 3, y 2 to 3 and z 1 to 2
            // give 3 x 2 x 2, and the voxel sizes carry over.
            ImageRWslices16 crop = ImageVolumeUtilities.cropImage(im, 1, 3, 2, 3, 1, 2);
            assertSize(crop, 3, 2, 2, 0.5, 0.6, 2);
            Volumes.assertValues(crop, 3, 2, 2, (x, y, z) => (x + 1) + 10 * (y + 2) + 100 * (z + 1));
        }

        [Fact]
        public void Noise_FromBlocksInTheHURange()
        {
            // a checkerboard of 950 / 1050 (standard deviation 50) and a flat block of 2000 outside the HU range
            var im = Volumes.make16(20, 10, 1, (x, y, z) => x < 10 ? ((x + y) % 2 == 0 ? 950 : 1050) : 2000);
            im.Slope = 1;
            im.Intercept = -1000;
            // The range -200 to 200 HU admits only the checkerboard, whose standard deviation is
            // 50. The range 900 to 1100 admits only the flat block, which gives 0.
            Assert.Equal(50, ImageVolumeUtilities.computeNoise(im, -200, 200));
            Assert.Equal(0, ImageVolumeUtilities.computeNoise(im, 900, 1100));   // only the flat block
        }
    }
}
