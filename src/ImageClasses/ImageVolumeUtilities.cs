/*
 * Extension methods for slice-based volumes indexed [z,y,x]. They cover halving and isotropic
 * resampling, in-plane rotation, per-voxel arithmetic and clamping, binomial and Gaussian
 * smoothing, maximum intensity projections, finite-difference gradients, Laplacians, Hessian
 * eigenvalues and isophote curvatures, binary morphology and a block-based noise estimate.
 * Resampling, rotation, copy and projection methods return a new ImageRWslices16 or
 * ImageRWslices8, while fill, clamp, smoothing and in-plane morphology change the passed volume in
 * place. Many voxel loops run under Parallel.For over one axis, and each iteration writes only its
 * own slice or row while reading shared input. pfh_cl_eigenVec3D, orderEigenvalues and
 * eigenValuesNewtonRaphson all order eigenvalues by decreasing magnitude.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Geometry;
using Interfaces;
using MathUtil;

#region ImageScalingSubsample
namespace ImageClasses
{
public static partial class ImageVolumeUtilities {
    
    //for use with a pyramid, Binomial5 would be better since it larger support
    public static IImageVolume16bitSlices subsampledBinomialIsoImageType (this IImageVolume16bitSlices image, int imageType){
        // Chooses the in-plane-only path when slices are more than 1.7 times thicker than the
        // larger in-plane spacing. Example: with 0.7 mm pixels the limit is 1.19 mm, so 1.25 mm
        // slices take the XY path and 1.0 mm slices take the XYZ path.
        if (image.VoxelSizeZ> 1.7*Math.Max(image.VoxelSizeX, image.VoxelSizeY)){
            return subsampledBinomialXYimageType(image,imageType);
        }
        // Otherwise all three axes are halved; imageType is passed through unchanged to whichever
        // routine runs.
        return subsampledBinomialXYZimageType( image, imageType);
    }
    
    //XY subsamples every slice, the z spacing stays unchanged
    public static IImageVolume16bitSlices subsampledBinomialXYimageType (this IImageVolume16bitSlices image, int imageType){
        #region binomialSubsampleXYimageType
        // startTime is read only by the timing print at the end, which, like the other prints,
        // appears only for volumes with more than 100 slices.
        DateTime startTime = DateTime.Now;
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int zdim = image.NrOfVoxelsZ;
        // Output counts round up, so both 5 and 6 columns give 3; for odd sizes the last output
        // sample sits on the border voxel.
        int NrOfVoxelsXSub = (NrOfVoxelsX + 1) / 2;
        int NrOfVoxelsYSub = (NrOfVoxelsY + 1) / 2;
        // xm and ym are the last valid column and row indices; the right and lower filter taps are
        // clamped to them instead of reading past the end of a line.
        int xm = NrOfVoxelsX - 1, ym = NrOfVoxelsY - 1;
        double VoxelSizeX = image.VoxelSizeX, VoxelSizeY = image.VoxelSizeY, VoxelSizeZ = image.VoxelSizeZ;
        int step = 2;

        IImageVolume16bitSlices tmpIm = null;
        IImageVolume16bitSlices subImXY = null;

        if (imageType == 3) {
            Console.WriteLine("** Not implemented after code change **"); return null;
        }
        else if (imageType == 2){
            Console.WriteLine("** Not implemented after code change **"); return null;
        } else  {
            // tmpIm is a one-slice scratch buffer for the X-filtered rows of the current slice,
            // overwritten for every z, so the slice loop below must stay serial. subImXY keeps
            // every slice, with spacing doubled only in X and Y.
            tmpIm = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsY, 1, VoxelSizeX*2, VoxelSizeY, VoxelSizeZ);
            subImXY = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsYSub, zdim, VoxelSizeX*2, VoxelSizeY*2, VoxelSizeZ);
        }

        // Progress output is printed only for volumes with more than 100 slices.
        if (zdim > 100) {
            Console.WriteLine("subSampleBinomial ...\n");
            Console.WriteLine("step {0}", step);
            Console.WriteLine("dims {0} {1} {2}", NrOfVoxelsX, NrOfVoxelsY, zdim);
            Console.WriteLine("subdims {0} {1} {2}", NrOfVoxelsXSub, NrOfVoxelsYSub, zdim);
        }
        for (int z = 0; z < zdim; z++) {
            for (int y = 0; y < NrOfVoxelsY; y++) {
                int x2 = 0;
                // x starts at 1, so each output column is centred on an odd input column: output
                // x2 uses centre 2*x2+1.
                int x = 1;
                while (x2 < NrOfVoxelsXSub) {
                        // Weights 1,2,1 over x-1..x+1, divided by 4 with integer truncation. With
                        // 5 columns, x2=0 reads 0,1,2, x2=1 reads 2,3,4, and x2=2 has centre 5, so
                        // both clamps turn every tap into column 4. x-1 equals 2*x2 and never
                        // passes the last index, so only the two right taps need clamping.
                        tmpIm[0,y,x2] = (image[z,y,x-1] + 2 * image[z,y,Math.Min(xm,x)] + image[z,y,Math.Min(xm,x+1)])/4;
                    x2++;
                    x += step;
                }
            }
            
            // subsample along Y
            for (int x = 0; x < NrOfVoxelsXSub; x++) {
                int y2 = 0;
                int y = 1;
                while (y2 < NrOfVoxelsYSub) {
                        // The same 1,2,1 filter along y, applied to the X-filtered rows held in
                        // tmpIm; each column's result is stored in slice z of the output.
                        subImXY[z,y2,x] = (tmpIm[0,y-1,x] + 2 * tmpIm[0,Math.Min(ym,y),x] + tmpIm[0,Math.Min(ym,y+1),x])/4;
                    y2++;
                    y += step;
                }
            }
        }


        // The voxel origin is updated only when both volumes are ImageRW. Its x and y are halved
        // with integer division (origin x 7 becomes 3) and z is kept; the millimetre origin is
        // copied unchanged.
        if (image is ImageRW && subImXY is ImageRW) {
            (subImXY as ImageRW).origin = new IntPoint3D((image as ImageRW).origin.x/step,
                (image as ImageRW).origin.y/step, (image as ImageRW).origin.z);
            (subImXY as ImageRW).originMM = new DoublePoint3D((image as ImageRW).originMM.x,
                (image as ImageRW).originMM.y, (image as ImageRW).originMM.z);
        }

        // Reports the final grid, spacing and elapsed time, again only for large volumes.
        if (zdim > 100) {
            Console.WriteLine("resulting dim {0} {1} {2}", subImXY.NrOfVoxelsX, subImXY.NrOfVoxelsY, subImXY.NrOfVoxelsZ);
            Console.WriteLine("resulting spacing {0} {1} {2}", subImXY.VoxelSizeX, subImXY.VoxelSizeY, subImXY.VoxelSizeZ);
            TimeSpan lapsedTime = DateTime.Now - startTime;
            Console.WriteLine("subImXY done lapsedTime " + lapsedTime);
        }
        // Returns the new volume; the input is only read.
        return subImXY;

        #endregion
    }
    
    // XYZ subsamples, in every output slice the z step is doubled from 1 to 2
    public static IImageVolume16bitSlices subsampledBinomialXYZimageType (this IImageVolume16bitSlices image, int imageType){
        #region binomial_XYZ_subsampleimageType
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int NrOfVoxelsZ = image.NrOfVoxelsZ;
        int NrOfVoxelsXSub = (NrOfVoxelsX + 1) / 2;
        int NrOfVoxelsYSub = (NrOfVoxelsY + 1) / 2;
        // The slice count rounds up the same way: 5 slices give 3, 4 give 2.
        int NrOfVoxelsZSub = (NrOfVoxelsZ + 1) / 2;
        int xm = NrOfVoxelsX - 1, ym = NrOfVoxelsY - 1;
        double VoxelSizeX = image.VoxelSizeX, VoxelSizeY = image.VoxelSizeY, VoxelSizeZ = image.VoxelSizeZ;

        IImageVolume16bitSlices tmpIm = null;
        IImageVolume16bitSlices smoothedIm = null;
        IImageVolume16bitSlices subIm = null;

        if (imageType == 3) {
            Console.WriteLine("** Not implemented after code change **"); return null;
        }
        else if (imageType == 2){
            Console.WriteLine("** Not implemented after code change **"); return null;
         
        } else  {
            // tmpIm holds the X-averaged rows of one input slice. smoothedIm has two slots, filled
            // alternately by even and odd input slices, so each output slice can be built from a
            // consecutive pair without keeping the whole XY result.
            tmpIm = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsY, 1, VoxelSizeX*2, VoxelSizeY, VoxelSizeZ);//1 z slice
            smoothedIm = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsYSub, 2, VoxelSizeX*2, VoxelSizeY*2, VoxelSizeZ);//2 z slices
            subIm = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsYSub, NrOfVoxelsZSub, VoxelSizeX*2, VoxelSizeY*2, VoxelSizeZ*2);
        }

        // These prints are unconditional, unlike the XY routine, which prints only for large
        // volumes.
        Console.WriteLine("subSampleBinomial ...\n");
        Console.WriteLine(" {0} {1} {2}",NrOfVoxelsX,NrOfVoxelsY,NrOfVoxelsZ);
        Console.WriteLine(" {0} {1} {2}\n",NrOfVoxelsXSub,NrOfVoxelsYSub,NrOfVoxelsZSub);

        // z2 is the next output slice index; it advances only when a pair has been completed.
        int z2 = 0;
        for (int z = 0; z < NrOfVoxelsZ; z++) {
            for (int y = 0; y < NrOfVoxelsY; y++) {
                int x2 = 0;
                int x = 0;
                while (x2 < NrOfVoxelsXSub) {
                        // Here columns are averaged in pairs (x, x+1) starting at column 0, with
                        // x+1 clamped for odd widths; e.g. 10 and 13 give 11 by integer division.
                        tmpIm[0,y,x2] = (image[z,y,x] +  image[z,y,Math.Min(xm,x+1)])/2;
                    x2++;
                    x += 2;
                }
            }
            // zr selects the smoothedIm slot for this slice: even z goes to slot 0, odd z to slot
            // 1.
            int zr = z % 2;
            // do subY, then subZ
            for (int x = 0; x < NrOfVoxelsXSub; x++) {
                int y2 = 0;
                int y = 0;
                while (y2 < NrOfVoxelsYSub) {
                        // The Y step averages row pairs (y, y+1) of tmpIm the same way and stores
                        // the XY-reduced slice in slot zr.
                        smoothedIm[zr,y2,x] = (tmpIm[0,y,x] + tmpIm[0,Math.Min(ym,y+1),x])/2;
                    y2++;
                    y += 2;
                }
            }
            // An output slice is written after each odd z, and also after the last z when the
            // count is odd; then zr is 0 and slot 0 is averaged with itself. With 5 slices: z=1
            // writes z2=0 from slices 0,1; z=3 writes z2=1 from 2,3; z=4 writes z2=2 from slice 4
            // alone. The z2 bound keeps the index inside the output.
            if ((zr == 1 || z == NrOfVoxelsZ - 1) && z2 < NrOfVoxelsZSub) {
                for (int y = 0; y < NrOfVoxelsYSub; y++) {
                    for (int x = 0; x < NrOfVoxelsXSub; x++) {
                        // Slot 0 always holds the even member of the current pair, since the even
                        // slice was stored there in the previous iteration.
                        subIm[z2,y,x] = (smoothedIm[0,y,x]+ smoothedIm[zr,y,x])/2 ;
                    }
                }
                z2++;
            }
        }
        
        Console.WriteLine("\n subSampleBinomial ...done\n");
        Console.WriteLine("resulting dim {0} {1} {2}", subIm.NrOfVoxelsX, subIm.NrOfVoxelsY, subIm.NrOfVoxelsZ);
        Console.WriteLine("resulting spacing {0} {1} {2}", subIm.VoxelSizeX, subIm.VoxelSizeY, subIm.VoxelSizeZ);
        // The result has every spacing doubled and rounded-up counts on all three axes.
        return subIm;
        #endregion
    }
    
    //factor fixed to 2 for x and y only
    public static IImageVolume16bitSlices subsample2XY(this IImageVolume16bitSlices image) {
        DateTime startTime = DateTime.Now;
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int zdim = image.NrOfVoxelsZ;
        int NrOfVoxelsXSub = (NrOfVoxelsX + 1) / 2;
        int NrOfVoxelsYSub = (NrOfVoxelsY + 1) / 2;
        int xm = NrOfVoxelsX - 1, ym = NrOfVoxelsY - 1;
        double VoxelSizeX = image.VoxelSizeX, VoxelSizeY = image.VoxelSizeY, VoxelSizeZ = image.VoxelSizeZ;
       
        // Output spacing doubles in X and Y only; the slice count and z spacing are kept.
        ImageRWslices16 subImXY = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsYSub, zdim, VoxelSizeX*2, VoxelSizeY*2, VoxelSizeZ);
        Console.WriteLine("subsample2XYimageType ...\n");
        // Slices are independent: each iteration allocates its own tmpIm and writes only output
        // slice zz, so the loop runs in parallel with no shared scratch state.
        Parallel.For(0, zdim, zz => {
            ImageRWslices16 tmpIm = new ImageRWslices16(NrOfVoxelsXSub, NrOfVoxelsY, 1, VoxelSizeX*2, VoxelSizeY, VoxelSizeZ);
        
            for (int y = 0; y < NrOfVoxelsY; y++) {
                int x2 = 0;
                int x = 0;
                while (x2 < NrOfVoxelsXSub) {
                    // Box average of columns x and x+1 with x = 2*x2, the right tap clamped to the
                    // last column for odd widths, using integer division.
                    tmpIm[0,y,x2] = (image[zz,y,x] +  image[zz,y,Math.Min(xm,x+1)])/2;
                    x2++;
                    x += 2;
                }
            }
        
            for (int x = 0; x < NrOfVoxelsXSub; x++) {
                int y2 = 0;
                int y = 0;
                while (y2 < NrOfVoxelsYSub) {
                    // Then row pairs (y, y+1) of the X result are averaged into the output slice,
                    // with y+1 clamped to ym.
                    subImXY[zz,y2,x] = (tmpIm[0,y,x] + tmpIm[0,Math.Min(ym,y+1),x])/2;
                    y2++;
                    y += 2;
                }
            }
        });
        Console.WriteLine("resulting dim {0} {1} {2}", subImXY.NrOfVoxelsX, subImXY.NrOfVoxelsY, subImXY.NrOfVoxelsZ);
        Console.WriteLine("resulting spacing {0} {1} {2}", subImXY.VoxelSizeX, subImXY.VoxelSizeY, subImXY.VoxelSizeZ);


        // Elapsed time covers allocation, the parallel loop and the prints above.
        TimeSpan lapsedTime = DateTime.Now - startTime;
        Console.WriteLine("subsample2XYimageType done lapsedTime " + lapsedTime);

        return subImXY;

    }

    //factor fixed to 2 for z only
    public static IImageVolume16bitSlices subsample2Z(this IImageVolume16bitSlices image) {
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int zdim = image.NrOfVoxelsZ;
        // Output slice count rounds up: 5 slices give 3.
        int NrOfVoxelsZSub = (zdim + 1) / 2;
        int zm = zdim - 1;
        double VoxelSizeX = image.VoxelSizeX, VoxelSizeY = image.VoxelSizeY, VoxelSizeZ = image.VoxelSizeZ;
       
        // Only the z spacing doubles; X and Y grid and spacing are kept.
        IImageVolume16bitSlices subIm = new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZSub, VoxelSizeX, VoxelSizeY, VoxelSizeZ*2);
        Console.WriteLine("subsample2Z ...\n");
        // Each iteration owns output slice zzz and averages source slices 2*zzz and 2*zzz+1. The
        // second index clamps to zm when zdim is odd, so with 5 slices output 2 reads slice 4
        // twice.
        Parallel.For(0, NrOfVoxelsZSub, zzz => {
            int z = zzz*2;
            for (int y = 0; y < NrOfVoxelsY; y++) {
                for (int x = 0; x < NrOfVoxelsX; x++) {

                    subIm[zzz,y,x] = (image[z,y,x] +  image[Math.Min(zm, z+1),y,x])/2;
                }
            }
        });
        Console.WriteLine("\n subsample2Z ...done\n");
        Console.WriteLine("resulting dim {0} {1} {2}", subIm.NrOfVoxelsX, subIm.NrOfVoxelsY, subIm.NrOfVoxelsZ);
        Console.WriteLine("resulting spacing {0} {1} {2}", subIm.VoxelSizeX, subIm.VoxelSizeY, subIm.VoxelSizeZ);
        return subIm;

    }
    public static IImageVolume8bitSlices subsampledNearestNeighbor8 (this IImageVolume8bitSlices image) {
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int NrOfVoxelsZ = image.NrOfVoxelsZ;
        int NrOfVoxelsXSub = (NrOfVoxelsX + 1) / 2;
        int NrOfVoxelsYSub = (NrOfVoxelsY + 1) / 2;
        int NrOfVoxelsZSub = (NrOfVoxelsZ + 1) / 2;

        // Spacing doubles on all three axes; no averaging, only the even-indexed sample is taken.
        ImageRWslices8 subIm = new ImageRWslices8(NrOfVoxelsXSub, NrOfVoxelsYSub, NrOfVoxelsZSub, image.VoxelSizeX*2, image.VoxelSizeY*2, image.VoxelSizeZ*2);

        for (int z = 0; z < NrOfVoxelsZSub; z++) {
            for (int y = 0; y < NrOfVoxelsYSub; y++) {
                for (int x = 0; x < NrOfVoxelsXSub; x++) {
                        // Picks the voxel at doubled indices. 2*(Sub-1) is at most N-1 for both
                        // odd and even N, so no clamp is needed; with 7 voxels, output 3 reads
                        // index 6.
                        subIm[z,y,x] = image[z*2,y*2,x*2];
                }
            }
        }
        return subIm;
    }
    public static IImageVolume8bitSlices subsampledNearestNeighbor8XY (this IImageVolume8bitSlices image) {
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int zdim = image.NrOfVoxelsZ;
        int NrOfVoxelsXSub = (NrOfVoxelsX + 1) / 2;
        int NrOfVoxelsYSub = (NrOfVoxelsY + 1) / 2;

        // Only X and Y are halved; the slice count and z spacing are kept.
        ImageRWslices8 subIm = new ImageRWslices8(NrOfVoxelsXSub, NrOfVoxelsYSub, zdim, image.VoxelSizeX*2, image.VoxelSizeY*2, image.VoxelSizeZ);

        // Each parallel iteration copies even rows and columns of its own slice zz.
        Parallel.For(0, zdim, zz => {
        for (int y = 0; y < NrOfVoxelsYSub; y++) {
            for (int x = 0; x < NrOfVoxelsXSub; x++) {
                    subIm[zz,y,x] = image[zz,y*2,x*2];
            }
        }
        });
        return subIm;
    }
    public static IImageVolume8bitSlices subsampledNearestNeighbor8Z (this IImageVolume8bitSlices image) {
        int NrOfVoxelsX = image.NrOfVoxelsX;
        int NrOfVoxelsY = image.NrOfVoxelsY;
        int NrOfVoxelsZ = image.NrOfVoxelsZ;
        int NrOfVoxelsZSub = (NrOfVoxelsZ + 1) / 2;

        // Only z is halved; whole even-indexed slices are copied.
        ImageRWslices8 subIm = new ImageRWslices8(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZSub, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ*2);

        // Each parallel iteration fills output slice zz from source slice 2*zz.
        Parallel.For(0, NrOfVoxelsZSub, zz => {
        for (int y = 0; y < NrOfVoxelsY; y++) {
            for (int x = 0; x < NrOfVoxelsX; x++) {
                    subIm[zz,y,x] = image[zz*2,y,x];
            }
        }
        });
        return subIm;
    }
    public static IImageVolume8bitSlices subsampleIsoNearestNeighbor8 (this IImageVolume8bitSlices image, double isoRes) {
       
        // Output counts are the physical extent divided by isoRes, rounded to nearest; e.g. 40
        // slices of 2.5 mm at isoRes 1 give 100 slices.
        int NrOfVoxelsX =(int) (image.VoxelSizeX*image.NrOfVoxelsX/isoRes + 0.5);
        int NrOfVoxelsY = (int) (image.VoxelSizeY*image.NrOfVoxelsY/isoRes + 0.5);
        int NrOfVoxelsZ = (int) (image.VoxelSizeZ*image.NrOfVoxelsZ/isoRes + 0.5);

        // The result is isotropic with spacing isoRes on all three axes.
        ImageRWslices8 subIm = new ImageRWslices8(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, isoRes, isoRes, isoRes);

        for (int z = 0; z < NrOfVoxelsZ; z++) {
            // Nearest source slice by rounding. Continuing the example, z=99 maps to
            // (int)(39.6+0.5)=40, past the last slice, so that output slice is skipped; rows and
            // columns use the same guard.
            int z1 = (int) (z*isoRes/image.VoxelSizeZ+0.5);
            if (z1 < image.NrOfVoxelsZ){
                for (int y = 0; y < NrOfVoxelsY; y++) {
                    int y1 = (int) (y*isoRes/image.VoxelSizeY+0.5);
                    if (y1 < image.NrOfVoxelsY){
                        for (int x = 0; x < NrOfVoxelsX; x++) {
                            int x1 = (int) (x*isoRes/image.VoxelSizeX+0.5);
                            if (x1 < image.NrOfVoxelsX){
                                // Copies the nearest-neighbour sample; no averaging is done, which
                                // keeps label values intact in 8-bit masks.
                                subIm[z,y,x] = image[z1,y1,x1];
                            }
                        }
                    }
                }
            }
        }
        return subIm;
    }
    //used in initial registrations, fov restricted to bounding box
    // here the bounding box is describes image subsampled !!! by 1/isoRes
    public static IImageVolume16bitSlices subsampleIsoSplineTriCubic (this IImageVolume16bitSlices image, double isoRes) {
       
        // The box covers the whole volume. bbMax is one past the last index on each axis, matching
        // the exclusive upper bound that the box overload uses.
        IntPoint3D bbMin = new IntPoint3D(0,0,0);
        IntPoint3D bbMax = new IntPoint3D(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
        // Delegates to the bounding-box overload, so both paths share the same two-stage
        // interpolation.
        return subsampleIsoSplineTriCubic(image,bbMin,bbMax,isoRes);
    }
    //used in initial registrations, fov restricted to bounding box
    // here the bounding box is describes image subsampled !!! by 1/isoRes
    public static IImageVolume16bitSlices subsampleIsoSplineTriCubic (this IImageVolume16bitSlices image,IntPoint3D bbMin,IntPoint3D bbMax, double isoRes) {
        //spline interpolation

        IntPoint3D subImDim = new IntPoint3D(
            image.VoxelSizeX*(bbMax.x-bbMin.x)/isoRes,
            image.VoxelSizeY*(bbMax.y-bbMin.y)/isoRes,
            image.VoxelSizeZ*(bbMax.z-bbMin.z)/isoRes
        );
        // Stage-one result: resampled in-plane to isoRes, but keeping one slice per source slice
        // inside the box and the source z spacing. Its indices are relative to bbMin.
        ImageRWslices16 tmpIm = new ImageRWslices16(
            subImDim.x,
            subImDim.y,
            bbMax.z-bbMin.z,
            isoRes, isoRes, image.VoxelSizeZ);
        
        // Stage one runs in parallel over box slices; each iteration reads only source slice zorig
        // and writes only its own tmpIm slice.
        Parallel.For(0, tmpIm.NrOfVoxelsZ, zz=>{
            int zorig = zz+bbMin.z;
            for (int y = 0; y < tmpIm.NrOfVoxelsY; y++) {
                for (int x = 0; x < tmpIm.NrOfVoxelsX; x++) {
                    // Source position in voxel units is x*isoRes/VoxelSizeX plus the box offset.
                    // x0 is its floor and dx the fraction in [0,1); y is handled the same way.
                    double x1 = x*isoRes/image.VoxelSizeX + bbMin.x;
                    double y1 = y*isoRes/image.VoxelSizeY + bbMin.y;
                    int x0 = (int)Math.Floor(x1);
                    double dx = x1-x0;
                    int y0 = (int)Math.Floor(y1);
                    double dy = y1-y0;
                    double[] even = new double[4];
                    
                    //even
                    double c0;
                    double c1;
                    double c2;
                    double c3;
                    double DX;
                    double DXX;
                    double DXXX;
                    int i;
                    // For each of the four rows y0-1..y0+2 (clamped to the image), the row is
                    // interpolated at x0+dx from columns x0-1..x0+2, with the outer columns
                    // clamped at the edges.
                    for (i = 0; i <= 3; i++) // loop over 4 lines (in X)
                    {
                        int j = Math.Min(image.NrOfVoxelsY-1, Math.Max(0, y0-1+i)); // limit to valid range
                        c0 = image[zorig,j,x0];
                        c1= image[zorig,j,Math.Max(0,x0-1)]-c0;
                        c2 = image[zorig,j,Math.Min(image.NrOfVoxelsX-1, x0+1)]-c0;
                        c3 = image[zorig,j,Math.Min(image.NrOfVoxelsX-1, x0+2)]-c0;
                        // These coefficients give the cubic through the samples at offsets
                        // -1,0,1,2. With c1=f(-1)-f(0), c2=f(1)-f(0), c3=f(2)-f(0), the value
                        // f(0)+DX*d+DXX*d²+DXXX*d³ equals f(-1), f(0), f(1), f(2) at d=-1,0,1,2.
                        // Samples 0,10,20,30 at d=0.5 give DX=10, DXX=0, DXXX=0 and the value 15.
                        DX = -1.0/3*c1+c2-1.0/6*c3;
                        DXX = 1.0/2*c1+1.0/2*c2;
                        DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                        even[i] = c0 + DX*dx + DXX* dx*dx + DXXX* dx*dx*dx;
                    }
                    //odd
                    c1 = even[0]-even[1];
                    c2 = even[2]-even[1];
                    c3 = even[3]-even[1];
                    
                    c0 = even[1];
                    DX = -1.0/3*c1+c2-1.0/6*c3;
                    DXX = 1.0/2*c1+1.0/2*c2;
                    DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                    
                    int val = (int)Math.Round(c0 + DX*dy + DXX* dy*dy + DXXX* dy*dy*dy);
                    // The cubic can swing below the smallest sample next to steep edges, so
                    // negative results are stored as 0.
                    tmpIm[zz,y,x] = Math.Max(0,val); // clamp negative spline values
                }
            }
        });
        
        // The final volume has subImDim counts and isoRes spacing on every axis.
        ImageRWslices16 isoIm = new ImageRWslices16(
            subImDim.x,
            subImDim.y,
            subImDim.z,
            isoRes, isoRes,isoRes);

        // Intercept is carried over so raw-to-HU conversions on the result match the input.
        isoIm.Intercept = image.Intercept;

        // Stage two runs in parallel over output slices and reads only tmpIm. Parallel.For returns
        // only after every stage-one iteration has finished, so tmpIm is complete here.
        Parallel.For(0, isoIm.NrOfVoxelsZ, zz=>{
            // z position in tmpIm slice units, measured from the box's first slice. With isoRes 1
            // and VoxelSizeZ 2.5, output slice 3 gives z1=1.2, z0=1, dz=0.2.
            double z1 = zz*isoRes/image.VoxelSizeZ;
            int z0 = (int)Math.Floor(z1);
            
            //clampZ because image was restricted to bounding box
            int zm1 =Math.Max(0,z0-1);
            // Only the neighbours z0-1, z0+1 and z0+2 are clamped to tmpIm's slice range; z0
            // itself is used as computed.
            int zp1 =Math.Min(tmpIm.NrOfVoxelsZ-1,z0+1);
            int zp2 = Math.Min(tmpIm.NrOfVoxelsZ-1,z0+2);
             
            double dz = z1-z0;

            for (int y = 0; y < isoIm.NrOfVoxelsY; y++) {
                for (int x = 0; x < isoIm.NrOfVoxelsX; x++) {
                    double c1 = tmpIm[zm1,y,x];
                    double c2 = tmpIm[z0,y,x];
                    double c3 = tmpIm[zp1,y,x];
                    double c4 = tmpIm[zp2,y,x];
                
                    // Catmull-Rom cubic through c1..c4 at offsets -1,0,1,2: du is 0 at dz=0 and
                    // c3-c2 at dz=1, so the curve passes through c2 and c3. For c1..c4 =
                    // 0,10,20,30 and dz=0.2 both inner brackets are 0 and du = 0.1*20 = 2, giving
                    // 12.
                    double du = 0.5*dz*(c3-c1+dz*(2*c1-5*c2+4*c3-c4+dz*(3*(c2-c3)+c4-c1)));
                    double val = c2+du;
                    // Negative overshoot is clamped to 0 before rounding to the 16-bit store.
                    isoIm[zz,y,x] = Math.Max(0,(int)Math.Round(val)); // clamp negative spline values
                }
            }
        });
        return isoIm;
    }
    
    
    
    //rotation of image
    public static IImageVolume rotateCubicSplineAx(this IImageVolume16bitSlices isoIm, double alpha, bool cubic) {
        IntPoint3D min;
        IntPoint3D max;
        
        // The forward rotation u = cos·x + sin·y, v = -sin·x + cos·y about index (0,0) is applied
        // to the four in-plane corners to size the output.
        double sina = Math.Sin(alpha);
        double cosa = Math.Cos(alpha);
        // rotated corners
        List<IntPoint3D> pl = new List<IntPoint3D>();
        pl.Add( new IntPoint3D(0,0,0));
        pl.Add( new IntPoint3D(0,isoIm.NrOfVoxelsY-1,0));
        pl.Add( new IntPoint3D(isoIm.NrOfVoxelsX-1,isoIm.NrOfVoxelsY-1,0));
        pl.Add( new IntPoint3D(isoIm.NrOfVoxelsX-1,0,0));
        
        min = new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
        max = new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
        // Each rotated corner is rounded up with Ceiling, and min and max of u and v give the
        // extent; only the x and y fields of min and max are used. For alpha=0 this gives min
        // (0,0) and max (X-1,Y-1), the input size.
        foreach (IntPoint3D p in pl) {
            int u = (int) Math.Ceiling(cosa*p.x+sina*p.y);
            int v = (int) Math.Ceiling(-sina*p.x+cosa*p.y);
            
            min.x = Math.Min(min.x, u);
            min.y = Math.Min(min.y, v);
            
            max.x = Math.Max(max.x, u);
            max.y = Math.Max(max.y, v);
        }
        // Extent is max-min+1 on each rotated axis and the slice count is unchanged; subtracting
        // min puts every rotated corner at a non-negative index.
        IntPoint3D rotVolDim = new IntPoint3D(max.x-min.x+1,max.y-min.y+1,isoIm.NrOfVoxelsZ);
        // All three output spacings take VoxelSizeX, so the input is expected to be isotropic.
        double res = isoIm.VoxelSizeX;//isotropic
        ImageRWslices16 rotIm = new ImageRWslices16(rotVolDim.x, rotVolDim.y,
                rotVolDim.z, res,res,res);
        
        // Flipping the angle turns the loops into the inverse mapping: each output (u,v) is sent
        // back to x = cos·u - sin·v, y = sin·u + cos·v in the input, so each output voxel is
        // computed once from the input.
        sina = Math.Sin(-alpha);
        cosa = Math.Cos(-alpha);
        // Parallel over slices: each iteration reads input slice zz and writes output slice zz
        // only. Output voxels whose source lies outside the input are not written.
        Parallel.For(0, rotIm.NrOfVoxelsZ, zz => {
        if (!cubic) { // no interpolation
            for (int v = min.y; v <= max.y; v++) {
                for (int u = min.x; u <= max.x; u++) {
                    // Nearest-neighbour path: source coordinates are rounded and copied if inside.
                    int x = (int)Math.Round( cosa*u+sina*v );
                    int y = (int)Math.Round( -sina*u+cosa*v );
                    if( x>=0 && x<isoIm.NrOfVoxelsX && y>=0 && y<isoIm.NrOfVoxelsY ) {
                        rotIm[zz,v-min.y,u-min.x] = isoIm[zz,y,x];
                    }
                }
            }
        }
        else { // cubic interpolation in span test
            for (int v = min.y; v <= max.y; v++) {
                for (int u = min.x; u <= max.x; u++) {
                    double x1 = cosa*u+sina*v;
                    double y1 = -sina*u+cosa*v;
                    // The range test uses the rounded source position, so points up to half a
                    // voxel outside still interpolate, with taps clamped to the edge.
                    if( Math.Round(x1) >=0 && Math.Round(x1)<isoIm.NrOfVoxelsX && Math.Round(y1)>=0 && Math.Round(y1)<isoIm.NrOfVoxelsY ) {
        
                        // x0 is clamped at 0 below because x1 may be as low as -0.5, giving x0 =
                        // -1.
                        int x0 = (int)Math.Floor(x1);
                        double dx = x1-x0;
                        int y0 = (int)Math.Floor(y1);
                        double dy = y1-y0;
                        double[] even = new double[4];
                        double c0;
                        double c1;
                        double c2;
                        double c3;
                        double DX;
                        double DXX;
                        double DXXX;
                        int i;
                        for (i = 0; i <= 3; i++) // loop over rows (j) over 4 lines (in X)
                        {
                            // Same four-by-four cubic as in subsampleIsoSplineTriCubic: four rows
                            // y0-1..y0+2, each interpolated along x with dx, then combined along y
                            // with dy.
                            int j = Math.Min(isoIm.NrOfVoxelsY-1, Math.Max(0, y0-1+i)); // limit to valid range
                            c0 = isoIm[zz,j,Math.Max(0,x0)];
                            c1= isoIm[zz,j,Math.Max(0,x0-1)]-c0;
                            c2 = isoIm[zz,j,Math.Min(isoIm.NrOfVoxelsX-1, x0+1)]-c0;
                            c3 = isoIm[zz,j,Math.Min(isoIm.NrOfVoxelsX-1, x0+2)]-c0;
                            DX = -1.0/3*c1+c2-1.0/6*c3;
                            DXX = 1.0/2*c1+1.0/2*c2;
                            DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                            even[i] = c0 + DX*dx + DXX* dx*dx + DXXX* dx*dx*dx;
                        }
                        //odd
                        c1 = even[0]-even[1];
                        c2 = even[2]-even[1];
                        c3 = even[3]-even[1];
                        
                        c0 = even[1];
                        DX = -1.0/3*c1+c2-1.0/6*c3;
                        DXX = 1.0/2*c1+1.0/2*c2;
                        DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                        
                        int val = (int)Math.Round(c0 + DX*dy + DXX* dy*dy + DXXX* dy*dy*dy);
                        // Negative overshoot becomes 0.
                        rotIm[zz,v-min.y,u-min.x] = Math.Max(0,val); // clamp negative spline values
                    }
                }
            }
        }
        });
        return rotIm;
    }
    public static IImageVolume rotateCubicSplineCor(this IImageVolume16bitSlices isoIm, double alpha, bool cubic) {
        IntPoint3D min;
        IntPoint3D max;
        
        // Same scheme as the axial rotation, but in the x-z plane about index (0,0); y is kept.
        double sina = Math.Sin(alpha);
        double cosa = Math.Cos(alpha);
        // rotated corners
        List<IntPoint3D> pl = new List<IntPoint3D>();
        // Corners (0,0), (X-1,0), (X-1,Z-1), (0,Z-1) in x and z; u and v are tracked in the x and
        // z fields of min and max.
        pl.Add( new IntPoint3D(0,0,0));
        pl.Add( new IntPoint3D(isoIm.NrOfVoxelsX-1,0,0));
        pl.Add( new IntPoint3D(isoIm.NrOfVoxelsX-1,0,isoIm.NrOfVoxelsZ-1));
        pl.Add( new IntPoint3D(0,0,isoIm.NrOfVoxelsZ-1));
        
        min = new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
        max = new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
        foreach (IntPoint3D p in pl) {
            int u = (int) Math.Ceiling(cosa*p.x+sina*p.z);
            int v = (int) Math.Ceiling(-sina*p.x+cosa*p.z);
            
            min.x = Math.Min(min.x, u);
            min.z = Math.Min(min.z, v);
            
            max.x = Math.Max(max.x, u);
            max.z = Math.Max(max.z, v);
        }
        // Output has the rotated x and z extents and the input row count.
        IntPoint3D rotVolDim = new IntPoint3D(max.x-min.x+1,isoIm.NrOfVoxelsY,max.z-min.z+1);
        double res = isoIm.VoxelSizeX;//isotropic
        ImageRWslices16 rotIm = new ImageRWslices16(rotVolDim.x, rotVolDim.y,
                rotVolDim.z, res,res,res);
        

        // Inverse mapping as in the axial version: x = cos·u - sin·v, z = sin·u + cos·v.
        sina = Math.Sin(-alpha);
        cosa = Math.Cos(-alpha);
        // Parallel over rows y: each iteration reads and writes only voxels with its own y across
        // all slices.
        Parallel.For(0, rotIm.NrOfVoxelsY, yy => {
        if (!cubic) { // no interpolation
            for (int v = min.z; v <= max.z; v++) {
                for (int u = min.x; u <= max.x; u++) {
                    // Nearest-neighbour path with rounded source coordinates.
                    int x = (int)Math.Round( cosa*u+sina*v );
                    int z = (int)Math.Round( -sina*u+cosa*v );
                    if( x>=0 && x<isoIm.NrOfVoxelsX && z>=0 && z<isoIm.NrOfVoxelsZ ) {
                        rotIm[v-min.z,yy,u-min.x] = isoIm[z,yy,x];
                    }
                }
            }
        }
        else { // cubic interpolation in span test
            for (int v = min.z; v <= max.z; v++) {
                for (int u = min.x; u <= max.x; u++) {
                    double x1 = cosa*u+sina*v;
                    double z1 = -sina*u+cosa*v;
                   
                    // Range test on rounded coordinates; taps below are clamped to the volume.
                    if( Math.Round(x1) >=0 && Math.Round(x1)<isoIm.NrOfVoxelsX && Math.Round(z1)>=0 && Math.Round(z1)<isoIm.NrOfVoxelsZ ) {
                        int x0 = (int)Math.Floor(x1);
                        double dx = x1-x0;
                        int z0 = (int)Math.Floor(z1);
                        double dz = z1-z0;
                        double[] even = new double[4];
                        double c0;
                        double c1;
                        double c2;
                        double c3;
                        double DX;
                        double DXX;
                        double DXXX;
                        int i;
                        for (i = 0; i <= 3; i++) // loop over rows (j) over 4 lines (in X)
                        {
                            // Rows here run along z: four slices z0-1..z0+2, each interpolated
                            // along x, then combined along z with dz.
                            int j = Math.Min(isoIm.NrOfVoxelsZ-1, Math.Max(0, z0-1+i)); // limit to valid range
                            c0 = isoIm[j,yy,Math.Max(0,x0)];
                            c1= isoIm[j,yy,Math.Max(0,x0-1)]-c0;
                            c2 = isoIm[j,yy,Math.Min(isoIm.NrOfVoxelsX-1, x0+1)]-c0;
                            c3 = isoIm[j,yy,Math.Min(isoIm.NrOfVoxelsX-1, x0+2)]-c0;
                            DX = -1.0/3*c1+c2-1.0/6*c3;
                            DXX = 1.0/2*c1+1.0/2*c2;
                            DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                            even[i] = c0 + DX*dx + DXX* dx*dx + DXXX* dx*dx*dx;
                        }
                        //odd
                        c1 = even[0]-even[1];
                        c2 = even[2]-even[1];
                        c3 = even[3]-even[1];
                        
                        c0 = even[1];
                        DX = -1.0/3*c1+c2-1.0/6*c3;
                        DXX = 1.0/2*c1+1.0/2*c2;
                        DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                        
                        int val = (int)Math.Round(c0 + DX*dz + DXX* dz*dz + DXXX* dz*dz*dz);
                        // Negative overshoot becomes 0.
                        rotIm[v-min.z,yy,u-min.x] = Math.Max(0,val); // clamp negative spline values
                    }
                }
            }
        }
        });
        return rotIm;
    }
    public static IImageVolume16bitSlices rotateCubicSplineSag(this IImageVolume16bitSlices isoIm, double alpha, bool cubic, out Transform3D transMat) {
        IntPoint3D min;
        IntPoint3D max;
        
        double sina = Math.Sin(alpha);
        double cosa = Math.Cos(alpha);

        // transMat receives cos and sin of alpha at entries (1,1), (1,2), (2,1), (2,2), the same
        // coefficients the corner loop uses for the forward y-z rotation.
        transMat = new Transform3D();
        transMat.set(1,1, cosa);
        transMat.set(1,2, sina);
        transMat.set(2,1,-sina);
        transMat.set(2,2, cosa);
        
        // rotated corners
        List<IntPoint3D> pl = new List<IntPoint3D>();
        // Corners in the y-z plane at x=0: (0,0), (Y-1,0), (Y-1,Z-1), (0,Z-1); v and w are tracked
        // in the y and z fields.
        pl.Add( new IntPoint3D(0,0,0));
        pl.Add( new IntPoint3D(0,isoIm.NrOfVoxelsY-1,0));
        pl.Add( new IntPoint3D(0,isoIm.NrOfVoxelsY-1,isoIm.NrOfVoxelsZ-1));
        pl.Add( new IntPoint3D(0,0,isoIm.NrOfVoxelsZ-1));
        
        min = new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
        max = new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
        foreach (IntPoint3D p in pl) {
            int v = (int) Math.Ceiling(cosa*p.y+sina*p.z);
            int w = (int) Math.Ceiling(-sina*p.y+cosa*p.z);
            
            min.y = Math.Min(min.y, v);
            min.z = Math.Min(min.z, w);
            
            max.y = Math.Max(max.y, v);
            max.z = Math.Max(max.z, w);
        }
      
        // X count kept; rotated y and z extents.
        IntPoint3D rotVolDim = new IntPoint3D(isoIm.NrOfVoxelsX,max.y-min.y+1,max.z-min.z+1);

        double res = isoIm.VoxelSizeX;//isotropic

        ImageRWslices16 rotIm = new ImageRWslices16(rotVolDim.x, rotVolDim.y,
                rotVolDim.z, res,res,res);
        
        // Inverse mapping: y = cos·v - sin·w, z = sin·v + cos·w in the input.
        sina = Math.Sin(-alpha);
        cosa = Math.Cos(-alpha);
        // Parallel over columns x: each iteration touches only voxels with its own x.
        Parallel.For(0, rotIm.NrOfVoxelsX, xx => {
        if (!cubic) {// no interpolation
            for (int w = min.z; w <= max.z; w++) {
                for (int v = min.y; v <= max.y; v++) {
                    // Nearest-neighbour path with rounded source coordinates.
                    int y = (int)Math.Round( cosa*v+sina*w );
                    int z = (int)Math.Round( -sina*v+cosa*w );
                    if( y>=0 && y<isoIm.NrOfVoxelsY && z>=0 && z<isoIm.NrOfVoxelsZ ) {
                        rotIm[w-min.z,v-min.y,xx] = isoIm[z,y,xx];
                    }
                }
            }
        }
        else { // cubic Interpolation
            for (int w = min.z; w <= max.z; w++) {
                for (int v = min.y; v <= max.y; v++) {
                    double y1 = cosa*v+sina*w;
                    double z1 = -sina*v+cosa*w;
                    // Range test on rounded coordinates; taps are clamped below.
                    if( Math.Round(y1) >=0 && Math.Round(y1)<isoIm.NrOfVoxelsY && Math.Round(z1)>=0 && Math.Round(z1)<isoIm.NrOfVoxelsZ ) {
                        int y0 = (int)Math.Floor(y1);
                        double dy = y1-y0;
                        int z0 = (int)Math.Floor(z1);
                        double dz = z1-z0;
                      
                        double[] even = new double[4];
                        double c0;
                        double c1;
                        double c2;
                        double c3;
                        double DX;
                        double DXX;
                        double DXXX;
                        int i;
                        // The inner cubic runs along y (columns y0-1..y0+2) for each of four z
                        // rows, and the row results are combined along z with dz.
                        for (i = 0; i <= 3; i++) // loop over rows (j) over 4 columns (in Y)
                        { 
                            int j = Math.Min(isoIm.NrOfVoxelsZ-1, Math.Max(0, z0-1+i)); // limit to valid range
                            c0 = isoIm[j,Math.Max(0,y0),xx];
                            c1= isoIm[j,Math.Max(0,y0-1),xx]-c0;
                            c2 = isoIm[j,Math.Min(isoIm.NrOfVoxelsY-1, y0+1),xx]-c0;
                            c3 = isoIm[j,Math.Min(isoIm.NrOfVoxelsY-1, y0+2),xx]-c0;
                            DX = -1.0/3*c1+c2-1.0/6*c3;
                            DXX = 1.0/2*c1+1.0/2*c2;
                            DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                            even[i] = c0 + DX*dy + DXX* dy*dy + DXXX* dy*dy*dy;
                        }
                        //odd
                        c1 = even[0]-even[1];
                        c2 = even[2]-even[1];
                        c3 = even[3]-even[1];
                        
                        c0 = even[1];
                        DX = -1.0/3*c1+c2-1.0/6*c3;
                        DXX = 1.0/2*c1+1.0/2*c2;
                        DXXX = -1.0/6*c1-1.0/2*c2+1.0/6*c3;
                        
                        int val = (int)Math.Round(c0 + DX*dz + DXX* dz*dz + DXXX* dz*dz*dz);
                        // Negative overshoot becomes 0.
                        rotIm[w-min.z,v-min.y,xx] = Math.Max(0,val); // clamp negative spline values
                    }
                }
            }
        }
        });
        return rotIm;
    }
    #endregion
    
    
    
    #region ImageArithmetic
    
   /// <summary>
    ///  central difference gradient of the image,
    ///  a component is 0 if its neighbours are out of the image domain
    /// </summary>
    public static DoubleVector3D gradientSimple(this IImageVolume16bitSlices image, IntPoint3D p) {
        DoubleVector3D grad = new DoubleVector3D();
        if (p.x > 0 && p.x < image.NrOfVoxelsX -1) {
            // The difference is not halved, so it is twice the usual per-voxel derivative;
            // neighbours 10 and 30 give 20. Casting the first operand to double makes the
            // subtraction a double one.
            grad.x = (double)image[p.z,p.y,p.x+1]-image[p.z,p.y,p.x-1];
        } else {
            grad.x = 0;
        }
        if (p.y > 0 && p.y < image.NrOfVoxelsY -1) {
            grad.y = (double)image[p.z,p.y+1,p.x]-image[p.z,p.y-1,p.x];
        } else {
            grad.y = 0;
        }
        // z uses the same rule; a volume with fewer than 3 slices always gets grad.z = 0.
        if (p.z > 0 && p.z < image.NrOfVoxelsZ -1) {
            grad.z = (double)image[p.z+1,p.y,p.x]-image[p.z-1,p.y,p.x];
        } else {
            grad.z = 0;
        }
        
        return grad;
    }
  
    public static DoubleVector3D gradientSimpleClamped(this IImageVolume16bitSlices image, IntPoint3D p, int vLow, int vHigh) {
        DoubleVector3D grad = new DoubleVector3D();
        if (p.x > 0 && p.x < image.NrOfVoxelsX -1) {
            // Each neighbour is clamped to [vLow,vHigh] before differencing. With vLow 0 and vHigh
            // 100, neighbours 400 and 50 give 100-50 = 50.
            grad.x = (double) Math.Min(Math.Max(image[p.z,p.y,p.x+1],vLow),vHigh) -
                (double) Math.Min(Math.Max(image[p.z,p.y,p.x-1],vLow),vHigh);
        } else {
            grad.x = 0;
        }
        if (p.y > 0 && p.y < image.NrOfVoxelsY -1) {
            grad.y = (double) Math.Min(Math.Max(image[p.z,p.y+1,p.x],vLow),vHigh) -
                (double) Math.Min(Math.Max(image[p.z,p.y-1,p.x],vLow),vHigh);
        } else {
            grad.y = 0;
        }
        if (p.z > 0 && p.z < image.NrOfVoxelsZ -1) {
            grad.z = (double) Math.Min(Math.Max(image[p.z+1,p.y,p.x],vLow),vHigh) -
                (double)Math.Min(Math.Max(image[p.z-1,p.y,p.x],vLow),vHigh);
        } else {
            grad.z = 0;
        }
        
        return grad;
    }
    
    #endregion
    
    
    #region SmoothLaplaceGrad
    /// <summary>
    ///  fills with fillVal
    /// </summary>
    public static void fill (this IImageVolume16bitSlices image, int fillVal) {
        // Parallel over slices; each iteration writes only its own slice.
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    image[zz,y,x] = fillVal;
                }
            }
        });
    }
    public static void thresh (this IImageVolume16bitSlices image, int thresh) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Binarises to the two levels thresh and 0, with equality counting as above:
                    // with thresh 100, 150 becomes 100, 100 stays 100 and 99 becomes 0.
                    if (image[zz,y,x] >= thresh) {
                        image[zz,y,x] = thresh;
                    } else {
                        image[zz,y,x] = 0;
                    }
            }
        }
        });
    }
    public static void subtract (this IImageVolume16bitSlices image, int subVal) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Results are floored at 0: 30 minus 50 stores 0.
                    image[zz,y,x] = Math.Max(0, image[zz,y,x]-subVal);
            }
        }
        });
    }
    public static void subtract (this IImageVolume16bitSlices image, IImageVolume16bitSlices subIm) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Voxel-wise difference floored at 0. The loops run over this image's extent
                    // only, so subIm must be at least as large.
                    image[zz,y,x] = Math.Max(0, image[zz,y,x]-subIm[zz,y,x]);
            }
        }
        });
    }
    public static void add (this IImageVolume16bitSlices image, int addVal) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Also floored at 0, so a negative addVal acts as a subtraction that cannot go
                    // below 0.
                    image[zz,y,x] = Math.Max(0, image[zz,y,x]+addVal);
            }
        }
        });
    }
    #region clampUpasCopy
    public static IImageVolume16bitSlices copyClampUpper (this IImageVolume16bitSlices image, double maxValHU) {
        // The HU limit becomes a raw value by subtracting the intercept, floored at 0; with
        // intercept -1024, 200 HU becomes 1224.
        ushort shortThresh = (ushort) Math.Max(0.0,(maxValHU -image.Intercept));

        // Writes into a new volume with the same grid and intercept; the source is left unchanged.
        ImageRWslices16 copyIm = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        copyIm.Intercept = image.Intercept;

        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Each voxel is capped at the raw threshold.
                    copyIm[zz,y,x] = Math.Min(image[zz,y,x],shortThresh);
            }
        }
        });
        return copyIm;
    }
    #endregion
    public static void clampUpper (this IImageVolume16bitSlices image, int thresh) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // In place; thresh is a raw stored value, not HU.
                    image[zz,y,x] = Math.Min(image[zz,y,x],thresh);
            }
        }
        });
    }
    public static void clampLower (this IImageVolume16bitSlices image, int thresh) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Raises every voxel to at least thresh, in place, as a raw value.
                    image[zz,y,x] = Math.Max(image[zz,y,x],thresh);
            }
        }
        });
    }
    public static void Clear (this IImageVolume16bitSlices image, int val = 0) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Same effect as fill, with a default of 0.
                    image[zz,y,x] = val;
            }
        }
        });
    }
    public static void Clear (this IImageVolume8bitSlices image, byte val = 0) {
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // 8-bit variant; parallel over slices.
                    image[zz,y,x] = val;
            }
        }
        });
    }
    public static IImageVolume8bitSlices clampTo8bit(this IImageVolume16bitSlices image) {
        // Target has the same grid as the source.
        IImageVolume8bitSlices cpIm = image.newImageSlices8LikeThis();

        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Values above 255 saturate: 300 becomes 255 and 42 stays 42.
                    cpIm[zz,y,x] = (byte) Math.Min(255, image[zz,y,x] );
            }
        }
        });
        return cpIm;
    }
    public static double pointDist (this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp) {
        // Index differences are scaled per axis by the voxel size before taking the length, so the
        // distance is in millimetres. (0,0,0) to (3,4,0) with 0.5 mm in-plane spacing gives 2.5.
        DoubleVector3D v = new DoubleVector3D(
            (double)(p.x-pp.x) * image.VoxelSizeX,
            (double)(p.y-pp.y) * image.VoxelSizeY,
            (double)(p.z-pp.z) * image.VoxelSizeZ
        );
        return(v.Length());
    }
    public static DoubleVector3D distVec (this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp) {
        // Same millimetre-scaled difference without the length; the vector points from pp to p.
        DoubleVector3D v = new DoubleVector3D(
            (double)(p.x-pp.x) * image.VoxelSizeX,
            (double)(p.y-pp.y) * image.VoxelSizeY,
            (double)(p.z-pp.z) * image.VoxelSizeZ
        );
        return(v);
    }
    
    public static IImageVolume16bitSlices Copy (this IImageVolume16bitSlices image) {
        // The clone has the same grid; its data is then copied slice by slice in parallel.
        IImageVolume16bitSlices cpIm = image.newImageSlices16LikeThis();
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    cpIm[zz,y,x] = image[zz,y,x];
            }
        }
        });
        // The intercept is carried over so HU conversions on the copy match.
        cpIm.Intercept = image.Intercept;
        return cpIm;
    }
    public static bool sliceHasNonZeroEntry (this IImageVolume8bitSlices image, int sliceNr) {

        // Stops at the first positive voxel; an all-zero slice scans every voxel.
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                        if (image[sliceNr,y,x] > 0) {
                            return true;
                        }
                }
            }
        return false;
    }
    public static IImageVolume8bitSlices Copy (this IImageVolume8bitSlices image) {
        // 8-bit copy with the same grid, filled in parallel.
        IImageVolume8bitSlices cpIm = image.newImageSlices8LikeThis();
        Parallel.For(0, image.NrOfVoxelsZ, zz => {
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    cpIm[zz,y,x] = image[zz,y,x];
            }
        }
        });
        return cpIm;
    }

    public static bool CheckIfEqual(this IImageVolume16bitSlices image, IImageVolume16bitSlices otherIm){
        // Compares voxel values only, over this image's extent, returning at the first mismatch.
        // otherIm must be at least as large; spacing and intercept are not compared.
        for (int z = 0; z < image.NrOfVoxelsZ; z++) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    if (image[z,y,x] != otherIm[z,y,x]) {
                        return false;
                    }
                }
            }
        }
        return true;
    }
    public static void invertSlices(this IImageVolume16bitSlices image) {
        // Only ImageRWslices16 volumes are flipped; any other type returns unchanged.
        if (!(image is ImageRWslices16)) {
            return;
        }
        int zdim = image.NrOfVoxelsZ;
        // Each iteration swaps slice z with its mirror zdim-1-z through a private one-slice
        // buffer, so the pairs are disjoint and can run in parallel. With 5 slices it swaps 0↔4
        // and 1↔3, and the middle slice stays in place.
        Parallel.For(0, zdim/2, z => {
            // The buffer spacing is irrelevant since it only holds values.
            ImageRWslices16 tmpIm = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, 1, 1, 1, 1);
            //temp
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                        tmpIm[0,y,x] = image[z,y,x];
                }
            }
            //flip
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                        image[z,y,x] = image[zdim-1-z,y,x];
                }
            }
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                        image[zdim-1-z,y,x] = tmpIm[0,y,x];
                }
            }
        });
    }
    //new from same extent as this image
    public static ImageRWfloat newFloatSlicesImageLikeThis(this IImageVolume image) {
        // Float volume with the same grid and spacing, tagged as floatCubes.
        ImageRWfloat im = new ImageRWfloatSlices(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        im.imageType = ImageType.floatCubes;
        return im;
    }
    public static ImageRWslices16 newImageSlices16LikeThis (this IImageVolume image) {
        ImageRWslices16 im = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        // The intercept is copied only when the source is a 16-bit slice volume; other sources
        // leave the new volume's default.
        if (image is IImageVolume16bitSlices) {
            im.Intercept = (image as IImageVolume16bitSlices).Intercept;
        }
        return im;
    }
    public static ImageRWslices8 copyOneSlice8 (this IImageVolume8bitSlices image, int sliceNr) {
        // One-slice volume that keeps the source spacing, including VoxelSizeZ.
        ImageRWslices8 im = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, 1,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    im[0,y,x] = image[sliceNr,y,x];
            }
        }
        return im;
    }
    public static ImageRWslices16 copyOneSlice16 (this IImageVolume8bitSlices image, int sliceNr) {
        ImageRWslices16 im = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, 1,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Bytes are widened into the 16-bit store.
                    im[0,y,x] = (int) image[sliceNr,y,x];
            }
        }
        return im;
    }
    
    public static ImageRWslices8 newImageSlices8LikeThis (this IImageVolume image) {
        // Same grid and spacing as the source; no values are copied.
        ImageRWslices8 im = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        return im;
    }

    
    public static int GetLaplaceSimple (this IImageVolume16bitSlices image, IntPoint3D p) {
        // Forwards the point's components to the coordinate overload.
        return GetLaplaceSimple(image,p.x,p.y,p.z); 
    }
    public static int GetLaplaceSimple (this IImageVolume16bitSlices image, int x, int y, int z) {
        // Returns 0 for any voxel on the outer face, since a neighbour would be out of range.
        if (x <= 0 || x >= image.NrOfVoxelsX-1 || y <=0 || y>= image.NrOfVoxelsY-1 || z<= 0 || z >= image.NrOfVoxelsZ -1) {
            return 0;
        }
        // Mean of the six face neighbours minus the centre, the mean truncated by integer division
        // first. A centre of 100 with neighbours summing to 660 gives 110-100 = 10; bright peaks
        // give negative values.
        int lap = ((image[z,y,x-1]+image[z,y,x+1] + image[z,
            y-1,x]+image[z, y+1,x] +
            image[z-1,y,x] + image[z+1,y,x] )/6 - image[z,y,x]);    
        return lap;
    }
    public static int GetLaplaceSimpleClamped (this IImageVolume16bitSlices image, IntPoint3D p, int clampValHigh) {
        return GetLaplaceSimpleClamped(image,p.x,p.y,p.z,clampValHigh); 
    }
    public static int GetLaplaceSimpleClamped (this IImageVolume16bitSlices image, int x, int y, int z, int clampValHigh) {
        // Same border rule as GetLaplaceSimple.
        if (x <= 0 || x >= image.NrOfVoxelsX-1 || y <=0 || y>= image.NrOfVoxelsY-1 || z<= 0 || z >= image.NrOfVoxelsZ -1) {
            return 0;
        }
        // Every sample, centre included, is capped at clampValHigh first, so areas above the cap
        // read as flat. With cap 200, a centre of 500 surrounded by 300s gives 0.
        int lap = ((Math.Min(clampValHigh, image[z,y,x-1])+Math.Min(clampValHigh,image[z,y,x+1])+ 
            Math.Min(clampValHigh, image[z,y-1,x])+Math.Min(clampValHigh,image[z, y+1,x]) +
            Math.Min(clampValHigh, image[z-1,y,x])+Math.Min(clampValHigh,image[z+1,y,x]) 
                )/6 - Math.Min(clampValHigh,image[z,y,x]));    
        return lap;
    }
    
    
    
    public static DoubleVector3D GetMaxGradVectorSimpleClamped(this IImageVolume16bitSlices image, int x, int y, int z, int clampVal) {
        // Samples the clamped central gradient at the voxel and its six face neighbours and keeps
        // the one with the largest squared length. Ties keep the earlier sample, starting with the
        // centre; positions on the outer face yield the zero vector.
        DoubleVector3D gv = image.GetGradVectorSimpleClamped(x,y,z,clampVal);
        DoubleVector3D gvn = image.GetGradVectorSimpleClamped(x-1,y,z,clampVal);
        if (gvn.LengthSquared() > gv.LengthSquared()) gv = gvn;
        gvn = image.GetGradVectorSimpleClamped(x+1,y,z,clampVal);
        if (gvn.LengthSquared() > gv.LengthSquared()) gv = gvn;
        gvn = image.GetGradVectorSimpleClamped(x,y-1,z,clampVal);
        if (gvn.LengthSquared() > gv.LengthSquared()) gv = gvn;
        gvn = image.GetGradVectorSimpleClamped(x,y+1,z,clampVal);
        if (gvn.LengthSquared() > gv.LengthSquared()) gv = gvn;
        gvn = image.GetGradVectorSimpleClamped(x,y,z-1,clampVal);
        if (gvn.LengthSquared() > gv.LengthSquared()) gv = gvn;
        gvn = image.GetGradVectorSimpleClamped(x,y,z+1,clampVal);
        if (gvn.LengthSquared() > gv.LengthSquared()) gv = gvn;
        return gv;
    }
    public static DoubleVector3D GradVectorOneSided (this IImageVolume16bitSlices image, int x, int y, int z, int clampVal) {
        DoubleVector3D grad = new DoubleVector3D();
        if (x <= 0 || x >= image.NrOfVoxelsX-1 || y <=0 || y>= image.NrOfVoxelsY-1 || z<= 0 || z >= image.NrOfVoxelsZ -1) {
            return grad;
        }
        // Forward differences toward +x, +y and +z from the clamped centre.
        int xr = Math.Min(clampVal, image[z,y,x+1]), xl =  Math.Min(clampVal,   image[z,y,x]);
        int yu = Math.Min(clampVal, image[z,y+1,x]), yd = Math.Min(clampVal,   image[z,y,x]);
        int zu = Math.Min(clampVal, image[z+1,y,x]), zd = Math.Min(clampVal,   image[z,y,x]);
        
        // Components are integer differences of capped values, stored as doubles.
        grad.x = xr - xl;
        grad.y = yu - yd;
        grad.z = zu - zd;
        return grad;
    }
    public static DoubleVector3D GetGradVectorSimpleClamped (this IImageVolume16bitSlices image, int x, int y, int z, int clampVal) {
        DoubleVector3D grad = new DoubleVector3D();
        if (x <= 0 || x >= image.NrOfVoxelsX-1 || y <=0 || y>= image.NrOfVoxelsY-1 || z<= 0 || z >= image.NrOfVoxelsZ -1) {
            return grad;
        }
        // Central differences of capped values, not halved; the zero vector is returned within one
        // voxel of any face.
        int xr = Math.Min(clampVal, image[z,y,x+1]), xl =  Math.Min(clampVal,   image[z,y,x-1]);
        int yu = Math.Min(clampVal, image[z,y+1,x]), yd = Math.Min(clampVal,   image[z,y-1,x]);
        int zu = Math.Min(clampVal, image[z+1,y,x]), zd = Math.Min(clampVal,   image[z-1,y,x]);
        
        grad.x = xr - xl;
        grad.y = yu - yd;
        grad.z = zu - zd;
        return grad;
    }
    public static DoubleVector3D GetGradVectorSimple (this IImageVolume16bitSlices image, int x, int y, int z) {
        DoubleVector3D grad = new DoubleVector3D();
        if (x <= 0 || x >= image.NrOfVoxelsX-1 || y <=0 || y>= image.NrOfVoxelsY-1 || z<= 0 || z >= image.NrOfVoxelsZ -1) {
            return grad;
        }
        // Unclamped central differences with the same border rule.
        int xr =  image[z,y,x+1];
        int xl =  image[z,y,x-1];
        int yu =  image[z,y+1,x];
        int yd =  image[z,y-1,x];
        int zu =  image[z+1,y,x];
        int zd =  image[z-1,y,x];
        
        grad.x = xr - xl;
        grad.y = yu - yd;
        grad.z = zu - zd;
        return grad;
    }
    #region smoothBinomial
 //iter > 2 not good ?
        public static void smoothBinomialXYZ (this IImageVolume16bitSlices image, int iter) {
            // iter of 0 or less leaves the image unchanged; otherwise in-plane smoothing runs
            // first, then z smoothing, each iter times.
            if (iter <= 0) {
                return;
            }
            smoothBinomialXY(image, iter);
            smoothBinomialZ(image, iter);
        }
        public static void smoothBinomialXY (this IImageVolume16bitSlices image, int iter) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            // Progress output only for volumes with at least 100 slices.
            if (zdim >= 100) {
                System.Console.WriteLine("smoothBinomialXY iter " + iter);
            }
                
            // Slices are processed serially, in place.
            for (int z=0; z<zdim; z++) {
                
                //x direction, no need to copy because pixel pairs inverted in second pass
                for (int y=0; y<ydim; y++) {
                    // Each repeat applies one 1-2-1 pass, so the effective kernel widens with
                    // iter.
                    for (int j=0; j<iter; j++) {
                        for (int x=0; x<xdim-1; x++) {
                            // The forward pass averages each voxel with its right neighbour, not
                            // yet updated in this pass. The backward pass then averages with its
                            // left neighbour, also not yet updated, giving (a[x-1]+2a[x]+a[x+1])/4
                            // up to truncation without a copy. Row 0,4,8 becomes 2,6,8, then
                            // 2,4,7.
                            image[z,y,x] = (image[z,y,x]+ image[z,y,x+1])/2;
                        }
                        for (int x=xdim-1; x>0; x--) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y,x-1])/2;
                        }
                    }
                }//y direction,
                for (int j=0; j<iter; j++) {
                    // Same forward-then-backward trick along y over whole rows of the slice.
                    for (int y=0; y<ydim-1; y++) {
                        for (int x=0; x<xdim; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y+1,x])/2;
                        }
                    }
                    for (int y=ydim-1; y>0; y--) {
                        for (int x=0; x<xdim; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y-1,x])/2;
                        }
                    }
                }
            }
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomialXY ... done ");
            }
        }
        public static void smoothBinomialX (this IImageVolume16bitSlices image, int iter) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            System.Console.WriteLine("smoothBinomialXY iter " + iter);
                
            // X-direction only, same in-place forward/backward passes.
            for (int z=0; z<zdim; z++) {
                
                //x direction, no need to copy because pixel pairs inverted in second pass
                for (int y=0; y<ydim; y++) {
                    for (int j=0; j<iter; j++) {
                        for (int x=0; x<xdim-1; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y,x+1])/2;
                        }
                        for (int x=xdim-1; x>0; x--) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y,x-1])/2;
                        }
                    }
                }
            }
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomialXY ... done ");
            }
        }
        public static void smoothBinomialY (this IImageVolume16bitSlices image, int iter) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            if (zdim >= 100) {
                System.Console.WriteLine("smoothBinomialXY iter " + iter);
            }
                
            // Y-direction only, same in-place passes per slice.
            for (int z=0; z<zdim; z++) {
                
                //y direction, no need to copy because pixel pairs inverted in second pass
                for (int j=0; j<iter; j++) {
                    for (int y=0; y<ydim-1; y++) {
                        for (int x=0; x<xdim; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y+1,x])/2;
                        }
                    }
                    for (int y=ydim-1; y>0; y--) {
                        for (int x=0; x<xdim; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z,y-1,x])/2;
                        }
                    }
                }
            }
            if (zdim >= 100) {
                System.Console.WriteLine("smoothBinomialXY ... done ");
            }
        }
        
        public static void smoothBinomialZ (this IImageVolume16bitSlices image, int iter) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
        
            for (int j=0; j<iter; j++) {
                // Same forward/backward averaging across slices; each pass sweeps the whole
                // volume.
                for (int z=0; z<zdim-1; z++) {
                    for (int y=0; y<ydim; y++) {
                        for (int x=0; x<xdim; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z+1,y,x])/2;
                        }
                    }
                }
                for (int z=zdim-1; z>0; z--) {
                    for (int y=0; y<ydim; y++) {
                        for (int x=0; x<xdim; x++) {
                            image[z,y,x] = (image[z,y,x]+ image[z-1,y,x])/2;
                        }
                    }
                }
            }
            if (zdim >= 100) {
                System.Console.WriteLine("smoothBinomialZ ... done ");
            }
        }
       public static void smoothBinomial5ParallelXYZ (this IImageVolume16bitSlices image) {
           DateTime startTime = DateTime.Now;
            // In-plane pass first, then z; the elapsed milliseconds are printed.
            smoothBinomial5ParallelXY(image);
            smoothBinomial5ParallelZ(image);
           Console.WriteLine("smoothBinomial5ParallelXYZ millisec " + (DateTime.Now-startTime).TotalMilliseconds);
        }
        
        public static void smoothBinomial5ParallelX(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            // Requires an ImageRWslices16; any other implementation throws InvalidCastException
            // here.
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            
            // should be double[,] with even and odd columns
            Console.WriteLine("smoothBinomial5ParallelX");
            // Parallel over slices; each iteration reads and writes only slice z.
            Parallel.For(0, zdim, z => {
            ushort[,] smoothed = new ushort[ydim, xdim]; // the neighbours are read unsmoothed
            for (int y=0; y<ydim; y++) {
                for (int x=0; x<xdim; x++) {
                    // Nine taps with weights 1,1,4,6,4,6,4,1,1 from x-4 to x+4, indices clamped to
                    // the row ends. They sum to 28, so dividing by 28 keeps a constant row
                    // unchanged.
                    int sum = 4*im[z,y,x]+6*im[z,y,Math.Max(0,x-1)]+4*im[z,y,Math.Max(0,x-2)];
                    sum += im[z,y,Math.Max(0,x-3)]+im[z,y,Math.Max(0,x-4)];
                    sum+=6*im[z,y,Math.Min(xdim-1,x+1)]+4*im[z,y,Math.Min(xdim-1,x+2)];
                    sum+=im[z,y,Math.Min(xdim-1,x+3)]+im[z,y,Math.Min(xdim-1,x+4)];
                    // The scaled sum is converted by Mconvert.toUshort into the buffer.
                    smoothed[y,x] = Mconvert.toUshort(sum/28.0);
                }
            }
            // The whole slice is staged in smoothed, so every tap reads unsmoothed input.
            // Afterwards smoothed.Length values are copied in row-major order into the array
            // returned by im.GetSlice(z).
            Array.Copy(smoothed, im.GetSlice(z), smoothed.Length);
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomial5ParallelX ... done ");
            }
        }
       
        public static void smoothBinomial5ParallelXY(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            // should be double[,] with even and odd columns
            Console.WriteLine("smoothBinomial5ParallelXY");
            Parallel.For(0, zdim, z => {
            ushort[,] smoothed = new ushort[ydim, xdim]; // the neighbours are read unsmoothed
            for (int y=0; y<ydim; y++) {
                for (int x=0; x<xdim; x++) {
                    // Same nine-tap X filter as smoothBinomial5ParallelX.
                    int sum = 4*im[z,y,x]+6*im[z,y,Math.Max(0,x-1)]+4*im[z,y,Math.Max(0,x-2)];
                    sum += im[z,y,Math.Max(0,x-3)]+im[z,y,Math.Max(0,x-4)];
                    sum+=6*im[z,y,Math.Min(xdim-1,x+1)]+4*im[z,y,Math.Min(xdim-1,x+2)];
                    sum+=im[z,y,Math.Min(xdim-1,x+3)]+im[z,y,Math.Min(xdim-1,x+4)];
                    smoothed[y,x] = Mconvert.toUshort(sum/28.0);
                }
            }
            Array.Copy(smoothed, im.GetSlice(z), smoothed.Length);
            
            // A fresh buffer for the Y pass, which reads im after the X result has been copied
            // back, so the two passes apply in sequence within each slice.
            smoothed = new ushort[ydim, xdim];
            for (int y=0; y<ydim; y++) {
                for (int x=0; x<xdim; x++) {
                    // The same nine weights along y, rows clamped to the slice.
                    int sum = 4*im[z,y,x]+6*im[z,Math.Max(0,y-1),x]+4*im[z, Math.Max(0,y-2),x];
                    sum += im[z,Math.Max(0,y-3),x]+im[z,Math.Max(0,y-4),x];
                    sum+=6*im[z,Math.Min(ydim-1,y+1),x]+4*im[z,Math.Min(ydim-1,y+2),x];
                    sum+=im[z,Math.Min(ydim-1,y+3),x]+im[z,Math.Min(ydim-1,y+4),x];
                    smoothed[y,x] = Mconvert.toUshort(sum/28.0);
                }
            }
            Array.Copy(smoothed, im.GetSlice(z), smoothed.Length);
            });
            
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomial5ParallelXY ... done ");
            }
        }
        
        /// slow in X direction
        public static void smoothBinomial5ParallelZ(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            // should be double[,] with even and odd columns
            // or slices alternating
            Console.WriteLine("smoothBinomial5ParallelZ");
            // Parallel over rows y: each iteration reads and writes only voxels with its own y
            // across all slices, so iterations never overlap. smoothed is indexed [z,x] for that
            // row.
            Parallel.For(0, ydim, y => {
                ushort[,] smoothed = new ushort[zdim, xdim]; // the neighbours are read unsmoothed
                for (int z=0; z<zdim; z++) {
                    for (int x=0; x<xdim; x++) {
                        // The same nine weights along z, slices clamped to the volume.
                        int sum = 4*im[z,y,x]+6*im[Math.Max(0,z-1),y,x]+4*im[Math.Max(0,z-2),y,x];
                        sum += im[Math.Max(0,z-3),y,x]+im[Math.Max(0,z-4),y,x];
                        sum+=6*im[Math.Min(zdim-1,z+1),y,x]+4*im[Math.Min(zdim-1,z+2),y,x];
                        sum+=im[Math.Min(zdim-1,z+3),y,x]+im[Math.Min(zdim-1,z+4),y,x];
                        smoothed[z,x] = Mconvert.toUshort(sum/28.0);
                    }
                }
                // Written back only after the whole row plane is computed, so all z taps read
                // unsmoothed values.
                for (int z=0; z<zdim; z++) {
                    for (int x=0; x<xdim; x++) {
                        im[z,y,x] = smoothed[z,x];
                    }
                }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomial5ParallelZ ... done ");
            }

        }
        public static void smoothBinomial3ParallelXYZ (this IImageVolume16bitSlices image) {
            DateTime startTime = DateTime.Now;
            // 1-2-1 smoothing in-plane first, then along z; elapsed time printed.
            smoothBinomial3ParallelXY(image);
            smoothBinomial3ParallelZ(image);
            Console.WriteLine("smoothBinomial3ParallelXYZ millisec " + (DateTime.Now-startTime).TotalMilliseconds);
         }
        
        public static void smoothBinomial3ParallelX(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            
            // should be double[,] with even and odd columns
            Console.WriteLine("smoothBinomial3ParallelX");
            Parallel.For(0, zdim, z => {
            ushort[,] smoothed = new ushort[ydim, xdim]; // the neighbours are read unsmoothed
            for (int y=0; y<ydim; y++) {
                for (int x=0; x<xdim; x++) {
                    // 1-2-1 weights over x-1..x+1, clamped at the ends, divided by 4: 10, 20, 40
                    // gives (10+40+40)/4 = 22.5 before conversion.
                    int sum = 2*im[z,y,x]+im[z,y,Math.Max(0,x-1)]+im[z,y,Math.Min(xdim-1,x+1)];
                    smoothed[y,x] = Mconvert.toUshort(sum/4.0);
                }
            }
            // Buffered, so the taps read unsmoothed values; copied back to the slice afterwards.
            Array.Copy(smoothed, im.GetSlice(z), smoothed.Length);
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomial5ParallelX ... done ");
            }
        }
        
        public static void smoothBinomial3ParallelXY(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            
            // should be double[,] with even and odd columns

            Console.WriteLine("smoothBinomial3ParallelXY");
            Parallel.For(0, zdim, z => {
            ushort[,] smoothed = new ushort[ydim, xdim]; // the neighbours are read unsmoothed
            for (int y=0; y<ydim; y++) {
                for (int x=0; x<xdim; x++) {
                    // X pass of the 1-2-1 filter into a buffer.
                    int sum = 2*im[z,y,x]+im[z,y,Math.Max(0,x-1)]+im[z,y,Math.Min(xdim-1,x+1)];
                    smoothed[y,x] = Mconvert.toUshort(sum/4.0);
                }
            }
            Array.Copy(smoothed, im.GetSlice(z), smoothed.Length);
            
            smoothed = new ushort[ydim, xdim];
            // The Y pass loops x outer and y inner; because results go to a buffer, the loop order
            // does not affect them.
            for (int x=0; x<xdim; x++) {
                for (int y=0; y<ydim; y++) {
                    int sum = 2*im[z,y,x]+im[z,Math.Max(0,y-1),x]+im[z, Math.Min(ydim-1,y+1),x];
                    smoothed[y,x] = Mconvert.toUshort(sum/4.0);
                }
            }
            Array.Copy(smoothed, im.GetSlice(z), smoothed.Length);
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomial3ParallelXY ... done ");
            }
        }
        public static void smooth11XY(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            
            // should be double[,] with even and odd columns

            Console.WriteLine("smooth11XY");
            Parallel.For(0, zdim, z => {
            for (int y=0; y<ydim; y++) {
                for (int x=0; x<xdim; x++) {
                    // Weights -1,-1,3,3,-1 over x-2..x+2 sum to 3, so dividing by 3 keeps constant
                    // rows unchanged. Values are written in place, so the x-1 and x-2 taps read
                    // results already written in this pass, and the loop order affects the result.
                    int sum = 3*im[z,y,x] - im[z,y,Math.Max(0,x-2)] - im[z,y,Math.Max(0,x-1)];
                    sum+=3*im[z,y,Math.Min(xdim-1,x+1)] - im[z, y, Math.Min(xdim-1,x+2)];
                    im[z,y,x] = Mconvert.toUshort(sum/3.0);
                }
            }
            
            for (int x=0; x<xdim; x++) {
                for (int y=0; y<ydim; y++) {
                    // The same weights along y, also in place, reading the X result of this slice.
                    int sum = 3*im[z,y,x] - im[z,Math.Max(0,y-2),x] - im[z,Math.Max(0,y-1),x];
                    sum+=3*im[z,Math.Min(ydim-1,y+1),x] - im[z,Math.Min(ydim-1,y+2),x];
                    im[z,y,x] = Mconvert.toUshort(sum/3.0);
                }
            }

            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smooth11XY ... done ");
            }
        }
        
        
        /// slow in X direction
        public static void smoothBinomial3ParallelZ(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            // should be double[,] with even and odd columns
            // or slices alternating
            Console.WriteLine("smoothBinomial3ParallelZ");
            // Parallel over rows y; each iteration buffers its z-by-x plane, so the z taps read
            // unsmoothed values.
            Parallel.For(0, ydim, y => {
                ushort[,] smoothed = new ushort[zdim, xdim]; // the neighbours are read unsmoothed
                for (int z=0; z<zdim; z++) {
                    for (int x=0; x<xdim; x++) {
                        // 1-2-1 along z, slices clamped at both ends.
                        int sum = 2*im[z,y,x]+im[Math.Max(0,z-1),y,x]+im[Math.Min(zdim-1,z+1),y,x];
                        smoothed[z,x] = Mconvert.toUshort(sum/4.0);
                    }
                }
                for (int z=0; z<zdim; z++) {
                    for (int x=0; x<xdim; x++) {
                        im[z,y,x] = smoothed[z,x];
                    }
                }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smoothBinomial3ParallelZ ... done ");
            }

        }
         
        public static void smooth11Z(this IImageVolume16bitSlices image) {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16) image; //aint clean oop
            
            // should be double[,] with even and odd columns
            // or slices alternating
            Console.WriteLine("smooth11Z");
            Parallel.For(0, ydim, y => {
                for (int z=0; z<zdim; z++) {
                    for (int x=0; x<xdim; x++) {
                        // Weights -1,-1,3,3,-1 along z, written in place, so the z-1 and z-2 taps
                        // read values already written for this row.
                        int sum = 3*im[z,y,x]-im[Math.Max(0,z-2),y,x]-im[Math.Max(0,z-1),y,x];
                        sum+=3*im[Math.Min(zdim-1,z+1),y,x]-im[Math.Min(zdim-1,z+2),y,x];
                        im[z,y,x] = Mconvert.toUshort(sum/3.0);
                    }
                }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("smooth11Z ... done ");
            }

        }

      
        #endregion
      
       /// <summary>
        /// Converts the passed HU (floating-point) value to the equivalent stored
        /// raw image value.
        /// </summary>
        public static int toRawVal(this IImageVolume16bitSlices image, double HUval) {
            // Rounds HU minus intercept to the nearest integer: with intercept -1024, 40.4 HU
            // gives 1064.
            return (int)Math.Round(HUval - image.Intercept);
        }

        /// <summary>
        /// Converts the passed raw image value to the equivalent floating-point HU
        /// value.
        /// </summary>
        public static double toHUVal(this IImageVolume16bitSlices image, int rawVal) {
            // Inverse of toRawVal up to rounding: 1064 gives 40 HU for intercept -1024.
            return (double)rawVal + image.Intercept;
        }
        

      

        ///<summary>
        /// Converts the passed array indices to millimetre coordinates by
        /// scaling them with the voxel size.
        ///</summary>
        public static DoublePoint3D toMM(this IImageVolume image, int x, int y, int z) {
            // No origin offset is added: (2,3,4) with spacing 0.5, 0.5, 2 gives (1, 1.5, 8).
            return new DoublePoint3D(x * image.VoxelSizeX, y * image.VoxelSizeY, z * image.VoxelSizeZ);
        }
        //converts from array coordinate system of image to MM coordinates in same ASIS oriented space
        public static DoublePoint3D toMM(this IImageVolume image, IntPoint3D p) {
            return new DoublePoint3D(p.x * image.VoxelSizeX, p.y * image.VoxelSizeY, p.z * image.VoxelSizeZ);
        }
        public static DoublePoint3D toMM(this IImageVolume image, DoublePoint3D p) {
            // Same scaling for fractional indices.
            return new DoublePoint3D(p.x * image.VoxelSizeX, p.y * image.VoxelSizeY, p.z * image.VoxelSizeZ);
        }
        
         public static IntPoint3D toVox(this IImageVolume image, DoublePoint3D p) {
            // Inverse of toMM: millimetres divided by voxel size per axis, returned as an
            // IntPoint3D.
            return new IntPoint3D(p.x / image.VoxelSizeX, p.y / image.VoxelSizeY, p.z /image.VoxelSizeZ);
        }


        /// <summary>
        /// Computes the bounding box / the amount of space representented by
        /// this image (based on the number of image voxels x voxelSize). Note that
        /// the origin of the returned width, height and depth is undefined.
        /// </summary>
        public static DoublePoint3D extentMM(this IImageVolume image) {
            // Per-axis count times spacing; 512 voxels of 0.7 mm give 358.4 mm.
            return new DoublePoint3D(image.NrOfVoxelsX * image.VoxelSizeX,
                image.NrOfVoxelsY * image.VoxelSizeY, image.NrOfVoxelsZ * image.VoxelSizeZ);
        }

        /// <summary>
        /// Returns true if the passed point is inside the image volume.
        /// </summary>
        public static bool isInside(this IImageVolume image, IntPoint3D p) {
            // Upper bounds are exclusive.
            if (p.x >= 0 && p.x < image.NrOfVoxelsX &&
                    p.y >= 0 && p.y < image.NrOfVoxelsY &&
                    p.z >= 0 && p.z < image.NrOfVoxelsZ) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Returns true if the passed point is inside the image volume but not on
        /// 1 one of its 6 planes
        /// </summary>
        public static bool isInside1(this IImageVolume image, IntPoint3D p) {
            // Excludes a one-voxel shell, matching the ±1 reach of the central-difference methods.
            if (p.x >= 1 && p.x < image.NrOfVoxelsX -1 &&
                    p.y >= 1 && p.y < image.NrOfVoxelsY -1 &&
                    p.z >= 1 && p.z < image.NrOfVoxelsZ -1) {
                return true;
            } else {
                return false;
            }
        }
        
        ///<summary>
        /// returns a maximum intensity projection in the coronal plane, restricted to the mask
        ///</summary>
        public static IImageVolume16bitSlices MIPmaskedCoronal(this IImageVolume image, IImageVolume maskIm) {
            if (maskIm == null) {
                // With no mask the image masks itself, so only voxels above 0 count.
                maskIm = image;
            }
            // Both volumes must be ImageRWslices16; these casts throw otherwise.
            ImageRWslices16 im = (ImageRWslices16) image;
            ImageRWslices16 labelIm = (ImageRWslices16) maskIm;
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY; // maskIm is same dimensions as image
            int zdim = image.NrOfVoxelsZ;
            // Result is one slice with rows indexed by z and columns by x, spacing (X, Z, Y).
            ImageRWslices16 mipSlice = new ImageRWslices16(xdim, zdim, 1, im.VoxelSizeX, im.VoxelSizeZ, im.VoxelSizeY);
            if (zdim >= 100) {
                Console.WriteLine("MIPmaskedCoronal");
            }
            // Parallel over z; each iteration writes only row z of mipSlice.
            Parallel.For(0, zdim, z => {
            for (int x=0; x<xdim; x++) {
                int maxVal = 0;
                for (int y=0; y<ydim; y++) {
                    // Maximum along y over masked voxels; a column with no masked voxel, or only
                    // zeros, gives 0.
                    if (labelIm[z,y,x] > 0) { // foreground
                        if (im[z,y,x] > maxVal)
                        {
                            maxVal = im[z,y,x];
                        }
                    }
                }
                mipSlice[0,z,x] = maxVal;
            }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("MIPmaskedCoronal ... done ");
            }
            return mipSlice;
        }
        public static IImageVolume16bitSlices MIPsubtractedCoronal(this IImageVolume16bitSlices image, IImageVolume16bitSlices vesselImage) {
            
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            // Same one-slice layout as the masked coronal projection.
            ImageRWslices16 mipSlice = new ImageRWslices16(xdim, zdim, 1, image.VoxelSizeX, image.VoxelSizeZ, image.VoxelSizeY);
           if (zdim >= 100) {
                System.Console.WriteLine("MIPsubtractedCoronal");
           }
            Parallel.For(0, zdim, z => {
            for (int x=0; x<xdim; x++) {
                int maxVal = 0;
                for (int y=0; y<ydim; y++) {
                    // Projects the largest positive value of image minus vesselImage along y;
                    // columns where the vessel image is everywhere at least as bright give 0.
                    if ((image[z,y,x] - vesselImage[z,y,x]) > maxVal)
                    {
                        maxVal = image[z,y,x] - vesselImage[z,y,x];
                    }
                }
                mipSlice[0,z,x] = maxVal;
            }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("MIPsubtractedCoronal ... done ");
            }
            return mipSlice;
        }
        
        ///<summary>
        /// returns a maximum intensity projection in the sagittal plane, restricted to the mask
        ///</summary>
        public static IImageVolume16bitSlices MIPmaskedSagittal(this IImageVolume image, IImageVolume maskIm) {
            if (maskIm == null) {
                maskIm = image;
            }
            ImageRWslices16 im = (ImageRWslices16) image;
            ImageRWslices16 labelIm = (ImageRWslices16) maskIm;
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY; // maskIm is same dimensions as image
            int zdim = image.NrOfVoxelsZ;
            // One slice with rows indexed by z and columns by y, spacing (Y, Z, X).
            ImageRWslices16 mipSlice = new ImageRWslices16(ydim, zdim, 1, im.VoxelSizeY, im.VoxelSizeZ, im.VoxelSizeX);
            if (zdim >= 100) {
                Console.WriteLine("MIPmaskedSagittal");
            }
            Parallel.For(0, zdim, z => {
            for (int y=0; y<ydim; y++) {
                int maskedMax = 0;
                for (int x=0; x<xdim; x++) {
                    // Maximum along x over masked voxels; unmasked columns give 0.
                    if (labelIm[z,y,x] > 0){ // foreground
                        if (im[z,y,x] > maskedMax) {
                            maskedMax = im[z,y,x];
                        }
                    }
                }
                mipSlice[0,z,y] = maskedMax;
            }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("MIPmaskedSagittal ... done ");
            }
            return mipSlice;
        }
        ///<summary>
        /// returns a maximum intensity projection in the coronal plane
        ///</summary>
        public static IImageVolume16bitSlices MIPcoronal(this IImageVolume16bitSlices image) {
            int ymin = 0;
            int ymax = image.NrOfVoxelsY;
            // Full depth: ymax is exclusive, so all rows are included.
            return MIPcoronal(image, ymin,ymax);
        }
        ///<summary>
        /// returns a maximum intensity projection in the coronal plane,
        /// allows limiting AP depth where MIP is computed.
        ///</summary>
        public static IImageVolume16bitSlices MIPcoronal(this IImageVolume16bitSlices image, int ymin, int ymax) {
            
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 mipSlice = new ImageRWslices16(xdim, zdim, 1, image.VoxelSizeX, image.VoxelSizeZ, image.VoxelSizeY);
           if (zdim >= 100) {
                System.Console.WriteLine("MIPcoronal");
           }
            Parallel.For(0, zdim, z => {
            for (int x=0; x<xdim; x++) {
                int maxVal = 0;
                // ymin is inclusive and ymax exclusive; every z and x gets its maximum over that y
                // range, starting from 0.
                for (int y=ymin; y<ymax; y++) {
                    if (image[z,y,x] > maxVal)
                    {
                        maxVal = image[z,y,x];
                    }
                }
                mipSlice[0,z,x] = maxVal;
            }
            });
            if (zdim >= 100) {
                System.Console.WriteLine ("MIPcoronal ... done ");
            }
            return mipSlice;
        }
     public static System.Windows.Media.Imaging.BitmapSource makeScaledBitMap (this IImageVolume16bitSlices image, double window, double level) {

        // Columns use VoxelSizeX; the row count is the physical height divided by it, so pixels
        // are square. 256 rows of 1.4 mm at 0.7 mm columns give 512 rows.
        double resolution = image.VoxelSizeX;
       
        System.Windows.Media.PixelFormat pxFormat = System.Windows.Media.PixelFormats.Bgr32;
        int coldim = image.NrOfVoxelsX;
        int rowdim = (int) Math.Round(image.NrOfVoxelsY*image.VoxelSizeY/resolution);
      
        // Bgr32 uses 32 bits per pixel, so bytesPerLine is 4 bytes per column and bytePerPixel is
        // 4.
        int bytesPerLine = (coldim * pxFormat.BitsPerPixel + 7) / 8;
        int bytePerPixel = bytesPerLine/coldim;
        byte[] imageBytes = new byte[bytesPerLine*rowdim];
       
        // Window and level map values from level-window/2 to level+window/2 linearly onto 0..1,
        // clamped. With window 400 and level 40, 240 and above give 255, -160 and below give 0,
        // and 40 gives 127 after the byte cast truncates 127.5.
        double minvalue = level-window/2;
        double normalize = 1/window;
        
        for (int rowdim_i = 0; rowdim_i < rowdim; rowdim_i++) {
            // rr spreads the output rows over source rows 0..NrOfVoxelsY-1 and is then flipped, so
            // output row 0 shows the last source row; only slice 0 is read.
            double rr = rowdim_i/(double)(rowdim-1)*(image.NrOfVoxelsY-1);
            rr = image.NrOfVoxelsY-1-rr;
            for (int coldim_i = 0; coldim_i < coldim; coldim_i++) {
                double value = image[0,rr,coldim_i];

                value = normalize*(value-minvalue);
                if(value < 0){
                    value = 0;
                }else if (value > 1){
                    value = 1;
                }
                value *= 255;
                
                // Byte offset of the pixel: column times 4 plus row times the stride.
                int pos = coldim_i * bytePerPixel  + rowdim_i*bytesPerLine;
                byte val = (byte) value;
                imageBytes[pos] = val;// Blue
                pos++;
                imageBytes[pos] = val;// Green
                pos++;
                imageBytes[pos] = val;// Red
                pos++;
                imageBytes[pos] = 255;// Alpha
            }//for each pixel
        }//for each row
        // 96 dpi and no palette; the stride matches the buffer layout above.
        System.Windows.Media.Imaging.BitmapSource sourceBMP =  System.Windows.Media.Imaging.BitmapSource.Create(coldim,rowdim,96,96,pxFormat,null,imageBytes,bytesPerLine);
        return sourceBMP;
        }
    
    #endregion
    
    #region GaussianConvolution
        //for this test iso resolutions
        const double GaussSupport = 4;
        
         /// <summary>
         /// Smooths only slice sliceNr, in place. Kernels come from sigma in millimetres and each
         /// axis's spacing; the boundary handling is chosen inside the convolve methods from the
         /// image's boundaryMode.
         /// </summary>
         public static void SmoothGaussXY (this IImageVolume16bitSlices image, double sigma, BoundaryType boundaryMode, int sliceNr) {
            // A sigma of 0 or less leaves the image untouched.
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);

            // In place: convolveSliceX buffers each row before writing, so reading and writing the
            // same volume still gives a plain convolution.
            convolveSliceX(sliceNr, image, image, kernelX);
            convolveSliceY(sliceNr, image, image, kernelY);
        }
         public static void SmoothGaussXY (this IImageVolume16bitSlices image, double sigma , BoundaryType boundaryMode = BoundaryType.zero) {
            Console.WriteLine("SmoothGaussXY ...  ");
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            
            // Slices are independent for the X and Y passes, so they run in parallel, and each
            // convolve call allocates its own line buffer.
            Parallel.For(0, image.NrOfVoxelsZ, z => {
             convolveSliceX(z, image, image, kernelX);
             convolveSliceY(z, image, image, kernelY);
            });
            Console.WriteLine("SmoothGaussXY ... done ");
        }
        public static void SmoothGaussXYZ (this IImageVolume16bitSlices image, IImageVolume8bitSlices mask, double sigma) {
            Console.WriteLine("SmoothGaussXYZ ...  ");
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);
            
            Parallel.For(0, image.NrOfVoxelsZ, z => {
            // Only voxels with a nonzero mask value are replaced; the others keep their values but
            // still contribute to neighbouring sums.
            convolveSliceX(z, image, image, mask, kernelX);
            convolveSliceY(z, image, image, mask, kernelY);
            });

            // The Z pass reads across slices, so it runs after all parallel slice passes have
            // finished.
            convolveZ(image, image, mask, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }
         public static void SmoothGaussXYZ (this IImageVolume16bitSlices image, double sigma) {
            Console.WriteLine("SmoothGaussXYZ ...  ");
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);
            
            Parallel.For(0, image.NrOfVoxelsZ, z => {
            convolveSliceX(z, image, image, kernelX);
            convolveSliceY(z, image, image, kernelY);
            });

            // Unmasked Z pass over every voxel.
            convolveZ(image, image, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }
        public static void SmoothGaussXYZ (this IImageVolume8bitSlices image, double sigma) {
            Console.WriteLine("SmoothGaussXYZ ...  ");
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);
            
            Parallel.For(0, image.NrOfVoxelsZ, z => {
            convolveSliceX(z, image, image, kernelX);
            convolveSliceY(z, image, image, kernelY);
            });

            // 8-bit version; results are rounded into bytes.
            convolveZ(image, image, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }
        public static void SmoothGaussYZ (this IImageVolume16bitSlices image, double sigma) {
            Console.WriteLine("SmoothGaussYZ ...  ");
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);
            
            Parallel.For(0, image.NrOfVoxelsZ, z => {
                // Y and Z only; the X direction is untouched.
                convolveSliceY(z, image, image, kernelY);
            });

            convolveZ(image, image, kernelZ);
            Console.WriteLine("SmoothGaussYZ ... done ");
        }

        
        public static void SmoothGaussXYZintoCopy (this IImageVolume16bitSlices image, IImageVolume16bitSlices smoothedIm, double sigma, BoundaryType boundaryMode) {
            Console.WriteLine("SmoothGaussXYZintoCopy ...  ");
            // Returns without writing when the target is missing or differently sized.
            if (smoothedIm == null || !smoothedIm.HasEqualDimensionsTo(image)){
                return;
            }
            if (sigma <= 0 ) return;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);
            
            Parallel.For(0, image.NrOfVoxelsZ, z => {
            // The X pass reads the source and writes smoothedIm; the Y and Z passes then work in
            // place on smoothedIm, so the source keeps its values.
            convolveSliceX(z, image, smoothedIm, kernelX);
            convolveSliceY(z, smoothedIm, smoothedIm, kernelY);
            });

            convolveZ(smoothedIm, smoothedIm, kernelZ);
            Console.WriteLine("SmoothGaussXYZintoCopy ... done ");
        }
        
        
        /// Computes the coefficients of a sampled Gaussian kernel or of its first or second derivative
    public static float[] KernelX (this IImageVolume image, double sigma, double support, int derivative) {
        int i;  
        // Half-width in voxels: sigma 1.5 mm, support 4 and 0.75 mm voxels give l = 8 and n = 17
        // taps.
        int l = (int) Math.Round(support * sigma / image.VoxelSizeX);
        int n = 2 * l + 1;

        float[] kernel = new float[n];
        float sumg = 0;
         for (i = 0; i < n; i++) {
            // Tap positions are physical offsets in millimetres, so sigma is in millimetres.
            double x = (i - l) * image.VoxelSizeX;
            switch (derivative) {
                case 0: // G 
                    kernel[i] = (float) (Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma));
                    break;
                case 1: // Gx
                    // First derivative of the Gaussian; odd in x, so its taps sum to zero.
                    kernel[i] = (float) (-x * Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma*sigma*sigma));
                    break;
                case 2: //Gaussian second derivative Gxx
                    // Second derivative, (x²-σ²)·G/σ⁴; negative at the centre.
                    kernel[i] = (float) ((x - sigma)*(x + sigma) * Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma*sigma*sigma*sigma*sigma));
                    break;
                // Any other derivative value leaves all taps at 0.
                default:
                    break;
            }
        }
        // Only the smoothing kernel is normalised to sum 1, which keeps constant regions constant
        // despite cutting the Gaussian off at ±l; derivative kernels keep their sampled
        // amplitudes.
        if (derivative == 0) {
            // normalize coeffcient
            sumg = 0;
             for (i = 0; i < n; i++) {
                 sumg += kernel[i];
             }
             for (i = 0; i < n; i++) {
                 kernel[i] /= sumg;
             }
        }
        return kernel;
    }
    
    private static float[] KernelY (this IImageVolume image, double sigma, double support, int derivative) {
        int i = 0; 
        
        // Same construction using VoxelSizeY.
        int l = (int) Math.Round(support * sigma / image.VoxelSizeY);
        int n = 2 * l + 1;

        float[] kernel = new float[n];
        float sumg = 0;
         for (i = 0; i < n; i++) {
            double x = (i - l) * image.VoxelSizeY;
            switch (derivative) {
                case 0: // G 
                    kernel[i] = (float) (Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma));
                    break;
                case 1: // Gx
                    kernel[i] = (float) (-x * Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma*sigma*sigma));
                    break;
                case 2: //Gaussian second derivative Gxx
                    kernel[i] = (float) ((x - sigma)*(x + sigma) * Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma*sigma*sigma*sigma*sigma));
                    break;
                default:
                    break;
            }
        }
        if (derivative == 0) {
            // normalize coeffcient
            sumg = 0;
             for (i = 0; i < n; i++) {
                 sumg += kernel[i];
             }
             for (i = 0; i < n; i++) {
                 kernel[i] /= sumg;
             }
        }
        return kernel;
    }
        private static float[] KernelZ (IImageVolume image, double sigma, double support, int derivative) {
        int i = 0; 
        
        // Same construction using VoxelSizeZ; thick slices give few taps, e.g. sigma 1 and 2.5 mm
        // slices give l = 2 and 5 taps.
        int l = (int) Math.Round(support * sigma / image.VoxelSizeZ);
        int n = 2 * l + 1;

        float[] kernel = new float[n];
        float sumg = 0;
        Console.WriteLine("kernelZ n(3sigma) " + n);
         for (i = 0; i < n; i++) {
            double x = (i - l) * image.VoxelSizeZ;
            switch (derivative) {
                case 0: // G 
                    kernel[i] = (float) (Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma));
                    break;
                case 1: // Gx
                    kernel[i] = (float) (-x * Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma*sigma*sigma));
                    break;
                case 2: //Gaussian second derivative Gxx
                    kernel[i] = (float) ((x - sigma)*(x + sigma) * Math.Exp(-x*x/(2.0*sigma*sigma))/(Math.Sqrt(2.0*Math.PI)*sigma*sigma*sigma*sigma*sigma));
                    break;
                default:
                    break;
            }
        }
        if (derivative == 0) {
            // normalize coeffcient
            sumg = 0;
             for (i = 0; i < n; i++) {
                 sumg += kernel[i];
             }
             for (i = 0; i < n; i++) {
                 kernel[i] /= sumg;
             }
        }
        return kernel;
    }

        public static void convolveSliceX (int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsX];

        // Zero boundary applies only when the image is an ImageRW with boundaryMode zero: taps
        // outside the row are skipped, so edge values drop by the missing weights. Otherwise
        // out-of-range taps read the nearest edge voxel.
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    vals[x] = 0;
                    // i walks the source positions x-l..x+l while j walks the kernel, so kernel
                    // index 0 pairs with x-l.
                    for (int i = x -l, j = 0; i <= x + l; i++, j++) {
                        if (i >= 0 && i< image.NrOfVoxelsX) {
                            vals[x] += image[z,y,i] * kernel[j];
                        }
                    }
                }
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // After rounding, negative sums (possible with derivative kernels) become 0
                    // before the ushort cast.
                    smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[x]));
                }
            }
        } else {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    vals[x] = 0;
                    for (int i = x -l, j = 0; i <= x + l; i++, j++) {
                        vals[x] += image[z,y,Math.Min(image.NrOfVoxelsX-1, Math.Max(0,i))] * kernel[j]; 
                    }
                }
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[x]));
                }
            }
        }
    }
    public static void convolveSliceX (int z, IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsX];

        // Same boundary choice for 8-bit volumes.
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    vals[x] = 0;
                    for (int i = x -l, j = 0; i <= x + l; i++, j++) {
                        if (i >= 0 && i< image.NrOfVoxelsX) {
                            vals[x] += image[z,y,i] * kernel[j];
                        }
                    }
                }
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // Rounded, floored at 0 and cast to byte.
                    smoothIm[z,y,x] = (byte) Math.Max(0, Math.Round(vals[x]));
                }
            }
        } else {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    vals[x] = 0;
                    for (int i = x -l, j = 0; i <= x + l; i++, j++) {
                        vals[x] += image[z,y,Math.Min(image.NrOfVoxelsX-1, Math.Max(0,i))] * kernel[j]; 
                    }
                }
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    smoothIm[z,y,x] = (byte) Math.Max(0, Math.Round(vals[x]));
                }
            }
        }
    }
        public static void convolveSliceY (int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsY];
        // Column-wise version: vals holds one full column of the slice before it is written back.
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    vals[y] = 0;
                    for (int i = y -l, j = 0; i <= y + l; i++, j++) {
                        if (i >= 0 && i< image.NrOfVoxelsY) {
                            vals[y] += image[z,i,x] * kernel[j];
                        }
                    }
                }
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    // Rounded and floored at 0 before the ushort cast.
                    smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[y]));
                }
            }
        } else {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    vals[y] = 0;
                    for (int i = y -l, j = 0; i <= y + l; i++, j++) {
                        vals[y] += image[z,Math.Min(image.NrOfVoxelsY-1, Math.Max(0,i)),x] * kernel[j]; 
                    }
                }
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[y]));
                }
            }
        }
    }
    
    public static void convolveSliceY (int z, IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsY];
        // 8-bit column-wise version with the same boundary choice.
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    vals[y] = 0;
                    for (int i = y -l, j = 0; i <= y + l; i++, j++) {
                        if (i >= 0 && i< image.NrOfVoxelsY) {
                            vals[y] += image[z,i,x] * kernel[j];
                        }
                    }
                }
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    smoothIm[z,y,x] = (byte) Math.Max(0, Math.Round(vals[y]));
                }
            }
        } else {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    vals[y] = 0;
                    for (int i = y -l, j = 0; i <= y + l; i++, j++) {
                        vals[y] += image[z,Math.Min(image.NrOfVoxelsY-1, Math.Max(0,i)),x] * kernel[j]; 
                    }
                }
                for (int y = 0; y < image.NrOfVoxelsY; y++) {
                    smoothIm[z,y,x] = (byte) Math.Max(0, Math.Round(vals[y]));
                }
            }
        }
    }

    //only mask voxels are recomputed
    public static void convolveSliceX (int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, IImageVolume8bitSlices mask, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsX];
        // The boundary choice is made once. Taps inside the row always count; taps outside count,
        // clamped to the edge, only when the boundary is not zero.
        bool zeroBoundary = image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero;
        for (int y = 0; y < image.NrOfVoxelsY; y++) {
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                // Masked-out voxels skip both the sum and the write, so their vals entries are
                // left as they were but never stored.
                if (mask[z,y,x] != 0) {
                    vals[x] = 0;
                    for (int i = x -l, j = 0; i <= x + l; i++, j++) {
                        if (i >= 0 && i< image.NrOfVoxelsX) {
                            vals[x] += image[z,y,i] * kernel[j];
                        } else if (!zeroBoundary) {
                            vals[x] += image[z,y,Math.Min(image.NrOfVoxelsX-1, Math.Max(0,i))] * kernel[j];
                        }
                    }
                }
            }
            for (int x = 0; x < image.NrOfVoxelsX; x++) {
                if (mask[z,y,x] != 0) {
                    smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[x]));
                }
            }
        }
    }
    //only mask voxels are recomputed
    public static void convolveSliceY (int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, IImageVolume8bitSlices mask, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsY];
        // Same masked scheme along y.
        bool zeroBoundary = image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero;
        for (int x = 0; x < image.NrOfVoxelsX; x++) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                if (mask[z,y,x] != 0) {
                    vals[y] = 0;
                    for (int i = y -l, j = 0; i <= y + l; i++, j++) {
                        if (i >= 0 && i< image.NrOfVoxelsY) {
                            vals[y] += image[z,i,x] * kernel[j];
                        } else if (!zeroBoundary) {
                            vals[y] += image[z,Math.Min(image.NrOfVoxelsY-1, Math.Max(0,i)),x] * kernel[j];
                        }
                    }
                }
            }
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                if (mask[z,y,x] != 0) {
                    smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[y]));
                }
            }
        }
    }

    //z direction is kernel direction
    public static void convolveZ (IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        // vals holds one z column; each (x,y) column is summed completely before it is written
        // back, which lets the method run in place.
        float[] vals = new float[image.NrOfVoxelsZ];
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    // The loops run serially over every (x,y) column of the volume.
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        vals[z] = 0;
                        for (int i = z -l, j = 0; i <= z + l; i++, j++) {
                            if (i >= 0 && i< image.NrOfVoxelsZ) {
                                vals[z] += image[i,y,x] * kernel[j];
                            }
                        }
                    }
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        } else {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        vals[z] = 0;
                        for (int i = z -l, j = 0; i <= z + l; i++, j++) {
                            vals[z] += image[Math.Min(image.NrOfVoxelsZ-1, Math.Max(0,i)),y,x] * kernel[j]; 
                        }
                    }
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        }
    }
    //z direction is kernel direction
    public static void convolveZ (IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm,  IImageVolume8bitSlices  mask,  float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsZ];
        // Masked Z version: only voxels with a nonzero mask are summed and written.
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        if (mask[z,y,x] != 0) {
                            vals[z] = 0;
                            for (int i = z -l, j = 0; i <= z + l; i++, j++) {
                                if (i >= 0 && i< image.NrOfVoxelsZ) {
                                    vals[z] += image[i,y,x] * kernel[j];
                                }
                            }
                        }
                    }
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        if (mask[z,y,x] != 0)
                        smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        } else {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        if (mask[z,y,x] != 0) {
                            vals[z] = 0;
                            for (int i = z -l, j = 0; i <= z + l; i++, j++) {
                                vals[z] += image[Math.Min(image.NrOfVoxelsZ-1, Math.Max(0,i)),y,x] * kernel[j]; 
                            }
                        }
                    }
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        if (mask[z,y,x] != 0)
                        smoothIm[z,y,x] = (ushort) Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        }
    }
    
    public static void convolveZ (IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel) {
        int n = kernel.Length;
        int l = (n - 1)/2;
        
        float[] vals = new float[image.NrOfVoxelsZ];
        // 8-bit Z version, rounded into bytes.
        if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero) {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        vals[z] = 0;
                        for (int i = z -l, j = 0; i <= z + l; i++, j++) {
                            if (i >= 0 && i< image.NrOfVoxelsZ) {
                                vals[z] += image[i,y,x] * kernel[j];
                            }
                        }
                    }
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        smoothIm[z,y,x] = (byte) Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        } else {
            for (int y = 0; y < image.NrOfVoxelsY; y++) {
                for (int x = 0; x < image.NrOfVoxelsX; x++) {
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        vals[z] = 0;
                        for (int i = z -l, j = 0; i <= z + l; i++, j++) {
                            vals[z] += image[Math.Min(image.NrOfVoxelsZ-1, Math.Max(0,i)),y,x] * kernel[j]; 
                        }
                    }
                    for (int z = 0; z < image.NrOfVoxelsZ; z++) {
                        smoothIm[z,y,x] = (byte) Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        }
    }
    #endregion



    #region DistanceMeasures
    public static void drawLine (this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp, int fillVal) {
        // step is the largest absolute coordinate difference, so consecutive samples move at most
        // one voxel on any axis; (0,0,0) to (4,2,1) gives step 4 and five samples.
        int step = Math.Max(Math.Max(Math.Abs(p.x-pp.x),Math.Abs(p.y-pp.y)),Math.Abs(p.z-pp.z));
        for (double n = 0; n <= step; n++) {
            // n=0 lands on pp and n=step on p, so drawing starts at pp.
            IntPoint3D srcp = new IntPoint3D((p.x*n+pp.x*(step-n))/step, (p.y*n+pp.y*(step-n))/step,(p.z*n+pp.z*(step-n))/step);
            // Leaving the volume in x or y, or going below z=0, ends the walk.
            if (srcp.x < 0 || srcp.x >= image.NrOfVoxelsX || srcp.y < 0 || srcp.y >=image.NrOfVoxelsY || srcp.z < 0) {
                break;
            }
            // Passing the last slice also ends the walk.
            if ( srcp.z >= image.NrOfVoxelsZ) {
                return;
            }
            image[srcp.z,srcp.y,srcp.x] = fillVal;
        }
    }

     public static List<DoublePoint3D> drawLineCollectPoints(this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp) {
        List<DoublePoint3D> points = new List<DoublePoint3D> ();
        // Same stepping, but the fractional coordinates are kept and returned in voxel units,
        // ordered from pp toward p.
        int step = Math.Max(Math.Max(Math.Abs(p.x-pp.x),Math.Abs(p.y-pp.y)),Math.Abs(p.z-pp.z));
        for (double n = 0; n <= step; n++) {
            DoublePoint3D d = new DoublePoint3D((p.x*n+pp.x*(step-n))/step, (p.y*n+pp.y*(step-n))/step,(p.z*n+pp.z*(step-n))/step);
            // Stops at the first point outside the volume.
            if (d.x < 0 || d.x >= image.NrOfVoxelsX || d.y < 0 || d.y >=image.NrOfVoxelsY || d.z < 0 || d.z >= image.NrOfVoxelsZ) {
                break;
            }
            points.Add(d);
        }
        return points;
    }
    
    public static List<DoublePoint3D> drawLineCollectPointsMM(this IImageVolume16bitSlices image, double x, double y, double z, double x2, double y2,double z2) {
        List<DoublePoint3D> points = new List<DoublePoint3D> ();
        // Steps by the smallest voxel spacing: a 10 mm segment with a 0.5 mm minimum gives 20
        // steps and 21 points.
        double mindim = Math.Min(Math.Min(Math.Abs(image.VoxelSizeX), Math.Abs(image.VoxelSizeY)),Math.Abs(image.VoxelSizeZ));
        double dist = Math.Sqrt((x-x2)*(x-x2)+(y-y2)*(y-y2)+(z-z2)*(z-z2));
        int step = (int) Math.Round(dist/mindim);
        
        for (double n = 0; n <= step; n++) {
            DoublePoint3D d = new DoublePoint3D((x*n+x2*(step-n))/step, (y*n+y2*(step-n))/step,(z*n+z2*(step-n))/step);
            // Bounds are in millimetres, from 0 to count times spacing on each axis; points are
            // listed from the second point toward the first.
            if (d.x < 0 || d.x >= image.NrOfVoxelsX * image.VoxelSizeX || d.y < 0 || 
            d.y >=image.NrOfVoxelsY* image.VoxelSizeY || d.z < 0 || d.z >= image.NrOfVoxelsZ*image.VoxelSizeZ) {
                break;
            }
            points.Add(d);
        }
        return points;
    }
    #endregion


    #region Curvature
     public static double[] isophoteCurvatureDirectional (this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh,  DoubleVector3D minG) {
        double[] kappa = new double[3];
        // Needs a two-voxel margin; closer voxels return all zeros.
        if (p.x  < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2) {
            return kappa;
        }
        // ra is twice the capped centre value, used by the three second differences.
        double ra =  2*Math.Min(clampHigh, image[p.z, p.y, p.x]);
        double Hxy, Hxx, Hyy, Hxz, Hyz, Hzz;

        // Diagonal entries are twice the one-voxel second difference; off-diagonal entries are the
        // four-point cross difference. Every sample is capped at clampHigh.
        Hxx =2 * (Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 1]) - ra);
        Hyy =  2* (Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x]) - ra);
        Hzz =  2* (Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x]) - ra);
        Hxy =  Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1])
                               - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]);
        Hxz =  Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1])
                               - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]);
        Hyz =  Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x])
                               - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]);
        
        // laplaceH is the trace of these entries; its magnitude scales the results.
        double laplaceH = Hxx + Hyy + Hzz;
        DoubleVector3D m1 = new DoubleVector3D(Hxx, Hxy, Hxz);
        // Subtracts from each Hessian row its component along minG (dot product, then scaling);
        // for a unit-length minG this removes the minG direction from the rows.
        m1 -= (minG*m1)*minG;
        DoubleVector3D m2 = new DoubleVector3D(Hxy, Hyy, Hyz);
        m2 -= (minG*m2)*minG;
        DoubleVector3D m3 = new DoubleVector3D(Hxz, Hyz, Hzz);
        m3 -= (minG*m3)*minG;
        
        double Trace = m1.x+m2.y+m3.z;
        double TraceSquare = m1.LengthSquared() + m2.LengthSquared() + m3.LengthSquared();
        double lmax = 0.0;
        double lmin = 0.0;
        // lmax and lmin are the two numbers whose sum is Trace and whose squares sum to
        // TraceSquare: (T ± √(2S - T²))/2. T=6 and S=20 give 4 and 2.
        double discriminant = 2.0*TraceSquare-Trace*Trace;
        if (discriminant >= 0.0) {
            discriminant = Math.Sqrt(discriminant);
            lmax = (Trace + discriminant)/2.0;
            lmin = (Trace - discriminant)/2.0;
            // Ordered so that lmax has the larger magnitude.
            if (Math.Abs(lmin) > Math.Abs(lmax)) {
                double h = lmax;
                lmax = lmin;
                lmin = h;
            }
            // Both values are multiplied by |laplaceH|.
            lmax*= Math.Abs(laplaceH);
            lmin*= Math.Abs(laplaceH);
            kappa[1] = lmax;
            kappa[2] = lmin;
        } else {
            Console.WriteLine("what happened !?   D:" + discriminant);
        }
        // kappa[0] is always 0 in this variant; the Frobenius variant stores the gradient
        // magnitude there.
        kappa[0] = 0.0;
        return kappa;
    }

    public static double[] isophoteCurvatureFrobenius (this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minGradMag) {
        double[] kappa = new double[3];
        if (p.x  < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2) {
            return kappa;
        }
        // Each difference is the previous minus the next sample, the negative of the usual central
        // difference; the sign does not matter for the projection because g enters twice.
        double fx = Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) - Math.Min(clampHigh, image[p.z, p.y, p.x + 1]);
        double fy = Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x]);
        double fz = Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x]);
        double gradMagnitude = Math.Sqrt(fx * fx + fy * fy + fz * fz);
        
        // Below minGradMag all zeros are returned, including kappa[0].
        if (gradMagnitude < minGradMag) { //useless curvature
            return kappa;
        }
        
        double ra =  2*Math.Min(clampHigh, image[p.z, p.y, p.x]);
        double Hxy, Hxx, Hyy, Hxz, Hyz, Hzz;

        // Same capped entries as in isophoteCurvatureDirectional.
        Hxx =2 * (Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 1]) - ra);
        Hyy =  2* (Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x]) - ra);
        Hzz =  2* (Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x]) - ra);
        Hxy =  Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1])
                               - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]);
        Hxz =  Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1])
                               - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]);
        Hyz =  Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x])
                               - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]);
        double laplaceH = Hxx + Hyy + Hzz;

        // Unit gradient direction; gradMagnitude is at least minGradMag here, so for a positive
        // minGradMag the division is safe from zero.
        DoubleVector3D g = new DoubleVector3D(fx,fy,fz)/gradMagnitude;

        DoubleVector3D m1 = new DoubleVector3D(Hxx, Hxy, Hxz);
        // Removes the gradient component from each Hessian row.
        m1 -= (g*m1)*g;
        
        DoubleVector3D m2 = new DoubleVector3D(Hxy, Hyy, Hyz);
        m2 -= (g*m2)*g;

        DoubleVector3D m3 = new DoubleVector3D(Hxz, Hyz, Hzz);
        m3 -= (g*m3)*g;
        

        
        double Trace = m1.x+m2.y+m3.z;

        double TraceSquare = m1.LengthSquared() + m2.LengthSquared() + m3.LengthSquared();
        
        double lmax = 0.0;
        double lmin = 0.0;
        // Same sum/square-sum split as in the directional variant.
        double discriminant = 2.0*TraceSquare-Trace*Trace;
        if (discriminant >= 0.0) {
            discriminant = Math.Sqrt(discriminant);
            lmax = (Trace + discriminant)/2.0;
            lmin = (Trace - discriminant)/2.0;
            if (Math.Abs(lmin) > Math.Abs(lmax)) {
                double h = lmax;
                lmax = lmin;
                lmin = h;
            }
            // Scaled by |laplaceH| divided by the gradient magnitude.
            lmax*= Math.Abs(laplaceH)/gradMagnitude;
            lmin*= Math.Abs(laplaceH)/gradMagnitude;
            kappa[1] = lmax;
            kappa[2] = lmin;
        } else {
            Console.WriteLine("what happened !?   D:" + discriminant);
        }
        
        // kappa[0] returns the gradient magnitude used for the cutoff and scaling.
        kappa[0] = gradMagnitude;
        return kappa;
    }
    
    public static double[] isophoteCurvatureFrobenius_origSlow (this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minGrad) {
        double[] kappa = new double[3];
        if (p.x  < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2) {
            return kappa;
        }
        // Same capped, sign-reversed gradient as the Frobenius variant.
        double fx = Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) - Math.Min(clampHigh, image[p.z, p.y, p.x + 1]);
        double fy = Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x]);
        double fz = Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x]);
        double gradMagnitude = Math.Sqrt(fx * fx + fy * fy + fz * fz);
        
        if (gradMagnitude < minGrad) { //no curvature
            return kappa;
        }
        
        double ra =  2*Math.Min(clampHigh, image[p.z, p.y, p.x]);
        double Hxy, Hxx, Hyy, Hxz, Hyz, Hzz;
        //method derivatives 1
        Hxx =2 * (Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 1]) - ra);
        Hyy =  2* (Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x]) - ra);
        Hzz =  2* (Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x]) - ra);
        Hxy =  Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1])
                               - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]);
        Hxz =  Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1])
                               - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]);
        Hyz =  Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x])
                               - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]);
        double laplaceH = Hxx + Hyy + Hzz;

        // Unit gradient as a plain array for the matrix products below.
        double[] gradVec = new double[3] {fx/gradMagnitude, fy/gradMagnitude, fz/gradMagnitude};
        int size = 3;
        double[,] H = new double[size,size];
        H[0,0] = Hxx;
        H[1,1] = Hyy;
        H[2,2] = Hzz;
        
        H[0,1] = Hxy;
        H[0,2] = Hxz;
        H[1,2] = Hyz;
        //symmetric Hessian
        H[1,0] = H[0,1];
        H[2,0] = H[0,2];
        H[2,1] = H[1,2];
        
        double[,] M = new double[size,size];
        int i,j;
        // M = I - g·gᵀ, the projector onto the plane orthogonal to g.
        for (i = 0; i < size; i++) {
            for (j = 0; j < size; j++) {
                M[i,j] = -1.0*gradVec[i]*gradVec[j];
            }
        }
        for (i = 0; i < size; i++) {
            M[i,i]+=1;
        }
        double[,] MHM  = new double[size,size];
        int k;
        //M*H
        for (i = 0; i < size; i++) {
            // MHM first holds M·H.
            for (j = 0; j < size; j++) { // columns
                MHM[i,j]= 0;
                for (k = 0; k < size; k++) {
                    MHM[i,j]+=M[i,k]*H[k,j];
                }
            }
        }
        //having M*H, reuse H to copy MHM*M
        for (i = 0; i < size; i++) {
            // H is then overwritten with (M·H)·M, the Hessian projected on both sides.
            for (j = 0; j < size; j++) { // columns
                H[i,j]= 0;
                for (k = 0; k < size; k++) {
                    H[i,j]+=MHM[i,k]*M[k,j];
                }
            }
        }

        // Trace of the projected matrix.
        double Trace = 0;
        for (i = 0; i < size; i++) {
            Trace+= H[i,i];
        }
        double TraceSquare = 0;
        // TraceSquare is the sum of squares of all entries.
        for (i = 0; i < size; i++) {
            for (j = 0; j < size; j++) {
                TraceSquare+= H[i,j]*H[i,j];
            }
        }

        double lmax =0;
        double lmin =0;
        // Same eigenvalue split and |laplaceH|/gradMagnitude scaling as in
        // isophoteCurvatureFrobenius.
        double discriminant = 2*TraceSquare-Trace*Trace;
        if (discriminant >= 0) {
            discriminant = Math.Sqrt(discriminant);
            lmax = (Trace + discriminant)/2;
            lmin = (Trace - discriminant)/2;
            if (Math.Abs(lmin) > Math.Abs(lmax)) {
                double h = lmax;
                lmax = lmin;
                lmin = h;
            }
            lmax*= Math.Abs(laplaceH)/gradMagnitude;
            lmin*= Math.Abs(laplaceH)/gradMagnitude;
            kappa[1] = lmax;
            kappa[2] = lmin;
        } else {
            Console.WriteLine("what happened !?   D:" + discriminant);
        }
        kappa[0] = gradMagnitude;
        return kappa;
    }

    #endregion
    
    #region EigenvalueComputations

public static  double[] HesseEigenvaluesClampCubic(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minLap){
    
        int xi = p.x;
        int yi = p.y;
        int zi = p.z;

        int clampVal = clampHigh;
        double voxelSpanX = image.VoxelSizeX;
        double voxelSpanY = image.VoxelSizeY;
        double voxelSpanZ =  image.VoxelSizeZ;
        double[] retVal = new double[5];

        // Needs a two-voxel margin; closer points return all zeros.
        if (xi < 2 || yi < 2 || zi < 2 || xi >= image.NrOfVoxelsX - 2 || yi >= image.NrOfVoxelsY - 2 || zi >= image.NrOfVoxelsZ - 2) {
            return retVal;
        }
        // Twice the capped centre value, shared by the three diagonal terms.
        double ra =  2*Math.Min(clampVal, image[zi, yi, xi]);
        //Laplace is the trace, is 0 in ideal curvature ridge but the axial vessels give a bad minimum in the trace computations
        //so clamping minimum more than 50% makes no sense
        double temp =  (Math.Min(clampVal, image[zi, yi, xi - 2]) + Math.Min(clampVal, image[zi, yi, xi + 2])
                               - ra)/(voxelSpanX*voxelSpanX);
        // Diagonal entries use samples two voxels away divided by the squared spacing, and the
        // off-diagonals use one-voxel cross differences divided by the spacing product. Both
        // approximate four times the second derivative, so the matrix is consistently about 4× the
        // Hessian in mm units.
        double m =  (Math.Min(clampVal, image[zi, yi - 2, xi]) + Math.Min(clampVal, image[zi, yi + 2, xi]) -
                         ra)/(voxelSpanY*voxelSpanY);
        double n =  (Math.Min(clampVal, image[zi - 2, yi, xi]) + Math.Min(clampVal, image[zi + 2, yi, xi])
                               - ra)/(voxelSpanZ*voxelSpanZ);
        double lap = temp + m + n;
        // Near-flat points with |trace| ≤ minLap return all zeros.
        if (Math.Abs(lap) <= minLap) {
            return retVal;
        }
       
    //Hesse matrix, is symmetric

    double Hxy =  (Math.Min(clampVal, image[zi, yi - 1, xi - 1]) + Math.Min(clampVal, image[zi, yi + 1, xi + 1]) -
                           Math.Min(clampVal, image[zi, yi - 1, xi + 1]) - Math.Min(clampVal, image[zi, yi + 1, xi - 1])) /
               (voxelSpanX * voxelSpanY);
    // Cross differences in the x-z and y-z planes, each divided by its spacing product.
    double Hxz =  (Math.Min(clampVal, image[zi - 1, yi, xi - 1]) + Math.Min(clampVal, image[zi + 1, yi, xi + 1]) -
                           Math.Min(clampVal, image[zi - 1, yi, xi + 1]) - Math.Min(clampVal, image[zi + 1, yi, xi - 1])) /
               (voxelSpanX * voxelSpanZ);
    double Hyz =  (Math.Min(clampVal, image[zi - 1, yi - 1, xi]) + Math.Min(clampVal, image[zi + 1, yi + 1, xi]) -
                           Math.Min(clampVal, image[zi - 1, yi + 1, xi]) - Math.Min(clampVal, image[zi + 1, yi - 1, xi])) /
               (voxelSpanY * voxelSpanZ);
    
    //Trace Hessematrix[x,x] = H[0][0], Hessematrix[y,y] = H[1][1], Hessematrix[z,z] = H[2][2]
   
    int size = 3;
    // Builds the full symmetric 3×3 matrix for the solver.
    double[,] hessemat = new double[size,size];
    hessemat[0,0] = temp;
    hessemat[1,1] = m;
    hessemat[2,2] = n;
    
    hessemat[0,1]  = Hxy;
    hessemat[1,2]  = Hyz;
    hessemat[0,2]  = Hxz;
    //symmetric Hessian
    hessemat[1,0] = hessemat[0,1];
    hessemat[2,0] = hessemat[0,2];
    hessemat[2,1] = hessemat[1,2];
    double[] eigenvalues;
    // An exactly diagonal matrix already holds its eigenvalues on the diagonal, which
    // orderEigenvalues sorts; otherwise the cubic solver is used.
    if (Hxy == 0.0 && Hyz == 0.0 && Hxz == 0.0) {
        eigenvalues = new double[3];
        eigenvalues[0] = temp;
        eigenvalues[1] = m;
        eigenvalues[2] = n;
        orderEigenvalues(eigenvalues);
    } else {
        eigenvalues = pfh_cl_eigenVec3D(hessemat);
    }
    // retVal holds the three eigenvalues by decreasing magnitude and their Euclidean norm at index
    // 3; index 4 stays 0 here.
    retVal[0] = eigenvalues[0];
    retVal[1] = eigenvalues[1];
    retVal[2] = eigenvalues[2];
    double magn =Math.Sqrt(eigenvalues[0]*eigenvalues[0] + eigenvalues[1]*eigenvalues[1] + eigenvalues[2]*eigenvalues[2]);
    retVal[3] = magn;
    return retVal;
}
  
 public static  double[] HesseEigenvaluesClampCubicSimple(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh)
{
        double[] retVal = new double[5];
        int xi = p.x;
        int yi = p.y;
        int zi = p.z;
        int volSizeX = image.NrOfVoxelsX;
        int volSizeY = image.NrOfVoxelsY;
        int volSizeZ = image.NrOfVoxelsZ;
        
        // Same two-voxel margin, written as xi > N-3.
        if (xi < 2 || xi > volSizeX - 3 || yi < 2 || yi > volSizeY - 3 || zi < 2 || zi > volSizeZ - 3) {
            return retVal;
        }

        //Laplace is the trace, is 0 in ideal curvature ridge but the axial vessels give a bad minimum in the trace computations
        //so clamping minimum more than 50% makes no sense
        double ra =  2*Math.Min(clampHigh, image[zi, yi, xi]);
        // Unscaled two-voxel second differences: no spacing division, so values are in raw
        // intensity units.
        double temp =  (Math.Min(clampHigh, image[zi, yi, xi - 2])+ Math.Min(clampHigh, image[zi, yi, xi + 2])- ra);
        double m = (Math.Min(clampHigh, image[zi, yi - 2, xi]) + Math.Min(clampHigh, image[zi, yi + 2, xi]) -
                  ra );
        
        double n =  (Math.Min(clampHigh, image[zi - 2, yi, xi]) + Math.Min(clampHigh, image[zi + 2, yi, xi]) -
                  ra );
        
        // retVal[4] receives the trace and is set before the eigenvalues are computed, so it is
        // kept even when they are not.
        retVal[4] = temp + m + n;
       
    //Hesse matrix, is symmetric
    double Hxy =  Math.Min(clampHigh, image[zi, yi - 1, xi - 1]) + Math.Min(clampHigh, image[zi, yi + 1, xi + 1])
                               - Math.Min(clampHigh, image[zi, yi - 1, xi + 1]) - Math.Min(clampHigh, image[zi, yi + 1, xi - 1]);
    // One-voxel cross differences, also unscaled.
    double Hxz =  Math.Min(clampHigh, image[zi - 1, yi, xi - 1]) + Math.Min(clampHigh, image[zi + 1, yi, xi + 1])
                               - Math.Min(clampHigh, image[zi - 1, yi, xi + 1]) - Math.Min(clampHigh, image[zi + 1, yi, xi - 1]);
    double Hyz =  Math.Min(clampHigh, image[zi - 1, yi - 1, xi]) + Math.Min(clampHigh, image[zi + 1, yi + 1, xi])
                               - Math.Min(clampHigh, image[zi - 1, yi + 1, xi]) - Math.Min(clampHigh, image[zi + 1, yi - 1, xi]);
    
    //Trace Hessematrix[x,x] = H[0][0], Hessematrix[y,y] = H[1][1], Hessematrix[z,z] = H[2][2]
   
    int size = 3;
    double[,] hessemat = new double[size,size];
    hessemat[0,0] = temp;
    hessemat[1,1] = m;
    hessemat[2,2] = n;
    
    hessemat[0,1]  = Hxy;
    hessemat[1,2]  = Hyz;
    hessemat[0,2]  = Hxz;
    //symmetric Hessian
    hessemat[1,0] = hessemat[0,1];
    hessemat[2,0] = hessemat[0,2];
    hessemat[2,1] = hessemat[1,2];

    double[] eigenvalues;
    // Diagonal shortcut as in HesseEigenvaluesClampCubic.
    if (Hxy == 0.0 && Hyz == 0.0 && Hxz == 0.0) {
        eigenvalues = new double[3];
        eigenvalues[0] = temp;
        eigenvalues[1] = m;
        eigenvalues[2] = n;
        orderEigenvalues(eigenvalues);
    } else {
        eigenvalues = pfh_cl_eigenVec3D(hessemat);
    }
    
    if (double.IsNaN(eigenvalues[0])) {
        return retVal;
    }
    // Indices 0..2 hold the eigenvalues by decreasing magnitude and index 3 their norm.
    retVal[0] = eigenvalues[0];
    retVal[1] = eigenvalues[1];
    retVal[2] = eigenvalues[2];

    double magn =Math.Sqrt(eigenvalues[0]*eigenvalues[0] + eigenvalues[1]*eigenvalues[1] + eigenvalues[2]*eigenvalues[2]);
    retVal[3] = magn;
    return retVal;
}
  
    #endregion

    
    #region HessianCommon
    
    private static double[,] getHesseMatrix(IImageVolume16bitSlices im, int x, int y, int z, int clampVal, double minLap) {
    
    // Returns null within one voxel of any face.
    if (x < 1 || x >= im.NrOfVoxelsX -1 || y < 1 || y >= im.NrOfVoxelsY -1 || z < 1 || z >= im.NrOfVoxelsZ - 1) {
        return null;
    }
    double ra = 2 * Math.Min(clampVal, im[z,y, x]);
    double hxx = -ra  + Math.Min(clampVal, im[z,y,x+1])+Math.Min(clampVal, im[z,y,x-1]);
    double hyy = -ra  + Math.Min(clampVal, im[z,y+1,x])+Math.Min(clampVal, im[z,y-1,x]);
    double hzz = -ra  + Math.Min(clampVal, im[z+1,y,x])+Math.Min(clampVal, im[z-1,y,x]);
    double lap=hxx + hyy + hzz;
        // Returns null unless the Laplacian is below -minLap, so only voxels brighter than their
        // neighbours pass. With minLap 50, -30 is rejected and -80 kept; the default 0 keeps any
        // strictly negative value.
        if (lap >= - minLap) {
        return null;
    }
    
    // Four-point cross differences of capped samples.
    double hxy =  Math.Min(clampVal, im[z, y - 1, x - 1]) + Math.Min(clampVal, im[z, y + 1, x + 1])
                           - Math.Min(clampVal, im[z, y - 1, x + 1]) - Math.Min(clampVal, im[z, y + 1, x - 1]);
    double hxz =  Math.Min(clampVal, im[z - 1, y, x - 1]) + Math.Min(clampVal, im[z + 1, y, x + 1])
                           - Math.Min(clampVal, im[z - 1, y, x + 1]) - Math.Min(clampVal, im[z + 1, y, x - 1]);
    double hyz =  Math.Min(clampVal, im[z - 1, y - 1, x]) + Math.Min(clampVal, im[z + 1, y + 1, x])
                           - Math.Min(clampVal, im[z - 1, y + 1, x]) - Math.Min(clampVal, im[z + 1, y - 1, x]);
    
    //Trace Hessematrix[x,x] = H[0][0], Hessematrix[y,y] = H[1][1], Hessematrix[z,z] = H[2][2]
    hxx*=2;
    // The diagonal is doubled after the test, so the threshold applies to the undoubled sum.
    hyy*=2;
    hzz*=2;

    double[,] hessemat = new double[3,3];
    hessemat[0,0] = hxx;
    hessemat[1,1] = hyy;
    hessemat[2,2] = hzz;

    // Only the upper triangle is filled; getHesseNormalFromMatrix mirrors it before use.
    hessemat[0,1]  = hxy;
    hessemat[0,2]  = hxz;
    hessemat[1,2]  = hyz;
    return hessemat;
    }
    
    //nabla () /|nabla (| has largest curvature in image direction
    //like partial f/partialX ... partial f/partialZ
    // x is column, y is row z depth
    private static DoubleVector3D getHesseNormalFromMatrix(double[,] m) {
        DoubleVector3D hMin = new DoubleVector3D();
        //symmetric
        m[1,0] = m[0,1];
        m[2,0] = m[0,2];
        m[2,1] = m[1,2];
        CovarianceMatrix3x3 cv3 = new CovarianceMatrix3x3(m);
        double[] val = cv3.GetEigenvals();
        DoubleVector3D[] vec = cv3.GetEigenVectors();
        // Returns the first eigenvector only when the first eigenvalue is negative and more than
        // 1.5 times the magnitude of the second, e.g. -90 against -50; otherwise the zero vector.
        if (val[0] < 0 && Math.Abs(val[0]) > 1.5*Math.Abs(val[1])) {
            hMin = new DoubleVector3D(vec[0]);
        }
        return hMin;
    }
    
    public static DoubleVector3D getHesseNormal(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minLap = 0.0) {
        // Null from getHesseMatrix, at borders or for too weak a Laplacian, gives the zero vector.
        double[,] mat = getHesseMatrix(image,p.x,p.y,p.z,clampHigh,minLap);
        if (mat != null) {
            DoubleVector3D hMin = getHesseNormalFromMatrix(mat);
        return hMin;
        }
        return new DoubleVector3D();
    }

    #endregion
    
    #region Eigenvalues

    public static void orderEigenvalues(double[] eigval) {
        // Three compare-and-swap steps sort by decreasing magnitude in place: [1,-5,3] becomes
        // [-5,1,3] and then [-5,3,1].
        if (Math.Abs(eigval[0]) < Math.Abs(eigval[1])) {
            double temp;
            temp = eigval[0];
            eigval[0] = eigval[1];
            eigval[1] = temp;
        }
        if (Math.Abs(eigval[0]) < Math.Abs(eigval[2])) {
            double temp;
            temp = eigval[0];
            eigval[0] = eigval[2];
            eigval[2] = temp;
        }
        if (Math.Abs(eigval[1]) < Math.Abs(eigval[2])) {
            double temp;
            temp = eigval[1];
            eigval[1] = eigval[2];
            eigval[2] = temp;
        }
    }

    /*  Computing Eigenvalues of a Symmetric Matrix
        http://www.zeuscmd.com/tutorials/opengl/Lighting/Matrix3x3Eigenvalues.php
        Tested with Maple
    */
    public static double[] pfh_cl_eigenVec3D(double[,] M) {
        double[] ret = new double[3];

        //M -= L*I
        //Set up characteristic polynomial
        //-L^3 + a * L^2 + b * L + c
        //det(M - L*I)
        double a = -1 * M[0,0] - M[1,1] - M[2,2];
        double b = -1 * M[0, 1] * M[1, 0] + M[0, 0] * M[1, 1] - M[0, 2] * M[2, 0] + M[0, 0] * M[2, 2] - 
            M[1, 2] * M[2, 1] + M[1, 1] * M[2, 2];
        double c;
        double d = -1 * M[0, 1] * M[1, 2] * M[2, 0] + M[0, 2] * M[1, 1] * M[2, 0] - M[0, 2] * M[1, 0] * M[2, 1] + M[0, 0] * M[1, 2] * M[2, 1] +
            M[0, 1] * M[1, 0] * M[2, 2] - M[0, 0] * M[1, 1] * M[2, 2];

        //(L - E1)(L - E2)(L - E3) = 0 OR L^3 + A * L^2 + B * L + C = 0
        //http://en.wikipedia.org/wiki/Cubic_function
        double p = (3 * b - a * a) / 3;
        double q = 2 * (a * a * a) / 27 - (a * b) / 3 + d;

        //Cubic Discriminant
        //http://en.wikipedia.org/wiki/Cubic_function
        double CD = ((p * p * p / 9) + (q * q * .25));
        // Returns zeros when CD exceeds 1e-6 or p is positive.
        if (CD > 1.0E-6 || (p) > 0 )
        {
            return ret;
        } 
        // c takes the sign of q and the magnitude √(|p|/3); the roots are then -2c·cos(θ/3 +
        // 2πk/3) - a/3 for k = 0, 1, 2.
        c = (q < 0 ? -1 : 1) *Math.Sqrt(Math.Abs(p) / 3);
        double temp = q / (2 * c * c * c);
        // When CD lies within 1e-6 of zero, temp is snapped to ±1, which yields a repeated root.
        if (CD > -1.0E-6)
        {
            temp = temp / Math.Abs(temp);
        }

        // An arccos argument outside [-1,1] returns zeros.
        if (Math.Abs(temp) > 1)
        {
            return ret;
        }

        //Compute theta, use theta/3, 2pi/3 + theta/3, 4pi/3 + theta/3
        double theta = Math.Acos(temp);

        //Cubic roots
        ret[0] = -2.0 * c * Math.Cos(theta / 3.0) - a / 3.0;
        // The three angles are θ/3 shifted by 0, 2π/3 and 4π/3.
        ret[1] = -2.0 * c * Math.Cos(theta / 3.0 + 2.0 * Math.PI / 3.0) - a / 3.0;
        ret[2] = -2.0 * c * Math.Cos(theta / 3.0 + 4.0 * Math.PI / 3.0) - a / 3.0;
        //returns an ordered set of eigenValues with eigenValues[0] being the largest absolute value
        double temp2;
        
        // Sorted by decreasing magnitude. Worked case diag(3,2,1): a=-6, b=11, d=-6, p=-1, q=0,
        // c=√(1/3), θ=π/2, roots 1, 3, 2, sorted to 3, 2, 1.
        if (Math.Abs(ret[0]) < Math.Abs(ret[1])) {
            temp2 = ret[0];
            ret[0] = ret[1];
            ret[1] = temp2;
        }
        if (Math.Abs(ret[0]) < Math.Abs(ret[2])) {
            temp2 = ret[0];
            ret[0] = ret[2];
            ret[2] = temp2;
        }
        if (Math.Abs(ret[1]) < Math.Abs(ret[2])) {
            temp2 = ret[1];
            ret[1] = ret[2];
            ret[2] = temp2;
        }
        // A NaN leading value returns zeros.
        if (Double.IsNaN(ret[0])) {
            return new double[3];
        }
        return ret;
    }

        
   /// <summary>
   /// Tolerance for the Newton step size and for treating both Gershgorin bounds as zero.
   /// </summary>
   const double TOL = 1.0e-7;// Tolerance for NR3:zroots

	// Newton Raphson with deflation, ordered eigenvalues
    public static double[] eigenValuesNewtonRaphson(double A11, double A12, double A13, double A22, double A23, double A33)
	{
		double[] w = new double[3];
		// Bound the roots (Gerschgorin's circle test)

		double mlower = A11-(Math.Abs(A12)+Math.Abs(A13));
		// Every eigenvalue lies within some diagonal entry plus or minus its row's off-diagonal
		// magnitudes; mlower and mupper grow to cover all three intervals.
		double mupper = A11+(Math.Abs(A12)+Math.Abs(A13));
		double g = A22-(Math.Abs(A12)+Math.Abs(A23));

		if (g < mlower) mlower = g;
		g = A22+(Math.Abs(A12)+Math.Abs(A23));

		if (g > mupper) mupper = g;
		g = A33-(Math.Abs(A13)+Math.Abs(A23));

		if (g < mlower) mlower = g;
		g = A33+(Math.Abs(A13)+Math.Abs(A23));

		if (g > mupper) mupper = g;
		// Both bounds near zero means the matrix is essentially zero, so zeros are returned.
		if (Math.Abs(mlower) < TOL && Math.Abs(mupper) < TOL) return w;

		// c1, c2 and c3 make poly(x) = x³ + c3x² + c2x + c1 = det(xI - A): c3 is minus the trace,
		// c2 the sum of principal minors and c1 minus the determinant.
		double c1 = A11*A23*A23 + A22*A13*A13 + A33*A12*A12 - A11*A22*A33 - 2.0*A12*A13*A23;
		double c2 = A11*A22 + A11*A33 + A22*A33 - A12*A12 - A13*A13 - A23*A23;
		double c3 = -(A11+A22+A33);

		double z = c1 + mlower*(c2+mlower*(c3+mlower));

		// Orients the bracket so that poly is negative at mlower; the bracket update below relies
		// on that.
		if (z > 0.0)
		{
			g = mupper;
			mupper = mlower;
			mlower = g;
		}

		double dx = 0.5 * (mupper - mlower);
		double del = dx;
		double x = A11;
		// Starts from the diagonal entry of smallest magnitude.
		if (Math.Abs(A22) < Math.Abs(x)) x = A22;		// better extreme to start
		if (Math.Abs(A33) < Math.Abs(x)) x = A33;
		double zr, zi;
		double zd;

		double fval = c1 + x*(c2+x*(c3+x));		// poly(x)
		double d_dx_fval = c2 + x*(2.0*c3 + 3.0*x);	// d(poly(x))dx
		int j;
		for (j = 1; j <= 20; j++)
		{
			if (fval == 0.0) break;
			// Safeguarded Newton: bisect when the Newton step would leave the bracket or would not
			// halve the previous step, otherwise take the Newton step; at most 20 iterations.
			if (x+dx > mupper || x+dx < mlower || Math.Abs(2.0 * fval) > Math.Abs(del*d_dx_fval))
			{	// use bisection
				dx = (mupper - mlower) / 2.0;
				x = mlower + dx;
			}
			else
			{	// use Newton-Raphson
				dx = fval/d_dx_fval;
				x -= dx;
			}
			if (Math.Abs(dx) < TOL) break;

			/* Evaluate poly & its derivative */
			fval = c1 + x*(c2+x*(c3+x));
			// poly and its derivative at the new x; the bracket end whose sign matches poly moves
			// to x.
			d_dx_fval = c2 + x*(2.0*c3 + 3.0*x);
			/* Update search interval */
			if (fval < 0.0)
				mlower = x;
			else
				mupper = x;
			del = dx;
		}
		// Deflation: dividing poly by (x - root) leaves x² + zr·x + zi, with zr = root + c3 and zi
		// = c2 + root·zr.
		zr = x+c3;
		zi = c2 + x*zr;
		zd = zr*zr - 4.0*zi;
		double x1,x2;
		// Real roots in cancellation-free form: x1 = (-zr - sign(zr)·√zd)/2 and x2 = zi/x1 from
		// the product of roots. For eigenvalues 1, 2, 3 with root 1: zr=-5, zi=6, zd=1, x1=3,
		// x2=2.
		if (zd > 0.0)	// real roots
		{
			double sgnb = (zr > 0.0) ? - 1.0 : 1.0;
			double temp = -zr + sgnb* Math.Sqrt(zd);
			x1 = 0.5 * temp;
			x2 = zi/x1;
		}
		else			// complex or repeated roots
		{
			// When zd ≤ 0 both take -zr/2, the real part or the double root.
			x1 = -zr/2.0;
			x2 = x1;
		}

		// sort
		zr = x;
		zi = x1;
		zd = x2;

		// Sorted by increasing magnitude into zr, zi, zd, then stored in reverse so w[0] has the
		// largest magnitude; the example gives w = [3, 2, 1].
		if (Math.Abs(zr) > Math.Abs(zi)) { g = zr; zr = zi; zi = g; }
		if (Math.Abs(zi) > Math.Abs(zd)) { g = zi; zi = zd; zd = g; }
		if (Math.Abs(zr) > Math.Abs(zi)) { g = zr; zr = zi; zi = g; }

		w[2] = zr;
		w[1] = zi;
		w[0] = zd;
		
		return w;
	}
    #endregion


    #region Ridgeness
    //use maximum intensity ridge and compute a Laplacian estimation along clamped Gradient direction
    //sqrt(2) is the effective approximate length of the extracted gradient direction !!!
    public static double LaplaceDirectional(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D gradDir) {
        // Half the sum of the samples at ±gradDir minus the centre: a centre of 100 with both
        // sides at 60 gives -40, negative on a bright ridge.
        double laplace = -1.0*image[z,y,x];
        double vSpace = image.VoxelSizeX;
        // The direction is scaled by VoxelSizeX before it is used as an index offset.
        gradDir *= vSpace; // in mm
        laplace += 0.5*image[z+gradDir.z,y+gradDir.y,x+gradDir.x];
        laplace += 0.5*image[z-gradDir.z,y-gradDir.y,x-gradDir.x];
        return laplace;
    }
    ///<summary>
    /// sqrt(2) is the effective approximate length of the extracted gradient direction !!!
    ///</summary>
    public static double LaplaceDirectionalClamped(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D gradDir, int clampVal) {
        // Same as LaplaceDirectional, with every sample capped at clampVal.
        double laplace = -1.0*System.Math.Min(clampVal, image[z,y,x]);
        // This variant scales the direction by VoxelSizeY.
        double vSpace = image.VoxelSizeY;
        gradDir *= vSpace; // in mm
        laplace += 0.5*System.Math.Min(clampVal, image[z+gradDir.z,y+gradDir.y,x+gradDir.x]);
        laplace += 0.5*System.Math.Min(clampVal, image[z-gradDir.z,y-gradDir.y,x-gradDir.x]);
        return laplace;
    }
    
    ///<summary>
    /// length is the search length in mm, accumulated over the span
    ///</summary>
    public static double LaplaceLine(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D lineDir, double length, int clampVal) {
        double laplace = 0;
        double n = 0;
        // vSpace is the scan step in millimetres along the line.
        double vSpace = image.VoxelSizeY;
        //convert dir in mm to dir in unit voxel steps
        DoubleVector3D voxelDir = new DoubleVector3D(lineDir.x/image.VoxelSizeX, 
            lineDir.y/image.VoxelSizeY, lineDir.z/image.VoxelSizeZ);
        // split linedir into two orthogonal directions
        DoubleVector3D halfstepDir = new DoubleVector3D(lineDir.x/image.VoxelSizeX, 
            lineDir.z/image.VoxelSizeY, -lineDir.y/image.VoxelSizeZ);
        // scan from -length to length
        double i = -length;
        // Samples run from -length to +length mm in steps of VoxelSizeY: length 2 with step 1
        // gives i = -2..2, five samples. Each adds the capped centre with weight -1 and the two
        // side samples at ±halfstepDir with weight 0.5. halfstepDir maps (lx,ly,lz) to (lx,lz,-ly)
        // before scaling, which for directions with zero x is perpendicular to lineDir in the yz
        // plane.
        while (i <= length) {
            DoublePoint3D v = new DoublePoint3D(x+i*voxelDir.x,y+i*voxelDir.y,z+i*voxelDir.z);
            laplace += -1.0*System.Math.Min(clampVal, image[v.z,v.y,v.x]);
            laplace +=0.5*System.Math.Min(clampVal, image[v.z+halfstepDir.z,v.y+halfstepDir.y,v.x+halfstepDir.x]);
            laplace +=0.5*System.Math.Min(clampVal, image[v.z-halfstepDir.z,v.y-halfstepDir.y,v.x-halfstepDir.x]);
            n++;
            i += vSpace;
        }
        // Averaged over the samples; with none the result stays 0.
        if (n > 0) {
            laplace /= n;
        }
        return laplace;
    }
    public static double LaplaceLineMedian(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D lineDir, double length, int clampVal) {
        List<double>  halfLap1 = new List<double>();
        List<double>  halfLap2 = new List<double>();
        List<double>  centerLap = new List<double>();
    
        double vSpace = image.VoxelSizeY;
        //convert dir in mm to dir in unit voxel steps
        DoubleVector3D voxelDir = new DoubleVector3D(lineDir.x/image.VoxelSizeX, 
            lineDir.y/image.VoxelSizeY, lineDir.z/image.VoxelSizeZ);
        // split linedir into two orthogonal directions
        DoubleVector3D halfstepDir = new DoubleVector3D(lineDir.x/image.VoxelSizeX, 
            lineDir.z/image.VoxelSizeY, -lineDir.y/image.VoxelSizeZ);
        // scan from -length to length
        double i = -length;
        // Same sampling as LaplaceLine, but the capped centre and side values are collected in
        // separate lists instead of summed.
        while (i <= length) {
            DoublePoint3D v = new DoublePoint3D(x+ i*voxelDir.x,y+i*voxelDir.y,z+i*voxelDir.z);
            centerLap.Add(System.Math.Min(clampVal, image[v.z,v.y,v.x]));
            halfLap1.Add(System.Math.Min(clampVal, image[v.z+halfstepDir.z,v.y+halfstepDir.y,v.x+halfstepDir.x]));
            halfLap2.Add(System.Math.Min(clampVal, image[v.z-halfstepDir.z,v.y-halfstepDir.y,v.x-halfstepDir.x]));
            i += vSpace;
        }
        // No samples, when length is negative, gives 0.
        if (halfLap1.Count == 0) return 0;
        halfLap1.Sort();
        halfLap2.Sort();
        centerLap.Sort();
        // Count/2 picks the middle of an odd list and the upper middle of an even one.
        double centerVal = centerLap[centerLap.Count/2];
        double halfVal1 = halfLap1[halfLap1.Count/2];
        double halfVal2 = halfLap2[halfLap2.Count/2];
        //minus Laplace is measure of curvature at half val
        double l = -(centerVal - Math.Min(halfVal1,halfVal2));
        
        // The result is the smaller side median minus the centre median: centre 200 with sides 120
        // and 150 gives -80.
        return l;
    }
    
    ///<summary>
    /// a Laplace estimate along the maximal strength ridge direction should
    /// be the strongest measure, here line directions in the yz plane are tested.
    ///
    /// length is the search length in mm, accumulated over the span
    ///</summary>
    public static double LaplaceLineMaxOfAngles(this IImageVolume16bitSlices image, int x, int y, int z,
                    double length, int angles, int clampVal) {
        
        // at half vessel diameter val, the half laplace on both sides average
        // is the curvature on the vessel surface, - the surface curvature
        // is how much is left in the center
        // - halfcurvature is the largest value of curvature first and foremost
        // needs to be computed. 
        int half = angles/2;
        // Starts at 0, so only positive negated Laplacians count and the result is never negative.
        double maxLaplace = 0.0;
        // yz plane
        int j = -half;
        // First sweep: y component fixed at -half, z component from 0 to -half. angles 4 gives
        // half 2 and directions (0,-2,0), (0,-2,-1), (0,-2,-2).
        for (int i = 0; i <= half; i++) {
            DoubleVector3D lineDir = new DoubleVector3D(0,j,-i).Normalized();
            // LaplaceLineMedian is negative on bright ridges, so it is negated to make a stronger
            // ridge a larger value.
            double laplace = -image.LaplaceLineMedian(x,y,z,lineDir,length,clampVal);
            if (laplace > maxLaplace){
                maxLaplace = laplace;
            }
        }
        // skip double 0
        int i2 = half;
        // Second sweep: z fixed at -half, y from -half+1 to 0; starting at -half+1 skips
        // (0,-half,-half), already tested. For half 2 this gives (0,-1,-2) and (0,0,-2), so
        // 2·half+1 directions in all.
        for (int j2 = -half+1; j2 <= 0; j2++) {
            DoubleVector3D lineDir = new DoubleVector3D(0,j2,-i2).Normalized();
            double laplace = -image.LaplaceLineMedian(x,y,z,lineDir,length,clampVal);
            if (laplace > maxLaplace){
                maxLaplace = laplace;
            }
        }

        return maxLaplace;
    }

    /// <summary>
    /// fast ridge computation could use sep fil, integrals ...
    /// </summary>
    public static double[] Hesse2DAxClampedHighLow(this IImageVolume16bitSlices image, int x, int y, int z, 
                int clampLow, int clampHigh) {
        // Only x and y are range-checked; z must be a valid slice.
        if (x < 2 || x >= image.NrOfVoxelsX - 2) return new double[2];
        if (y < 2 || y >= image.NrOfVoxelsY - 2) return new double[2];

        // Every sample is clamped into [clampLow, clampHigh].
        double ra = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z, y, x]));
        // The diagonal uses samples two voxels away and the cross term one-voxel samples; both
        // approximate four times the second derivative.
        double hxx = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y,x-2])) -2*ra +
            System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y,x+2]));
        double hyy = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y-2,x])) -2*ra +
            System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y+2,x]));
        double hxy = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y-1,x-1]))
            + System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y+1,x+1]))
            - System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y+1,x-1])) -
             System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y-1,x+1]));
        // beware of vasculature that might be thicker than the kernel widht in 
        // x or y but not in both directions
        double Trace = (hxx + hyy)/2;
        // Eigenvalues of [[hxx,hxy],[hxy,hyy]] are mean ± √(mean² + hxy² - hxx·hyy). The radicand
        // equals ((hxx-hyy)/2)² + hxy², so it is non-negative up to rounding.
        double tempn2 = Trace*Trace + hxy*hxy - hxx*hyy;
        if (tempn2 < 0) return new double[2];
        tempn2= Math.Sqrt(tempn2);
        double[] eigs = new double[2] {Trace +tempn2, Trace-tempn2};
        // Ordered by decreasing magnitude: hxx -80, hyy 0 and hxy 0 give mean -40, root 40,
        // eigenvalues 0 and -80, swapped to [-80, 0].
        if (Math.Abs(eigs[1]) > Math.Abs(eigs[0])) {
            double temp = eigs[0];
            eigs[0] = eigs[1];
            eigs[1] = temp;
        }
        
        return eigs;//should be ridge values
    
    }
    
    //same as 2D axial, addmittedly hacked, but is cartesian and should be isotrop
    //this is complicated and should be derived from 3D Hesse matrix solution with clampHigh
    public static double[] Hesse2DSagClampedHighLow(this IImageVolume16bitSlices image, int x, int y, int z, 
                int clampLow, int clampHigh) {
        // Only y and z are range-checked; x must be a valid column.
        if (y < 2 || y >= image.NrOfVoxelsY - 2) return new double[2];
        if (z < 2 || z >= image.NrOfVoxelsZ - 2) return new double[2];

        // Samples are clamped into [clampLow, clampHigh] as in the axial version.
        double ra = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z, y, x]));
        double hyy = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y-2,x])) -2*ra +
            System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z,y+2,x]));
        double hzz = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z-2,y,x])) -2*ra +
            System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z+2,y,x]));
        double hyz = System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z-1,y-1,x]))
            + System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z+1,y+1,x]))
            - System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z-1,y+1,x])) -
             System.Math.Min(clampHigh, System.Math.Max(clampLow, image[z+1,y-1,x]));
     
     
        // Same 2×2 eigenvalue split in the y-z plane, ordered by magnitude.
        double Trace = (hyy + hzz)/2;
        double tempn2 = Trace*Trace + hyz*hyz - hyy*hzz;
        if (tempn2 < 0) return new double[2];
        tempn2= Math.Sqrt(tempn2);
        double[] eigs = new double[2] {Trace +tempn2, Trace-tempn2};
        if (Math.Abs(eigs[1]) > Math.Abs(eigs[0])) {
            double temp = eigs[0];
            eigs[0] = eigs[1];
            eigs[1] = temp;
    }
          
        return eigs;//should be ridge values
    }
     
    #endregion


    #region Morphology
