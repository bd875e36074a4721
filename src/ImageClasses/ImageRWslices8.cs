using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Geometry;
using Interfaces;

namespace ImageClasses
{
    /// <summary>
    /// An 8-bit volume kept as one [y, x] array per z slice, so single slices can be replaced or
    /// handed out without copying the rest.
    /// </summary>
    public class ImageRWslices8 : IImageVolume8bitSlices
    {

        /// <summary>
        /// Value that GetVoxel returns when no voxel data is held.
        /// </summary>
        public const int nonDefVal = 0;

        private byte[][,] sliceData8;

        public string fileName;
        public string fullFileName;

        private double voxelSizeX;
        public double VoxelSizeX
        {
            get { return voxelSizeX; }
            set { voxelSizeX = value; }
        }

        private double voxelSizeY;
        public double VoxelSizeY
        {
            get { return voxelSizeY; }
            set { voxelSizeY = value; }
        }

        private double voxelSizeZ;
        public double VoxelSizeZ
        {
            get { return voxelSizeZ; }
            set { voxelSizeZ = value; }
        }
        /// <summary>
        /// Compares voxel counts only; voxel sizes are not considered.
        /// </summary>
        public bool HasEqualDimensionsTo(IImageVolume imageVolume)
        {
            return imageVolume.NrOfVoxelsX == this.NrOfVoxelsX &&
                imageVolume.NrOfVoxelsY == this.NrOfVoxelsY &&
                imageVolume.NrOfVoxelsZ == this.NrOfVoxelsZ;
        }



        private int nrOfVoxelsX;
        public int NrOfVoxelsX
        {
            get { return nrOfVoxelsX; }
            set { nrOfVoxelsX = value; }
        }

        private int nrOfVoxelsY;
        public int NrOfVoxelsY
        {
            get { return nrOfVoxelsY; }
            set { nrOfVoxelsY = value; }
        }

        private int nrOfVoxelsZ;
        public int NrOfVoxelsZ
        {
            get { return nrOfVoxelsZ; }
            set { nrOfVoxelsZ = value; }
        }

        private bool signed;
        public bool Signed
        {
            get { return signed; }
            set { signed = value; }
        }

        private int[] instanceNumber;
        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
        }

        private double[] sliceLocation;
        public double[] SliceLocation
        {
            get { return sliceLocation; }
            set { sliceLocation = value; }
        }

        public DoublePoint3D bbOffsetMM;

        public InterpolationType interpolationMode = InterpolationType.trilinear;

        private TricubicInterpolator tricubicInterpolator = new TricubicInterpolator();
        private TriCatmullRomInterpolator triCatmullRomInterpolator = new TriCatmullRomInterpolator();

        private TriFranzQuadraticCubicInterpolator triFranzQuadraticCubicInterpolator = new TriFranzQuadraticCubicInterpolator();
        private TriQuadraticInterpolator triQuadraticInterpolator = new TriQuadraticInterpolator();

        /// <summary>
        /// These fields cache neighbourhoods for the interpolated indexer. The keys start at -1 so
        /// the first lookup always fills the cache. Tricubic and Catmull-Rom share sample4, since
        /// both need the same neighbourhood.
        /// </summary>
        double[][][] sample4 = null;
        Geometry.IntPoint3D samplePoint4 = new IntPoint3D(-1, -1, -1);
        double[][][] sample3 = null;
        Geometry.IntPoint3D samplePoint3 = new IntPoint3D(-1, -1, -1);

        public DoublePoint3D ImagePositionPatient = new DoublePoint3D();

