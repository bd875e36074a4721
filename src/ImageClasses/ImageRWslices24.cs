/*
 * Holds a volume of 24-bit voxels as one three-byte array per z slice, indexed [y, x, channel],
 * and converts between that layout and packed integers or separate bytes. The constructor
 * allocates every slice up front and retries once after a forced garbage collection. If allocation
 * still fails, the array is left null, each accessor then does nothing, and HasVoxelData reports
 * false. SetVoxel and GetVoxel pack values in opposite directions: channel 0 is the low byte,
 * channel 1 the middle byte and channel 2 the high byte.
 */
using System;
using Geometry;
using Interfaces;

namespace ImageClasses
{
    public class ImageRWslices24 : ImageRW
    {


        /// <summary>
        /// Masks for the low, middle and high byte of a packed value; bits above the third byte are
        /// dropped by SetVoxel.
        /// </summary>
        const int byte0 = 0x00FF;
        const int byte1 = 0xFF00;
        const int byte2 = 0xFF0000;


        /// <summary>
        /// One [y, x, channel] array per z slice, each with three channels; null when allocation
        /// failed.
        /// </summary>
        public byte[][,,] sliceData24;

        public ImageRWslices24(  int NrOfVoxelsX,   int NrOfVoxelsY,   int NrOfVoxelsZ,
                        double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ  )
        {
            // On out-of-memory, finalizers are run between two collections so that memory they
            // release can be reclaimed before the single retry. Dimensions and voxel sizes are
            // stored only after allocation succeeds, because every failure path returns before
            // them.
            try
            {
                sliceData24 = new byte[NrOfVoxelsZ][,,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                    sliceData24[i] = new byte[NrOfVoxelsY, NrOfVoxelsX,3];
            }
            catch (System.OutOfMemoryException e)
            {
                Console.WriteLine("out of memory" + e.Message);
                Console.WriteLine("starting garbage collcection...");
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch
                { }
                try
                {
                    sliceData24 = new byte[NrOfVoxelsZ][,,];
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                        sliceData24[i] = new byte[NrOfVoxelsY, NrOfVoxelsX, 3];
                }
                catch (System.OutOfMemoryException e2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + e2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    sliceData24 = null;
                    return;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("probably not enough memory" + e.Message);
                sliceData24 = null;
                return;
            }
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            this.imageType = ImageType.slices24;
        }

        /// <summary>
        /// Builds a 16-bit slice volume of the given size, not a 24-bit one.
        /// </summary>
        public IImageVolume16bitSlices newImage(int NrOfVoxelsX,  int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            IImageVolume16bitSlices volume2;
            volume2 = new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            return volume2;
        }


        public override bool HasVoxelData
        {
            get { return (sliceData24 != null); }
        }

        public override bool SetVoxel(Int32 x, Int32 y, Int32 z, Int32 val)
        {
            if (sliceData24 != null)
            {
                // Example: val 0x123456 stores 0x56, 0x34 and 0x12 in channels 0, 1 and 2.
                sliceData24[z][y, x, 0] = (byte)(val & byte0);
                sliceData24[z][y, x, 1] = (byte)((val & byte1) >> 8);
                sliceData24[z][y, x, 2] = (byte)((val & byte2) >> 16);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the bytes unpacked, so GetVoxel afterwards returns R | G &lt;&lt; 8 | B &lt;&lt;
        /// 16.
        /// </summary>
        public bool SetVoxel(Int32 x, Int32 y, Int32 z, byte R, byte G, byte B)
        {
            if (sliceData24 != null)
            {
                sliceData24[z][y, x, 0] = R;
                sliceData24[z][y, x, 1] = G;
                sliceData24[z][y, x, 2] = B;
                return true;
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetVoxel(Int32 x, Int32 y, Int32 z)
        {
            if (sliceData24 != null)
            {
                // Reassembles the packed value; the result is at most 0xFFFFFF and never negative.
                Int32 b0 = sliceData24[z][y, x, 0];
                Int32 b1 = sliceData24[z][y, x, 1] << 8;
                Int32 b2 = sliceData24[z][y, x, 2] << 16;
                Int32 res = b0 | b1 | b2;
                return res;
            }
            else
                return 0;
        }

        /// <summary>
        /// No bounds check here; with no voxel data a fresh all-zero array comes back.
        /// </summary>
        public byte[] GetRGB(Int32 x, Int32 y, Int32 z)
        {
            byte[] res = new byte[3];
            if (sliceData24 != null)
            {
                res[0] = sliceData24[z][y, x,0];
                res[1] = sliceData24[z][y, x, 1];
                res[2] = sliceData24[z][y, x, 2];
                return res;
            }
            else
                return res;
        }

        public byte[] GetRGB(IntPoint3D p)
        {
            byte[] res = new byte[3];
            if (sliceData24 != null)
            {
                // Points outside the volume return zeros rather than throwing.
                if (p.x >= 0 && p.x < NrOfVoxelsX && p.y >= 0 && p.y < NrOfVoxelsY && p.z >= 0 && p.z < NrOfVoxelsZ)
                {
                    res[0] = sliceData24[p.z][p.y, p.x, 0];
                    res[1] = sliceData24[p.z][p.y, p.x, 1];
                    res[2] = sliceData24[p.z][p.y, p.x, 2];
                    return res;
                }
                else
                    return res;
            }
            else
                return res;
        }


        public byte[] GetRGB(double xf, double yf, double zf)
        {
            // How the doubles become integers depends on the IntPoint3D constructor.
            return GetRGB(new IntPoint3D(xf, yf, zf));
        }

        public override void Clear()
        {
            // Each slice's Length counts all three channels, so the whole slice is zeroed.
            for (int z = 0; z < NrOfVoxelsZ; ++z)
                Array.Clear(sliceData24[z], 0, sliceData24[z].Length);
        }
    }
}
