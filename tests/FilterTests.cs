/*
 * Checks the filters of ImageClasses.Filters on small synthetic volumes built by Volumes. It
 * covers Gaussian smoothing and derivative kernels, histogram median and dominant-mode filtering
 * of a coronal slice, island finding in a sagittal slice, island bookkeeping, and slice-wise and
 * 3D morphology. Most assertions compare voxels placed symmetrically around a spike or across a
 * border, so they hold without fixing exact filter weights. Voxels are indexed [z, y, x]
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using ImageClasses;
using ImageClasses.Filters;
using Xunit;

namespace ImageClasses.Tests
{
    public class FilterTests
    {


        [Fact]
        public void GaussFilter_SpreadsASpikeSymmetrically()
        {
            var gauss = new GaussFilter();
            var im = Volumes.spike16();
            gauss.smoothInPlaceXYZ(im, 1.0, BoundaryType.reflected);
            // With reflected borders the smoothing keeps the total; the window allows for rounding
            // to 16-bit voxels.
            Assert.InRange(Volumes.sum(im), 9900, 10100);
            // Indices are [z, y, x]: the six face neighbours of the spike at (4, 4, 4) get equal
            // shares, and the centre stays the highest.
            Assert.Equal(im[4, 4, 3], im[4, 4, 5]);
            Assert.Equal(im[4, 4, 3], im[4, 3, 4]);
            Assert.Equal(im[4, 4, 3], im[3, 4, 4]);
            Assert.True(im[4, 4, 4] > im[4, 4, 3]);

            var x = Volumes.spike16();
            // Smoothing only along x spreads into the x neighbours and leaves the y neighbour at
            // 0; the XY and YZ variants below likewise leave their untouched axis at 0.
            gauss.smoothInPlaceX(x, 1.0, BoundaryType.reflected);
            Assert.True(x[4, 4, 3] > 0);
            Assert.Equal(0, x[4, 3, 4]);
            var xy = Volumes.spike16();
            gauss.smoothInPlaceXY(xy, 1.0, BoundaryType.reflected);
            Assert.Equal(xy[4, 3, 4], xy[4, 4, 5]);
            Assert.Equal(0, xy[3, 4, 4]);
            var yz = Volumes.spike16();
            gauss.smoothInPlaceYZ(yz, 1.0, BoundaryType.reflected);
            Assert.Equal(yz[3, 4, 4], yz[4, 5, 4]);
            Assert.Equal(0, yz[4, 4, 3]);

            var f = new ImageRWfloatSlices(9, 9, 1, 1, 1, 1);
            f[0, 4, 4] = 1000;
            gauss.smoothInPlaceXY(f, new DoublePoint3D(1.0, 0.1, 0), BoundaryType.reflected);   // per-axis sigma
            // Sigma 1.0 along x spreads the spike, sigma 0.1 along y leaves the y neighbour
            // exactly 0, and the float total stays 1000.
            Assert.True(f[0, 4, 3] > 0);
            Assert.Equal(f[0, 4, 3], f[0, 4, 5]);
            Assert.Equal(0, f[0, 3, 4]);
            Assert.Equal(1000, f.sum(), 1);

            // the first derivative (sigma 2) of a ramp rising 3 per voxel, convolved as the filter convolves
            var ramp = new ImageRWfloatSlices(17, 1, 1, 1, 1, 1);
            for (int i = 0; i < 17; i++)
                ramp[0, 0, i] = 3 * i;
            // Order-1 kernel for sigma 2 on 1 mm voxels, nine taps long.
            float[] d1 = GaussFilter.KernelX(ramp, 2.0, gauss.GaussSupport, 1);
            Assert.Equal(9, d1.Length);
            // Convolves the ramp in place; the nine taps around x = 8 stay within 0..16, so no
            // border enters, and the result pins the kernel's scale at 2.51 for a slope of 3.
            gauss.convolveSliceX(0, ramp, ramp, d1);
            Assert.Equal(2.51, ramp[0, 0, 8], 2);
            var im16 = Volumes.spike16();   // the other kernels, on voxels of 1 mm, are the same
            // The Y and Z kernels, the instance form ramp.KernelZ, and the kernels for the 16-bit
            // volume must all match d1 element by element.
            foreach (float[] k in new[] { GaussFilter.KernelY(ramp, 2.0, gauss.GaussSupport, 1), GaussFilter.KernelZ(ramp, 2.0, gauss.GaussSupport, 1), ramp.KernelZ(ramp, 2.0, gauss.GaussSupport, 1),
                GaussFilter.KernelX(im16, 2.0, gauss.GaussSupport, 1), GaussFilter.KernelY(im16, 2.0, gauss.GaussSupport, 1), GaussFilter.KernelZ(im16, 2.0, gauss.GaussSupport, 1) })
                Assert.Equal(d1, k);
        }

        [Fact]
        public void GaussFilter_BoundaryModes()
        {
            var gauss = new GaussFilter();
            // A constant volume must stay constant under each of these three modes, for both
            // 16-bit and float slices.
            foreach (var mode in new[] { BoundaryType.reflected, BoundaryType.continued, BoundaryType.periodic })
            {
                var flat = Volumes.make16(6, 6, 6, (x, y, z) => 500);
                gauss.smoothInPlaceXYZ(flat, 1.5, mode);
                Volumes.assertValues(flat, 6, 6, 6, (x, y, z) => 500);
                var ff = new ImageRWfloatSlices(6, 6, 1, 1, 1, 1);
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 6; x++)
                        ff[0, y, x] = 500;
                gauss.smoothInPlaceXY(ff, 1.5, mode);
                Assert.Equal(500, ff[0, 0, 0], 2);
            }

            var zero = Volumes.make16(9, 9, 9, (x, y, z) => 500);
            // With zero borders the centre of the 9^3 volume is far enough from the edges to stay
            // 500 at sigma 1. Face centres lose some weight outside, and the corner, outside along
            // three axes, loses more than a face centre.
            gauss.smoothInPlaceXYZ(zero, 1.0, BoundaryType.zero);
            Assert.Equal(500, zero[4, 4, 4]);
            Assert.True(zero[0, 4, 4] < 500 && zero[4, 4, 0] < 500 && zero[4, 0, 4] < 500);
            Assert.True(zero[0, 0, 0] < zero[0, 4, 4]);

            // periodic: a spike at the border wraps round to the other side
            var wrap = Volumes.make16(9, 1, 1, (x, y, z) => x == 0 ? 1000 : 0);
            gauss.smoothInPlaceX(wrap, 1.0, BoundaryType.periodic);
            // x = 1 and x = 8 are each one step from x = 0 once the row wraps.
            Assert.Equal(wrap[0, 0, 1], wrap[0, 0, 8]);
        }

        /// <summary>
        /// x + 8 * z counts the slice's voxels row by row, so the first nLow of the 40 are 100:
        /// with 24, rows z = 0..2 are 100 and rows z = 3 and 4 are 150.
        /// </summary>
        static ImageRWslices16 twoLevels(int nLow)
        {
            // coronal slice y = 1 of an 8 x 3 x 5 volume: nLow voxels of 100, the rest 150
            return Volumes.make16(8, 3, 5, (x, y, z) => x + 8 * z < nLow ? 100 : 150);
        }

        [Fact]
        public void HistogramFilter_MedianAndDominantMode()
        {
            var filter = new HistogramFilter();
            // A uniform slice gives its one value back at any voxel.
            filter.filterMedianCoronal(Volumes.make16(8, 3, 5, (x, y, z) => 100), 1, 0, 300, 8, 0.5);
            Assert.Equal(100, filter.getResultVal(new IntPoint3D(3, 1, 2)));

            var im = twoLevels(24);   // 24 of 40 voxels are 100
            filter.filterMedianCoronal(im, 1, 0, 300, 8, 0.5);
            Assert.Equal(100, filter.getResultVal(new IntPoint3D(7, 1, 4)));
            // With 0.9 the pick moves into the upper 16 voxels of 150; at 0.5 it fell among the 24
            // of 100.
            filter.filterMedianCoronal(im, 1, 0, 300, 8, 0.9);
            Assert.Equal(150, filter.getResultVal(new IntPoint3D(0, 1, 0)));
            // The result slice is 8 x 5, with x across and the volume's z as its rows, indexed [0,
            // z, x].
            ImageRWslices16 result = filter.getResultSlice();
            Assert.Equal(8, result.NrOfVoxelsX);
            Assert.Equal(5, result.NrOfVoxelsY);
            Assert.Equal(150, result[0, 4, 7]);
            var original = filter.getOriginalSlice();
            Assert.Equal(150, original[0, 4, 7]);
            Assert.Equal(100, original[0, 0, 0]);
            Assert.Equal(150, result[0, 0, 0]);   // the result slice keeps the filtered values

            // With 16 voxels of 100 against 24 of 150 the dominant mode is 150; with the 24 : 16
            // split of im it is 100.
            filter.filterDominantModeCoronal(twoLevels(16), 1, 50, 300, 8, 1);
            Assert.Equal(150, filter.getResultVal(new IntPoint3D(0, 1, 0)));
            filter.filterDominantModeCoronal(im, 1, 50, 300, 8, 1);
            Assert.Equal(100, filter.getResultVal(new IntPoint3D(0, 1, 0)));
            // values below / above the range are clamped in the result slice
            filter.filterDominantModeCoronal(Volumes.make16(8, 3, 5, (x, y, z) => z == 0 ? 20 : 100), 1, 50, 80, 8, 1);
            var slice = filter.getResultSlice();
            // Range 50..80: the z = 0 row of 20 becomes 50 and the 100s become 80.
            Assert.Equal(50, slice[0, 0, 0]);
            Assert.Equal(80, slice[0, 3, 0]);
        }

        /// <summary>
        /// sagittal slice x = 1 of a 3 x 20 x 20 volume (voxels 5 mm wide in x): a 3 x 3 blob, a single
        /// bright voxel and a bright band along the top border, in air
        /// </summary>
        static ImageRWslices16 sagittalScene()
        {
            // Voxels are 5 mm in x and 1 mm in y and z; only the plane x = 1 holds bright voxels.
            return Volumes.make16(3, 20, 20, (x, y, z) =>
                x != 1 ? 0 :
                (y >= 5 && y <= 7 && z >= 5 && z <= 7) || (y == 14 && z == 14) || z == 19 ? 1200 : 0, 5, 1, 1);
        }

        [Fact]
        public void IslandFilter_FindsTheBlobInASagittalSlice()
        {
            var im = sagittalScene();
            List<Island> found = IslandFilter.findIslandsSagittal(im, 1, 1100, 5);
            Assert.Equal(2, found.Count);   // the blob and the single voxel; the band is outside
            Island blob = found.Single(i => i.voxelList.Count == 9);
            // cenMM is the centre in millimetres: the x = 1 voxel at 5 mm gives 5, and the 3 x 3
            // blob centred on y = z = 6 gives 6 and 6; the bounding box is in voxel indices.
            Assert.Equal(new DoublePoint3D(5, 6, 6), blob.cenMM);
            Assert.Equal(new IntPoint3D(1, 5, 5), blob.bbMin);
            Assert.Equal(new IntPoint3D(1, 7, 7), blob.bbMax);
            Assert.Equal(0, im[19, 3, 1]);        // the outside region is cleared
            Assert.Equal(1200, im[6, 6, 1]);

            var filter = new IslandFilter();
            // Uses a fresh scene, because findIslandsSagittal cleared the outside region of the
            // first one.
            List<Island> islands = filter.filterIslandsSagittal(sagittalScene(), 1, 1100, 200, 2, 5);
            Assert.Single(islands);               // the single voxel is too small
            Assert.Equal(9, islands[0].voxelList.Count);
            // The outside region is the band z = 19, one voxel for each of the 20 y positions.
            Assert.Equal(20, filter.outSideLung.voxelList.Count);

            // Islands are painted with label 7 into islandVolumeIm; the single voxel was filtered
            // out and stays 0.
            filter.paintIslandsIntoImage(islands, 7);
            Assert.Equal(7, filter.islandVolumeIm[6, 6, 1]);
            Assert.Equal(0, filter.islandVolumeIm[14, 14, 1]);

            // The Laplacian variant keeps only the 8 rim voxels of the blob, while the flat centre
            // (1, 6, 6) drops out.
            List<Island> rings = filter.filterIslandsLapSagittal(sagittalScene(), 1, 1000, 500, 200, 2, 5);
            Assert.Single(rings);
            Assert.Equal(8, rings[0].voxelList.Count);   // the blob's rim; its centre is flat
            Assert.DoesNotContain(new IntPoint3D(1, 6, 6), rings[0].voxelList);
        }

        [Fact]
        public void Island_KeepsSortedEdgesAndTriangles()
        {
            var island = new Island();
            foreach (int e in new[] { 5, 2, 5, 9, 2 })
                island.addEdge(e);
            foreach (int t in new[] { 3, 1, 3 })
                island.addTriangle(t);
            Assert.Equal(new List<int> { 2, 5, 9 }, island.edges);
            Assert.Equal(new List<int> { 1, 3 }, island.triangles);
        }

        [Fact]
        public void Morphology_DilateAndErodeSliceWise_KeepTheBorder()
        {
            // labels 1 and 2 with one voxel between them, and a label 3 on the slice border
            var im = Volumes.make8(7, 5, 1, (x, y, z) => y == 2 && x == 1 ? 1 : y == 2 && x == 3 ? 2 : x == 6 && y == 0 ? 3 : 0);
            // The count argument gives one pass more than its value: 0 means one pass and 1 means
            // two, as the later calls show.
            MorphologicalOperations.dilateSliceWise(im, 0);
            Assert.Equal(1, im[0, 1, 1]);
            Assert.Equal(0, im[0, 2, 2]);        // between 1 and 2: neither label takes it
            Assert.Equal(2, im[0, 2, 4]);
            Assert.Equal(2, im[0, 3, 3]);
            Assert.Equal(3, im[0, 0, 6]);        // the border voxel stays

            // A 5 x 5 block of label 4 at x, y = 1..5, and a label 3 in the corner (0, 6) on the
            // border.
            var block = Volumes.make8(7, 7, 1, (x, y, z) => x >= 1 && x <= 5 && y >= 1 && y <= 5 ? 4 : x == 0 && y == 6 ? 3 : 0);
            // One pass takes off the block's outer ring, so (1, 1) is cleared and (2, 2) stays;
            // the border label 3 is untouched.
            MorphologicalOperations.erodeSliceWise(block, 0);
            Assert.Equal(0, block[0, 1, 1]);
            Assert.Equal(4, block[0, 2, 2]);
            Assert.Equal(3, block[0, 6, 0]);
            MorphologicalOperations.erodeSliceWise(block, 1);   // two more passes
            // After three passes in all, even the block's centre (3, 3) is gone.
            Assert.Equal(0, block[0, 3, 2]);
            Assert.Equal(0, block[0, 3, 3]);
        }

        [Fact]
        public void Morphology_Erode3D_TakesTimesIntoAccount()
        {
            // A 7^3 cube of 1 in a 9^3 volume, filling indices 1..7 on every axis.
            var cube = Volumes.make8(9, 9, 9, (x, y, z) => x >= 1 && x <= 7 && y >= 1 && y <= 7 && z >= 1 && z <= 7 ? 1 : 0);
            MorphologicalOperations.erode(cube, 0);
            // One pass strips the face layer at z = 1, while z = 2 stays.
            Assert.Equal(0, cube[1, 4, 4]);
            Assert.Equal(1, cube[2, 4, 4]);
            MorphologicalOperations.erode(cube, 1);   // two more passes
            // Three passes in all reach z = 3 and leave the centre at z = 4.
            Assert.Equal(0, cube[3, 4, 4]);
            Assert.Equal(1, cube[4, 4, 4]);
        }
    }
}
