/*
 * Estimates one intensity value per patch for a single coronal slice of a 16-bit volume. The slice
 * is cut into square patches, and each patch gets a histogram of its voxel values over [minVal,
 * maxVal). Either a quantile or the dominant mode of that histogram becomes the patch's value. The
 * histogram volume and the coarse per-patch result are kept in fields and reused across calls
 * while their sizes match. A filter method must run first, because it stores the image, slice
 * number, orientation, patch size and range that getResultVal, getResultSlice and getOriginalSlice
 * read.
 */
using System;
using Interfaces;
using Geometry;

namespace ImageClasses.Filters
{
    public class HistogramFilter
    {
        IImageVolume16bitSlices inIm;
        /// <summary>
        /// Histogram volume: X and Y index the patch and Z indexes the bin (value minus minVal). It
        /// is recreated only when the patch grid or the bin count changes.
        /// </summary>
        ImageRWfloat histImSub = null;
        /// <summary>
        /// Holds one value per patch, written by quantileFromHist or dominalModeFromHist and
        /// sampled at fractional positions by the getters.
        /// </summary>
        ImageRWslices16 resultSliceSub = null;
        /// <summary>
        /// resultSlice and originalSlice are reused buffers: each get call overwrites and returns
        /// the same object while the size is unchanged, so an earlier returned result changes too.
        /// </summary>
        ImageRWslices16 resultSlice = null;
        ImageRWslices16 originalSlice = null;
        int sliceNr;
        int axialMode;
        int minVal, maxVal, patchSize;

        /// <summary>
        /// Out-of-range values are clamped into the end bins, so they still count toward the total
        /// the quantile is taken from; a quantile of 0.5 gives each patch's median.
        /// </summary>
        public void filterMedianCoronal(IImageVolume16bitSlices image, int ySlice, 
            int minVal, int maxVal, int patchSize, double quantile)
        {
            bool squeezeValues = true;
            fillHistImCoronal(image, ySlice, minVal, maxVal, patchSize, squeezeValues);
            quantileFromHist(quantile);
        }

        /// <summary>
        /// Out-of-range values are dropped rather than clamped, so the mode is taken only over
        /// voxels inside [minVal, maxVal).
        /// </summary>
        public void filterDominantModeCoronal(IImageVolume16bitSlices image, int ySlice,
            int minVal, int maxVal, int patchSize, int histSmoothWidth)
        {
            bool squeezeValues = false;
            fillHistImCoronal(image, ySlice, minVal, maxVal, patchSize, squeezeValues);
            dominalModeFromHist(histSmoothWidth);
        }

        private void fillHistImCoronal(IImageVolume16bitSlices image, int ySlice, 
            int minVal, int maxVal, int patchSize, bool squeezeValues)
        {
            // Patch counts round up so a partial patch at the edge gets its own cell: 100 voxels
            // with patchSize 16 gives 6, then 7, since 96 < 100.
            int xSlabs = image.NrOfVoxelsX / patchSize, zSlabs = image.NrOfVoxelsZ / patchSize;
            if (xSlabs * patchSize < image.NrOfVoxelsX) xSlabs++;
            if (zSlabs * patchSize < image.NrOfVoxelsZ) zSlabs++;
            // One bin for each integer value from minVal to maxVal - 1.
            int yBins = maxVal - minVal;
            // A reused volume still holds the previous call's counts, which the else branch clears
            // before counting again.
            if (histImSub == null || histImSub.NrOfVoxelsX!= xSlabs
                || histImSub.NrOfVoxelsY!= zSlabs || histImSub.NrOfVoxelsZ!= yBins)
            {
                histImSub = new ImageRWfloatSlices(xSlabs, zSlabs, yBins,
                    image.VoxelSizeX * patchSize, image.VoxelSizeZ * patchSize, 1.0);
                resultSliceSub = new ImageRWslices16(xSlabs, zSlabs, 1,
                    image.VoxelSizeX * patchSize, image.VoxelSizeZ * patchSize, 1.0);
            }
            else
                // zero histImSub voxels
                for (int z = 0; z < histImSub.NrOfVoxelsZ; z++)
                    for (int y = 0; y < histImSub.NrOfVoxelsY; y++)
                        for (int x = 0; x < histImSub.NrOfVoxelsX; x++)
                            histImSub[z, y, x] = 0;

            // Makes the fractional-coordinate reads in the getters use trilinear interpolation
            // between patches.
            resultSliceSub.interpolationMode = InterpolationType.trilinear;
            this.patchSize = patchSize;
            inIm = image;
            sliceNr = ySlice;
            axialMode = (int)AxialMode.coronal;
            this.minVal = minVal;
            this.maxVal = maxVal;

            if (squeezeValues)
            {
                for (int z = 0; z < image.NrOfVoxelsZ; z++)
                {
                    int zS = z / patchSize;
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Clamps to [minVal, maxVal - 1] before shifting: with minVal 100 and
                        // maxVal 200, a value of 250 lands in bin 99 and a value of 50 in bin 0.
                        int y = Math.Max(minVal, Math.Min(maxVal - 1, image[z, ySlice, x])) - minVal;
                        int xS = x / patchSize;
                        // Integer division picks the patch, e.g. with patchSize 8 the voxel at x
                        // 17, z 3 counts toward patch (2, 0).
                        histImSub[y, zS, xS] += 1.0F;
                    }
                }
            }
            else
            {
                for (int z = 0; z < image.NrOfVoxelsZ; z++)
                {
                    int zS = z / patchSize;
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        int y = image[z, ySlice, x];
                        // The upper limit is exclusive, which matches the bin count.
                        if (y >= minVal && y < maxVal)
                        {
                            y -= minVal;
                            int xS = x / patchSize;
                            histImSub[y, zS, xS] += 1.0F;
                        }
                    }
                }
            }

