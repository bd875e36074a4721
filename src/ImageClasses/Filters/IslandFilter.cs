/*
 * Finds connected bright regions ("islands") in one sagittal slice (a fixed x) of a 16-bit volume
 * and sorts them by size, bounding box and whether they reach the slice border. Each finder grows
 * 8-connected regions in the y-z plane from unvisited seed voxels, using a heap as a work list. It
 * labels voxels in a slice buffer one voxel thick: 2 once a voxel is taken into a region, 1 once
 * its region is rejected as too large or touching the border. Regions that pass become Island
 * objects holding their voxels, bounding box and millimetre centroid, and one rejected region is
 * kept apart. The instance methods first raise air connected to the z = 0 row to the air
 * threshold, reuse scratch buffers between calls, and copy slice labels into islandVolumeIm once
 * it exists.
 */
#region using

using System;
using System.Collections.Generic;
using Geometry;
using Interfaces;

#endregion

namespace ImageClasses.Filters
{
    /// <summary>
    /// Calls on one instance share the scratch fields below and write image, outSideLung and
    /// islandVolumeIm, so calls on the same instance must not overlap.
    /// </summary>
    public class IslandFilter
    {
        private const int    labelIndexOffset = 5;
        /// <summary>
        /// Slice label for a voxel already taken into a region, and the value copied into
        /// islandVolumeIm for it.
        /// </summary>
        private const int    goodBlobLabel = 2;
        /// <summary>
        /// Slice label for every voxel of a rejected region. The growth tests accept labels up to
        /// 1, so only label 2 stops a voxel from being taken again.
        /// </summary>
        private const int    badBlobLabel = 1;
        public  List<Island> islandList;
        /// <summary>
        /// Set by the filter methods; paintIslandsIntoImage does nothing while it is null and sizes
        /// islandVolumeIm from it.
        /// </summary>
        public IImageVolume16bitSlices image;
        /// <summary>
        /// Whole-volume label image. The filter methods write a slice's labels into it only when it
        /// is non-null, so paintIslandsIntoImage (or the caller) must create it first.
        /// </summary>
        public IImageVolume16bitSlices islandVolumeIm;
        /// <summary>
        /// Rejected region kept by the last filter call. It is reset to null at the start of each
        /// call and stays null unless some rejected region reached the slice border.
        /// </summary>
        public Island outSideLung;

        // Sagittal data
        private ImageRWslices16 sliceIm;
        /// <summary>
        /// Working copy of the current sagittal slice in which air connected to the z = 0 row has
        /// been raised to HUthreshAir. Each call overwrites every voxel, so it is reallocated only
        /// when the size changes.
        /// </summary>
        private ImageRWslices16 sliceImAir;
        /// <summary>
        /// Scratch work list shared by the air fill and the region growing. Each use sets nn to 0
        /// first, and it is created once from the first call's Y×Z size.
        /// </summary>
        private Heap heap;
        /// <summary>
        /// Voxels of the region being grown, cleared for each seed. Kept islands get a copy, so
        /// clearing it later does not change them.
        /// </summary>
        private List<IntPoint3D> voxelList;

        /// <summary>
        /// Writes fillVal into islandVolumeIm at every voxel of the given islands, indexed [z, y,
        /// x] with x the sagittal column stored in the voxel. Nothing happens while image is null,
        /// so a filter method must run first. If islandVolumeIm is missing or sized differently
        /// from image, a new volume replaces it.
        /// </summary>
        public void paintIslandsIntoImage(List<Island> islandList, int fillVal)
        {
            if (image == null)
            {
                return;
            }
            if (islandVolumeIm == null || !islandVolumeIm.HasEqualDimensionsTo(image))
            {
                islandVolumeIm = ImageVolumeUtilities.newImageSlices16LikeThis(image);
            }
            foreach (var isl in islandList)
            {
                foreach (var v in isl.voxelList)
                {
                    islandVolumeIm[v.z, v.y, v.x] = fillVal;
                }
            }
        }

