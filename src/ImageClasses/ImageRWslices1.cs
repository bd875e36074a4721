/*
 * Stores a binary 3D volume at one bit per voxel, packing each row of a z slice into 32-bit words.
 * Voxel x is held in word x / 32 at bit 31 - x % 32. Both constructors compute wordsPerRow and
 * allocate the slices, retrying once after a forced garbage collection when memory runs out.
 * GetVoxel and SetVoxel do the bit masking, and the indexer forwards to them. WriteIdsImage1bit
 * and the file constructor exchange the packed words with .ids/.ics file pairs, wordsPerRow - 1
 * words per row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Geometry;
using Interfaces;

namespace ImageClasses
{
    /// <summary>
    /// this is a container class for image data. 
    /// the data is stored as one bit per voxel, 32 voxel are
    /// always stored in a 32 bit unit.
    /// </summary>
    public class ImageRWslices1 : IImageVolume1bitSlices
    {
        /// <summary>
        /// Marks a cleared bit. SetVoxel clears for exactly this value and sets for any other, and
        /// GetVoxel returns it for unset or unreachable voxels.
        /// </summary>
        public const uint nonDefVal = 0u;
        /// <summary>
        /// Each slice is a [y, word] array in which voxel x lives in word x / 32, most significant
        /// bit first.
        /// </summary>
        public uint[][,] sliceData1;
        public string fileName;
        public string fullFileName;
        
        /// <summary>
        /// Enough words for NrOfVoxelsX bits plus one extra word: 100 voxels gives (100 + 31) / 32
        /// + 1 = 5. The file reader and writer transfer only the first wordsPerRow - 1 words, so
        /// the extra word is never stored on disk.
        /// </summary>
        protected internal int wordsPerRow;
        private double voxelSizeX;
        private double voxelSizeY;
        private double voxelSizeZ;
        private int nrOfVoxelsX;
        private int nrOfVoxelsY;
        private int nrOfVoxelsZ;
        private double[] sliceLocation;
        private int[] instanceNumber;

        public double VoxelSizeX { get { return this.voxelSizeX; } set { this.voxelSizeX = value; } }
        public double VoxelSizeY { get { return this.voxelSizeY; } set { this.voxelSizeY = value; } }
        public double VoxelSizeZ { get { return this.voxelSizeZ; } set { this.voxelSizeZ = value; } }
        public int NrOfVoxelsX { get { return this.nrOfVoxelsX; } set { nrOfVoxelsX = value; } }
        public int NrOfVoxelsY { get { return this.nrOfVoxelsY; } set { nrOfVoxelsY = value; } }
        public int NrOfVoxelsZ { get { return this.nrOfVoxelsZ; } set { nrOfVoxelsZ = value; } }
        public double[] SliceLocation { get { return this.sliceLocation; } set { this.sliceLocation = value; } }
        public int[] InstanceNumber { get { return this.instanceNumber; } set { this.instanceNumber = value; } }
        /// <summary>
        /// Compares only the voxel counts on each axis, not the voxel sizes, so volumes with
        /// different spacing still count as equal.
        /// </summary>
        public bool HasEqualDimensionsTo(IImageVolume imageVolume)
        {
            return ((imageVolume.NrOfVoxelsX == NrOfVoxelsX) && (imageVolume.NrOfVoxelsY == NrOfVoxelsY) && (imageVolume.NrOfVoxelsZ == NrOfVoxelsZ));
        }

        

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageRWslices1"/> class.
        /// </summary>
        /// <param name="NrOfVoxelsX">The nr of voxels X.</param>
        /// <param name="NrOfVoxelsY">The nr of voxels Y.</param>
        /// <param name="NrOfVoxelsZ">The nr of voxels Z.</param>
        /// <param name="VoxelSizeX">The voxel size X.</param>
        /// <param name="VoxelSizeY">The voxel size Y.</param>
        /// <param name="VoxelSizeZ">The voxel size Z.</param>
        public ImageRWslices1(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            // Geometry is set before allocation, so the dimensions remain even if the slices
            // cannot be allocated.
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            try
            {
                sliceData1 = new uint[this.NrOfVoxelsZ][,];
                wordsPerRow = (this.NrOfVoxelsX + 31) / 32 + 1;
                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData1[z] = new uint[this.NrOfVoxelsY, wordsPerRow]; 
            }
            catch (OutOfMemoryException exs)
            {
                // After the first OutOfMemoryException, a full collection with finalizers is
                // forced and the allocation is repeated once. A second failure sets sliceData1 to
                // null.
                Console.WriteLine("out of memory" + exs.Message);
                Console.WriteLine("starting garbage collcection...");
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch
                {
                }
                try
                {
                    sliceData1 = new uint[this.NrOfVoxelsZ][,];
                    wordsPerRow = (this.NrOfVoxelsX + 31) / 32 + 1;
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        sliceData1[z] = new uint[this.NrOfVoxelsY, wordsPerRow];
                }
                catch (OutOfMemoryException exs2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + exs2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    sliceData1 = null;
                    return;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("probably not enough memory" + exception.Message);
                // Any other allocation error also leaves the image without data, which
                // HasVoxelData reports as false.
                sliceData1 = null;
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ImageRWslices1"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public ImageRWslices1(string fileName)
        {
            // Reads an ICS header and its .ids data. The name may end in .ics, .ids or neither,
            // since both endings are stripped to get the base name. The header is scanned twice,
            // for 'layout sizes' and for 'parameter scale', with tab-only splitting.
            if (fileName.EndsWith(".ics")) fileName = fileName.Remove(fileName.Length - 4);
            if (fileName.EndsWith(".ids")) fileName = fileName.Remove(fileName.Length - 4);
            FileInfo info = new FileInfo(fileName + ".ics");
            // With no header the constructor returns, leaving every field at its default,
            // including a null sliceData1.
            if (!info.Exists) return;
            TextReader tr = info.OpenText();
            string line;
            string[] words;
            int sizeX = -1;
            int sizeY = -1;
            int sizeZ = -1;
            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new char[] { '\t' });
                if (words[0] == "layout" && words[1] == "sizes")
                {
                    // words[2] is the bit depth entry, so the x, y and z counts start at words[3].
                    // A line 'layout sizes 1 100 80 40' yields 100, 80 and 40.
                    sizeX = Convert.ToInt32(words[3]);
                    sizeY = Convert.ToInt32(words[4]);
                    sizeZ = Convert.ToInt32(words[5]);
                    break;
                }

            }
            double scale_x = 1.0;
            double scale_y = 1.0;
            double scale_z = 1.0;
            tr.Close();
            tr = info.OpenText();
            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new char[] { '\t' });
                if (words[0] == "parameter" && words[1] == "scale")
                {
                    // words[2] likewise holds the scale of the bits axis, and the voxel sizes
                    // follow. They default to 1.0 if the line is absent.
                    scale_x = Double.Parse(words[3], ImageRW.culture_en_US);
                    scale_y = Double.Parse(words[4], ImageRW.culture_en_US);
                    scale_z = Double.Parse(words[5], ImageRW.culture_en_US);
                    break;
                }

            }
            tr.Close();
            tr = info.OpenText();
            tr.Close();

            int nrOfVoxelsX = sizeX;
            int nrOfVoxelsY = sizeY;
            int nrOfVoxelsZ = sizeZ;

            try
            {
                // Allocation uses the local sizes before the size properties are assigned, so an
                // allocation failure returns with the sizes still at zero.
                wordsPerRow = (nrOfVoxelsX + 31) / 32 + 1;
                sliceData1 = new uint[nrOfVoxelsZ][,];
                for (int z = 0; z < nrOfVoxelsZ; z++)
                    sliceData1[z] = new uint[nrOfVoxelsY, wordsPerRow]; 
            }
            catch (OutOfMemoryException exs)
            {
                Console.WriteLine("probably not enough memory" + exs.Message);

                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch
                {
                }
                try
                {
                    sliceData1 = new uint[nrOfVoxelsZ][,];
                    wordsPerRow = (nrOfVoxelsX + 31) / 32 + 1;
                    for (int z = 0; z < nrOfVoxelsZ; z++)
                        sliceData1[z] = new uint[nrOfVoxelsY, wordsPerRow];
                }
                catch (OutOfMemoryException exs2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + exs2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("probably not enough memory" + exception.Message);
                return;
            }


            NrOfVoxelsX = nrOfVoxelsX;
            NrOfVoxelsY = nrOfVoxelsY;
            NrOfVoxelsZ = nrOfVoxelsZ;

            VoxelSizeX = scale_x;
            VoxelSizeY = scale_y;

            VoxelSizeZ = scale_z;
            this.fileName = info.Name;
            this.fullFileName = info.FullName;
            // The data file is always base + '.ids'. Opening it throws FileNotFoundException if it
            // is missing.
            FileInfo datainfo = new FileInfo(fileName + ".ids");
            BinaryReader readBinary = new BinaryReader(datainfo.OpenRead());

            ImageRWslices1 img = this;
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    // Only wordsPerRow - 1 words per row are read, rows in y then z order,
                    // matching what WriteIdsImage1bit writes. The last word of each row stays 0.
                    for (int g = 0; g < wordsPerRow - 1; g++)
                    {
                        img.sliceData1[z][y, g] = readBinary.ReadUInt32();
                    }
                }
            }
            readBinary.Close();
        }

        /// <summary>
        /// Writes the ids image 1 bit.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void WriteIdsImage1bit(string fileName)
        {
            // Writes the packed words to fileName + '.ids' and an ICS header with format 'bit' to
            // fileName + '.ics', a pair the file constructor reads back. An existing data file is
            // deleted first because OpenWrite does not truncate.
            FileInfo file = new FileInfo(fileName + ".ids");
            if (file.Exists) file.Delete();
            BinaryWriter writeBinary;
            writeBinary = new System.IO.BinaryWriter(file.OpenWrite());

            if (this == null) return;

            

            int NrOfVoxelsX = this.NrOfVoxelsX;
            int NrOfVoxelsY = this.NrOfVoxelsY;
            int NrOfVoxelsZ = this.NrOfVoxelsZ;
            double VoxelSizeX = this.VoxelSizeX;
            double VoxelSizeY = this.VoxelSizeY;
            double VoxelSizeZ = this.VoxelSizeZ;
            ImageRWslices1 img = this;

            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    // wordsPerRow - 1 words per row cover all NrOfVoxelsX bits, and the extra
                    // in-memory word is not written.
                    for (int g = 0; g < wordsPerRow - 1; g++)
                    {
                        writeBinary.Write(img.sliceData1[z][y, g]);
                    }
                }
            }

            writeBinary.Close();


            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            System.Globalization.CultureInfo c = ImageRW.culture_en_US;
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            // Bit depth 1 comes first, then the x, y and z counts, the positions the file
            // constructor reads at words[3] to words[5].
            sw.WriteLine("layout\tsizes\t1\t" + NrOfVoxelsX.ToString() + "\t" + NrOfVoxelsY.ToString() + "\t" + NrOfVoxelsZ.ToString());
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("representation\tformat\tbit");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tSCIL_TYPE\tl3d");
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(c) + "\t" + VoxelSizeY.ToString(c) + "\t" + VoxelSizeZ.ToString(c));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }


        /// <summary>
        /// Returns a new 16-bit slice image, not a 1-bit one, with the given sizes and voxel
        /// spacing.
        /// </summary>
        public IImageVolume16bitSlices newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            IImageVolume16bitSlices img = new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            return img;
        }

        public bool HasVoxelData
        {
            get 
            {
                // Only the slice array reference is checked, so a volume with zero slices still
                // reports true.
                if (this.sliceData1 == null) return false;
                return true;
            }
        }
        
        /// <summary>
        /// Sets the voxel.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        public bool SetVoxel(int x, int y, int z, uint val)
        {
            // A call on an image without data returns false and changes nothing.
            if (this.sliceData1 != null)
            {


                // x = 33 gives word 1 and bit position 1, so the mask is 0x40000000.
                int wordNr = x / 32;

                // An x beyond the row's words is ignored but still reports true. y and z are not
                // checked and throw when out of range.
                if (wordNr < wordsPerRow)
                {
                    uint old = sliceData1[z][y, wordNr];

                    int wordPos = x % 32;
                    uint pattern = ((uint)(1 << (31 - wordPos)));

                    // nonDefVal clears the bit, and every other value, not just 1, sets it.
                    if (val == nonDefVal)
                        sliceData1[z][y, wordNr] = old & (~pattern);
                    else
                        sliceData1[z][y, wordNr] = old | pattern;

                }
                return true;
            }
            else return false;
            
        }

        /// <summary>
        /// Gets the voxel.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        /// <returns></returns>
        public uint GetVoxel(int x, int y, int z)
        {
            // Without data every voxel reads as nonDefVal.
            if (this.sliceData1 != null)
            {

                int valNr = x / 32;


                if (valNr < wordsPerRow)
                {
                    uint val = sliceData1[z][y, valNr];

                    int voxelNr = x % 32;
                    // The result is the masked bit in place, not 0 or 1: a set voxel at x = 0
                    // returns 0x80000000 and one at x = 33 returns 0x40000000. A set voxel is
                    // therefore any result other than nonDefVal.
                    return (((uint)0x80000000) >> voxelNr) & val;
                }
                return ImageRWslices1.nonDefVal;
            }
            else return ImageRWslices1.nonDefVal;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Zeroes every word of each slice, including the extra word per row.
            for (int z = 0; z < NrOfVoxelsZ; z++)
                Array.Clear(sliceData1[z], 0, sliceData1[z].Length);
        }


        /// <summary>
        /// Gets the <see cref="System.UInt32"/> with the specified x.
        /// </summary>
        /// <value>
        /// The <see cref="System.UInt32"/>.
        /// </value>
        public uint this[int z, int y, int x]
        {
            get
            {
                // The indexer takes (z, y, x) and reorders the arguments for GetVoxel and
                // SetVoxel. The setter drops SetVoxel's return value.
                return GetVoxel(x, y, z);
            }
            set
            {
                SetVoxel(x, y, z, value);
            }
        }





        /// <summary>
        /// Gets the slice.
        /// </summary>
        /// <param name="sliceIndex">Index of the slice.</param>
        /// <returns></returns>
        public uint[,] GetSlice(int sliceIndex)
        {
            // Returns the live packed slice array, not a copy, so writes through it change the
            // image. Each element holds 32 voxels.
            return sliceData1[sliceIndex];
        }

        /// <summary>
        /// Gets the image volume.
        /// </summary>
        /// <returns></returns>
        public uint[][,] GetImageVolume()
        {
            // Returns the whole [z][y, word] array by reference, or null when the image has no
            // data.
            return this.sliceData1;
        }
    }//ICS class
} //namespace
