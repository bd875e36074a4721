/*
 * Stores a volume as 64-bit integers, one [y, x] array per z slice, either allocated empty at a
 * given size or loaded from an ICS header and its raw .ids data file. Loading reads the header
 * three times: once for the voxel counts, once for the voxel sizes and once for the optional Cava
 * lines. It then checks that the data file is long enough before allocating and filling the slices
 * with 32-bit values. Reads go through GetVoxel, the integer indexer, or the double indexer, which
 * samples between voxels by trilinear interpolation or nearest rounding according to
 * interpolationMode. A missing header or missing sizes leave the volume without voxel data, which
 * HasVoxelData reports.
 */
using System;
using System.IO;
using Interfaces;
using Geometry;
using MathUtil;


namespace ImageClasses
{
    public class ImageRWslices32 : IImageVolume16bitSlices
    {
        /// <summary>
        /// Indexed [z][y, x]; values read from file are 32-bit but stored widened to long.
        /// </summary>
        long[][,] sliceData32;
        public string fileName;
        public string fullFileName;

        /// <summary>
        /// Selects trilinear or nearest sampling in the double indexer; any value other than
        /// trilinear means nearest.
        /// </summary>
        public InterpolationType interpolationMode;



        private double voxelSizeX;
        private double voxelSizeY;
        private double voxelSizeZ;
        private Int32 nrOfVoxelsX;
        private Int32 nrOfVoxelsY;
        private Int32 nrOfVoxelsZ;
        private bool signed;
        private double intercept;
        private double slope;
        private Int32 [] instanceNumber;
        private double[] sliceLocation;

        public double VoxelSizeX { get { return voxelSizeX; } set { voxelSizeX = value; } }
        public double VoxelSizeY { get { return voxelSizeY; } set { voxelSizeY = value; } }
        public double VoxelSizeZ { get { return voxelSizeZ; } set { voxelSizeZ = value; } }
        public Int32 NrOfVoxelsX { get { return nrOfVoxelsX; } set { nrOfVoxelsX = value; } }
        public Int32 NrOfVoxelsY { get { return nrOfVoxelsY; } set { nrOfVoxelsY = value; } }
        public Int32 NrOfVoxelsZ { get { return nrOfVoxelsZ; } set { nrOfVoxelsZ = value; } }
        public bool Signed {get {return signed;} set {signed=value;}}
        public double Intercept {get { return intercept; } set { intercept = value; } }
        public double Slope {get { return slope; } set { slope = value; } }
        public int NrBitsStored { get; set; }
        public int HighBitPosition {get; set;}
        public Int32[] InstanceNumber { get { return instanceNumber; } set { instanceNumber= value; } }
        public double[] SliceLocation { get { return sliceLocation; } set { sliceLocation = value; } }

        /// <summary>
        /// Compares voxel counts only; voxel sizes are ignored.
        /// </summary>
        public bool HasEqualDimensionsTo(IImageVolume imageVolume)
        {
            return ((imageVolume.NrOfVoxelsX == NrOfVoxelsX) &&
                    (imageVolume.NrOfVoxelsY == NrOfVoxelsY) &&
                    (imageVolume.NrOfVoxelsZ == NrOfVoxelsZ));
        }

        /// <summary>
        /// Filled from optional Cava header lines; left as constructed when those lines are absent.
        /// </summary>
        public DoublePoint3D bbOffsetMM = new DoublePoint3D();
        public IntPoint3D isoImDim = new IntPoint3D();
        public DoublePoint3D isoImDist = new DoublePoint3D();

        public ImageRWslices32(Int32 NrOfVoxelsX, Int32 NrOfVoxelsY, Int32 NrOfVoxelsZ,
                               double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            // Same allocate, collect and retry-once scheme as the file constructor; dimensions are
            // recorded only when allocation succeeded.
            try
            {
                sliceData32 = new long[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                    sliceData32[i] = new long[NrOfVoxelsY, NrOfVoxelsX];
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
                    sliceData32 = new long[NrOfVoxelsZ][,];
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                        sliceData32[i] = new long[NrOfVoxelsY, NrOfVoxelsX];
                }
                catch (System.OutOfMemoryException e2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + e2.Message);
                    Console.WriteLine("ImageRWslices32 allocation OutOfMemoryException");
                    sliceData32 = null;
                    return;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("probably not enough memory" + e.Message);
                sliceData32 = null;
                return;
            }
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;

        }