        /// <summary>
        /// Static variant that reads image directly. It grows regions of voxels at or above
        /// threshVessel in column xSag, rejects regions larger than the area of a circle of
        /// diameter maxBBmm and regions touching the slice border, and keeps the rest whose
        /// bounding box fits within maxBBmm on both axes. There is no air fill and no lower size
        /// limit, and the kept rejected region is zeroed in image itself.
        /// </summary>
        public static List<Island> findIslandsSagittal(IImageVolume16bitSlices image, int xSag, int threshVessel, double maxBBmm)
        {
            List<Island> islandList = new List<Island>();
            // Local counter that hides the class constant. Each seed gets the next value as its
            // heap generation, starting at 5.
            int labelIndexOffset = 4;
            // Used here as the upper size limit: the area of a circle of diameter maxBBmm, counted
            // in y-z voxels. Example: maxBBmm 10 with 0.5 × 0.5 mm voxels gives π·25/0.25 ≈
            // 314.16, rounded to 314, so regions of 315 or more voxels are rejected.
            int blobMinSize = (int)Math.Round(Math.PI * (maxBBmm * maxBBmm / 4.0) / ((image.VoxelSizeY * image.VoxelSizeZ)));

            Island goodOutsideIsland = null;
            // Label buffer for this slice, one voxel thick in x; the code treats 0 as unvisited.
            ImageRWslices16 infoIm = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            Heap heap = new Heap( image.NrOfVoxelsY * image.NrOfVoxelsZ);
            List<IntPoint3D> vl = new List<IntPoint3D>();


            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    // A voxel seeds a new region only if it is bright enough and still unlabelled,
                    // so no voxel of an earlier region, good or bad, can start another.
                    if (image[z,y,xSag] >= threshVessel && infoIm[z, y, 0] == 0)
                    {
                        labelIndexOffset++;
                        heap.nn = 0;
                        vl.Clear();

                        IntPoint3D vv = new IntPoint3D(xSag, y, z);
                        HeapVoxel hv = Heap.HeapVoxelFrom(vv);
                        // Every entry gets dist 0, so the heap gives no preference among entries;
                        // the finished region depends only on connectivity, not on pop order.
                        hv.dist = 0;
                        hv.generation = labelIndexOffset;		// Generation is kind of label
                        heap.insert(hv);
                        infoIm[z, y, 0] = goodBlobLabel;	// mark as processed
                        vl.Add( vv);
                        // Set when growth adds a voxel on the first or last row or column of the
                        // slice.
                        bool outside = false;

                        IntPoint3D bbMin = new IntPoint3D(xSag, y, z);
                        IntPoint3D bbMax = bbMin;
                        Island island = null;
                        // Flood fill: pop a voxel, then test its 3×3 window in y and z at the
                        // fixed x, clipped at the slice edges. Each accepted neighbour is labelled
                        // 2 before it is pushed, so it cannot be pushed twice and the loop ends.
                        while (heap.nn > 0)
                        {
                            HeapVoxel h = heap.getSmallest();
                            var v = new IntPoint3D(h.x, h.y, h.z);
                            int xx = xSag;
                            for (int zz = Math.Max(0, v.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, v.z + 1); zz++)
                            {
                                for (int yy = Math.Max(0, v.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, v.y + 1); yy++)
                                {
                                    // Labels 0 and 1 pass and label 2 blocks. The popped voxel is
                                    // inside the window, but it already carries 2.
                                    if ((image[zz,yy,xx] >= threshVessel) && (infoIm[zz,yy,0] <= 1))  // generation 1 are bad
                                    {
                                        var vvv = new IntPoint3D(xx, yy, zz);
                                        if (zz <= 0 || zz >= image.NrOfVoxelsZ-1 || yy <= 0 || yy >= image.NrOfVoxelsY-1)
                                        {
                                            outside = true;
                                        }
                                        var nv = Heap.HeapVoxelFrom(vvv);
                                        nv.dist = 0;
                                        nv.generation = h.generation;
                                        heap.insert(nv);
                                        infoIm[vvv.z, vvv.y, 0] = goodBlobLabel;	// mark as processed
                                        vl.Add( vvv);

                                        // The bounding box is tracked only in y and z; x stays at
                                        // xSag.
                                        bbMin.y = Math.Min(bbMin.y, yy);
                                        bbMin.z = Math.Min(bbMin.z, zz);
                                        bbMax.y = Math.Max(bbMax.y, yy);
                                        bbMax.z = Math.Max(bbMax.z, zz);
                                    }
                                }
                            }
                        }

                        // Rejection means too many voxels or reaching the border. Rejected voxels
                        // are relabelled 1, and later seeds skip them because seeds need label 0.
                        if (vl.Count > blobMinSize || outside)
                        {
                            foreach (var v in vl)
                            {
                                infoIm[v.z, v.y, 0] = badBlobLabel;	// mark as bad
                            }
                            // Replacement rule: the first border-touching rejection is taken.
                            // After that, any rejected region with more voxels replaces it,
                            // whether or not it touched the border.
                            if ((outside && goodOutsideIsland == null) || (goodOutsideIsland != null && vl.Count > goodOutsideIsland.voxelList.Count))
                            {
                                goodOutsideIsland = new Island();
                                goodOutsideIsland.voxelList = new List<IntPoint3D>(vl);
                            }                            
                        }
                        else
                        {
                            var cenMMDouble = new DoublePoint3D();
                            // Extent is (max − min) × voxel size, so a region spanning 21 rows of
                            // 0.5 mm measures 10 mm and passes a 10 mm limit. Regions that fail
                            // keep label 2 but are not returned.
                            if ((bbMax.y - bbMin.y) * image.VoxelSizeY <= maxBBmm && (bbMax.z - bbMin.z) * image.VoxelSizeZ <= maxBBmm)
                            {
                                island = new Island();
                                islandList.Add(island);

                                island.voxelList = new List<IntPoint3D>(vl);
                                // Centroid is the sum of voxel indices divided by the count, then
                                // each axis is scaled by its voxel size to millimetres; x gives
                                // xSag × VoxelSizeX.
                                foreach (var pt in vl )
                                {
                                    cenMMDouble += pt;
                                }
                                cenMMDouble /= vl.Count;
                                cenMMDouble.x *= image.VoxelSizeX;
                                cenMMDouble.y *= image.VoxelSizeY;
                                cenMMDouble.z *= image.VoxelSizeZ;
                                island.cenMM = cenMMDouble;
                                island.bbMin = bbMin;
                                island.bbMax = bbMax;
                            }
                        }
                    }
                }
            }
            // remove the biggest island, the non-lung connected ones or left and right half

