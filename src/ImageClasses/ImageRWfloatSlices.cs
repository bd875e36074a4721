/*
 * Holds a 3D float volume as an array of 2D slices indexed [z][y, x], and moves it to and from
 * disk. The path constructor picks a reader by the file ending. ICS data comes through the
 * inherited readIdsImage and is copied field by field. MHD data is parsed here by readMhdImage,
 * which scans the text header once per key and then streams raw floats into freshly allocated
 * slices. The size constructor allocates zeroed slices, and newImage wraps it so base-class code
 * can create images of this type. Voxel access goes through GetVoxel, SetVoxel, the indexers and
 * the in-slice interpolation of getBilinear, and WriteIdsImage produces an .ids/.ics file pair.
 */
using System;
using Geometry;
using Interfaces;

using System.IO;
using System.Globalization;

namespace ImageClasses
{
    /// <summary>
    /// this is a container class for image data defined by slices and floats
    /// the resolution and field of view in three directions is also included
    /// </summary>
    public class ImageRWfloatSlices : ImageRWfloat
    {
       /// <summary>
       /// One 2D array per z slice, each sized [NrOfVoxelsY, NrOfVoxelsX], so the row index comes
       /// before the column index. It is left null when a constructor returns before allocating.
       /// </summary>
       public float[][,] sliceData32;

       /// <summary>
       /// Chooses the reader by the file ending. A name ending in neither 'ics' nor 'mhd' leaves
       /// the image with no slices and default geometry.
       /// </summary>
       public ImageRWfloatSlices(string fileName)
       {
           if (fileName.EndsWith("ics"))
           {
               // readIdsImage builds a separate image, and this one adopts its slices and
               // geometry. The slice array reference is shared, not copied.
               ImageRWfloatSlices temp = (ImageRWfloatSlices)readIdsImage(fileName);
               // On a failed read the fields keep their defaults and imageType is not set.
               if (temp == null) return;
               sliceData32 = temp.sliceData32;
               this.NrOfVoxelsX = temp.NrOfVoxelsX;
               this.NrOfVoxelsY = temp.NrOfVoxelsY;
               this.NrOfVoxelsZ = temp.NrOfVoxelsZ;
               this.VoxelSizeX = temp.VoxelSizeX;
               this.VoxelSizeY = temp.VoxelSizeY;
               this.VoxelSizeZ = temp.VoxelSizeZ;
               imageType = ImageType.floatSlices;
           }
           else if (fileName.EndsWith("mhd"))
           {
               // readMhdImage writes the geometry and slices straight into this instance. This
               // branch does not set imageType.
               readMhdImage(fileName);
           }
       }