        /// <summary>
        /// The parameter shadows the fileName field, so the extension stripping below changes only
        /// the local copy. The field is set later from the header FileInfo's Name, which keeps the
        /// .ics suffix.
        /// </summary>
        public ImageRWslices32(string fileName)
        {
            #region remove extension
            // Either extension, or none, may be passed, because both paths are rebuilt from the
            // bare stem. Example: scan.ids becomes scan, then scan.ics and scan.ids.
            if (fileName.EndsWith(".ics"))
            {
                fileName = fileName.Remove(fileName.Length - 4);
            }
            if (fileName.EndsWith(".ids"))
            {
                fileName = fileName.Remove(fileName.Length - 4);
            }
            #endregion

            FileInfo fileInfo = new FileInfo(fileName + ".ics");
            // A missing header leaves sliceData32 null and the dimensions unset.
            if (!fileInfo.Exists)
                return;

            #region get physical dim
            TextReader t = fileInfo.OpenText();
            String line;
            String[] words;

            // -1 marks a size not found; the check after the header is read returns if any size
            // stayed negative.
            Int32 sx=-1, sy=-1, sz=-1;

            // Fields are tab separated; the x, y and z voxel counts are the fields at indexes 3, 4
            // and 5 of the first layout sizes line.
            while ((line = t.ReadLine()) != null)
            {
                words = line.Split('\t');

                if (words[0] == "layout" && words[1] == "sizes")
                {
                    sx = Convert.ToInt32(words[3]);
                    sy = Convert.ToInt32(words[4]);
                    sz = Convert.ToInt32(words[5]);
                    break;
                }
            }
            #endregion

            #region get voxel raster dim
            // Voxel sizes default to 1.0 when there is no parameter scale line; the culture fixes
            // the decimal separator to a period.
            double vsx = 1.0, vsy = 1.0, vsz = 1.0;

            // The reader is reopened so that each search starts at the top of the header, whatever
            // order the lines appear in.
            t.Close();
            t = fileInfo.OpenText();
            while ((line = t.ReadLine()) != null)
            {
                words = line.Split('\t');

                if (words[0] == "parameter" && words[1] == "scale")
                {
                    vsx = Double.Parse(words[3], ImageRW.culture_en_US);
                    vsy = Double.Parse(words[4], ImageRW.culture_en_US);
                    vsz = Double.Parse(words[5], ImageRW.culture_en_US);
                    break;
                }
            }
            #endregion

            t.Close();
            t = fileInfo.OpenText();
            while ((line = t.ReadLine()) != null)
            {
                words = line.Split('\t');
                // Each parse has its own try with an empty catch. A malformed value keeps the
                // components set before it, and the rest of the header still loads.
                if (words[0] == "Cava")
                {
                    if (words[1] == "BBminMM")
                    {
                        try
                        {
                            bbOffsetMM.x = Double.Parse(words[2], ImageRW.culture_en_US);
                            bbOffsetMM.y = Double.Parse(words[3], ImageRW.culture_en_US);
                            bbOffsetMM.z = Double.Parse(words[4], ImageRW.culture_en_US);
                        }
                        catch { }
                    }
                    else if (words[1] == "isoImDim")
                    {
                        try
                        {
                            isoImDim.x = Int32.Parse(words[2], ImageRW.culture_en_US);
                            isoImDim.y = Int32.Parse(words[3], ImageRW.culture_en_US);
                            isoImDim.z = Int32.Parse(words[4], ImageRW.culture_en_US);
                        }
                        catch { }
                    }
                    else if (words[1] == "isoImDist")
                    {
                        try
                        {
                            isoImDist.x = Double.Parse(words[2], ImageRW.culture_en_US);
                            isoImDist.y = Double.Parse(words[3], ImageRW.culture_en_US);
                            isoImDist.z = Double.Parse(words[4], ImageRW.culture_en_US);
                        }
                        catch { }
                    }
                }
            }
            t.Close();

            if (sx < 0 || sy < 0 || sz < 0)
                return;

            FileInfo rawFileInfo = new FileInfo(fileName + ".ids");
            // The product is computed in double so that large sizes cannot overflow Int32.
            // Example: 256 x 256 x 100 voxels at four bytes each need 26,214,400 bytes, and a
            // shorter file aborts the load. Extra trailing bytes are ignored.
            if (!rawFileInfo.Exists || (double)sx * sy * sz * sizeof(Int32) > rawFileInfo.Length)
            {
                System.Console.WriteLine("image dimensions exceed size of data file " + rawFileInfo.Name);
                return;
            }

            // Retries once after a full collection if the first allocation runs out of memory.
            try
            {
                sliceData32 = new long[sz][,];
                for (int z = 0; z < sz; z++)
                    sliceData32[z] = new long[sy, sx];
            }
            catch (System.OutOfMemoryException e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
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
                    sliceData32 = new long[sz][,];
                    for (int z = 0; z < sz; z++)
                        sliceData32[z] = new long[sy, sx];
                }
                catch (System.OutOfMemoryException e2)
                {
                    System.Console.WriteLine("DEFINITELY out of memory" + e2.Message);
                    System.Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }
            // Header values are committed only here, after allocation, so an earlier return leaves
            // the dimensions unset.
            NrOfVoxelsX = sx;
            NrOfVoxelsY = sy;
            NrOfVoxelsZ = sz;
            VoxelSizeX = vsx;
            VoxelSizeY = vsy;
            VoxelSizeZ = vsz;
            this.fileName = fileInfo.Name;
            this.fullFileName = fileInfo.FullName;

            FileInfo dataFileInfo = new FileInfo(fileName + ".ids");
            BinaryReader b = new BinaryReader(dataFileInfo.OpenRead());
            // The data file is read with x varying fastest, then y, then z, as little-endian Int32
            // values, because that is the byte order BinaryReader reads.
            for (int z = 0; z < sz; ++z)
                for (int y = 0; y < sy; ++y)
                    for (int x = 0; x < sx; x++)
                        sliceData32[z][y, x] = b.ReadInt32();
            b.Close();
        }