            // The size is four patch widths in X and Y and zero along the bin axis, so each bin's
            // counts are spread over neighbouring patches, not between bins, with zero outside the
            // grid.
            double filterWidth = 4.0;
            DoublePoint3D patchFilterSize = new DoublePoint3D(
                filterWidth * histImSub.VoxelSizeX, filterWidth * histImSub.VoxelSizeY, 0);
            GaussFilter gaussFilter = new GaussFilter();
            gaussFilter.smoothInPlaceXY(histImSub, patchFilterSize, BoundaryType.zero);
        }

        private void quantileFromHist(double quantile)
        {
            // Bins lie along Z of histImSub and patches along X and Y.
            int yBins = histImSub.NrOfVoxelsZ;
            for (int z = 0; z < histImSub.NrOfVoxelsY; z++)
                for (int x = 0; x < histImSub.NrOfVoxelsX; x++)
                {
                    float histSum = 0;
                    for (int y = 0; y < yBins; y++)
                        histSum += histImSub[y, z, x];
                    float lim = (float)quantile * histSum;
                    int yq = 0;
                    if (histSum > 0)
                    {
                        histSum = 0;
                        // Walks the cumulative sum until it reaches lim, so yq ends one past the
                        // bin that reached it, hence the minus one below. With bins 2, 3, 5 and
                        // quantile 0.5, lim is 5, the sums are 2 then 5, and yq stops at 2, giving
                        // minVal + 1.
                        while (yq < yBins && histSum < lim)
                        {
                            histSum += histImSub[yq, z, x];
                            yq++;
                        }
                    }
                    // An empty patch or a quantile of 0 leaves yq at 0, which gives minVal.
                    resultSliceSub[0, z, x] = Math.Max(0, yq - 1) + minVal;
                }
        }

        private void dominalModeFromHist(int histSmoothWidth)
        {
            int yBins = histImSub.NrOfVoxelsZ;
            for (int z = 0; z < histImSub.NrOfVoxelsY; z++)
                for (int x = 0; x < histImSub.NrOfVoxelsX; x++)
                {
                    float histSum = 0;
                    for (int y = 0; y < yBins; y++)
                        histSum += histImSub[y, z, x];
                    // An end bin holding more than half the total wins outright: the first bin
                    // gives minVal, and the last bin gives maxVal rather than maxVal - 1.
                    if (histImSub[0, z, x] > 0.5 * histSum)
                        resultSliceSub[0, z, x] = minVal;
                    else
                        if (histImSub[yBins - 1, z, x] > 0.5 * histSum)
                            resultSliceSub[0, z, x] = maxVal;
                        else
                        {
                            float dominaltValue = 0;
                            int dominantY = 0;
                            // Searches only the interior bins. The strict comparison keeps the
                            // lowest bin on ties and leaves dominantY at 0 (minVal) if every
                            // interior bin is zero.
                            for (int y = 1; y < yBins - 1; y++)
                            {
                                if (histImSub[y, z, x] > dominaltValue)
                                {
                                    dominaltValue = histImSub[y, z, x];
                                    dominantY = y;
                                }
                            }
                            resultSliceSub[0, z, x] = dominantY + minVal;
                        }
                }
        }

        /// <summary>
        /// Maps a full-resolution point to patch coordinates by dividing by patchSize; for example
        /// x 40 with patchSize 16 reads position 2.5, between patches 2 and 3. The coronal branch
        /// uses z and x and ignores y.
        /// </summary>
        public int getResultVal(IntPoint3D p)
        {
            if (axialMode == (int)AxialMode.axial)
            {
                double yP = (double)p.y / (double)patchSize;
                double xP = (double)p.x / (double)patchSize;
                return resultSliceSub[0, yP, xP];
            }
            else
                if (axialMode == (int)AxialMode.coronal)
                {
                    double zP = p.z / (double)patchSize;
                    double xP = p.x / (double)patchSize;
                    return resultSliceSub[0, zP, xP];
                }
                else
                {
                    double zP = p.z / (double)patchSize;
                    double yP = p.y / (double)patchSize;
                    return resultSliceSub[0, zP, yP];
                }
        }

        public ImageRWslices16 getResultSlice()
        {
            if (axialMode == (int)AxialMode.axial)
            {
                if (resultSlice == null
                    || resultSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || resultSlice.NrOfVoxelsY != inIm.NrOfVoxelsY)
                    resultSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsY, 1,
                        inIm.VoxelSizeX, inIm.VoxelSizeY, 1.0);
                for (int y = 0; y < inIm.NrOfVoxelsY; y++)
                {
                    double yP = (double)y / (double)patchSize;
                    for (int x = 0; x < inIm.NrOfVoxelsX; x++)
                    {
                        double xP = (double)x / (double)patchSize;
                        resultSlice[0, y, x] = resultSliceSub[0, yP, xP];
                    }
                }
            }
            else
                if (axialMode == (int)AxialMode.coronal)
                {
                    // The output has the input's X and Z size, one value per voxel of the coronal
                    // slice.
                    if (resultSlice == null
                        || resultSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || resultSlice.NrOfVoxelsY != inIm.NrOfVoxelsZ)
                        resultSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsZ, 1,
                            inIm.VoxelSizeX, inIm.VoxelSizeZ, 1.0);
                    for (int z = 0; z < inIm.NrOfVoxelsZ; z++)
                    {
                        double zP = (double)z / (double)patchSize;
                        for (int x = 0; x < inIm.NrOfVoxelsX; x++)
                        {
                            double xP = (double)x / (double)patchSize;
                            // Voxels outside the range are set to minVal or maxVal instead of the
                            // patch estimate; a voxel equal to maxVal still takes the patch value.
                            if (inIm[z, sliceNr, x] < minVal)
                                resultSlice[0, z, x] = minVal;
                            else if (inIm[z, sliceNr, x] > maxVal)
                                resultSlice[0, z, x] = maxVal;
                            else
                                resultSlice[0, z, x] = resultSliceSub[0, zP, xP];
                        }
                    }

                }
                else   // sagittal
                {
                }
            return resultSlice;
        }

        public IImageVolume16bitSlices getOriginalSlice()
        {
            // Copies the stored slice of inIm into a single-slice image laid out like the output
            // of getResultSlice.
            if (axialMode == (int)AxialMode.axial)
            {
                if (originalSlice == null
                    || originalSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || originalSlice.NrOfVoxelsY != inIm.NrOfVoxelsY)
                    originalSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsY, 1,
                        inIm.VoxelSizeX, inIm.VoxelSizeY, 1.0);
                for (int y = 0; y < inIm.NrOfVoxelsY; y++)
                    for (int x = 0; x < inIm.NrOfVoxelsX; x++)
                        originalSlice[0, y, x] = inIm[sliceNr, y, x];
            }
            else
                if (axialMode == (int)AxialMode.coronal)
                {
                    if (originalSlice == null
                        || originalSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || originalSlice.NrOfVoxelsY != inIm.NrOfVoxelsZ)
                        originalSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsZ, 1,
                            inIm.VoxelSizeX, inIm.VoxelSizeZ, 1.0);
                    for (int z = 0; z < inIm.NrOfVoxelsZ; z++)
                        for (int x = 0; x < inIm.NrOfVoxelsX; x++)
                            originalSlice[0, z, x] = inIm[z, sliceNr, x];
                }
                else   // sagittal
                {
                }
            return originalSlice;
        }

    }
}