       /// <summary>
       /// Allocates a zero-filled volume of NrOfVoxelsZ slices. Geometry is stored only after every
       /// slice is allocated, so on an allocation failure the method logs to the console and
       /// returns with the size properties left at their defaults.
       /// </summary>
       public ImageRWfloatSlices(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            try
            {
                sliceData32 = new float[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData32[z] = new float[NrOfVoxelsY, NrOfVoxelsX];
                
            }
            catch (OutOfMemoryException exs)
            {
                Console.WriteLine("DEFINITELY out of memory" + exs.Message);
                return;
            }
            catch (Exception exception)
            {
                Console.WriteLine("probably not enough memory" + exception.Message);
                return;
            }
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            imageType = ImageType.floatSlices;
            
        }




       /// <summary>
       /// Factory used through the base type to create an empty image with this same slice layout
       /// and the given sizes.
       /// </summary>
       public override ImageRWfloat newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
       {
           ImageRWfloat img = new ImageRWfloatSlices(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
           return img;
       }

       //raw (x,y,z) index valid
       public override float GetVoxel(int x, int y, int z)
       {
               // Arguments come in (x, y, z) order, but the storage is indexed [z][y, x]. There is
               // no bounds check, so out-of-range indices throw IndexOutOfRangeException.
               return sliceData32[z][y, x];
       }

       /// <summary>
       /// Always returns true, because an out-of-range index throws instead of returning false.
       /// </summary>
       public override bool SetVoxel(int x, int y, int z, float val)
       {
           sliceData32[z][y, x] = val;
           return true;
       }

       //raw [z,y,x] index valid
       public override float this[int z, int y, int x]
       {
           get
           {
               return sliceData32[z][y, x];
           }
           set
           {
               sliceData32[z][y, x] = value;
           }
       }


        /// <summary>
        /// Same storage access, with the coordinates taken from the point's x, y and z fields.
        /// </summary>
        public override float this[IntPoint3D p]
        {
            get
            {
                return sliceData32[p.z][p.y, p.x];
            }
            set
            {
                sliceData32[p.z][p.y, p.x] = value;
            }

        }

       //raw [z,y,x] index valid
       public override float this[int z, double y, double x]
       {
           get
           {
               // The indexer takes (z, y, x) while getBilinear takes (x, y, z). There is no
               // setter, since an interpolated position has no single voxel to write.
               return getBilinear(x, y, z);
           }
       }

       public override void Clear()
       {
            // Array.Clear on a 2D array counts elements across both dimensions, so NrOfVoxelsX *
            // NrOfVoxelsY zeroes the whole slice.
            for (int z = 0; z < NrOfVoxelsZ; z++)
                Array.Clear(sliceData32[z], 0, NrOfVoxelsX * NrOfVoxelsY);
       }

       /// <summary>
       /// Interpolates within slice z from the four voxels around (xd, yd), weighting each by its
       /// distance to the opposite neighbour. Example: x = 2.25, y = 3.5 gives xFloor 2 and
       /// xCeiling 3, weights 0.75 and 0.25 in x, and 0.5 and 0.5 in y. The result is 0.5 * (0.75 *
       /// v(2,3) + 0.25 * v(3,3)) + 0.5 * (0.75 * v(2,4) + 0.25 * v(3,4)).
       /// </summary>
       public float getBilinear(double xd, double yd, int z)
       {
           float x = (float)xd;
           float y = (float)yd;
           int xFloor = (int)x;
           // A position at or past NrOfVoxelsX lies outside the image and yields 0.
           if (xFloor >= NrOfVoxelsX) return 0.0f;
           int xCeiling = xFloor + 1;
           // At the last column the ceiling is clamped onto the floor, so both x samples come from
           // the same edge voxel and the x weights no longer matter.
           if (xCeiling >= NrOfVoxelsX) xCeiling = NrOfVoxelsX-1;

           int yFloor = (int)y;
           if (yFloor >= NrOfVoxelsY) return 0.0f;
           int yCeiling = yFloor + 1;
           if (yCeiling >= NrOfVoxelsY) yCeiling = NrOfVoxelsY-1;

           // The fractional part becomes the ceiling weight, and the two weights per axis sum to
           // 1.
           float xWeightCeiling = x - xFloor;
           float xWeightFloor = 1.0f - xWeightCeiling;
           float yWeightCeiling = y - yFloor;
           float yWeightFloor = 1.0f - yWeightCeiling;
           float val;
           {
               
               // Any remaining out-of-range case, such as a negative floor or a z outside the
               // slice count, produces 0 rather than an exception.
               if (xFloor >= 0 && xCeiling < NrOfVoxelsX && yFloor >= 0 && yCeiling < NrOfVoxelsY
                   && z >= 0 && z < NrOfVoxelsZ)
               {
                   val =
                       (((xWeightFloor) * GetVoxel(xFloor, yFloor, z) + (xWeightCeiling) * GetVoxel(xCeiling, yFloor, z))
                             * yWeightFloor)
                         + (((xWeightFloor) * GetVoxel(xFloor, yCeiling, z) + (xWeightCeiling) * GetVoxel(xCeiling, yCeiling, z))
                             * (yWeightCeiling));
               }
               else
               {
                   val = 0;
               }
           }
           return val;
       }
        /// <summary>
        /// Reads a MetaImage header and its raw float data. The header is reopened and scanned once
        /// per key (DimSize, ElementSpacing, ElementType, ElementDataFile), so the order of those
        /// lines in the file does not matter. Lines are split on tabs and spaces, so 'DimSize = 256
        /// 256 40' puts the three sizes in words[2] to words[4].
        /// </summary>
        private void readMhdImage(string fileName)
        {
            // Both '.mhd' and '.raw' endings are stripped, so either the header name or the data
            // file name can be passed. The header is always looked up as base + '.mhd'.
            if (fileName.EndsWith(".mhd"))
                fileName = fileName.Remove(fileName.Length - 4);

            if (fileName.EndsWith(".raw"))
                fileName = fileName.Remove(fileName.Length - 4);

            FileInfo info = new FileInfo(fileName + ".mhd");
            // Without a header the method returns and the image stays empty.
            if (!info.Exists) return;

            TextReader tr = info.OpenText();
            string line;
            string[] words;
            int sizeX = -1;
            int sizeY = -1;
            int sizeZ = -1;

            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new char[] { '\t', ' ' });
                if (words[0] == "DimSize" && words[1] == "=")
                {
                    sizeX = Convert.ToInt32(words[2]);
                    sizeY = Convert.ToInt32(words[3]);
                    sizeZ = Convert.ToInt32(words[4]);
                    break;
                }
            }

            // Spacing defaults to 1.0 per axis when no ElementSpacing line is present.
            double voxelres_x = 1.0;
            double voxelres_y = 1.0;
            double voxelres_z = 1.0;

            tr.Close();
            tr = info.OpenText();

            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new char[] { '\t', ' ' });
                if (words[0] == "ElementSpacing" && words[1] == "=")
                {
                    // Parsed with the shared en-US culture, so a '.' decimal separator works
                    // regardless of the machine's locale.
                    voxelres_x = Double.Parse(words[2], ImageRW.culture_en_US);
                    voxelres_y = Double.Parse(words[3], ImageRW.culture_en_US);
                    voxelres_z = Double.Parse(words[4], ImageRW.culture_en_US);
                    break;
                }
            }