        public UInt16[,] GetSlice(Int32 sliceIndex)
        {
            return null;
        }

        public UInt16[][,] GetImageVolume()
        {
            return null;
        }

        public bool HasVoxelData
        {
            get
            {
                return (sliceData32 != null);
            }
        }

        /// <summary>
        /// No null or bounds check; the int is widened to long.
        /// </summary>
        public bool SetVoxel(Int32 x, Int32 y, Int32 z, Int32 val)
        {
            sliceData32[z][y, x] = val;
            return true;
        }

        public Int64 GetVoxel(Int32 x, Int32 y, Int32 z)
        {
            return sliceData32[z][y, x];
        }

        /// <summary>
        /// Returns the stored 64-bit value unchanged, the same as GetVoxel, without narrowing to 16
        /// bits.
        /// </summary>
        public Int64 GetVoxel16(Int32 x, Int32 y, Int32 z)
        {
            return sliceData32[z][y, x];
        }

        /// <summary>
        /// Argument order is z, y, x, the reverse of GetVoxel; the getter truncates the stored long
        /// to Int32.
        /// </summary>
        public virtual Int32 this[Int32 z, Int32 y, Int32 x]
        {
            get
            {
                return ((Int32)GetVoxel(x, y, z));
            }
            set
            {
                SetVoxel(x, y, z, value);
            }
        }