        /// <summary>
        /// Creates a zero-filled volume of NrOfVoxelsZ slices, each a [y, x] array.
        /// </summary>
        public ImageRWslices8(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            // If allocation fails, a full collection with pending finalizers is forced and
            // allocation is tried once more. A second failure returns with dimensions and voxel
            // sizes left at 0.
            try
            {
                sliceData8 = new byte[NrOfVoxelsZ][,];

                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
            }
            catch (OutOfMemoryException oome)
            {
                Console.WriteLine("probably not enough memory" + oome.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];

                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
                catch (OutOfMemoryException oome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + oome2.Message);
                    Console.WriteLine("ImageRWslices8 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;

        }



        public ImageRWslices8(string fileName)
        {
            // The extension selects the format: .vsr is a bit-packed mask, .mhd or .raw is
            // MetaImage, and .bm is a text bitmask. Anything else is treated as an ICS header/data
            // pair named by the base path. On any rejected file the constructor returns without
            // voxel data, which HasVoxelData reports.
            if (fileName.EndsWith(".vsr"))
            {
                readVsrImage(fileName);
                return;
            }

            if (fileName.EndsWith(".mhd") || fileName.EndsWith(".raw"))
            {
                readMhdImage(fileName);
                return;
            }
            if (fileName.EndsWith(".bm"))
            {
                readBmFile(fileName);
                return;
            }

            if (fileName.IndexOf(".ics") > 0 || fileName.IndexOf(".ids") > 0)
                fileName = fileName.Substring(0, fileName.Length - 4); // presently not used super well

            FileInfo fi = new FileInfo(fileName + ".ics");
            if (!fi.Exists)
            {
                return;
            }

            ICSHeader icsH = new ICSHeader(fileName);

            int NrOfVoxelsX = icsH.NrOfVoxelsX;
            int NrOfVoxelsY = icsH.NrOfVoxelsY;
            int NrOfVoxelsZ = icsH.NrOfVoxelsZ;

            FileInfo fid = new FileInfo(fileName + ".ids");
            long voxelCount = (long)NrOfVoxelsX * NrOfVoxelsY * NrOfVoxelsZ;
            // Loading is abandoned, leaving no voxel data and zero dimensions, if a size is
            // negative or the .ids file is missing. The same happens if it holds fewer bytes than
            // voxels, or if the header declares GZIP compression, which this path does not decode.
            if (NrOfVoxelsX < 0 || NrOfVoxelsY < 0 || NrOfVoxelsZ < 0 || !fid.Exists || fid.Length < voxelCount || icsH.ComType == ICSHeader.CompressionType.GZIP)
                return;

            try
            {
                sliceData8 = new byte[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
            }
            catch (OutOfMemoryException oome)
            {
                Console.WriteLine("probably not enough memory" + oome.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];

                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
                catch (OutOfMemoryException oome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + oome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            VoxelSizeX = icsH.VoxelSizeX;
            VoxelSizeY = icsH.VoxelSizeY;
            VoxelSizeZ = icsH.VoxelSizeZ;
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;

            BinaryReader br = new BinaryReader(fid.OpenRead());

            // A data file holding at least two bytes per voxel is taken as 16-bit little-endian
            // and clipped to 255; otherwise it is read as one byte per voxel. For bytes 0x2C 0x01
            // the value is 300, stored as 255. Files from WriteIdsImage are exactly two bytes per
            // voxel and come back through this branch.
            if (fid.Length >= 2 * voxelCount)
            {
                byte[] buffer = new byte[NrOfVoxelsX * NrOfVoxelsY * 2];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                {
                    int j = 0;
                    buffer = br.ReadBytes(buffer.Length);
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < NrOfVoxelsX; x++)
                        {
                            int val = buffer[j + 1] * 256 + buffer[j];
                            sliceData8[z][y, x] = (byte)Math.Min(255, val);
                            j += 2;
                        }
                    }
                }
            }
            else
            {
                byte[] buffer = new byte[NrOfVoxelsX * NrOfVoxelsY];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                {
                    int j = 0;
                    buffer = br.ReadBytes(buffer.Length);
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < NrOfVoxelsX; x++)
                        {
                            sliceData8[z][y, x] = buffer[j];
                            j++;
                        }
                    }
                }
            }

            br.Close();
        }

        /// <summary>
        /// Reads a VSR mask: a little-endian header holding dimensions, name, depths, value range,
        /// origin, axes and physical extent, followed by bit-packed slices. Only the dimensions and
        /// extent are kept; the rest is logged.
        /// </summary>
        void readVsrImage(string vsrFileName)
        {
            FileInfo fid = new FileInfo(vsrFileName);

            BinaryReader br = new BinaryReader(fid.OpenRead());

            int type = br.ReadInt32();
            Console.WriteLine("Type " + type);

            int Xdim = br.ReadInt32();
            Console.WriteLine("Xd " + Xdim);

            int Ydim = br.ReadInt32();
            Console.WriteLine("Yd " + Ydim);

            int Zdim = br.ReadInt32();
            Console.WriteLine("Zd " + Zdim);

            int imageNameLength = br.ReadInt32();
            Console.WriteLine("NameLength " + imageNameLength);

            // The name length is checked against the bytes left before reading, so a bad value
            // cannot request more than the file holds.
            if (imageNameLength < 0 || imageNameLength > fid.Length - br.BaseStream.Position)
            {
                br.Close();
                return;
            }

            byte[] nameBuffer = br.ReadBytes(imageNameLength);

            for (int cc = 0; cc < nameBuffer.Length; cc++)
                Console.Write((int)nameBuffer[cc]);
            Console.WriteLine();

            int physicalDepth = br.ReadInt32();
            Console.WriteLine("PhysicalDepth " + physicalDepth);


            int logicalDepth = br.ReadInt32();
            Console.WriteLine("LogicalDepth " + logicalDepth);

            long MaxVal = br.ReadInt64();
            Console.WriteLine("MaxVal " + MaxVal);

            long MinVal = br.ReadInt64();
            Console.WriteLine("MinVal " + MinVal);

            int MinMaxValidFlag = br.ReadInt32();
            Console.WriteLine("MinMaxValidFlag " + MinMaxValidFlag);

            int rowLengthInPixels = br.ReadInt32();
            Console.WriteLine("rowLengthInPixels " + rowLengthInPixels);

            double OrgX = br.ReadDouble();
            double OrgY = br.ReadDouble();
            double OrgZ = br.ReadDouble();
            Console.WriteLine("Origin " + OrgX + " " + OrgY + " " + OrgZ);

            double AxisXx = br.ReadDouble();
            double AxisXy = br.ReadDouble();
            double AxisXz = br.ReadDouble();
            Console.WriteLine("AxisX " + AxisXx + " " + AxisXy + " " + AxisXz);

            double AxisYx = br.ReadDouble();
            double AxisYy = br.ReadDouble();
            double AxisYz = br.ReadDouble();
            Console.WriteLine("AxisY " + AxisYx + " " + AxisYy + " " + AxisYz);

            double AxisZx = br.ReadDouble();
            double AxisZy = br.ReadDouble();
            double AxisZz = br.ReadDouble();
            Console.WriteLine("AxisZ " + AxisZx + " " + AxisZy + " " + AxisZz);

            double extentX = br.ReadDouble();
            double extentY = br.ReadDouble();
            double extentZ = br.ReadDouble();
            Console.WriteLine("Extent" + extentX + " " + extentY + " " + extentZ);

            if (Xdim < 0 || Ydim < 0 || Zdim < 0)
            {
                br.Close();
                return;
            }
            // Each VSR slice holds a 4-byte size field plus (Y + 2) rows of nxt 32-bit words. Here
            // nxt = ceil(X / 32) + 1, which adds one padding word per row, and the two extra rows
            // pad top and bottom. For X = 100, Y = 10: nxt = 5, 12 rows, 60 words, so 4 + 240 =
            // 244 bytes per slice. Files too short for Zdim such slices are rejected before
            // anything is allocated.
            long wordsPerSlice = (((long)Xdim + 31) / 32 + 1) * ((long)Ydim + 2);
            if ((long)Zdim * (4 + 4 * wordsPerSlice) > fid.Length - br.BaseStream.Position)
            {
                br.Close();
                return;
            }

            NrOfVoxelsX = Xdim;
            NrOfVoxelsY = Ydim;
            NrOfVoxelsZ = Zdim;

            // A zero dimension gives an infinite or NaN voxel size rather than an exception, since
            // this is floating-point division.
            VoxelSizeX = extentX / Xdim;
            VoxelSizeY = extentY / Ydim;
            VoxelSizeZ = extentZ / Zdim;

            try
            {
                sliceData8 = new byte[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
            }
            catch (OutOfMemoryException oome)
            {
                Console.WriteLine("probably not enough memory" + oome.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];

                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
                catch (OutOfMemoryException oome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + oome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    br.Close();
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                br.Close();
                return;
            }



            int nxt = (NrOfVoxelsX + 31) / 32 + 1;
            int skipS = (NrOfVoxelsY + 2) * nxt;
            Console.WriteLine(nxt);
            Console.WriteLine(skipS);
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                int size = (int)br.ReadUInt32();
                if (z < 10)
                    Console.WriteLine(z + "/" + NrOfVoxelsZ + " Size" + size);

                // Skips the leading padding row.
                for (int i = 0; i < nxt; i++)
                    br.ReadInt32();
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int r = 0; r < nxt - 1; r++)
                    {
                        int word = (int)br.ReadUInt32();
                        for (int x = 0; x < 32; x++)
                        {
                            // Bits are read most significant first, so bit 31 of the first word is
                            // voxel x = 0. The shift binds before the mask. The cast yields a
                            // negative flag for x = 0, which is why the test is against zero
                            // rather than positive. Padding bits past NrOfVoxelsX are ignored.
                            int bitFlag = (int)(0x80000000 >> x & word);
                            if (bitFlag != 0 && r * 32 + x < NrOfVoxelsX)
                                sliceData8[z][y, r * 32 + x] = 1;
                        }
                    }

                    // Skips the padding word that ends each row.
                    br.ReadInt32();
                }

                for (int i = 0; i < nxt; i++)
                    br.ReadInt32();
            }
            br.Close();
        }