            if (goodOutsideIsland != null)
            {
                // Changes the caller's image: the kept rejected region is set to 0, so later
                // thresholding of image no longer finds it.
                foreach (var v in goodOutsideIsland.voxelList)
                {
                    image[v.z, v.y, v.x] = 0;	// mark as bad, not lung, easy to remove later
                }
            }
            return islandList;
        }

        /// <summary>
        /// Instance variant with a lower size limit and an air pre-pass. It works on a copy of
        /// column xSlice, so image keeps its values. The rejected region is kept in outSideLung
        /// instead of being erased, and labels are copied into islandVolumeIm when that volume
        /// exists.
        /// </summary>
        public List<Island> filterIslandsSagittal(IImageVolume16bitSlices image, int xSlice, int HUthreshVessel, int HUthreshAir, double minAreaDiamMM, double maxBBmm)
        {
            this.image = image; // to be used above if needed (labelIm)

            outSideLung = null;
            // Lower limit: a region must have more voxels than a circle of diameter minAreaDiamMM.
            // Example: 2 mm with 0.5 × 0.5 mm voxels gives π/0.25 ≈ 12.57, rounded to 13.
            int blobMinSize = (int)Math.Round(Math.PI * (minAreaDiamMM * minAreaDiamMM / 4.0) / ((image.VoxelSizeY * image.VoxelSizeZ)));
            // Upper limit from maxBBmm, used the way findIslandsSagittal uses its blobMinSize.
            int outsideSize = (int)Math.Round(Math.PI * (maxBBmm * maxBBmm / 4.0) / ((image.VoxelSizeY * image.VoxelSizeZ)));
            // The buffers are reused across calls while the slice size matches and are reallocated
            // when it changes.
            if (sliceIm == null ||
                sliceIm.NrOfVoxelsX != 1 ||
                sliceIm.NrOfVoxelsY != image.NrOfVoxelsY ||
                sliceIm.NrOfVoxelsZ != image.NrOfVoxelsZ)
            {
                sliceIm = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            }
            else
            {
                sliceIm.Clear();
            }
            if (sliceImAir == null ||
                sliceImAir.NrOfVoxelsX != 1 ||
                sliceImAir.NrOfVoxelsY != image.NrOfVoxelsY ||
                sliceImAir.NrOfVoxelsZ != image.NrOfVoxelsZ)
            {
                sliceImAir = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            }

            if (heap == null)
            {
                heap = new Heap(image.NrOfVoxelsY * image.NrOfVoxelsZ);
            }
            if (voxelList == null)
            {
                voxelList = new List<IntPoint3D>();
            }
            List<Island> islandList = new List<Island>();
            int labelIndexOffset = 4;
            sliceIm.Clear();
            // Holds the sagittal x index; new voxels are built as (sliceZ, y, z).
            int sliceZ = xSlice;

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    // Copies the sagittal column into the working slice, so the air fill can
                    // change values without touching image.
                    sliceImAir[z,y, 0] = image[z,y, sliceZ];
                }
            }
            // fill region near [0,0,0] with air

            int z1 = 0;
            // Each voxel of the z = 0 row that is below HUthreshAir seeds an air fill, unless an
            // earlier fill in this loop has already raised it. Raised voxels count as foreground
            // in the vessel test below only when HUthreshAir is at least HUthreshVessel.
            for (int y = 0; y < image.NrOfVoxelsY; y++)
            {
                if (sliceImAir[z1,y, 0] < HUthreshAir)
                {
                        fillAirSagittal(image, sliceImAir, HUthreshAir, heap, sliceZ, y, z1);
                }
            }

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    if ((sliceImAir[z, y, 0] >= HUthreshVessel) && (sliceIm[z, y, 0] == 0))
                    {
                        labelIndexOffset++;
                        heap.nn = 0;
                        voxelList.Clear();

                        IntPoint3D vv = new IntPoint3D(sliceZ, y, z);
                        HeapVoxel hv = Heap.HeapVoxelFrom(vv);
                        hv.dist = 0;
                        hv.generation = labelIndexOffset;		// Generation is kind of label
                        heap.insert(hv);
                        sliceIm[z, y, 0] = goodBlobLabel;	// mark as processed
                        voxelList.Add(vv);
                        bool foundOutside = false;

                        IntPoint3D bbMin = new IntPoint3D(sliceZ, y, z);
                        IntPoint3D bbMax = bbMin;
                        Island island = null;
                        while (heap.nn > 0)
                        {
                            HeapVoxel h = heap.getSmallest();
                            var v = new IntPoint3D(h.x, h.y, h.z);
                            int xx = sliceZ;
                            for (int zz = Math.Max(0, v.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, v.z + 1); zz++)
                            {
                                for (int yy = Math.Max(0, v.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, v.y + 1); yy++)
                                {
                                    if (sliceImAir[zz, yy, 0] >= HUthreshVessel && (sliceIm[zz, yy, 0] <= 1))  // generation 1 are bad
                                    {
                                        var vvv = new IntPoint3D(xx, yy, zz);
                                        if (zz <= 0 || zz >= image.NrOfVoxelsZ-1 || 
                                            yy <= 0 || yy >= image.NrOfVoxelsY - 1)
                                        {
                                            foundOutside = true;
                                        }
                                        var nv = Heap.HeapVoxelFrom(vvv);
                                        nv.dist = 0;
                                        nv.generation = h.generation;
                                        heap.insert(nv);
                                        sliceIm[vvv.z, vvv.y, 0] = goodBlobLabel;	// mark as processed
                                        voxelList.Add(vvv);

                                        bbMin.y = Math.Min(bbMin.y, yy);
                                        bbMin.z = Math.Min(bbMin.z, zz);
                                        bbMax.y = Math.Max(bbMax.y, yy);
                                        bbMax.z = Math.Max(bbMax.z, zz);
                                    }
                                }
                            }
                        }

                        // Same rejection as in findIslandsSagittal, but with outsideSize as the
                        // upper limit; the rejected region is kept in outSideLung under the same
                        // replacement rule.
                        if (voxelList.Count > outsideSize || foundOutside)
                        {
                            foreach (var v in voxelList)
                            {
                                sliceIm[v.z, v.y, 0] = badBlobLabel;	// mark as bad
                            }
                            if ((foundOutside && outSideLung == null) || (outSideLung != null && voxelList.Count > outSideLung.voxelList.Count))
                            {
                                outSideLung = new Island();
                                outSideLung.voxelList = new List<IntPoint3D>(voxelList);
                            }
                        }
                        else
                        {
                            // Kept only if it has more than blobMinSize voxels and its box fits
                            // maxBBmm on both axes. Regions that fail this test keep label 2 in
                            // sliceIm.
                            if (voxelList.Count > blobMinSize && ( bbMax.y - bbMin.y ) * image.VoxelSizeY <= maxBBmm && ( bbMax.z - bbMin.z ) * image.VoxelSizeZ <= maxBBmm)
                            {
                                island = new Island();
                                islandList.Add( island);

                                island.voxelList = new List<IntPoint3D>(voxelList);
                                island.cenMM = new DoublePoint3D();
                                foreach (var v in voxelList)
                                {
                                    island.cenMM += v;
                                }
                                island.cenMM /= voxelList.Count;
                                island.cenMM.x *= image.VoxelSizeX;
                                island.cenMM.y *= image.VoxelSizeY;
                                island.cenMM.z *= image.VoxelSizeZ;

                                island.bbMin = bbMin;
                                island.bbMax = bbMax;
                            }
                        }
                    }
                }
            }

            // islandVolumeIm gets 2 for every voxel still labelled good, including regions dropped
            // by the size or box test, and 1 for rejected voxels. Other voxels keep their earlier
            // values.
            if (islandVolumeIm != null)
            {
                for (int z = 0; z < image.NrOfVoxelsZ; z++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        if (sliceIm[z,y, 0] == goodBlobLabel)
                        {
                            islandVolumeIm[z,y, sliceZ] = goodBlobLabel;
                        }
                        else if (sliceIm[z,y, 0] == badBlobLabel)
                        {
                            islandVolumeIm[z,y, sliceZ] = badBlobLabel;
                        }
                    }
                }
            }
            Console.WriteLine("filterIslandsSagittal xSlice {0} islandList {1}", xSlice, islandList.Count);
            return islandList;
        }

        /// <summary>
        /// Laplace simple
        /// </summary>
        /// <param name="x">horizontal 0..512</param>
        /// <param name="y">vertical</param>
        /// <param name="z">0 is bottom, 100 at least 8 cm height / 2 mm slice thickness</param>
        /// <param name="clampVal">increase for non-solid structures</param>
        private static int getLaplaceSimpleClamped(IImageVolume16bitSlices sliceIm, int x, int y, int z, int clampVal)
        {
            int fd = 0;
            // Voxels on the y or z border have no full neighbourhood and return 0, so they pass a
            // Laplacian test only when the threshold is negative.
            if (y < 1 || y >= sliceIm.NrOfVoxelsY - 1 || z < 1 || z >= sliceIm.NrOfVoxelsZ - 1)
            {
                return fd;
            }
            // Five-point Laplacian in the y-z plane, with every sample first capped at clampVal.
            // Example: a centre of 300 with four neighbours at 0 and clampVal 200 gives 4·200 =
            // 800. When all five samples are at or above clampVal the result is 0, so uniformly
            // bright areas come out flat.
            fd = 4 * Math.Min( clampVal, sliceIm[z,y,x]) - Math.Min( clampVal, sliceIm[z,y - 1,x]) - Math.Min( clampVal, sliceIm[z,y + 1,x]) - Math.Min( clampVal, sliceIm[z - 1,y,x]) - Math.Min( clampVal, sliceIm[z + 1,y,x]);
            return fd;
        }

        /// <summary>
        /// Same flow as filterIslandsSagittal, except that a voxel is foreground when its clamped
        /// Laplacian in the air-filled slice exceeds lapThresh, so bright spots and ridges are
        /// found instead of voxels above a level. Border voxels get a Laplacian of 0, so
        /// foundOutside can become true only when lapThresh is negative; otherwise rejection comes
        /// from size alone.
        /// </summary>
        public List<Island> filterIslandsLapSagittal(IImageVolume16bitSlices image, int xSlice, int clampVal, int lapThresh, int HUthreshAir, double minAreaDiamMM, double maxBBmm)
        {
            Island island;
            this.image = image; // to be used above if needed (labelIm)

            outSideLung = null;
            int blobMinSize = (int)Math.Round(Math.PI * (minAreaDiamMM * minAreaDiamMM / 4.0) / ((image.VoxelSizeY * image.VoxelSizeZ)));
            int outsideSize = (int)Math.Round(Math.PI * (maxBBmm * maxBBmm / 4.0) / ((image.VoxelSizeY * image.VoxelSizeZ)));
            if (sliceIm == null ||
                sliceIm.NrOfVoxelsX != 1 ||
                sliceIm.NrOfVoxelsY != image.NrOfVoxelsY ||
                sliceIm.NrOfVoxelsZ != image.NrOfVoxelsZ)
            {
                sliceIm = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            }
            else
            {
                sliceIm.Clear();
            }
            if (sliceImAir == null ||
                sliceImAir.NrOfVoxelsX != 1 ||
                sliceImAir.NrOfVoxelsY != image.NrOfVoxelsY ||
                sliceImAir.NrOfVoxelsZ != image.NrOfVoxelsZ)
            {
                sliceImAir = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            }

            if (heap == null)
            {
                heap = new Heap(image.NrOfVoxelsY * image.NrOfVoxelsZ);
            }
            if (voxelList == null)
            {
                voxelList = new List<IntPoint3D>();
            }
            List<Island> islandList = new List<Island>();
            int labelIndexOffset = 4;
            sliceIm.Clear();
            int sliceZ = xSlice;

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    sliceImAir[z, y, 0] = image[z, y, sliceZ];
                }
            }
            // fill region near [0,0,0] with air

            int z1 = 0;
            for (int y = 0; y < image.NrOfVoxelsY; y++)
            {
                if (sliceImAir[z1, y, 0] < HUthreshAir)
                {
                    // Air raised to HUthreshAir forms a flat area whose inner Laplacian is 0, so
                    // with lapThresh ≥ 0 it gives no seeds inside; its edges can still give
                    // nonzero values.
                    fillAirSagittal(image, sliceImAir, HUthreshAir, heap, sliceZ, y, z1);
                }
            }

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    // x is 0 because sliceImAir holds the slice in its only x column.
                    if ( getLaplaceSimpleClamped( sliceImAir, 0, y, z, clampVal) > lapThresh
                         && sliceIm[z, y, 0] == 0
                       )
                    {
                        labelIndexOffset++;
                        heap.nn = 0;
                        voxelList.Clear();

                        IntPoint3D vv = new IntPoint3D(sliceZ, y, z);
                        HeapVoxel hv = Heap.HeapVoxelFrom(vv);
                        hv.dist = 0;
                        hv.generation = labelIndexOffset;		// Generation is kind of label
                        heap.insert(hv);
                        sliceIm[z, y, 0] = goodBlobLabel;	// mark as processed
                        voxelList.Add(vv);
                        bool foundOutside = false;


                        IntPoint3D bbMin = new IntPoint3D(sliceZ, y, z);
                        IntPoint3D bbMax = bbMin;
                        island = null;
                        while (heap.nn > 0)
                        {
                            HeapVoxel h = heap.getSmallest();
                            var v = new IntPoint3D(h.x, h.y, h.z);
                            int xx = sliceZ;
                            for (int zz = Math.Max(0, v.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, v.z + 1); zz++)
                            {
                                for (int yy = Math.Max(0, v.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, v.y + 1); yy++)
                                {
                                    if (getLaplaceSimpleClamped( sliceImAir, 0, yy, zz, clampVal) > lapThresh
                                        && ( sliceIm[zz, yy, 0] <= 1))  // generation 1 are bad
                                    {
                                        var vvv = new IntPoint3D(xx, yy, zz);
                                        if (zz <= 0 || zz >= image.NrOfVoxelsZ-1 || 
                                            yy <= 0 || yy >= image.NrOfVoxelsY - 1)
                                        {
                                            foundOutside = true;
                                        }
                                        var nv = Heap.HeapVoxelFrom(vvv);
                                        nv.dist = 0;
                                        nv.generation = h.generation;
                                        heap.insert(nv);
                                        sliceIm[vvv.z, vvv.y, 0] = goodBlobLabel;	// mark as processed
                                        voxelList.Add(vvv);

                                        bbMin.y = Math.Min(bbMin.y, yy);
                                        bbMin.z = Math.Min(bbMin.z, zz);
                                        bbMax.y = Math.Max(bbMax.y, yy);
                                        bbMax.z = Math.Max(bbMax.z, zz);
                                    }
                                }
                            }
                        }

                        // Same size-or-border rejection and outSideLung rule as in
                        // filterIslandsSagittal.
                        if (voxelList.Count > outsideSize || foundOutside)
                        {
                            foreach (var v in voxelList)
                            {
                                sliceIm[v.z, v.y, 0] = badBlobLabel;	// mark as bad
                            }
                            if ((foundOutside && outSideLung == null) || (outSideLung != null && voxelList.Count > outSideLung.voxelList.Count))
                            {
                                outSideLung = new Island();
                                outSideLung.voxelList = new List<IntPoint3D>(voxelList);
                            }
                        }
                        else
                        {
                            if (voxelList.Count > blobMinSize && ( bbMax.y - bbMin.y ) * image.VoxelSizeY <= maxBBmm && ( bbMax.z - bbMin.z ) * image.VoxelSizeZ <= maxBBmm
                            )
                            {
                                island = new Island();
                                islandList.Add( island);

                                island.voxelList = new List<IntPoint3D>(voxelList);
                                island.cenMM = new DoublePoint3D();
                                foreach (var v in voxelList)
                                {
                                    island.cenMM += v;
                                }
                                island.cenMM /= voxelList.Count;
                                island.cenMM.x *= image.VoxelSizeX;
                                island.cenMM.y *= image.VoxelSizeY;
                                island.cenMM.z *= image.VoxelSizeZ;
                                island.bbMin = bbMin;
                                island.bbMax = bbMax;
                            }
                        }
                    }
                }
            }

            // Same label copy as in filterIslandsSagittal: 2 for every voxel still good, including
            // dropped regions, and 1 for rejected ones.
            if (islandVolumeIm != null)
            {
                for (int z = 0; z < image.NrOfVoxelsZ; z++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        if (sliceIm[z,y, 0] == goodBlobLabel)
                        {
                            islandVolumeIm[z,y, sliceZ] = goodBlobLabel;
                        }
                        else if (sliceIm[z,y, 0] == badBlobLabel)
                        {
                            islandVolumeIm[z,y, sliceZ] = badBlobLabel;
                        }
                    }
                }
            }
            Console.WriteLine("filterIslandsSagittal xSlice {0} islandList {1}", xSlice, islandList.Count);
            return islandList;
        }


        /// <summary>
        /// Flood-fills, in the working slice, the 8-connected voxels below HUthreshAir that connect
        /// to (y, z). Each one is set to HUthreshAir, and the number filled is returned. A filled
        /// voxel equals HUthreshAir and fails the &lt; test, so each voxel is pushed at most once
        /// and the loop ends. image supplies only the bounds, and sliceIm is always read at column
        /// 0.
        /// </summary>
        static private double fillAirSagittal(Interfaces.IImageVolume16bitSlices image, Interfaces.IImageVolume16bitSlices sliceIm,
            int HUthreshAir, Heap heap, int x, int y, int z)
        {
            double retVal = 0;
            // Resets the shared heap, dropping any entries left in it.
            heap.nn = 0;
            IntPoint3D vv = new IntPoint3D(x, y, z);
            HeapVoxel hv = Heap.HeapVoxelFrom(vv);
            hv.dist = 0;
            heap.insert(hv);
            // The seed is filled without being tested; callers check it first.
            sliceIm[z, y, 0] = HUthreshAir;
            retVal++;

            while (heap.nn > 0)
            {
                HeapVoxel h = heap.getSmallest();
                var v = new IntPoint3D(h.x, h.y, h.z);
                int xSag = x;
                for (int zz = Math.Max(0, v.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, v.z + 1); zz++)
                {
                    for (int yy = Math.Max(0, v.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, v.y + 1); yy++)
                    {
                        if (sliceIm[ zz, yy, 0] < HUthreshAir)
                        {
                            var vvv = new IntPoint3D(xSag, yy, zz);
                            var nv = Heap.HeapVoxelFrom(vvv);
                            nv.dist = 0;
                            heap.insert(nv);
                            sliceIm[vvv.z, vvv.y, 0] = HUthreshAir;
                            retVal++;
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same fill on column xSag of an 8-bit label volume, writing clampVal to every connected
        /// voxel below HUthreshAir and returning the count. It ends only if clampVal is not below
        /// HUthreshAir; with a smaller value, written voxels would still pass the test and be
        /// pushed again.
        /// </summary>
        static private double fillAirVolSagittal(Interfaces.IImageVolume8bitSlices labelIm, int HUthreshAir, Heap heap, int xSag, int y, int z, byte clampVal)
        {
            double retVal = 0;
            heap.nn = 0;
            IntPoint3D vv = new IntPoint3D(xSag, y, z);
            HeapVoxel hv = Heap.HeapVoxelFrom(vv);
            hv.dist = 0;
            heap.insert(hv);
            labelIm[z, y, xSag] = clampVal;
            retVal++;

            while (heap.nn > 0)
            {
                HeapVoxel h = heap.getSmallest();
                var v = new IntPoint3D(h.x, h.y, h.z);
                for (int zz = Math.Max(0, v.z - 1); zz <= Math.Min(labelIm.NrOfVoxelsZ - 1, v.z + 1); zz++)
                {
                    for (int yy = Math.Max(0, v.y - 1); yy <= Math.Min(labelIm.NrOfVoxelsY - 1, v.y + 1); yy++)
                    {
                        if (labelIm[zz, yy, xSag] < HUthreshAir)
                        {
                            var vvv = new IntPoint3D(xSag, yy, zz);
                            var nv = Heap.HeapVoxelFrom(vvv);
                            nv.dist = 0;
                            heap.insert(nv);
                            labelIm[vvv.z, vvv.y, xSag] = clampVal;
                            retVal++;
                        }
                    }
                }
            }
            return retVal;
        }
    }
}