        public virtual Int32 this[double zd, double yd, double xd]
        {
            get
            {
                // Coordinates are narrowed to float before sampling.
                float x = (float)xd;
                float y = (float)yd;
                float z = (float)zd;

                if (this.interpolationMode == InterpolationType.trilinear)
                {
                    // Casting truncates toward zero, which gives the lower neighbour for
                    // non-negative coordinates. A coordinate at or past the last index returns 0.
                    // The upper neighbour is clamped, so the last voxel pairs with itself.
                    Int32 x1 = (Int32)x;
                    if (x1 >= this.NrOfVoxelsX) return 0;
                    Int32 x2 = x1 + 1;
                    if (x2 >= this.NrOfVoxelsX) x2 = this.NrOfVoxelsX - 1;

                    Int32 y1 = (Int32)y;
                    if (y1 >= this.NrOfVoxelsY) return 0;
                    Int32 y2 = y1 + 1;
                    if (y2 >= this.NrOfVoxelsY) y2 = this.NrOfVoxelsY - 1;

                    Int32 z1 = (Int32)z;
                    if (z1 >= this.NrOfVoxelsZ) return 0;
                    Int32 z2 = z1 + 1;
                    if (z2 >= this.NrOfVoxelsZ) z2 = this.NrOfVoxelsZ - 1;

                    // Weights are the fractional distances. Example: x = 2.25 gives x1 = 2, x2 =
                    // 3, xFactor2 = 0.25 and xFactor1 = 0.75, so the x step yields 0.75 of voxel 2
                    // plus 0.25 of voxel 3.
                    float xFactor2 = x - x1;
                    float xFactor1 = 1f - xFactor2;

                    float yFactor2 = y - y1;
                    float yFactor1 = 1f - yFactor2;

                    float zFactor2 = z - z1;
                    float zFactor1 = 1f - zFactor2;

                    float res;

                    // After clamping, the upper bounds always hold, so this test mainly rejects
                    // negative lower indices.
                    if (x1 >= 0 && x2 < this.NrOfVoxelsX && y1 >= 0 && y2 < this.NrOfVoxelsY && z1 >= 0 && z2 < this.NrOfVoxelsZ)
                    {
                        // Blends along x, then y, then z: four x-interpolations feed two
                        // y-interpolations, which feed one z-interpolation.
                        res =
                            ((xFactor1 * this.GetVoxel(x1, y1, z1) + xFactor2 * this.GetVoxel(x2, y1, z1)) * yFactor1
                            + (xFactor1 * this.GetVoxel(x1, y2, z1) + xFactor2 * this.GetVoxel(x2, y2, z1)) * yFactor2) * zFactor1

                            + ((xFactor1 * this.GetVoxel(x1, y1, z2) + xFactor2 * this.GetVoxel(x2, y1, z2)) * yFactor1
                            + (xFactor1 * this.GetVoxel(x1, y2, z2) + xFactor2 * this.GetVoxel(x2, y2, z2)) * yFactor2) * zFactor2;

                    }
                    else
                    {
                        res = 0f;
                    }
                    // Negative results are clamped to 0, and the cast drops the fraction.
                    return (Int32)Math.Max(0f, res);
                }
                else
                {
                    // Math.Round uses banker's rounding, so 2.5 goes to 2 and 3.5 goes to 4.
                    Int32 xi = (Int32)Math.Round(x);
                    Int32 yi = (Int32)Math.Round(y);
                    Int32 zi = (Int32)Math.Round(z);
                    if (xi >= 0 && xi < this.NrOfVoxelsX && yi >= 0 && yi < this.NrOfVoxelsY && zi >= 0 && zi < this.NrOfVoxelsZ)
                    {
                        return this[zi, yi, xi];
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public void Clear()
        {
            // X * Y is the element count of each [y, x] slice, so the whole slice is zeroed.
            // NrOfVoxelsZ bounds the loop, so it must match the number of allocated slices.
            for (int z = 0; z < NrOfVoxelsZ; ++z)
                Array.Clear(sliceData32[z], 0, NrOfVoxelsX * NrOfVoxelsY);

        }
    }
}