        private void readMhdImage(string fileName)
        {
            if (fileName.EndsWith(".mhd"))
                fileName = fileName.Remove(fileName.Length - 4);
            if (fileName.EndsWith(".raw"))
                fileName = fileName.Remove(fileName.Length - 4);

            FileInfo fi = new FileInfo(fileName + ".mhd");

            if (!fi.Exists)
            {
                return;
            }

            TextReader tr = fi.OpenText();

            string line;
            string[] words;
            int dimx = -1;
            int dimy = -1;
            int dimz = -1;
            while ((line = tr.ReadLine()) != null)
            {
                // Tokens are split on single spaces and tabs without dropping empty entries. The
                // value positions therefore assume exactly one separator between tokens, as in
                // "DimSize = 64 64 32".
                words = line.Split(new Char[] { '\t', ' ' });
                if (words[0] == "DimSize" && words[1] == "=")
                {
                    dimx = Convert.ToInt32(words[2]);
                    dimy = Convert.ToInt32(words[3]);
                    dimz = Convert.ToInt32(words[4]);
                    break;
                }
            }


            // Voxel spacing defaults to 1.0 when the header has no ElementSpacing line. The header
            // is reread once per key, so keys may appear in any order.
            this.voxelSizeX = voxelSizeY = voxelSizeZ = 1.0;


            tr.Close();
            tr = fi.OpenText();
            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new Char[] { '\t', ' ' });
                if (words[0] == "ElementSpacing" && words[1] == "=")
                {
                    voxelSizeX = double.Parse(words[2], ImageRW.culture_en_US);
                    voxelSizeY = double.Parse(words[3], ImageRW.culture_en_US);
                    voxelSizeZ = double.Parse(words[4], ImageRW.culture_en_US);
                    break;
                }
            }

            int nBits = 16;
            tr.Close();
            tr = fi.OpenText();


            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new Char[] { '\t', ' ' });
                if (words[0] == "ElementType")
                {
                    // Any element type other than MET_UCHAR, and a missing ElementType line,
                    // leaves nBits at 16. Such data is read as unsigned 16-bit little-endian and
                    // clipped to 255.
                    if (words[2].IndexOf("MET_UCHAR") < 0)
                        break;

                    nBits = 8;
                    break;
                }
            }
            string dataFile = fileName + ".raw";
            bool dataIsCompressed = false;
            tr.Close();
            tr = fi.OpenText();
            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new Char[] { '\t', ' ' });
                if (words[0] == "ElementDataFile" && words.Length > 2)
                    dataFile = fi.DirectoryName + "/" + words[2];
                if (words[0] == "CompressedData" && words.Length > 2)
                    dataIsCompressed = words[2].ToLower().IndexOf("true") >= 0;
            }
            tr.Close();

            // The dimensions are stored before validation, so a rejected header leaves them at -1
            // or at the parsed values while HasVoxelData stays false.
            NrOfVoxelsX = dimx;
            NrOfVoxelsY = dimy;
            NrOfVoxelsZ = dimz;

            this.fileName = fi.Name;
            this.fullFileName = fi.FullName;

            FileInfo fid = new FileInfo(dataFile);
            // The size check is skipped for compressed data, whose length says nothing about the
            // voxel count.
            if (dimx < 0 || dimy < 0 || dimz < 0 || (!dataIsCompressed && fid.Length < (long)dimx * dimy * dimz * (nBits / 8)))
                return;

            try
            {
                sliceData8 = new byte[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
            }
            catch (OutOfMemoryException oome)
            {
                Console.WriteLine("probably not enough memory" + oome.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];

                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
                catch (OutOfMemoryException oome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + oome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            Stream dataStream = fid.OpenRead();
            if (dataIsCompressed)
                dataStream = new System.IO.Compression.GZipStream(dataStream, System.IO.Compression.CompressionMode.Decompress);
            BinaryReader br = new BinaryReader(dataStream);

            if (nBits == 8)
            {
                for (int z = 0; z < dimz; z++)
                {
                    for (int y = 0; y < dimy; y++)
                    {
                        for (int x = 0; x < dimx; x++)
                        {
                            this.sliceData8[z][y, x] = br.ReadByte();
                        }
                    }
                }
            }
            else
            {
                for (int z = 0; z < dimz; z++)
                {
                    for (int y = 0; y < dimy; y++)
                    {
                        for (int x = 0; x < dimx; x++)
                        {
                            this.sliceData8[z][y, x] = (byte)Math.Min(255, (int)br.ReadUInt16());
                        }
                    }
                }

            }

            br.Close();
        }


        private void readBmFile(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);

            TextReader tr = fi.OpenText();



            string line;

            while ((line = tr.ReadLine()) != null)
            {
                // Lines starting with # are comments. NUMVOX and VOXEXT carry their three values
                // on the following line. BITMASK is followed directly by the voxel characters, one
                // per voxel, slice by slice in x-fastest order.
                if (line.StartsWith("#"))
                    continue;

                if (line.StartsWith("NUMVOX"))
                {
                    line = tr.ReadLine();
                    string[] words = line.Split(new Char[] { ' ' });
                    NrOfVoxelsX = Convert.ToInt32(words[0]);
                    NrOfVoxelsY = Convert.ToInt32(words[1]);
                    NrOfVoxelsZ = Convert.ToInt32(words[2]);
                }
                else if (line.StartsWith("VOXEXT"))
                {
                    line = tr.ReadLine();
                    string[] words = line.Split(new Char[] { ' ' });
                    VoxelSizeX = Double.Parse(words[0], ImageRW.culture_en_US);
                    VoxelSizeY = Double.Parse(words[1], ImageRW.culture_en_US);
                    VoxelSizeZ = Double.Parse(words[2], ImageRW.culture_en_US);
                }
                else if (line.StartsWith("BITMASK"))
                {
                    // The bitmask needs at least X*Y*Z characters, so a file shorter than that in
                    // bytes is rejected, with Z taken as at least 1 for the bound. If NUMVOX never
                    // appeared, the dimensions are still 0.
                    if (NrOfVoxelsX < 0 || NrOfVoxelsY < 0 || NrOfVoxelsZ < 0 ||
                        (long)NrOfVoxelsX * NrOfVoxelsY * Math.Max(NrOfVoxelsZ, 1) > fi.Length)
                        break;

                    sliceData8 = new byte[NrOfVoxelsZ][,];

                    int length = NrOfVoxelsY * NrOfVoxelsX;

                    char[] buffer = new char[length];
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                        tr.Read(buffer, 0, length);
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int x = 0; x < NrOfVoxelsX; x++)
                            {
                                // Only the low 8 bits of each character are kept.
                                sliceData8[z][y, x] = (byte)buffer[x + y * NrOfVoxelsX];
                            }
                        }
                    }
                }
            }

            tr.Close();
        }


        public IImageVolume newImage(int xdim, int ydim, int zdim, double xdist, double ydist, double zdist)
        {
            IImageVolume newImage = new ImageRWslices8(xdim, ydim, zdim, xdist, ydist, zdist);
            return newImage;
        }



        public virtual bool HasVoxelData
        {
            get { return !(sliceData8 == null); }
        }

        /// <summary>
        /// Returns false only when no data is held; indices outside the volume throw rather than
        /// returning false.
        /// </summary>
        public bool SetVoxel(int x, int y, int z, byte val)
        {
            if (sliceData8 != null)
            {
                sliceData8[z][y, x] = val;
                return true;
            }
            else return false;
        }

        public byte GetVoxel(int x, int y, int z)
        {
            if (sliceData8 != null)
                return sliceData8[z][y, x];
            else
                return nonDefVal;
        }

        /// <summary>
        /// This indexer takes z, y, x, the reverse of GetVoxel and SetVoxel.
        /// </summary>
        public byte this[int z, int y, int x]
        {
            get { return GetVoxel(x, y, z); }
            set { SetVoxel(x, y, z, value); }
        }



        /// <summary>
        /// Samples at fractional voxel coordinates, also in z, y, x order, using the method set in
        /// interpolationMode. Positions outside the volume yield 0, apart from the trilinear edge
        /// case noted below.
        /// </summary>
        public virtual byte this[double zd, double yd, double xd]
        {

            get
            {

                float x = (float)xd;
                float y = (float)yd;
                float z = (float)zd;

                if (interpolationMode == InterpolationType.trilinear)
                {


                    int x0, x1, y0, y1, z0, z1;
                    float x0w, x1w, y0w, y1w, z0w, z1w, result;
                    // didn't want to catch the exception here, 'cause of time consumption
                    x0 = (int)x;
                    if (x0 >= NrOfVoxelsX)
                        return 0;

                    x1 = x0 + 1;
                    if (x1 >= NrOfVoxelsX)
                        x1 = NrOfVoxelsX - 1;
                    y0 = (int)y;
                    if (y0 >= NrOfVoxelsY)
                        return 0;

                    y1 = y0 + 1;
                    if (y1 >= NrOfVoxelsY)
                        y1 = NrOfVoxelsY - 1;


                    z0 = (int)z;
                    if (z0 >= NrOfVoxelsZ)
                        return 0;


                    z1 = z0 + 1;

                    if (z1 >= NrOfVoxelsZ)
                        z1 = NrOfVoxelsZ - 1;


                    // For x = 2.25 the corners are 2 and 3, with weights 0.75 and 0.25. The
                    // weighted sum is truncated by the byte cast rather than rounded, unlike the
                    // cubic and quadratic branches.
                    x1w = x - x0;
                    x0w = 1f - x1w;
                    y1w = y - y0;
                    y0w = 1f - y1w;
                    z1w = z - z0;
                    z0w = 1 - z1w;

                    if (x0 >= 0 && x1 < NrOfVoxelsX && y0 >= 0 && y1 < NrOfVoxelsY && z0 >= 0 && z1 < NrOfVoxelsZ)


                        result = ((x0w * GetVoxel(x0, y0, z0) + x1w * GetVoxel(x1, y0, z0)) * y0w + (x0w * GetVoxel(x0, y1, z0) + x1w * GetVoxel(x1, y1, z0)) * y1w) * z0w +
                            ((x0w * GetVoxel(x0, y0, z1) + x1w * GetVoxel(x1, y0, z1)) * y0w + (x0w * GetVoxel(x0, y1, z1) + x1w * GetVoxel(x1, y1, z1)) * y1w) * z1w;
                    else

                        result = 0;


                    return (byte)Math.Max(0.0f, result);
                }
                else if (interpolationMode == InterpolationType.tricubic || interpolationMode == InterpolationType.Catmull_Rom)
                {
                    if (sample4 == null)
                    {
                        // this is reused to avoid frequent new allocations, which take time
                        sample4 = new double[4][][];
                        for (int i = 0; i < 4; ++i)
                        {
                            sample4[i] = new double[4][];
                            for (int j = 0; j < 4; ++j)
                            {
                                sample4[i][j] = new double[4];
                            }
                        }
                    }



                    if (xd < 0 || xd >= nrOfVoxelsX)
                        return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY)
                        return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ)
                        return 0;

                    // The 4x4x4 neighbourhood runs from the floor cell minus one to plus two on
                    // each axis, clamped to the edges, so border voxels are repeated. It is
                    // refilled only when the floor cell changes, and consecutive lookups inside
                    // one cell reuse it. sample4 is indexed [x][y][z], and the fractions passed on
                    // lie in [0, 1). Because this cache lives in fields, one instance should be
                    // read from one thread at a time in these modes.
                    IntPoint3D sp = new IntPoint3D((int)Math.Floor(xd), (int)Math.Floor(yd), (int)Math.Floor(zd));
                    if (sp.x != samplePoint4.x || sp.y != samplePoint4.y || sp.z != samplePoint4.z)
                    {
                        samplePoint4 = sp;
                        for (int d = 0; d < 4; ++d)
                        {
                            int z_ = Math.Min(Math.Max(0, sp.z - 1 + d), nrOfVoxelsZ - 1);
                            for (int e = 0; e < 4; ++e)
                            {
                                int y_ = Math.Min(Math.Max(0, sp.y - 1 + e), nrOfVoxelsY - 1);
                                for (int f = 0; f < 4; ++f)
                                {
                                    int x_ = Math.Min(Math.Max(0, sp.x - 1 + f), nrOfVoxelsX - 1);
                                    sample4[f][e][d] = GetVoxel(x_, y_, z_);
                                }
                            }
                        }
                    }
                    double result;
                    if (interpolationMode == InterpolationType.tricubic)
                        result = tricubicInterpolator.getValue(sample4, xd - sp.x, yd - sp.y, zd - sp.z);
                    else result = triCatmullRomInterpolator.getValue(sample4, xd - sp.x, yd - sp.y, zd - sp.z);

                    return (byte)Math.Min(255.0, Math.Max(0.0, Math.Round(result)));
                }

                else if (interpolationMode == InterpolationType.Franz_quadratic_cubic || interpolationMode == InterpolationType.triquadratic)
                {
                    if (sample3 == null)
                    {
                        // this is reused to avoid frequent new allocations, which take time
                        sample3 = new double[3][][];

                        for (int i = 0; i < 3; ++i)
                        {
                            sample3[i] = new double[3][];
                            for (int j = 0; j < 3; ++j)
                            {
                                sample3[i][j] = new double[3];
                            }
                        }
                    }



                    if (xd < 0 || xd >= nrOfVoxelsX)
                        return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY)
                        return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ)
                        return 0;

                    // Math.Round rounds half to even, so 2.5 picks cell 2 and 3.5 picks cell 4.
                    // The 3x3x3 block is centred on that nearest cell, so the fractions passed on
                    // lie in [-0.5, 0.5]. For xd = 3.7 the centre is 4 and the fraction is -0.3.
                    IntPoint3D sp = new IntPoint3D((int)Math.Round(xd), (int)Math.Round(yd), (int)Math.Round(zd));
                    if (sp.x != samplePoint3.x || sp.y != samplePoint3.y || sp.z != samplePoint3.z)
                    {
                        samplePoint3 = sp;
                        for (int d = 0; d < 3; ++d)
                        {
                            int z_ = Math.Min(Math.Max(0, sp.z - 1 + d), nrOfVoxelsZ - 1);
                            for (int e = 0; e < 3; ++e)
                            {
                                int y_ = Math.Min(Math.Max(0, sp.y - 1 + e), nrOfVoxelsY - 1);
                                for (int f = 0; f < 3; ++f)
                                {
                                    int x_ = Math.Min(Math.Max(0, sp.x - 1 + f), nrOfVoxelsX - 1);
                                    sample3[f][e][d] = GetVoxel(x_, y_, z_);
                                }
                            }
                        }
                    }
                    double result;
                    if (interpolationMode == InterpolationType.Franz_quadratic_cubic)
                        result = triFranzQuadraticCubicInterpolator.getValue(sample3, xd - sp.x, yd - sp.y, zd - sp.z);
                    else
                        result = triQuadraticInterpolator.getValue(sample3, xd - sp.x, yd - sp.y, zd - sp.z);
                    return (byte)Math.Min(255.0, Math.Max(0.0, Math.Round(result)));
                }
                else
                {
                    // Nearest neighbour for any other mode; rounding is half to even, as above.
                    int x_ = (int)Math.Round(x);
                    int y_ = (int)Math.Round(y);
                    int z_ = (int)Math.Round(z);

                    if (x_ >= 0 && x_ < NrOfVoxelsX && y_ >= 0 && y_ < NrOfVoxelsY && z_ >= 0 && z_ < NrOfVoxelsZ)
                        return this[z_, y_, x_];
                    else return 0;
                }

            }


        }


        public void Clear()
        {
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                // Array.Clear treats the 2D slice as flat, so X*Y elements clear the whole slice.
                // Voxel data must already be allocated.
                Array.Clear(sliceData8[z], 0, NrOfVoxelsX * NrOfVoxelsY);
            }
                );

        }

        public void Dispose()
        {
            // Only drops the reference; the dimensions remain and HasVoxelData turns false.
            sliceData8 = null;
        }


        /// <summary>
        /// Stores the given array itself, without copying or checking its size, so later changes to
        /// it show in the volume.
        /// </summary>
        public void SetSlice(int sliceIndex, byte[,] sliceData)
        {
            sliceData8[sliceIndex] = sliceData;
        }


        /// <summary>
        /// Returns the live slice, not a copy.
        /// </summary>
        public byte[,] GetSlice(int sliceIndex)
        {
            return sliceData8[sliceIndex];
        }


        public byte[][,] GetImageVolume()
        {
            return sliceData8;
        }

        /// <summary>
        /// Writes each voxel as two bytes, low byte first, under a header declaring 16-bit unsigned
        /// data; the high byte is always 0 here. The file reads back through the 16-bit branch of
        /// the file constructor.
        /// </summary>
        public void WriteIdsImage(String fileName)
        {
            // The file is deleted first because OpenWrite does not truncate an existing file,
            // which would leave stale bytes past the new end.
            FileInfo fi = new FileInfo(fileName + ".ids");
            if (fi.Exists)
                fi.Delete();

            BinaryWriter bw;
            bw = new BinaryWriter(fi.OpenWrite());

            int width = NrOfVoxelsX;
            int height = NrOfVoxelsY;
            int numberOfFrames = NrOfVoxelsZ;
            double xdist = VoxelSizeX;
            double ydist = VoxelSizeY;
            double zdist = VoxelSizeZ;

            byte[] buf = new byte[width * height * 2];


            for (int z = 0; z < numberOfFrames; z++)
            {
                int bufferindex = 0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {

                        int valh = GetVoxel(x, y, z);

                        buf[bufferindex] = (byte)(valh % 256);
                        buf[bufferindex + 1] = (byte)(valh / 256);
                        bufferindex += 2;

                    }

                }

                bw.Write(buf);

            }

            bw.Close();

            // now write .ics file:
            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + width.ToString() + "\t" + height.ToString() + "\t" + numberOfFrames.ToString());
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("layout\tsignificant_bits\t12");
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");

            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1\t2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("parameter\tscale\t1\t" + xdist.ToString(ImageRW.culture_en_US) + "\t" + ydist.ToString(ImageRW.culture_en_US) + "\t" + zdist.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            DoublePoint3D ipp = this.ImagePositionPatient;
            sw.WriteLine("parameter\tImagePositionPatient\t1\t" + ipp.x.ToString("0.000", ImageRW.culture_en_US) + "\t" + ipp.y.ToString("0.000", ImageRW.culture_en_US) + "\t" + ipp.z.ToString("0.000", ImageRW.culture_en_US));


            sw.Close();

        }



        /// <summary>
        /// Writes one 8-bit .ids data file described by both an .ics and an .mhd header. With
        /// compress set, the data file is gzip-compressed under the same name and both headers say
        /// so. The ICS path of the file constructor refuses GZIP, so such output reloads only
        /// through the .mhd header.
        /// </summary>
        public void WriteMhdIcsImage8bit(String fileName, bool compress = false)
        {
            FileInfo fi = new FileInfo(fileName + ".ids");
            if (fi.Exists)
                fi.Delete();

            BinaryWriter bw;
            bw = new BinaryWriter(fi.OpenWrite());

            int width = NrOfVoxelsX;
            int height = NrOfVoxelsY;
            int numberOfFrames = NrOfVoxelsZ;
            double xdist = VoxelSizeX;
            double ydist = VoxelSizeY;
            double zdist = VoxelSizeZ;

            byte[] buf = new byte[NrOfVoxelsX * NrOfVoxelsY];


            for (int z = 0; z < numberOfFrames; z++)
            {
                int bufferindex = 0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {

                        int val = GetVoxel(x, y, z);
                        buf[bufferindex] = (byte)Math.Min(255, val);
                        bufferindex++;
                    }

                }

                bw.Write(buf);

            }

            bw.Close();
            if (compress)
                ImageRWslices16.CompressIdsButLeaveName(fi);

            // now write .ics file:
            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t8\t" + width.ToString() + "\t" + height.ToString() + "\t" + numberOfFrames.ToString());
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            if (compress)
                sw.WriteLine("representation\tcompression\tgzip");
            else
                sw.WriteLine("representation\tcompression\tuncompressed");

            sw.WriteLine("representation\tSCIL_TYPE\tl3d");
            sw.WriteLine("parameter\tscale\t1\t" + xdist.ToString(ImageRW.culture_en_US) + "\t" + ydist.ToString(ImageRW.culture_en_US) + "\t" + zdist.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");


            sw.Close();


            // also create the .mhd file

            sw = new StreamWriter(fileName + ".mhd", false);
            sw.WriteLine("ObjectType = Image");
            sw.WriteLine("NDims = 3");
            sw.WriteLine("BinaryData = True");
            sw.WriteLine("BinaryDataByteOrderMSB = False");
            if (compress)
                sw.WriteLine("CompressedData = True");
            else
                sw.WriteLine("CompressedData = False");
            sw.WriteLine("TransformMatrix = 1 0 0 0 1 0 0 0 1");
            sw.WriteLine("Offset = 0 0 0");
            sw.WriteLine("CenterOfRotation = 0 0 0");
            sw.WriteLine("AnatomicalOrientation = RAI");
            sw.WriteLine("ElementSpacing = " + xdist.ToString(ImageRW.culture_en_US) + " " + ydist.ToString(ImageRW.culture_en_US) + " " + zdist.ToString(ImageRW.culture_en_US));
            sw.WriteLine("DimSize = " + width.ToString() + " " + height.ToString() + " " + numberOfFrames.ToString());
            sw.WriteLine("ElementType = MET_UCHAR");
            // Only the file name is written, since readMhdImage resolves ElementDataFile against
            // the header's own directory.
            sw.WriteLine("ElementDataFile = " + new FileInfo(fileName).Name + ".ids");

            sw.Close();

        }


        /// <summary>
        /// Writes the same 8-bit data as WriteMhdIcsImage8bit, without compression or an .mhd
        /// header.
        /// </summary>
        public void WriteIdsImage8bit(String fileName)
        {
            FileInfo fi = new FileInfo(fileName + ".ids");
            if (fi.Exists)
                fi.Delete();

            BinaryWriter bw;
            bw = new BinaryWriter(fi.OpenWrite());

            int width = NrOfVoxelsX;
            int height = NrOfVoxelsY;
            int numberOfFrames = NrOfVoxelsZ;
            double xdist = VoxelSizeX;
            double ydist = VoxelSizeY;
            double zdist = VoxelSizeZ;

            byte[] buf = new byte[NrOfVoxelsX * NrOfVoxelsY];


            for (int z = 0; z < numberOfFrames; z++)
            {
                int bufferindex = 0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {

                        int val = GetVoxel(x, y, z);
                        buf[bufferindex] = (byte)Math.Min(255, val);
                        bufferindex++;
                    }

                }

                bw.Write(buf);

            }

            bw.Close();

            // now write .ics file:
            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t8\t" + width.ToString() + "\t" + height.ToString() + "\t" + numberOfFrames.ToString());
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("layout\tsignificant_bits\t8");
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");

            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte\torder\t1");

            sw.WriteLine("representation\tSCIL_TYPE\tl3d");
            sw.WriteLine("parameter\tscale\t1\t" + xdist.ToString(ImageRW.culture_en_US) + "\t" + ydist.ToString(ImageRW.culture_en_US) + "\t" + zdist.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");


            sw.Close();


        }




        /// <summary>
        /// Writes the layout readVsrImage expects. The header describes an identity frame at the
        /// origin, with extent = voxel size * count, and bit-packed slices follow.
        /// </summary>
        public void WriteVSRImage(String fileName)
        {
            FileInfo fi = new FileInfo(fileName + ".vsr");
            if (fi.Exists)
                fi.Delete();

            BinaryWriter bw;
            bw = new BinaryWriter(fi.OpenWrite());

            int type = 6;
            bw.Write(type);

            bw.Write(NrOfVoxelsX);
            bw.Write(NrOfVoxelsY);
            bw.Write(NrOfVoxelsZ);


            string imageName = "none";
            char[] nameBuffer = imageName.ToCharArray();
            // BinaryWriter encodes the characters as UTF-8, so the four ASCII characters take
            // exactly the four bytes the length announces.
            bw.Write(imageName.Length);
            bw.Write(nameBuffer);
            bw.Write(1);
            bw.Write(1);
            bw.Write(long.MaxValue);
            bw.Write(0L);
            bw.Write(0);
            bw.Write(NrOfVoxelsX);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(1.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(1.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(1.0);

            bw.Write(VoxelSizeX * NrOfVoxelsX);
            bw.Write(VoxelSizeY * NrOfVoxelsY);
            bw.Write(VoxelSizeZ * NrOfVoxelsZ);




            int nxt = (NrOfVoxelsX + 31) / 32 + 1;
            int skipS = (NrOfVoxelsY + 2) * nxt;
            Console.WriteLine(nxt);
            Console.WriteLine(skipS);
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                // The size field counts the bytes of the word block that follows: (Y + 2) * nxt
                // words of 4 bytes, for example 240 for X = 100, Y = 10.
                bw.Write((uint)(skipS * 4));
                for (int i = 0; i < nxt; i++)
                    bw.Write(0);
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int r = 0; r < nxt - 1; r++)
                    {
                        uint w = 0;
                        for (int x = 0; x < 32; x++)
                        {
                            // Any nonzero voxel sets its bit, most significant first, so values
                            // above 1 read back as 1. Bits past NrOfVoxelsX stay clear.
                            uint mask = (r * 32 + x < NrOfVoxelsX) ? sliceData8[z][y, r * 32 + x] : 0u;
                            if (mask != 0)
                                w = (uint)(0x80000000 >> x) | w;
                        }
                        bw.Write(w);
                    }
                    // Each row ends in one zero padding word, and a zero row comes before and
                    // after the rows, matching the reader's skips.
                    bw.Write(0);
                }

                for (int i = 0; i < nxt; i++)
                    bw.Write((uint)0);
            }
            bw.Close();
        }
    }
}