// binary image, 1 is foreground 0 is background
        public static void erodeImageXY(IImageVolume8bitSlices image) {
            // The first and last slices, and the outer rows and columns of every slice, are never
            // changed.
            for (int z = 1; z < image.NrOfVoxelsZ -1; z++) {
                // tempInt starts at 0 for each slice, so any inner voxel not set below becomes
                // background.
                byte[] tempInt = new byte[image.NrOfVoxelsX * image.NrOfVoxelsY];
                for (int y = 1; y < image.NrOfVoxelsY -1; y++) {
                    for (int x= 1; x < image.NrOfVoxelsX-1; x++) {
                        // Keeps a voxel, with its own value, only if it and its four in-plane
                        // neighbours are all nonzero.
                        if (image[z,y,x] != 0 &&
                        image[z ,y,x+1] != 0  && image[z ,y,x-1] != 0 && 
                        image[z ,y+1,x] != 0 && image[z ,y-1,x] != 0 ) {
                            tempInt[x + image.NrOfVoxelsX *y] = image[z,y,x];
                        }
                    }
                }
                // Written back only after the whole slice is decided, so eroded voxels do not
                // affect their neighbours' tests.
                for (int y = 1; y < image.NrOfVoxelsY -1; y++) {
                    for (int x= 1; x < image.NrOfVoxelsX-1; x++) {
                        image[z,y,x] = tempInt[x + image.NrOfVoxelsX *y];
                    }
                }
            }    
        }
        public static ImageRWslices8 dilateImageXYZ(IImageVolume8bitSlices image) {
            // Image.Copy returns an ImageRWslices8 from newImageSlices8LikeThis, so this cast
            // holds.
            ImageRWslices8 tmpIm = (ImageRWslices8) image.Copy(); // the border voxels keep their values
            for (int z = 1; z < image.NrOfVoxelsZ -1; z++) {
                for (int y = 1; y < image.NrOfVoxelsY -1; y++) {
                    for (int x= 1; x < image.NrOfVoxelsX-1; x++) {
                        // Reads only the input and writes tmpIm, so growth is one voxel per call.
                        // Background voxels with any of their six face neighbours set become 1,
                        // whatever the neighbour's label.
                        if (image[z,y,x] != 0) {// foreground
                            tmpIm[z,y,x] = image[z,y,x];
                        } else if (
                        image[z+1,y,x] != 0 || image[z-1,y,x] != 0 ||
                        image[z ,y+1,x] != 0 || image[z ,y-1,x] != 0 ||
                        image[z ,y,x+1] != 0  || image[z ,y,x-1] != 0 
                        ){
                            tmpIm[z,y,x] = 1;
                        }
                    }
                }
            }
            return tmpIm;
        }
        
        
        public static ImageRWslices8 erodeImageXYZ(IImageVolume8bitSlices image) {
            // A fresh volume: only inner foreground voxels are written, not background ones or the
            // outer shell.
            ImageRWslices8 tmpIm = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY,
                image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            for (int z = 1; z < image.NrOfVoxelsZ -1; z++) {
                for (int y = 1; y < image.NrOfVoxelsY -1; y++) {
                    for (int x= 1; x < image.NrOfVoxelsX-1; x++) {
                        if (image[z,y,x] != 0) {// foreground
                            // A foreground voxel becomes 0 if any face neighbour is background,
                            // otherwise 1, so labels are reduced to 1.
                            if (
                                image[z+1,y,x] == 0 || image[z-1,y,x] == 0 ||
                                image[z ,y+1,x] == 0 || image[z ,y-1,x] == 0 ||
                                image[z ,y,x+1] == 0  || image[z ,y,x-1] == 0 
                            ){
                                tmpIm[z,y,x] = 0;
                            } else {
                                tmpIm[z,y,x] = 1;
                            }
                        }
                    }
                }
            }
            return tmpIm;
        }
        public static void dilateImageXY(IImageVolume8bitSlices image) {
            
            for (int z = 1; z < image.NrOfVoxelsZ -1; z++) {
                // Per-slice buffer, zero-initialised, so border rows and columns are never copied
                // into.
                byte[] tempInt = new byte[image.NrOfVoxelsX * image.NrOfVoxelsY];
                for (int y = 1; y < image.NrOfVoxelsY -1; y++) {
                    for (int x= 1; x < image.NrOfVoxelsX-1; x++) {
                        // Background voxels take the first nonzero value among x+1, x-1, y+1, y-1:
                        // neighbours 0, 3, 5, 0 in that order give 3. Foreground keeps its value,
                        // and the per-slice buffer limits growth to one voxel.
                        if (image[z,y,x] == 0) { // by necessity it can be set
                            byte v1 = image[z ,y,x+1];
                            byte v2 = image[z ,y,x-1];
                            byte v3 =image[z ,y+1,x];
                            byte v4 = image[z ,y-1,x];
                            if (!(
                            v1 == 0  && v2 == 0 && 
                            v3 == 0 && v4 == 0 )) {
                                int n = v1 != 0 ? v1 : v2 != 0 ? v2 : v3 != 0 ? v3 : v4;
                                tempInt[x + image.NrOfVoxelsX *y] = (byte) n;
                            }
                        } else {
                            tempInt[x + image.NrOfVoxelsX *y] = image[z,y,x];
                        }
                    }
                }
                for (int y = 1; y < image.NrOfVoxelsY -1; y++) {
                    for (int x= 1; x < image.NrOfVoxelsX-1; x++) {
                        image[z,y,x] = tempInt[x + image.NrOfVoxelsX *y];
                    }
                }
            }    
        }
        
        //min/max are included in final image
        public static ImageRWslices16 cropImage (ImageRWslices16 inputImage, int xmin, int xmax, int ymin, int ymax, int zmin, int zmax) {
            // Bounds are inclusive, so xmin 10 and xmax 19 give 10 columns; spacing is copied and
            // the bounds must lie inside inputImage.
            ImageRWslices16 img =  new ImageRWslices16(xmax-xmin+1, ymax-ymin +1, zmax-zmin + 1,
                inputImage.VoxelSizeX, inputImage.VoxelSizeY, inputImage.VoxelSizeZ);
            for (int z = zmin; z <= zmax; z++) {
                for (int y = ymin; y <= ymax; y++) {
                    for (int x = xmin; x <= xmax; x++) {
                        img[z-zmin,y-ymin,x-xmin] = inputImage[z,y,x];
                    }
                }
            }
            return img;
        }
        
    /// <summary>
    /// estimates the noise as the 10% quantile of the local standard deviations
    /// of blocks whose mean lies in the given HU range
    /// </summary>
    public static double computeNoise(IImageVolume16bitSlices image, int minAverageHU, int maxAverageHU) {
        // HU bounds become raw values through intercept and slope: slope 1 and intercept -1024
        // turn 0 HU into 1024.
        double minAverage =  (minAverageHU - image.Intercept)/image.Slope;
        double maxAverage =  (maxAverageHU - image.Intercept)/image.Slope;
        // Histogram of block standard deviations with one bin per raw unit; larger values go into
        // the last bin, 199.
        int bin = 200;
        int[] sigma = new int [bin];
        // Blocks are 10×10 in-plane tiles starting at multiples of 10 in every slice.
        int n = 10;

        for (int z = 0; z < image.NrOfVoxelsZ; z++) {
            for (int y = 0; y < image.NrOfVoxelsY; y = y+n) {
                for (int x = 0; x < image.NrOfVoxelsX; x = x+n) {
                    double m = 0;
                    double s = 0; // m2 actually
                    int vols = 0;
                    for (int p = 0; p < n; p++) {
                        for (int q = 0; q < n; q++) {
                            if (x+q >=0 && x+q < image.NrOfVoxelsX && ( y+p) >=0 && y+p < image.NrOfVoxelsY) {
                                int val = image[z,y+p,x+q];
                                m += val;
                                s += val*val;
                                vols++;
                            }
                        }
                    }
                    // Edge tiles with fewer than 50 voxels inside the image are skipped.
                    if (vols >= n*n/2) {//  incomplete if on a "background" border of image
                        double lm = m/vols;
                        // Only tiles whose mean lies within the raw range enter the histogram.
                        if (!(lm <  minAverage || lm > maxAverage)) {// outside range
                            // Variance as mean of squares minus square of mean; small negative
                            // values from rounding are set to 0.
                            double diff = s/vols - lm*lm;
                            if (diff < 0) {diff = 0;}
                            double lsig = Math.Sqrt(diff);
                            // The standard deviation is rounded to the nearest bin and capped at
                            // the last bin.
                            int index = (int)(lsig + 0.5); // rounding
                            if (index >= bin) {
                                index = bin - 1;
                            }
                            sigma[index]++;
                        }
                    }
                }
            }
        }
        int total = 0;
        int j;
        for (j = 0; j < bin; j++) {
            total += sigma[j];
        }
        int accu = 0;
        // Returns the first bin at which the running count exceeds 10% of all tiles. With 5 tiles
        // in bin 3, 10 in bin 4 and 100 in total, it stops at 4. With no qualifying tile the loop
        // runs to the end and 200 is returned.
        for (j = 0; j < bin; j++) {
            accu += sigma[j];
            if (accu > total*0.1) {
                break;
            }
        }
        // The noise is a bin index, i.e. a standard deviation in raw stored units.
        double noise = j;
        return noise;
    }
    #endregion

}
}
