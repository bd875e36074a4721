/*
 * Enlarges 8- and 16-bit sliced volumes by separable cubic interpolation, and resamples volumes
 * along z to the x voxel size. The full upsampling methods interpolate one axis per pass into
 * temporary volumes: x into a volume with the big width, then y, then z into the caller's target.
 * Each pass therefore reads only the previous pass's output. Every interpolated sample comes from
 * four neighboring samples fed to getCubicValue, and results are clipped to the target's value
 * range before the cast. The isotropic resampling methods instead create and return a new volume.
 */
using System;
using System.Threading.Tasks;
using Interfaces;
using Geometry;

namespace ImageClasses
{
    public static class Upsampling
    {
        /// <summary>
        /// Fills bigIm from smallIm along x, then y, then z, with voxels addressed as [z, y, x].
        /// Results are clipped to 0..255, so source values above 255 saturate in the byte target.
        /// </summary>
        public static void upsampling8(this IImageVolume16bitSlices smallIm, ImageRWslices8 bigIm, InterpolationType interpolationType)
        {
            // Holds the x-pass result: big width, but the small height and depth.
            ImageRWslices8 xIm = new ImageRWslices8(bigIm.NrOfVoxelsX, smallIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);

            // Four-sample window reused for every voxel: p[0] is the left neighbor, p[1] the
            // sample at or below the position, p[2] and p[3] the next two.
            double[] p = new double[4];

            // Start time, read only for the elapsed-seconds log at the end.
            DateTime startTime = DateTime.Now;

            // scaling factors for interpolation
            DoublePoint3D fac = new DoublePoint3D((double)(smallIm.NrOfVoxelsX - 1) / (bigIm.NrOfVoxelsX - 1),
                (double)(smallIm.NrOfVoxelsY - 1) / (bigIm.NrOfVoxelsY - 1), (double)(smallIm.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1));

            // Only the small y and z ranges are visited here, since this pass widens rows only.
            for (int z = 0; z < smallIm.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < smallIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < bigIm.NrOfVoxelsX; x++)
                    {

                            // fac = (small-1)/(big-1) maps both end voxels onto each other. With 5
                            // small and 9 big columns fac.x is 0.5, and x = 3 gives xx = 1.5 and
                            // xind = 1.
                            double xx = x * fac.x;
                            int xind = (int)Math.Floor(xx);

                            
                            // Neighbors are clamped so edge samples repeat. For x = 8 in that
                            // example, xind = 4 is the last column, so xindR and xindRR are also
                            // 4, and fraction 0 returns that sample unchanged. At xind = 0 the
                            // left neighbor repeats column 0.
                            int xindL = Math.Max(0, xind - 1);
                            int xindR = Math.Min(smallIm.NrOfVoxelsX - 1, xind + 1);
                            int xindRR = Math.Min(smallIm.NrOfVoxelsX - 1, xind + 2);
                            p[0] = smallIm[z, y, xindL];
                            p[1] = smallIm[z, y, xind];
                            p[2] = smallIm[z, y, xindR];
                            p[3] = smallIm[z, y, xindRR];
                           
                            // Fractional offset in [0,1) from xind; 1.5 becomes 0.5.
                            xx -= xind;

                            // The cubic can overshoot its four samples, so the result is clipped
                            // to 0..255 before the byte cast.
                            xIm[z, y, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, xx)));
                        
                      
                    }

                }
            }

            // Holds the y-pass result: big in x and y, still small in z.
            ImageRWslices8 xyIm = new ImageRWslices8(bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);

            for (int z = 0; z < smallIm.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < bigIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < bigIm.NrOfVoxelsX; x++)
                    {
                        
                            // Same mapping along y, reading the x-pass output so this pass only
                            // has to interpolate one axis.
                            double yy = y * fac.y;
                            int yind = (int)Math.Floor(yy);

                            int yindL = Math.Max(0, yind - 1);
                            int yindR = Math.Min(smallIm.NrOfVoxelsY - 1, yind + 1);
                            int yindRR = Math.Min(smallIm.NrOfVoxelsY - 1, yind + 2);
                            p[0] = xIm[z, yindL, x];
                            p[1] = xIm[z, yind, x];
                            p[2] = xIm[z, yindR, x];
                            p[3] = xIm[z, yindRR, x];

                            yy -= yind;

                            // Same overshoot clipping as in the x pass.
                            xyIm[z, y, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, yy)));
     
                    }

                }
            }

            // Final pass over the big depth. It reads only xyIm and writes every voxel of bigIm,
            // so bigIm's earlier content does not matter.
            for (int z = 0; z < bigIm.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < bigIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < bigIm.NrOfVoxelsX; x++)
                    {
                       
                            double zz = z * fac.z;
                            int zind = (int)Math.Floor(zz);

                            int zindL = Math.Max(0, zind - 1);
                            int zindR = Math.Min(smallIm.NrOfVoxelsZ - 1, zind + 1);
                            int zindRR = Math.Min(smallIm.NrOfVoxelsZ - 1, zind + 2);
                            p[0] = xyIm[zindL, y, x];
                            p[1] = xyIm[zind, y, x];
                            p[2] = xyIm[zindR, y, x];
                            p[3] = xyIm[zindRR, y, x];

                            zz -= zind;

                            // Clipped again here, because the z cubic can overshoot values already
                            // inside the range.
                            bigIm[z, y, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, zz)));

                    }

                }
            }

            // Logs the target size and the elapsed seconds with one decimal.
            Console.WriteLine("upsampling8 done {0} {1} {2}  lapsedTime {3} sec", bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, bigIm.NrOfVoxelsZ, 
                (DateTime.Now - startTime).TotalSeconds.ToString("0.0"));
        }

        /// <summary>
        /// 16-bit counterpart of upsampling8 with the same x, y, z pass order. It clips to 0..65535
        /// and runs the slices of each pass in parallel.
        /// </summary>
        public static void upsampling16_tricubic(this IImageVolume16bitSlices smallIm, ImageRWslices16 bigIm)
        {
            // The cast requires smallIm to be an ImageRWslices16 at run time; any other
            // implementation throws InvalidCastException.
            ImageRWslices16 smallIm16 = (ImageRWslices16)smallIm;

            ImageRWslices16 xIm = new ImageRWslices16(bigIm.NrOfVoxelsX, smallIm16.NrOfVoxelsY, smallIm16.NrOfVoxelsZ, 1, 1, 1);

            DateTime startTime = DateTime.Now;
            // scaling factors for interpolation
            DoublePoint3D fac = new DoublePoint3D((double)(smallIm16.NrOfVoxelsX - 1) / (bigIm.NrOfVoxelsX - 1),
               (double)(smallIm16.NrOfVoxelsY - 1) / (bigIm.NrOfVoxelsY - 1), (double)(smallIm16.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1));

            // Dimensions are cached as locals; the max values are the last valid index on each
            // axis.
            int xdim = smallIm.NrOfVoxelsX;
            int xdimBig = bigIm.NrOfVoxelsX;
            int ydim = smallIm.NrOfVoxelsY;
            int ydimBig = bigIm.NrOfVoxelsY;
            int zdim = smallIm.NrOfVoxelsZ;
            int zdimBig = bigIm.NrOfVoxelsZ;

            int xmax = xdim - 1;
            int ymax = ydim - 1;
            int zmax = zdim - 1;

            // Parallel over small slices. Each iteration writes only plane z of xIm and reads only
            // plane z of smallIm16, so no two workers write the same data.
            Parallel.For(0, zdim, delegate(int z)
            {
                for (int y = 0; y < ydim; y++)
                {
                    for (int xBig = 0; xBig < xdimBig; xBig++)
                    {

                        // xx places the big column on the small grid; x is its floor, and xind
                        // takes the same value.
                        double xx = xBig * fac.x;
                        int x = (int)Math.Floor(xx);
                        int xind = (int)(x + 0.1);
                        int xindRR, xindR, xindL;
                        xindRR = Math.Min(xmax, xind + 2);

                        // Neighbor choice: inside the row, right is xind+1 and left is clamped at
                        // 0. At the last column, right repeats xmax and left is xdim-2, which is
                        // xmax-1. Any larger index uses xmax for all neighbors.
                        if (xind < xmax)
                        {
                            xindR = xind + 1;
                            xindL = Math.Max(0, xind - 1);
                        }
                        else if (xind == xmax)
                        {
                            xindR = xmax;
                            xindL = xdim - 2;
                        }
                        else
                        {
                            xindR = xmax;
                            xindL = xmax;
                        }

                        // Fraction between xind and the next sample, passed to getCubicValue.
                        double xxx = xx - xind;

                        double pm1 = smallIm16[z, y, xindL];
                        double p = smallIm16[z, y, xind];
                        double pp1 = smallIm16[z, y, xindR];
                        double pp2 = smallIm16[z, y, xindRR];

                        double c1, c2, c3;

                        c3 = p;
                        c2 = 0.5F * (pp1 - pm1);
                        c1 = -1.5F * p + 2F * pp1 - 0.5F * pm1 - 0.5F * pp2;

                        // A fresh four-element array is built for every voxel, and the cubic is
                        // clipped to 0..65535 before the ushort cast.
                        double computeVal = Math.Max(Math.Min(getCubicValue(new double[] { pm1, p, pp1, pp2 }, xxx), 65535), 0); ;
                        xIm[z, y, xBig] = (ushort)computeVal;

                    }

                }
            });

            // y-pass target, big in x and y but small in z. Again each worker owns one z plane.
            ImageRWslices16 xyIm = new ImageRWslices16(bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, smallIm16.NrOfVoxelsZ, 1, 1, 1);

            Parallel.For(0, zdim, delegate(int z)
            {
                for (int yBig = 0; yBig < ydimBig; yBig++)
                {
                    for (int xBig = 0; xBig < xdimBig; xBig++)
                    {

                        double yy = yBig * fac.y;
                        int y = (int)Math.Floor(yy);
                        int yind = (int)(y + 0.1);

                        int yindRR, yindR, yindL;
                        yindRR = Math.Min(ymax, yind + 2);


                        // Same three-case boundary handling as the x pass, applied along the
                        // columns of xIm.
                        if (yind < ymax)
                        {
                            yindR = yind + 1;
                            yindL = Math.Max(0, yind - 1);
                        }
                        else if (yind == ymax)
                        {
                            yindR = ymax;
                            yindL = ydim - 2;
                        }
                        else
                        {
                            yindR = ymax;
                            yindL = ymax;
                        }


                        double yyy = yy - yind;

                        double pm1 = xIm[z, yindL, xBig];
                        double p = xIm[z, yind, xBig];
                        double pp1 = xIm[z, yindR, xBig];
                        double pp2 = xIm[z, yindRR, xBig];

                        double c1, c2, c3;

                        c3 = p;
                        c2 = 0.5F * (pp1 - pm1);
                        c1 = -1.5F * p + 2F * pp1 - 0.5F * pm1 - 0.5F * pp2;



                        double computeVal = Math.Max(Math.Min(getCubicValue(new double[] { pm1, p, pp1, pp2 }, yyy), 65535), 0);

                        xyIm[z, yBig, xBig] = (ushort)Math.Max(Math.Min(computeVal, 65535), 0);

                    }

                }
            });

            // Last pass runs over big slices. Each zBig reads up to four planes of xyIm, which no
            // longer changes, and writes only its own plane of bigIm.
            Parallel.For(0, zdimBig, delegate(int zBig)
            {
                for (int yBig = 0; yBig < ydimBig; yBig++)
                {
                    for (int xBig = 0; xBig < xdimBig; xBig++)
                    {

                        // Example: with 3 small and 5 big slices fac.z is 0.5. Then zBig = 3 gives
                        // zz = 1.5, zind = 1, neighbors 0, 1, 2, 2 and fraction 0.5.
                        double zz = zBig * fac.z;
                        int z = (int)Math.Floor(zz);
                        int zind = (int)(z + 0.1);

                        int zindRR, zindR, zindL;
                        zindRR = Math.Min(zmax, zind + 2);


                        if (zind < zmax)
                        {
                            zindR = zind + 1;
                            zindL = Math.Max(0, zind - 1);
                        }
                        else if (zind == zmax)
                        {
                            zindR = zmax;
                            zindL = zdim - 2;
                        }
                        else
                        {
                            zindR = zmax;
                            zindL = zmax;
                        }

                        double zzz = zz - zind;

                        double pm1 = xyIm[zindL, yBig, xBig];
                        double p = xyIm[zind, yBig, xBig];
                        double pp1 = xyIm[zindR, yBig, xBig];
                        double pp2 = xyIm[zindRR, yBig, xBig];



                        double c1, c2, c3;


                        c3 = p;
                        c2 = 0.5F * (pp1 - pm1);
                        c1 = -1.5F * p + 2F * pp1 - 0.5F * pm1 - 0.5F * pp2;

                        double computeVal = Math.Max(Math.Min(getCubicValue(new double[] { pm1, p, pp1, pp2 }, zzz), 65535), 0);

                        bigIm[zBig, yBig, xBig] = (ushort)Math.Max(Math.Min(computeVal, 65535), 0);

                    }

                }
            });

            // Logs the target size and elapsed seconds.
            Console.WriteLine("upsampling16_tricubic done {0} {1} {2}  lapsedTime {3} sec", bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, bigIm.NrOfVoxelsZ,
                (DateTime.Now - startTime).TotalSeconds.ToString("0.0"));
        }

        /// <summary>
        /// Interpolates along z only. Each big slice is built from four small slices at the same
        /// (y, x), and the big x and y indices read smallIm directly. So bigIm must be no wider or
        /// taller than smallIm, and smallIm must be an ImageRWslices16.
        /// </summary>
        public static void upsampling16_tricubic_slicewiseOnly(this IImageVolume16bitSlices smallIm, ImageRWslices16 bigIm)
        {
            ImageRWslices16 smallIm16 = (ImageRWslices16)smallIm;

            DateTime startTime = DateTime.Now;
            // scaling factor for interpolation in z-direction
            double fac = (double)(smallIm16.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1);
        
            int xdimBig = bigIm.NrOfVoxelsX;
            int ydimBig = bigIm.NrOfVoxelsY;
            int zdim = smallIm.NrOfVoxelsZ;
            int zdimBig = bigIm.NrOfVoxelsZ;

            int zmax = zdim - 1;

            {
                // Slice indices and fraction depend only on zBig, so they are computed once per
                // parallel iteration, before the y and x loops.
                Parallel.For(0, zdimBig, delegate(int zBig)
                {
                    // Example: 3 small and 5 big slices give fac 0.5. For zBig = 4, zz = 2 and
                    // zind = zmax, so the middle branch applies with fraction 0 and the last small
                    // slice is copied.
                    double zz = zBig * fac;
                    int z = (int)Math.Floor(zz);
                    int zind = (int)(z + 0.1);

                    int zindRR, zindR, zindL;
                    zindRR = Math.Min(zmax, zind + 2);


                    if (zind < zmax)
                    {
                        zindR = zind + 1;
                        zindL = Math.Max(0, zind - 1);
                    }
                    else if (zind == zmax)
                    {
                        zindR = zmax;
                        zindL = zdim - 2;
                    }
                    else
                    {
                        zindR = zmax;
                        zindL = zmax;
                    }

                    double zzz = zz - zind;

                    for (int yBig = 0; yBig < ydimBig; yBig++)
                    {
                        for (int xBig = 0; xBig < xdimBig; xBig++)
                        {
                            // The four samples lie in one (y, x) column of consecutive small
                            // slices.
                            double pm1 = smallIm16[zindL, yBig, xBig];
                            double p = smallIm16[zind, yBig, xBig];
                            double pp1 = smallIm16[zindR, yBig, xBig];
                            double pp2 = smallIm16[zindRR, yBig, xBig];



                            double c1, c2, c3;


                            c3 = p;
                            c2 = 0.5F * (pp1 - pm1);
                            c1 = -1.5F * p + 2F * pp1 - 0.5F * pm1 - 0.5F * pp2;

                            // Clipped to the ushort range before storing.
                            double computeVal = Math.Max(Math.Min(getCubicValue(new double[] { pm1, p, pp1, pp2 }, zzz), 65535), 0);

                            bigIm[zBig, yBig, xBig] = (ushort)Math.Max(Math.Min(computeVal, 65535), 0);

                        }

                    }
                });

            }


            Console.WriteLine("upsampling16_tricubic_slicewiseOnly done {0} {1} {2}  lapsedTime {3} sec", bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, bigIm.NrOfVoxelsZ,
                (DateTime.Now - startTime).TotalSeconds.ToString("0.0"));
        }

        /// <summary>
        /// Same three-pass 8-bit upsampling as upsampling8. The x pass reloads its four samples
        /// only when the small-grid index advances.
        /// </summary>
        public static void upsampling8_1(this IImageVolume16bitSlices smallIm, ImageRWslices8 bigIm, InterpolationType interpolationType)
        {
            ImageRWslices8 xIm = new ImageRWslices8(bigIm.NrOfVoxelsX, smallIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);

            double[] p = new double[4];

            DateTime startTime = DateTime.Now;

            // scaling factors for interpolation
            DoublePoint3D fac = new DoublePoint3D((double)(smallIm.NrOfVoxelsX - 1) / (bigIm.NrOfVoxelsX - 1),
                (double)(smallIm.NrOfVoxelsY - 1) / (bigIm.NrOfVoxelsY - 1), (double)(smallIm.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1));

            // lastx is the small column whose samples are currently in p.
            int lastx;

            double xx;
            int xind;

            for (int z = 0; z < smallIm.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < smallIm.NrOfVoxelsY; y++)
                {
                    // Reset to -1 for every row, because p holds samples of one row only and the
                    // first column must load.
                    lastx = -1;
                    for (int xBig = 0; xBig < bigIm.NrOfVoxelsX; xBig++)
                    {

                        xx = xBig * fac.x;
                        xind = (int)Math.Floor(xx);

                        // xind never decreases while xBig grows, since fac is not negative, so
                        // only a larger xind needs new samples. Example: fac 0.5 gives xind 0, 0,
                        // 1, 1, 2, so samples load on every second column.
                        if (xind > lastx)
                        {
                            // only recompute the values p for new x positions
                            lastx = xind;

                            int xindL = Math.Max(0, xind - 1);
                            int xindR = Math.Min(smallIm.NrOfVoxelsX - 1, xind + 1);
                            int xindRR = Math.Min(smallIm.NrOfVoxelsX - 1, xind + 2);
                            p[0] = smallIm[z, y, xindL];
                            p[1] = smallIm[z, y, xind];
                            p[2] = smallIm[z, y, xindR];
                            p[3] = smallIm[z, y, xindRR];

                        }
                        // Columns that share xind differ only in this fraction.
                        xx -= xind;

                        xIm[z, y, xBig] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, xx)));


                    }

                }
            }

            ImageRWslices8 xyIm = new ImageRWslices8(bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);

            double yy;
            int yind;

            for (int z = 0; z < smallIm.NrOfVoxelsZ; z++)
            {
                for (int yBig = 0; yBig < bigIm.NrOfVoxelsY; yBig++)
                {
                    for (int xBig = 0; xBig < bigIm.NrOfVoxelsX; xBig++)
                    {

                        // The y and z passes load all four samples for every voxel, without
                        // caching.
                        yy = yBig * fac.y;
                        yind = (int)Math.Floor(yy);


                        int yindL = Math.Max(0, yind - 1);
                        int yindR = Math.Min(smallIm.NrOfVoxelsY - 1, yind + 1);
                        int yindRR = Math.Min(smallIm.NrOfVoxelsY - 1, yind + 2);
                        p[0] = xIm[z, yindL, xBig];
                        p[1] = xIm[z, yind, xBig];
                        p[2] = xIm[z, yindR, xBig];
                        p[3] = xIm[z, yindRR, xBig];

                        yy -= yind;

                        xyIm[z, yBig, xBig] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, yy)));

                    }

                }
            }

            // Final z pass into bigIm, same scheme as upsampling8.
            for (int zBig = 0; zBig < bigIm.NrOfVoxelsZ; zBig++)
            {
                for (int y = 0; y < bigIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < bigIm.NrOfVoxelsX; x++)
                    {

                        double zz = zBig * fac.z;
                        int zind = (int)Math.Floor(zz);

                        int zindL = Math.Max(0, zind - 1);
                        int zindR = Math.Min(smallIm.NrOfVoxelsZ - 1, zind + 1);
                        int zindRR = Math.Min(smallIm.NrOfVoxelsZ - 1, zind + 2);
                        p[0] = xyIm[zindL, y, x];
                        p[1] = xyIm[zind, y, x];
                        p[2] = xyIm[zindR, y, x];
                        p[3] = xyIm[zindRR, y, x];

                        zz -= zind;

                        bigIm[zBig, y, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, zz)));

                    }

                }
            }

            // Logs with the same text as upsampling8.
            Console.WriteLine("upsampling8 done {0} {1} {2}  lapsedTime {3} sec", bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, bigIm.NrOfVoxelsZ,
                (DateTime.Now - startTime).TotalSeconds.ToString("0.0"));
        }

        /// <summary>
        /// Evaluates in nested form the cubic that equals p[1] at x = 0 and p[2] at x = 1, with end
        /// slopes (p[2]-p[0])/2 and (p[3]-p[1])/2. Example: p = {0, 0, 10, 10} and x = 0.5 give 5.
        /// </summary>
        private static double getCubicValue(double[] p, double x)
        {
            return p[1] + 0.5 * x * (p[2] - p[0] + x * (2.0 * p[0] - 5.0 * p[1] + 4.0 * p[2] - p[3] + x * (3.0 * (p[1] - p[2]) + p[3] - p[0])));
        }

        /// <summary>
        /// cubic Catmull-Rom spline
        /// </summary>
        private static double getCatmullRomValue(double[] p, double x)
        {
            // The same cubic as getCubicValue in coefficient form a x³ + b x² + c x + d. With p =
            // {0, 0, 10, 10}: a = -10, b = 15, c = 5, d = 0, and x = 0.5 again gives 5.
            double a = -0.5 * p[0] + 1.5 * p[1] - 1.5 * p[2] + 0.5 * p[3];
            double b = p[0] - 2.5 * p[1] + 2 * p[2] - 0.5 * p[3];
            double c = -0.5 * p[0] + 0.5 * p[2];
            double d = p[1];

            return a * x * x * x + b * x * x + c * x + d;
        }

        /// <summary>
        /// interpolating resampling method for isotropic sampling
        /// </summary>
        public static ImageRWslices16 resamplingIso16_CatmullRomSpline(this IImageVolume16bitSlices im)
        {

            // isotropic resolution taken from x, resampling only in z-direction
            double isoRes = im.VoxelSizeX;

            // Slice count that spans the same physical depth at isoRes spacing. For example, 40
            // slices of 2.5 with x spacing 0.5 give round(100 / 0.5) = 200.
            int zRes = (int)Math.Round(((double)im.NrOfVoxelsZ * im.VoxelSizeZ / isoRes));

            // The new volume keeps the x and y sizes and the y spacing; its x and z spacing become
            // isoRes.
            ImageRWslices16 isoIm = new ImageRWslices16(im.NrOfVoxelsX, im.NrOfVoxelsY, zRes, isoRes, im.VoxelSizeY, isoRes);

            // One output slice per parallel iteration; no two iterations write the same slice.
            Parallel.For(0, isoIm.NrOfVoxelsZ, delegate(int z)
            {
                // z-position of this voxew in image im
                double zim = z * isoRes / im.VoxelSizeZ;

                // fraction
                int flooredZ = (int)zim;
                // For non-negative zim the int cast is a floor. The neighbors are floor-1 (clamped
                // at 0), floor, floor+1 and floor+2 (clamped at the last slice). Example: z = 7
                // with spacings 0.5 and 2.5 gives zim = 1.4, slices 0, 1, 2, 3 and v = 0.4.
                int ZLL = Math.Max(0, flooredZ - 1);
                int ZL = Math.Min(im.NrOfVoxelsZ - 1, flooredZ + 1);
                int ZR = Math.Min(im.NrOfVoxelsZ - 1, flooredZ + 2);

                double v = zim - flooredZ;

                for (int y = 0; y < isoIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < isoIm.NrOfVoxelsX; x++)
                    {
                       
                        // Four samples at the same (y, x) from consecutive slices.
                        double r_0 = im[ZLL, y, x];
                        double r_1 = im[flooredZ, y, x];
                        double r_2 = im[ZL, y, x];
                        double r_3 = im[ZR, y, x];
                        // Catmull-Rom spline interpolation
                        double a = -0.5 * r_0 + 1.5 * r_1 - 1.5 * r_2 + 0.5 * r_3;
                        double b = r_0 - 2.5 * r_1 + 2 * r_2 - 0.5 * r_3;
                        double c = -0.5 * r_0 + 0.5 * r_2;
                        double d = r_1;

                        // Catmull-Rom cubic at v, rounded, with negatives raised to zero before
                        // storing as int.
                        isoIm[z, y, x] = (int)Math.Max(0, Math.Round(a * v * v * v + b * v * v + c * v + d));

                    }
                }
            });

            return isoIm;

        }

        /// <summary>
        /// Same slice count and spacing as resamplingIso16_CatmullRomSpline, but each output slice
        /// copies the nearest input slice.
        /// </summary>
        public static ImageRWslices8 resamplingIso8_NearestNeighbor(this IImageVolume8bitSlices im)
        {

            // isotropic resolution taken from x, resampling only in z-direction
            double isoRes = im.VoxelSizeX;

            // Same physical-depth slice count as the 16-bit version.
            int zRes = (int)Math.Round(((double)im.NrOfVoxelsZ * im.VoxelSizeZ / isoRes));

            ImageRWslices8 isoIm = new ImageRWslices8(im.NrOfVoxelsX, im.NrOfVoxelsY, zRes, isoRes, im.VoxelSizeY, isoRes);

            Parallel.For(0, isoIm.NrOfVoxelsZ, delegate(int z)
            {
                // z-position of this voxew in image im
                double zim = z * isoRes / im.VoxelSizeZ;

                // nearest slice
                int nn_z = (int)Math.Max(0, Math.Min(im.NrOfVoxelsZ - 1, Math.Round(zim)));

                // nn_z comes from Math.Round, which rounds halves to even: zim = 2.5 picks slice 2
                // and 3.5 picks slice 4. The index is then clamped to the input's slice range.
                for (int y = 0; y < isoIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < isoIm.NrOfVoxelsX; x++)
                    {
                        // nearest neighbor interpolation
                        isoIm[z, y, x] = im[nn_z, y, x];

                    }
                }
            });

            // Returns the new volume; im is only read.
            return isoIm;

        }


    }
}