            this.VoxelSizeX = voxelres_x;
            this.VoxelSizeY = voxelres_y;
            this.VoxelSizeZ = voxelres_z;
            // The geometry is stored here, before the element type check, so a non-float file
            // leaves these sizes set while sliceData32 stays unallocated.
            this.NrOfVoxelsX = sizeX;
            this.NrOfVoxelsY = sizeY;
            this.NrOfVoxelsZ = sizeZ;

            int bits = 0;
            tr.Close();
            tr = info.OpenText();

            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new char[] { '\t', ' ' });
                if (words[0] == "ElementType")
                {
                    // Only element types containing MET_FLOAT are accepted, since the data is read
                    // as 32-bit floats. Any other type leaves bits at 0 and ends the load.
                    if (words[2].IndexOf("MET_FLOAT") < 0)
                        break;
                    bits = 32;
                    break;
                }
            }
            if (bits != 32) return;

            string filename = null;
            tr.Close();
            tr = info.OpenText();

            while ((line = tr.ReadLine()) != null)
            {
                words = line.Split(new char[] { '\t', ' ' });
                if (words[0] == "ElementDataFile")
                {
                    // The data file name is taken relative to the header's directory.
                    if (words.Length > 2)
                        filename = info.DirectoryName + "/" + words[2];
                    break;
                }
            }
            tr.Close();

            this.fileName = info.Name;
            this.fullFileName = info.FullName;
            try
            {
                // On OutOfMemoryException, a full collection is forced, pending finalizers run,
                // and the allocation is retried once before giving up.
                sliceData32 = new float[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                    sliceData32[z] = new float[NrOfVoxelsY, NrOfVoxelsX];
                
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
                    sliceData32 = new float[NrOfVoxelsZ][,];
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        sliceData32[z] = new float[NrOfVoxelsY, NrOfVoxelsX];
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

            // Fallback order for the data file is the ElementDataFile entry, then base + '.raw',
            // then base + '.ids'.
            if (filename == null)
            {
                filename = fileName + ".raw";
            }
            FileInfo datainfo = new FileInfo(filename);

            if (!datainfo.Exists)
            {
                datainfo = new FileInfo(fileName + ".ids");
            }

            if (!datainfo.Exists) return;


            // ReadSingle reads little-endian floats with x fastest, then y, then z, matching the
            // [z][y, x] layout. A data file shorter than the header's sizes ends the loop with
            // EndOfStreamException.
            BinaryReader readBinary = new BinaryReader(datainfo.OpenRead());
            for (int h = 0; h < sizeZ; h++)
            {
                for (int rows = 0; rows < sizeY; rows++)
                {
                    for (int cols = 0; cols < sizeX; cols++)
                    {
                        sliceData32[h][rows,cols] = readBinary.ReadSingle();
                    }
                }
            }
            readBinary.Close();
        }



        /// <summary>
        /// Writes the voxels as raw 32-bit floats to fileName + '.ids', then a tab-separated ICS
        /// header to fileName + '.ics' recording the sizes, float format and voxel scale. Data goes
        /// out one slice at a time through a buffer of NrOfVoxelsX * NrOfVoxelsY * 4 bytes, in
        /// x-fastest order.
        /// </summary>
        public override void WriteIdsImage(string fileName)
        {
            FileInfo file = new FileInfo(fileName + ".ids");
            // The existing file is deleted first because OpenWrite does not truncate, so a smaller
            // image would otherwise leave old trailing bytes.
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
                byte[] dataBuffer = new byte[NrOfVoxelsX * NrOfVoxelsY * 4];
                int j, i, k;
                float val  = 0;
                for (i = 0; i < NrOfVoxelsZ; i++)
                {
                    // k is the byte offset into the slice buffer. It restarts at 0 for each slice
                    // and advances by 4 per voxel, so a 3 x 2 slice fills bytes 0 to 23.
                    k = 0;
                    for (j = 0; j < NrOfVoxelsY; j++)
                    {
                        for (int a = 0; a < NrOfVoxelsX; a++)
                        {
                            val = GetVoxel(a, j, i);
                            // BitConverter produces the bytes in the machine's own byte order.
                            BitConverter.GetBytes(val).CopyTo(dataBuffer, k);
                            k = k + 4;
                        }
                    }
                    writeBinary.Write(dataBuffer);
                }
                writeBinary.Close();


                StreamWriter sw = new StreamWriter(fileName + ".ics", false);
                // The en-US culture keeps '.' as the decimal separator, so the header parses back
                // with the same culture.
                CultureInfo c = ImageRW.culture_en_US;
                sw.WriteLine("\t");
                sw.WriteLine("ics_version\t1.0");
                sw.WriteLine("filename\tunknown");
                sw.WriteLine("layout\tparameters\t4");
                sw.WriteLine("layout\torder\tbits\tx\ty\tz");
                // The first size entry, 32, belongs to the 'bits' axis named first in the layout
                // order, followed by the x, y and z counts.
                sw.WriteLine("layout\tsizes\t32\t" + NrOfVoxelsX.ToString(c) + "\t" + NrOfVoxelsY.ToString(c) + "\t" + NrOfVoxelsZ.ToString(c));
                sw.WriteLine("layout\tcoordinates\tvideo");
                sw.WriteLine("layout\tsignificant_bits\t32");
                sw.WriteLine("representation\tformat\tfloat");
                sw.WriteLine("representation\tsign\tunsigned");
                sw.WriteLine("representation\tcompression\tuncompressed");
                sw.WriteLine("representation\tbyte_order\t1\t2\t3\t4");
                sw.WriteLine("representation\tSCIL_TYPE\tg3d");
                // The leading 1 is the scale of the bits axis, and the voxel sizes follow for x, y
                // and z.
                sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(c) + "\t" + VoxelSizeY.ToString(c) + "\t" + VoxelSizeZ.ToString(c));
                sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
                sw.Close();
                
        }



    }
}
