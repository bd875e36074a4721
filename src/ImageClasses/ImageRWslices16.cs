using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Geometry;
using Interfaces;


namespace ImageClasses
{
  /// <summary>
  /// A 3D image volume stored as a stack of 16 bit slices.
  /// </summary>
  public class ImageRWslices16 : IImageVolume16bitSlices
  {
    /// <summary>
    /// Offset added to signed values when an .ics file is read, so -1000 is stored as 0 and 3000 as
    /// 4000. The .ics and .mhd readers set Intercept to -DefaultHUoffset.
    /// </summary>
    public const Int32 DefaultHUoffset = 1000;

    /// <summary>
    /// Scale of the integer weights in distanceTransform: with voxel sizes of 1, the face, edge and
    /// corner steps weigh 100, 141 and 173.
    /// </summary>
    public const double DistScale = 100.0;



    /// <summary>
    /// One [Y, X] array per slice, indexed [z][y, x]; null when allocation failed.
    /// </summary>
    ushort[][,] sliceData16;
    public string fileName;
    public string fullFileName;

    public double[] windowWidthSliceWise;
    public double[] windowCenterSliceWise;

    double voxelSizeX, voxelSizeY, voxelSizeZ;
    int nrOfVoxelsX, nrOfVoxelsY, nrOfVoxelsZ;
    bool signed;
    double intercept;
    double slope;

    #region IImageVolume derived data
    int[] instanceNumber;
    double[] sliceLocation;


    /// <summary>
    /// X dimension of the volume
    /// </summary>
    public double VoxelSizeX
    {
      get { return voxelSizeX; }
      set { voxelSizeX = value; }
    }

    /// <summary>
    /// Y dimension of the volume
    /// </summary>
    public double VoxelSizeY
    {
      get { return voxelSizeY; }
      set { voxelSizeY = value; }
    }

    /// <summary>
    /// Z dimension of the volume
    /// </summary>
    public double VoxelSizeZ
    {
      get { return voxelSizeZ; }
      set { voxelSizeZ = value; }
    }

    /// <summary>
    /// X dimension in pixels
    /// </summary>
    public int NrOfVoxelsX
    {
      get { return nrOfVoxelsX; }
      set { nrOfVoxelsX = value; }
    }

    /// <summary>
    /// Y dimension in pixels
    /// </summary>
    public int NrOfVoxelsY
    {
      get { return nrOfVoxelsY; }
      set { nrOfVoxelsY = value; }
    }

    /// <summary>
    /// Z dimension in pixels
    /// </summary>
    public int NrOfVoxelsZ
    {
      get { return nrOfVoxelsZ; }
      set { nrOfVoxelsZ = value; }
    }

    /// <summary>
    /// Whether the ste of values is singly or unsingle in the range of the native type
    /// </summary>
    public bool Signed
    {
      get { return signed; }
      set { signed = value; }
    }


    /// <summary>
    /// Neighbourhoods cached for the interpolating indexer and reused while consecutive samples
    /// fall in the same cell. They are written during reads, so the indexer getter changes instance
    /// state.
    /// </summary>
    double[][][] sample4, sample3;
    public IntPoint3D origin;
    /// <summary>
    /// Starting at -1 makes the first sample fill the cache, because floor or round of an in-range
    /// coordinate is never negative.
    /// </summary>
    IntPoint3D samplePoint4 = new IntPoint3D(-1, -1, -1);
    IntPoint3D samplePoint3 = new IntPoint3D(-1, -1, -1);

    /// <summary>
    /// Getter and setter for Intercept
    /// value * Slope + Intercept
    /// </summary>
    public double Intercept
    {
      get { return intercept; }
      set { intercept = value; }
    }

    /// <summary>
    /// Getter and setter for Slope
    /// value * Slope + Intercept
    /// </summary>
    public double Slope
    {
      get { return slope; }
      set { slope = value; }
    }

    /// <summary>
    /// Number of bits for which memory is allocated for each voxel
    /// First possibilities for this is 16
    /// </summary>
    public int NrBitsStored { get; set; }

    /// <summary>
    /// Position of bit of highest significance within each voxel value
    /// First possibilities for this is 11
    /// </summary>
    public int HighBitPosition { get; set; }

    /// <summary>
    /// Position of slices in space (z coordinate). IDs must be sorted accordingly.
    /// </summary>
    public int[] InstanceNumber
    {
      get { return instanceNumber; }
      set { instanceNumber = value; }
    }

    /// <summary>
    /// Position of slices in space (z coordinate). IDs must be sorted accordingly.
    /// </summary>
    public double[] SliceLocation
    {
      get { return sliceLocation; }
      set { sliceLocation = value; }
    }

    /// <summary>
    /// Which interpolation to use when accessing values between voxel centres.
    /// See set for supported values. Feel free to add your own.
    /// </summary>
    public InterpolationType interpolationMode = InterpolationType.trilinear;
    TricubicInterpolator tricubicInterpolator = new TricubicInterpolator();
    TriCatmullRomInterpolator triCatmullRomInterpolator = new TriCatmullRomInterpolator();
    TriFranzQuadraticCubicInterpolator triFranzQuadraticCubicInterpolator = new TriFranzQuadraticCubicInterpolator();
    TriQuadraticInterpolator triQuadraticInterpolator = new TriQuadraticInterpolator();
    #endregion

    /// <summary>
    /// Whether two ImageClasses have equal dimensions in all 3 dimensions in voxels
    /// </summary>
    /// <param name="imageVolume">Other instance to be compared with</param>
    /// <returns>Whether the dimensions in voxels are equal</returns>
    public bool HasEqualDimensionsTo(IImageVolume imageVolume)
    {
      return
        imageVolume.NrOfVoxelsX == NrOfVoxelsX &&
        imageVolume.NrOfVoxelsY == NrOfVoxelsY &&
        imageVolume.NrOfVoxelsZ == NrOfVoxelsZ;
    }

    public DoublePoint3D bbOffsetMM = new DoublePoint3D();

    /// <summary>
    /// Which index value to return for requests that are outside the volume bounds
    /// </summary>
    public BoundaryType boundaryMode = BoundaryType.reflected;


    public DoublePoint3D ImagePositionPatient = new DoublePoint3D();

    /// <summary>
    /// -1 means unset. distanceTransform replaces it with the full size and keeps that value on the
    /// instance.
    /// </summary>
    public int NrOfVoxelsXValid = -1;
    public int NrOfVoxelsYValid = -1;
    public int NrOfVoxelsZValid = -1;


    /// <summary>
    /// Constructor that creates an image from scratch
    /// </summary>
    /// <param name="NrOfVoxelsX">X dimension in voxels</param>
    /// <param name="NrOfVoxelsY">Y dimension in voxels</param>
    /// <param name="NrOfVoxelsZ">Z dimension in voxels</param>
    /// <param name="VoxelSizeX">X dimension in millimeter</param>
    /// <param name="VoxelSizeY">Y dimension in millimeter</param>
    /// <param name="VoxelSizeZ">Z dimension in millimeter</param>
    public ImageRWslices16(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
    {
      // Dimensions are stored only after allocation succeeds. On failure they stay 0 and
      // sliceData16 is null, which HasVoxelData reports.
      try
      {
        int i;
        sliceData16 = new ushort[NrOfVoxelsZ][,];
        for (i = 0; i < NrOfVoxelsZ; i++)
        {
          sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
        }
      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("out of memory" + oo.Message);
        Console.WriteLine("starting garbage collcection...");

        try
        {
          // A full collection with finalizers in between, then one retry of the whole allocation.
          GC.Collect();
          GC.WaitForPendingFinalizers();
          GC.Collect();
        }
        catch
        {
        }
        try
        {
          int i;
          sliceData16 = new ushort[NrOfVoxelsZ][,];
          for (i = 0; i < NrOfVoxelsZ; i++)
          {
            sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
          }
        }
        catch (OutOfMemoryException oo2)
        {
          Console.WriteLine("DEFINITELY out of memory" + oo2.Message);
          Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
          sliceData16 = null;
          return;
        }

      }
      catch (Exception e)
      {
        Console.WriteLine("probably not enough memory" + e.Message);
        sliceData16 = null;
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
    /// Constructor that creates an image from a given stack of slices
    /// </summary>
    /// <param name="slicewiseShortArr">Stack of slices</param>
    /// <param name="VoxelSizeX">X dimension in millimeter</param>
    /// <param name="VoxelSizeY">Y dimension in millimeter</param>
    /// <param name="VoxelSizeZ">Z dimension in millimeter</param>
    public ImageRWslices16(ushort[][,] slicewiseShortArr, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
    {
      // The array is adopted, not copied. X and Y come from the first slice, so every slice must
      // have its size. An empty array leaves the image without data and with zero sizes.
      if (slicewiseShortArr.Length > 0)
      {
        this.NrOfVoxelsX = slicewiseShortArr[0].GetLength(1);
        this.NrOfVoxelsY = slicewiseShortArr[0].GetLength(0);
        this.NrOfVoxelsZ = slicewiseShortArr.Length;
        this.VoxelSizeX = VoxelSizeX;
        this.VoxelSizeY = VoxelSizeY;
        this.VoxelSizeZ = VoxelSizeZ;

        this.sliceData16 = slicewiseShortArr;
      }
    }

    /// <summary>
    /// Constructor that creates an image from a given plane of slices
    /// </summary>
    /// <param name="intArr">Plane of slices</param>
    public ImageRWslices16(int[,] intArr)
    {

      // intArr is read as [y, x]. Values are cast to ushort without clamping, so -1 becomes 65535
      // and 70000 becomes 4464.
      this.NrOfVoxelsX = intArr.GetLength(1);
      this.NrOfVoxelsY = intArr.GetLength(0);
      this.NrOfVoxelsZ = 1;
      this.VoxelSizeX = 1.0;
      this.VoxelSizeY = 1.0;
      this.VoxelSizeZ = 1.0;
      try
      {
        int i;
        sliceData16 = new ushort[NrOfVoxelsZ][,];
        for (i = 0; i < NrOfVoxelsZ; i++)
        {
          sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
        }

      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("not enough memory" + oo.Message);
        return;
      }
      int sl = 0;
      for (int y = 0; y < NrOfVoxelsY; y++)
      {
        for (int x = 0; x < NrOfVoxelsX; x++)
        {
          this.sliceData16[sl][y, x] = (ushort)intArr[y, x];
        }
      }
    }

    /// <summary>
    /// Converts a Bitmap object with a number of slides into an ImageRWslices16
    /// </summary>
    /// <param name="bmp">Input Bitmap</param>
    /// <param name="NrOfVoxelsZ">Number of slides</param>
    unsafe public ImageRWslices16(Bitmap bmp, int NrOfVoxelsZ)
    {
      // Only slice 0 receives pixels; slices 1 to NrOfVoxelsZ - 1 stay 0.
      NrOfVoxelsX = bmp.Width;
      NrOfVoxelsY = bmp.Height;
      this.NrOfVoxelsZ = NrOfVoxelsZ;
      this.VoxelSizeX = 1.0;
      this.VoxelSizeY = 1.0;
      this.VoxelSizeZ = 1.0;
      int i;
      try
      {
        sliceData16 = new ushort[NrOfVoxelsZ][,];
        for (i = 0; i < NrOfVoxelsZ; i++)
        {
          sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
        }
      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("not enough memory" + oo.Message);
        return;
      }

      // Locking as Format24bppRgb gives 3 bytes per pixel in blue, green, red order, whatever the
      // bitmap's own format. Rows start Stride bytes apart because of padding.
      System.Drawing.Imaging.BitmapData bmpLckd =
        bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                      System.Drawing.Imaging.ImageLockMode.ReadWrite,
                      System.Drawing.Imaging.PixelFormat.Format24bppRgb);

      int z = 0;
      var scan0 = (byte*)bmpLckd.Scan0;
      for (i = 0; i < bmpLckd.Height; ++i)
      {
        byte* p = scan0 + i * bmpLckd.Stride;
        for (int j = 0; j < bmpLckd.Width; ++j)
        {
          int b = *p;
          int g = *(p + 1);
          int r = *(p + 2);
          // Integer mean of the three channels, so (10, 20, 31) gives 61 / 3 = 20.
          sliceData16[z][i, j] = (ushort)((r + g + b) / 3);
          p = p + 3;
        }
      }

      bmp.UnlockBits(bmpLckd);
    }





    /// <summary>
    /// Constructor that creates a new image from a file
    /// </summary>
    /// <param name="fileName">Name of file to read</param>
    public ImageRWslices16(string fileName)
    {
      // The extension picks the reader. .vsr and .mhd/.raw fill this instance through helpers;
      // anything else is treated as an .ics/.ids pair.
      if (fileName.EndsWith(".vsr"))
      {
        readVsrImage(this, fileName);
      }
      else if (fileName.EndsWith(".mhd") || fileName.EndsWith(".raw"))
      {
        readMhdImage(this, fileName);
      }
      else
      {
        if (fileName.EndsWith(".ics"))
        {
          fileName = fileName.Remove(fileName.Length - 4);
        }
        if (fileName.EndsWith(".ids"))
        {
          fileName = fileName.Remove(fileName.Length - 4);
        }
        // A 32-bit float .ics is tried first. That reader returns null for every other bit depth,
        // so 16-bit files fall through to the code below.
        var tmpii = (ImageRWslices16)ImageFromFloat32subSampled(fileName);
        if (tmpii != null)
        {
          this.sliceData16 = tmpii.sliceData16;
          NrOfVoxelsX = tmpii.NrOfVoxelsX;
          NrOfVoxelsY = tmpii.NrOfVoxelsY;
          NrOfVoxelsZ = tmpii.NrOfVoxelsZ;
          VoxelSizeX = tmpii.VoxelSizeX;
          VoxelSizeY = tmpii.VoxelSizeY;
          VoxelSizeZ = tmpii.VoxelSizeZ;
          return;
        }

        FileInfo fileI = new FileInfo(fileName + ".ics");

        // read header
        ICSHeader icsHeader = new ICSHeader(fileName);

        // The ICSHeader is built before the existence check. A missing .ics leaves the image
        // without data.
        if (!fileI.Exists)
        {
          return;
        }
        {
          TextReader fr = fileI.OpenText();
          fr.Close();
        }

        {
          TextReader fr = fileI.OpenText();
          string line;
          string[] pieces;
          while ((line = fr.ReadLine()) != null)
          {
            pieces = line.Split('\t');
            // A malformed bounding box line is ignored, and bbOffsetMM keeps whatever was parsed
            // before the failure. A later matching line overwrites an earlier one.
            if ((pieces[0] == "Cava") && (pieces[1] == "BBminMM"))
            {
              try
              {
                bbOffsetMM.x = Double.Parse(pieces[2], ImageRW.culture_en_US);
                bbOffsetMM.y = Double.Parse(pieces[3], ImageRW.culture_en_US);
                bbOffsetMM.z = Double.Parse(pieces[4], ImageRW.culture_en_US);
              }
              catch
              {
              }
            }
          }
          fr.Close();
        }

        double ics_Slope = 1.0;
        double ics_Intercept = 0.0;
        {
          TextReader fr = fileI.OpenText();
          string line;
          string[] pieces;
          while ((line = fr.ReadLine()) != null)
          {
            pieces = line.Split('\t');
            // Rescale values come from "history" lines, and the last occurrence of each wins. A
            // zero slope is replaced by 1.
            if (pieces[0] == "history")
            {
              if (pieces[1] == "rescale_slope")
              {
                ics_Slope = Double.Parse(pieces[2], ImageRW.culture_en_US);
              }
              else if (pieces[1] == "rescale_intercept")
              {
                ics_Intercept = Double.Parse(pieces[2], ImageRW.culture_en_US);
              }
            }
          }
          if (ics_Slope == 0)
          {
            ics_Slope = 1.0;
          }
          fr.Close();
        }

        NrOfVoxelsX = icsHeader.NrOfVoxelsX;
        NrOfVoxelsY = icsHeader.NrOfVoxelsY;
        NrOfVoxelsZ = icsHeader.NrOfVoxelsZ;
        VoxelSizeX = icsHeader.VoxelSizeX;
        VoxelSizeY = icsHeader.VoxelSizeY;
        VoxelSizeZ = icsHeader.VoxelSizeZ;

        // allocate image space
        int sl;
        try
        {
          sliceData16 = new ushort[NrOfVoxelsZ][,];
          for (sl = 0; sl < NrOfVoxelsZ; sl++)
            sliceData16[sl] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
        }
        catch (OutOfMemoryException oo)
        {
          Console.WriteLine("probably not enough memory" + oo.Message);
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
            sliceData16 = new ushort[NrOfVoxelsZ][,];
            for (sl = 0; sl < NrOfVoxelsZ; sl++)
              sliceData16[sl] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
          }
          catch (OutOfMemoryException oo2)
          {
            Console.WriteLine("DEFINITELY out of memory" + oo2.Message);
            Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
            return;
          }
        }
        catch (Exception e)
        {
          Console.WriteLine("probably not enough memory" + e.Message);
          return;
        }
        this.fileName = fileI.Name;
        this.fullFileName = fileI.FullName;

        // Slope and Intercept describe the stored values after the offset below. The rescale read
        // from the file is not kept here, because it is applied to the voxels themselves.
        Slope = 1.0;
        Intercept = -(double)DefaultHUoffset;

        signed = icsHeader.Signed;


        //check if the data is compressed, compressed data can not be read this way. so return...
        if (icsHeader.ComType == ICSHeader.CompressionType.GZIP)
        {
          return;
        }




        FileInfo fileI2 = new FileInfo(fileName + ".ids");

        // A data file shorter than 2 bytes per voxel sets the sizes to 0 and reads nothing.
        // Example: 512 x 512 x 100 needs at least 52428800 bytes.
        if (fileI2.Length < 2 * NrOfVoxelsX * NrOfVoxelsY * NrOfVoxelsZ)
        {
          NrOfVoxelsX = 0;
          NrOfVoxelsY = 0;
          NrOfVoxelsZ = 0;
          return;
        }

        BinaryReader br2 = new BinaryReader(fileI2.OpenRead());
        // Rescaling is skipped for slope 1 and intercept 0, so raw values are kept exactly.
        bool individualSlicesHaveIndividualSlopeOffset = ics_Slope != 1.0 || ics_Intercept != 0.0;


        // The buffer holds one slice at 2 bytes per voxel and is replaced by each ReadBytes
        // result.
        byte[] b = new byte[NrOfVoxelsX * NrOfVoxelsY * 2];

        for (int k = 0; k < NrOfVoxelsZ; k++)
        {
          int kk = 0;
          b = br2.ReadBytes(b.Length);
          for (int j = 0; j < NrOfVoxelsY; j++)
          {
            for (int i = 0; i < NrOfVoxelsX; i++)
            {
              int val;
              // ByteOrder 2 means most significant byte first; every other value is read least
              // significant byte first.
              if (icsHeader.ByteOrder == 2)
              {
                // endianness, byte order: MSB first
                val = b[kk] * 256 + b[kk + 1];
              }
              else
              {
                val = b[kk + 1] * 256 + b[kk];
              }
              // Reinterpreting as short maps 64536 (0xFC18) to -1000 before rescaling.
              if (icsHeader.Signed)
                val = (short)val;
              if (individualSlicesHaveIndividualSlopeOffset)
              {
                val = (int)Math.Round(val * ics_Slope + ics_Intercept);
              }
              // The signed branch shifts by DefaultHUoffset and clamps at 0, so -1000 and -1024
              // both store 0. Neither branch clamps the top: above 65535 the ushort cast keeps
              // only the low 16 bits, so 70000 stores 4464.
              if (icsHeader.Signed)
                sliceData16[k][j, i] = (ushort)Math.Max(0, DefaultHUoffset + val);
              else
                sliceData16[k][j, i] = (ushort)Math.Max(0, val);
              kk += 2;
            }
          }
        }

        br2.Close();
      }
    }

    /// <summary>
    /// Constructor that creates a new image (3D) from a file. The file name must be
    /// provided for a THTXT file and a file in .vsr file format.
    /// </summary>
    /// <param name="txtFileName">Name of the .txt file</param>
    /// <param name="vsrFileName">Name of the .vsr file with extension</param>
    public ImageRWslices16(string txtFileName, string vsrFileName)
    {
      // Sizes and voxel sizes come from the text file. The .vsr header is read only to skip to the
      // voxel data, and its own counts are ignored.
      FileInfo txtFI = new FileInfo(txtFileName);

      if (!txtFI.Exists)
      {
        return;
      }
      TextReader tr = txtFI.OpenText();
      string line;
      string[] pieces;
      int x = -1;
      int y = -1;
      int z = -1;
      while ((line = tr.ReadLine()) != null)
      {
        // The three numbers are taken from pieces 2 to 4 of this split.
        pieces = line.Split('\t', '[', ']', ',', '=');

        // A missing voxels line leaves the sizes at -1. The allocation then throws, and the
        // general handler returns with no data.
        if (pieces[0] == "voxels")
        {
          x = Convert.ToInt32(pieces[2]);
          y = Convert.ToInt32(pieces[3]);
          z = Convert.ToInt32(pieces[4]);
          break;
        }
      }
      double vsrVoxDimX = 1.0;
      double vsrVoxDimY = 1.0;
      double vsrVoxDimZ = 1.0;
      tr.Close();
      tr = txtFI.OpenText();
      while ((line = tr.ReadLine()) != null)
      {
        pieces = line.Split('\t', '[', ']', ',', '=');

        if (pieces[0] == "voxelextent")
        {
          vsrVoxDimX = Double.Parse(pieces[2], ImageRW.culture_en_US);
          vsrVoxDimY = Double.Parse(pieces[3], ImageRW.culture_en_US);
          vsrVoxDimZ = Double.Parse(pieces[4], ImageRW.culture_en_US);
          break;
        }
      }
      tr.Close();

      // allocate image space
      int i;
      int xDim = x;
      int yDim = y;
      int NrSl = z;
      int NrSlVox = yDim;
      try
      {
        sliceData16 = new ushort[NrSl][,];
        for (i = 0; i < NrSl; i++)
          sliceData16[i] = new ushort[NrSlVox, xDim];
      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("probably not enough memory" + oo.Message);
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
          sliceData16 = new ushort[NrSl][,];
          for (i = 0; i < NrSl; i++)
            sliceData16[i] = new ushort[NrSlVox, xDim];
        }
        catch (OutOfMemoryException oo2)
        {
          Console.WriteLine("DEFINITELY out of memory" + oo2.Message);
          Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
          return;
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("probably not enough memory" + e.Message);
        return;
      }
      NrOfVoxelsX = xDim;
      NrOfVoxelsY = NrSlVox;
      NrOfVoxelsZ = NrSl;
      VoxelSizeX = vsrVoxDimX;
      VoxelSizeY = vsrVoxDimY;
      VoxelSizeZ = vsrVoxDimZ;

      FileInfo vsrFI = new FileInfo(vsrFileName);
      BinaryReader dr = new BinaryReader(vsrFI.OpenRead());

      // The header fields are read in file order only to advance the stream. Before the voxels
      // come four ints, an int length followed by that many path bytes, two ints, two longs, two
      // ints and fifteen doubles. Any change to this sequence shifts every voxel.
      Int32 nMagicIdentifier;
      Int32 nc;
      Int32 nr;
      Int32 nSlices;
      /* Read the information in the header */
      nMagicIdentifier = dr.ReadInt32();
      nc = dr.ReadInt32();
      nr = dr.ReadInt32();
      nSlices = dr.ReadInt32();
      Int32 nPathLength = dr.ReadInt32();
      byte[] xx = dr.ReadBytes(nPathLength);
      Int32 flag3D = dr.ReadInt32();
      Int32 nGroups = dr.ReadInt32();
      Int64 cavDateTime = dr.ReadInt64();
      Int64 fileDateTime = dr.ReadInt64();
      dr.ReadInt32();
      dr.ReadInt32();
      double xView1 = dr.ReadDouble();
      double yView1 = dr.ReadDouble();
      double x1X = dr.ReadDouble();
      double x1Y = dr.ReadDouble();
      double x1Z = dr.ReadDouble();
      double xDirX = dr.ReadDouble();
      double xDirY = dr.ReadDouble();
      double xDirZ = dr.ReadDouble();
      double yDirX = dr.ReadDouble();
      double yDirY = dr.ReadDouble();
      double yDirZ = dr.ReadDouble();

      /* Read in vsr sensitivity and dimensions*/
      double dSensMult = dr.ReadDouble();
      double dXDim = dr.ReadDouble();
      double dYDim = dr.ReadDouble();
      double dZDim = dr.ReadDouble();

      // Voxels are little-endian ushorts, x fastest, then y, then z.
      for (int k = 0; k < NrSl; k++)
      {
        for (int j = 0; j < NrSlVox; j++)
        {
          for (int l = 0; l < xDim; l++)
          {
            sliceData16[k][j, l] = dr.ReadUInt16();
          }
        }
      }

      dr.Close();
    }

    /// <summary>
    /// Reads a file in .vsr file format
    /// </summary>
    /// <param name="im">The instance of class ImageRWslices16 that shall be filled with the data</param>
    /// <param name="vsrFileName">The full file name of a .vsr file</param>
    /// <returns>An instance of class Interfaces.IImageVolume16bitSlices containing the 3D volume</returns>
    IImageVolume16bitSlices readVsrImage(ImageRWslices16 im, string vsrFileName)
    {
      // Here the sizes come from the .vsr header, unlike the two-file constructor, which takes
      // them from the text file.
      FileInfo vsrFI = new FileInfo(vsrFileName);
      BinaryReader dr = new BinaryReader(vsrFI.OpenRead());

      Int32 nMagicIdentifier;
      Int32 nc;
      Int32 nr;
      Int32 nSlices;
      /* Read the information in the header */
      nMagicIdentifier = dr.ReadInt32();
      nc = dr.ReadInt32();
      nr = dr.ReadInt32();
      nSlices = dr.ReadInt32();
      Int32 nPathLength = dr.ReadInt32();
      byte[] xx = dr.ReadBytes(nPathLength);
      Int32 flag3D = dr.ReadInt32();
      Int32 nGroups = dr.ReadInt32();
      Int64 cavDateTime = dr.ReadInt64();
      Int64 fileDateTime = dr.ReadInt64();
      dr.ReadInt32();
      dr.ReadInt32();
      double xView1 = dr.ReadDouble();
      double yView1 = dr.ReadDouble();
      double x1X = dr.ReadDouble();
      double x1Y = dr.ReadDouble();
      double x1Z = dr.ReadDouble();
      double xDirX = dr.ReadDouble();
      double xDirY = dr.ReadDouble();
      double xDirZ = dr.ReadDouble();
      double yDirX = dr.ReadDouble();
      double yDirY = dr.ReadDouble();
      double yDirZ = dr.ReadDouble();

      /* Read in vsr sensitivity and dimensions*/
      double dSensMult = dr.ReadDouble();
      var dXDim = dr.ReadDouble();
      var dYDim = dr.ReadDouble();
      var dZDim = dr.ReadDouble();
      im.NrOfVoxelsX = nc;
      im.NrOfVoxelsY = nr;
      im.NrOfVoxelsZ = nSlices;
      // Voxel size is extent divided by count, so 250 mm over 500 columns gives 0.5.
      im.VoxelSizeX = (double)dXDim / (double)nc;
      im.VoxelSizeY = (double)dYDim / (double)nr;
      im.VoxelSizeZ = (double)dZDim / (double)nSlices;

      // The sizes are read from this instance while the arrays go to im. The two agree only when
      // im is this, as in the constructor call.
      try
      {
        int i;
        im.sliceData16 = new ushort[NrOfVoxelsZ][,];
        for (i = 0; i < NrOfVoxelsZ; i++)
        {
          im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
        }
      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("probably not enough memory" + oo.Message);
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
          int i;
          im.sliceData16 = new ushort[NrOfVoxelsZ][,];
          for (i = 0; i < NrOfVoxelsZ; i++)
          {
            im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
          }
        }
        catch (OutOfMemoryException oo2)
        {
          Console.WriteLine("DEFINITELY out of memory" + oo2.Message);
          Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
          dr.Close();
          return null;
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("probably not enough memory" + e.Message);
        dr.Close();
        return null;
      }
      // The loops use the header counts, which match the allocated arrays only because im is this.
      for (int k = 0; k < nSlices; k++)
      {
        for (int j = 0; j < nr; j++)
        {
          for (int l = 0; l < nc; l++)
          {
            im.sliceData16[k][j, l] = dr.ReadUInt16();
          }
        }
      }
      dr.Close();
      return im;
    }
    //N--- end of readVsrImage



    /// <summary>
    /// Reads a .mhd file
    /// </summary>
    /// <param name="im">An instance of class ImageRWslices16 that shall be filled with the data. If this is not needed only pass null.</param>
    /// <param name="fileName">The full file name of a .mhd or .raw file</param>
    /// <returns>An instance of class Interfaces.IImageVolume16bitSlices containing the mhd image</returns>
    IImageVolume16bitSlices readMhdImage(ImageRWslices16 im, string fileName)
    {
      // The header is read in one pass per key, each pass reopening the file. Keys may appear in
      // any order, and the first occurrence of each wins.
      if (fileName.EndsWith(".mhd"))
      {
        fileName = fileName.Remove(fileName.Length - 4);
      }
      if (fileName.EndsWith(".raw"))
      {
        fileName = fileName.Remove(fileName.Length - 4);
      }

      FileInfo txtFI = new FileInfo(fileName + ".mhd");

      if (!txtFI.Exists)
      {
        return null;
      }
      //read header

      TextReader tr = txtFI.OpenText();
      string line;
      string[] pieces;
      int x = -1;
      int y = -1;
      int z = -1;
      while ((line = tr.ReadLine()) != null)
      {
        // Splitting on tab and space makes "DimSize = 10 20 30" yield the values at pieces 2 to 4.
        // More than one space between items inserts empty pieces and shifts the values.
        pieces = line.Split('\t', ' ');
        if ((pieces[0] == "DimSize") && (pieces[1] == "="))
        {
          x = Convert.ToInt32(pieces[2]);
          y = Convert.ToInt32(pieces[3]);
          z = Convert.ToInt32(pieces[4]);
          break;
        }
      }
      double mhd_elementDimX = 1.0;
      double mhd_elementDimY = 1.0;
      double mhd_elementDimZ = 1.0;
      tr.Close();
      tr = txtFI.OpenText();
      while ((line = tr.ReadLine()) != null)
      {
        pieces = line.Split('\t', ' ');
        if ((pieces[0] == "ElementSpacing") && (pieces[1] == "="))
        {
          mhd_elementDimX = Double.Parse(pieces[2], ImageRW.culture_en_US);
          mhd_elementDimY = Double.Parse(pieces[3], ImageRW.culture_en_US);
          mhd_elementDimZ = Double.Parse(pieces[4], ImageRW.culture_en_US);
          break;
        }
      }
      int elementBits = 16;
      tr.Close();
      tr = txtFI.OpenText();
      while ((line = tr.ReadLine()) != null)
      {
        pieces = line.Split('\t', ' ');
        if (pieces[0] == "ElementType")
        {
          // Only MET_UCHAR selects 8-bit reading; every other element type is read as 16-bit.
          if (pieces[2].IndexOf("MET_UCHAR") < 0)
          {
            break;
          }
          else
          {
            elementBits = 8;
            break;
          }
        }
      }
      string mhd_elementDataFile = null;
      tr.Close();
      tr = txtFI.OpenText();
      while ((line = tr.ReadLine()) != null)
      {
        pieces = line.Split('\t', ' ');
        if (pieces[0] == "ElementDataFile")
        {
          if (pieces.Length > 2)
          {
            // ElementDataFile is taken relative to the header's directory. Without the key the
            // data file defaults to the base name with .raw, and if that is absent, with .ids.
            mhd_elementDataFile = txtFI.DirectoryName + "/" + pieces[2];
          }
          break;
        }
      }
      bool dataIsCompressed = false;
      tr.Close();
      tr = txtFI.OpenText();
      while ((line = tr.ReadLine()) != null)
      {
        pieces = line.Split('\t', ' ');
        if (pieces[0] == "CompressedData")
        {
          if (pieces.Length > 2)
          {
            if (pieces[2].ToLower().IndexOf("true") >= 0)
            {
              dataIsCompressed = true;
            }
          }
          break;
        }
      }
      tr.Close();

      //EOF read header

      im.nrOfVoxelsX = x;
      im.nrOfVoxelsY = y;
      im.nrOfVoxelsZ = z;
      im.voxelSizeX = mhd_elementDimX;
      im.voxelSizeY = mhd_elementDimY;
      im.voxelSizeZ = mhd_elementDimZ;
      im.fileName = txtFI.Name;
      im.fullFileName = txtFI.FullName;

      // allocate image space
      int i;

      // The sizes set on im just above are read back through this instance's properties, and the
      // voxels further down go into this.sliceData16. So im must be this object, which is what the
      // constructor passes.
      try
      {
        im.sliceData16 = new ushort[NrOfVoxelsZ][,];
        for (i = 0; i < NrOfVoxelsZ; i++)
        {
          im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
        }

      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("probably not enough memory" + oo.Message);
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
          im.sliceData16 = new ushort[NrOfVoxelsZ][,];
          for (i = 0; i < NrOfVoxelsZ; i++)
          {
            im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
          }
        }
        catch (OutOfMemoryException oo2)
        {
          Console.WriteLine("DEFINITELY out of memory" + oo2.Message);
          Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
          return null;
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("probably not enough memory" + e.Message);
        return null;
      }

      if (mhd_elementDataFile == null)
      {
        mhd_elementDataFile = fileName + ".raw";
      }
      FileInfo rawFI = new FileInfo(mhd_elementDataFile);
      if (!rawFI.Exists)
      {
        rawFI = new FileInfo(fileName + ".ids");
      }

      if (!rawFI.Exists)
      {
        return null;
      }
      {
        BinaryReader dr = new BinaryReader(rawFI.OpenRead());
        System.IO.Compression.GZipStream decompressionStream = null;
        if (dataIsCompressed)
        {
          Console.WriteLine("dataIsCompressed");
          dr.Close();
          // For compressed data the plain reader is dropped, and a GZip decompressing reader is
          // opened on the same file.
          decompressionStream = new System.IO.Compression.GZipStream(rawFI.OpenRead(), System.IO.Compression.CompressionMode.Decompress);
          dr = new BinaryReader(decompressionStream);
        }
        // 16-bit elements are read little-endian, x fastest; 8-bit elements are widened to ushort
        // unchanged.
        if (elementBits == 16)
        {
          for (int k = 0; k < z; k++)
          {
            for (int j = 0; j < y; j++)
            {
              for (int l = 0; l < x; l++)
              {
                sliceData16[k][j, l] = dr.ReadUInt16();
              }
            }
          }
        }
        else
        {
          for (int k = 0; k < z; k++)
          {
            for (int j = 0; j < y; j++)
            {
              for (int l = 0; l < x; l++)
              {
                sliceData16[k][j, l] = dr.ReadByte();
              }
            }
          }
        }
        dr.Close();
        if (decompressionStream != null)
        {
          decompressionStream.Close();
        }
      }

      // Intercept is set only when reading completes. The early returns leave it at 0.
      im.Intercept = -(double)DefaultHUoffset;
      return im;
    }
    //N--- end of readMhdImage

    /// <summary>
    /// Creates a new image with the given dimensions
    /// </summary>
    /// <param name="NrOfVoxelsX">X dimension in voxels</param>
    /// <param name="NrOfVoxelsY">Y dimension in voxels</param>
    /// <param name="NrOfVoxelsZ">Z dimension in voxels</param>
    /// <param name="VoxelSizeX">X dimension in millimeter</param>
    /// <param name="VoxelSizeY">Y dimension in millimeter</param>
    /// <param name="VoxelSizeZ">Z dimension in millimeter</param>
    /// <returns>An instance of class ImageRWslices16</returns>
    public ImageRWslices16 newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ,
                     double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
    {
      ImageRWslices16 image = new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ,
                                  VoxelSizeX, VoxelSizeY, VoxelSizeZ);

      return image;
    }

    /// <summary>
    /// Returns true if the image contains a full volume
    /// </summary>
    /// <returns>bool </returns>
    public bool HasVoxelData
    {
      get { return sliceData16 != null; }
    }

    /// <summary>
    /// Sets the given voxel at (x, y, z) to the given value
    /// </summary>
    /// <param name="x">X coordinate of the voxel</param>
    /// <param name="y">Y coordinate of the voxel</param>
    /// <param name="z">Z coordinate of the voxel</param>
    /// <param name="val">The value that shall be set to the voxel given by parameters x, y, z</param>
    /// <returns>Whether the voxel setting was successful</returns>
    public bool SetVoxel(int x, int y, int z, int val)
    {
      // The int is cast to ushort without checks, so -1 stores 65535 and 70000 stores 4464. x, y
      // and z are checked only by the array access.
      sliceData16[z][y, x] = (ushort)val;
      return true;
    }

    /// <summary>
    /// Function to get a given voxel at (x, y, z)
    /// </summary>
    /// <param name="x">X coordinate of the voxel</param>
    /// <param name="y">Y coordinate of the voxel</param>
    /// <param name="z">Z coordinate of the voxel</param>
    /// <returns>Returns a voxel value</returns>
    public int GetVoxel(int x, int y, int z)
    {
      return (int)sliceData16[z][y, x];
    }

    /// <summary>
    /// Function to get a given voxel at (x, y, z)
    /// </summary>
    /// <param name="x">X coordinate of the voxel</param>
    /// <param name="y">Y coordinate of the voxel</param>
    /// <param name="z">Z coordinate of the voxel</param>
    /// <returns>Returns a voxel value</returns>
    public ushort GetVoxel16(int x, int y, int z)
    {
      return sliceData16[z][y, x];
    }

    /// <summary>
    /// Indexed voxel access
    /// </summary>
    public int this[int z, int y, int x]
    {
      get { return GetVoxel(x, y, z); }
      set { SetVoxel(x, y, z, value); }
    }

    /// <summary>
    /// Sets all image voxels to 0 
    /// </summary>
    public void Clear()
    {
      // Slices are separate arrays, so clearing them in parallel touches no shared memory. X * Y
      // is the full length of one slice.
      System.Threading.Tasks.Parallel.For(0, NrOfVoxelsZ, z =>
      {
        Array.Clear(this.sliceData16[z], 0, this.NrOfVoxelsX * this.NrOfVoxelsY);
      });
    }

    /// <summary>
    /// Makes a copy of the image
    /// </summary>
    /// <returns>A copy of the image</returns>
    public ImageRWslices16 Copy()
    {
      // Voxel values are copied one by one through the integer indexer.
      ImageRWslices16 im = ImageVolumeUtilities.newImageSlices16LikeThis(this);
      for (int z = 0; z < NrOfVoxelsZ; ++z)
        for (int y = 0; y < NrOfVoxelsY; ++y)
          for (int x = 0; x < NrOfVoxelsX; ++x)
            im[z, y, x] = this[z, y, x];

      return im;
    }

    /// <summary>
    /// Indexed voxel access with floating point coordinates, using tri
    /// interpolation. Boundaries are truncated.
    /// </summary>
    public virtual int this[double zd, double yd, double xd]//for sampling on non voxel coordinates
    {
      get
      {
        // Coordinates are in voxel units, with voxel centres at integers. The interpolating modes
        // return 0 for coordinates outside the volume.
        float x = (float)xd;
        float y = (float)yd;
        float z = (float)zd;

        if (interpolationMode == InterpolationType.trilinear)
        {
          // Below 0 the weights are never used: x0 = -1 fails the range test further down, and the
          // result is 0.
          int x0 = (int)Math.Floor(x);
          if (x0 >= this.NrOfVoxelsX) return 0;
          int x1 = x0 + 1;
          // At the last voxel x1 is clamped onto x0, so coordinates in [N - 1, N) return the edge
          // voxel's value instead of 0.
          if (x1 >= this.NrOfVoxelsX) x1 = NrOfVoxelsX - 1;

          int y0 = (int)Math.Floor(y);
          if (y0 >= this.NrOfVoxelsY) return 0;
          int y1 = y0 + 1;
          if (y1 >= this.NrOfVoxelsY) y1 = NrOfVoxelsY - 1;

          int z0 = (int)Math.Floor(z);
          if (z0 >= this.NrOfVoxelsZ) return 0;
          int z1 = z0 + 1;
          if (z1 >= this.NrOfVoxelsZ) z1 = NrOfVoxelsZ - 1;

          // Weights for x = 2.25: x0 = 2, x1 = 3 and xd0 = 0.25, so voxel 2 counts 0.75 and voxel
          // 3 counts 0.25.
          float xd0 = x - x0;
          float xd1 = 1.0F - xd0;

          float yd0 = y - y0;
          float yd1 = 1.0F - yd0;

          float zd0 = z - z0;
          float zd1 = 1.0F - zd0;

          float rslt;

          if ((0 <= x0) && (x1 < this.NrOfVoxelsX) && (0 <= y0) && (y1 < this.NrOfVoxelsY) &&
             (0 <= z0) && (z1 < this.NrOfVoxelsZ))
            rslt = (((xd1 * GetVoxel(x0, y0, z0) +
              xd0 * GetVoxel(x1, y0, z0)) * yd1 +
              (xd1 * GetVoxel(x0, y1, z0) +
              xd0 * GetVoxel(x1, y1, z0)) * yd0) * zd1 +
              ((xd1 * GetVoxel(x0, y0, z1) +
              xd0 * GetVoxel(x1, y0, z1)) * yd1 +
              (xd1 * GetVoxel(x0, y1, z1) +
              xd0 * GetVoxel(x1, y1, z1)) * yd0) * zd0);
          else
            rslt = 0.0f;

          // The cast truncates toward zero, so 99.9 becomes 99, whereas the higher-order modes
          // round.
          return (int)Math.Max(0.0f, rslt);
        }
        else if (interpolationMode == InterpolationType.tricubic || interpolationMode == InterpolationType.Catmull_Rom)
        {
          if (sample4 == null)
          {
            sample4 = new double[4][][];
            for (int z8 = 0; z8 < 4; z8++)
            {
              sample4[z8] = new double[4][];
              for (int y7 = 0; y7 < 4; y7++)
              {
                sample4[z8][y7] = new double[4];
              }
            }
          }

          if (xd < 0.0 || xd >= this.nrOfVoxelsX) return 0;
          if (yd < 0.0 || yd >= this.nrOfVoxelsY) return 0;
          if (zd < 0.0 || zd >= this.nrOfVoxelsZ) return 0;

          // The 4x4x4 block spans floor - 1 to floor + 2 on each axis. Indices are clamped to the
          // volume so the border voxels repeat, and the offsets passed on lie in [0, 1).
          IntPoint3D p = new IntPoint3D((int)Math.Floor(xd),
                                        (int)Math.Floor(yd),
                                        (int)Math.Floor(zd));
          if ((p.x != samplePoint4.x) ||
              (p.y != samplePoint4.y) ||
              (p.z != samplePoint4.z))
          {
            samplePoint4 = p;
            for (int z4 = 0; z4 < 4; ++z4)
            {
              int pz = Math.Min(Math.Max(0, p.z - 1 + z4), nrOfVoxelsZ - 1);

              for (int y4 = 0; y4 < 4; ++y4)
              {
                int pyy = Math.Min(Math.Max(0, p.y - 1 + y4), nrOfVoxelsY - 1);

                for (int x4 = 0; x4 < 4; ++x4)
                {
                  int pxx = Math.Min(Math.Max(0, p.x - 1 + x4), nrOfVoxelsX - 1);

                  // The cache is indexed [x][y][z], the reverse of the voxel arrays. Both cache
                  // shapes are cubes, so the allocation loop order does not matter.
                  sample4[x4][y4][z4] = (double)GetVoxel(pxx, pyy, pz);
                }
              }
            }
          }
          double value;
          if (interpolationMode == InterpolationType.tricubic)
            value = tricubicInterpolator.getValue(sample4,
                                                 xd - (double)(p.x),
                                                 yd - (double)(p.y),
                                                 zd - (double)(p.z));
          else
            value = triCatmullRomInterpolator.getValue(sample4,
                                                 xd - (double)(p.x),
                                                 yd - (double)(p.y),
                                                 zd - (double)(p.z));


          // Negative overshoot of the kernels is clamped to 0. There is no upper clamp, so a
          // result above 65535 is returned as is.
          return (int)Math.Max(0.0, Math.Round(value));
        }
        else if (interpolationMode == InterpolationType.Franz_quadratic_cubic ||
                 interpolationMode == InterpolationType.triquadratic)
        {
          if (sample3 == null)
          {
            sample3 = new double[3][][];
            for (int z8 = 0; z8 < 3; z8++)
            {
              sample3[z8] = new double[3][];
              for (int y7 = 0; y7 < 3; y7++)
              {
                sample3[z8][y7] = new double[3];
              }
            }
          }

          if (xd < 0.0 || xd >= this.nrOfVoxelsX) return 0;
          if (yd < 0.0 || yd >= this.nrOfVoxelsY) return 0;
          if (zd < 0.0 || zd >= this.nrOfVoxelsZ) return 0;

          // The 3x3x3 block is centred on the nearest voxel, so offsets lie in [-0.5, 0.5].
          // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. A coordinate just
          // below N rounds to N, and the clamp maps that centre back onto the last voxel.
          IntPoint3D p = new IntPoint3D((int)Math.Round(xd),
                                        (int)Math.Round(yd),
                                        (int)Math.Round(zd));
          if ((p.x != samplePoint3.x) ||
              (p.y != samplePoint3.y) ||
              (p.z != samplePoint3.z))
          {
            samplePoint3 = p;
            for (int z4 = 0; z4 < 3; ++z4)
            {
              int pz = Math.Min(Math.Max(0, p.z - 1 + z4), nrOfVoxelsZ - 1);

              for (int y4 = 0; y4 < 3; ++y4)
              {
                int pyy = Math.Min(Math.Max(0, p.y - 1 + y4), nrOfVoxelsY - 1);

                for (int x4 = 0; x4 < 3; ++x4)
                {
                  int pxx = Math.Min(Math.Max(0, p.x - 1 + x4), nrOfVoxelsX - 1);

                  sample3[x4][y4][z4] = (double)GetVoxel(pxx, pyy, pz);
                }
              }
            }
          }
          double value;
          if (interpolationMode == InterpolationType.Franz_quadratic_cubic)
            value = triFranzQuadraticCubicInterpolator.getValue(sample3,
                                                 xd - (double)(p.x),
                                                 yd - (double)(p.y),
                                                 zd - (double)(p.z));
          else
            value = triQuadraticInterpolator.getValue(sample3,
                                                 xd - (double)(p.x),
                                                 yd - (double)(p.y),
                                                 zd - (double)(p.z));


          return (int)Math.Max(0.0, Math.Round(value));

        }
        else
        {
          // nearest voxel
          int xl = (int)Math.Round(x);
          int yl = (int)Math.Round(y);
          int zl = (int)Math.Round(z);
          // Rounding is to even at halves, so 0.5 maps to voxel 0 and 1.5 to voxel 2. Outside the
          // volume the result is 0.
          if (xl >= 0 && xl < this.NrOfVoxelsX
          && yl >= 0 && yl < this.NrOfVoxelsY
          && zl >= 0 && zl < this.NrOfVoxelsZ)
            return this[zl, yl, xl];
          else
            return 0;
        }
      }
    }


    /// <summary>
    /// Conversion from Analyze or Float32 VVAC (VAST) format to ImageRWslices16 format.
    /// Not supported, always returns null.
    /// </summary>
    /// <param name="fileName">Input file name of the source image</param>
    /// <returns>Always null</returns>
    public static IImageVolume16bitSlices ImageFromFloat32(string fileName)
    {
      return null;
    }

    /// <summary>
    /// Converts an image file of 32 bit floats (.ics and .ids) to ImageRWslices16 format with subsampling
    /// in x and y to avoid image data that is too huge to be loaded in memory. The original values will be
    /// scaled and recasted from floats into unsigned short integers.
    /// 
    /// The image is read in slice by slice to save memory.
    /// </summary>
    /// <param name="fileName">Input file name of the image</param>
    /// <returns>A converted image with smaller size</returns>
    public static IImageVolume16bitSlices ImageFromFloat32subSampled(string fileName)
    {
      // Floats are scaled by 25000, rounded and clamped to 0..65535. So 0.01 gives 250, 3.0 would
      // give 75000 and is stored as 65535, and negatives give 0.
      const double distScale = 25000.0;
      int subSampleFactor = 1;

      FileInfo fileI = new FileInfo(fileName + ".ics");
      if (!fileI.Exists)
      {
        return null;
      }

      // read header
      TextReader fr = fileI.OpenText();
      string line;
      string[] pieces;
      int bitsPerValue = -1;
      int nrVal1 = -1;
      int nrVal2 = -1;
      int nrVal3 = -1;

      while ((line = fr.ReadLine()) != null)
      {
        pieces = line.Split('\t');
        if ((pieces[0] == "layout") && (pieces[1] == "sizes"))
        {
          // pieces[2] is the bits per value, and the three sizes follow it.
          bitsPerValue = Convert.ToInt32(pieces[2]);
          nrVal1 = Convert.ToInt32(pieces[3]);
          nrVal2 = Convert.ToInt32(pieces[4]);
          nrVal3 = Convert.ToInt32(pieces[5]);
          break;
        }
      }

      // Any bit depth other than 32 returns null. The file constructor relies on this to fall
      // through to its 16-bit reader.
      if (bitsPerValue != 32)
      {
        // we read only 32 bits floats
        fr.Close();
        return null;
      }

      double voxelSizeX = 1.0;
      double voxelSizeY = 1.0;
      double voxelSizeZ = 1.0;

      fr.Close();
      fr = fileI.OpenText();
      while ((line = fr.ReadLine()) != null)
      {
        pieces = line.Split('\t');
        if ((pieces[0] == "parameter") && (pieces[1] == "scale"))
        {
          voxelSizeX = Double.Parse(pieces[3], ImageRW.culture_en_US);
          voxelSizeY = Double.Parse(pieces[4], ImageRW.culture_en_US);
          voxelSizeZ = Double.Parse(pieces[5], ImageRW.culture_en_US);
          break;
        }
      }
      fr.Close();

      // the original dimensions that are tried to read
      int xDimOrig = nrVal1;
      int yDimOrig = nrVal2;
      // this is the dimension to use before a sub sample
      int xDim = xDimOrig;
      int yDim = yDimOrig;
      int NrSl = nrVal3;

      // A zero scale is treated as 1, so the output voxel sizes stay nonzero.
      if (voxelSizeX == 0.0)
        voxelSizeX = 1.0;
      if (voxelSizeY == 0.0)
        voxelSizeY = 1.0;
      if (voxelSizeZ == 0.0)
        voxelSizeZ = 1.0;

      // Slices wider or taller than 1000 are subsampled by a whole factor. A 2500 x 1800 slice
      // gives factor 3 and 834 x 600 voxels; the x and y voxel sizes grow by 3 while z is kept.
      int maxSlSize = 1000;
      if (Math.Max(xDim, yDim) > maxSlSize)
        subSampleFactor = (int)Math.Ceiling((double)Math.Max(xDim, yDim) / (double)maxSlSize);

      int xDimOff = (int)Math.Ceiling((double)xDim / (double)subSampleFactor);
      int yDimOff = (int)Math.Ceiling((double)yDim / (double)subSampleFactor);

      IImageVolume16bitSlices ii = null;
      try
      {
        ii = new ImageRWslices16(xDimOff, yDimOff, NrSl,
                                          voxelSizeX * subSampleFactor,
                                          voxelSizeY * subSampleFactor,
                                          voxelSizeZ);
      }
      catch (OutOfMemoryException oo)
      {
        Console.WriteLine("probably not enough memory" + oo.Message);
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
          ii = new ImageRWslices16(xDimOff, yDimOff, NrSl,
                                            voxelSizeX * subSampleFactor,
                                            voxelSizeY * subSampleFactor,
                                            voxelSizeZ);
        }
        catch (OutOfMemoryException oo2)
        {
          Console.WriteLine("DEFINITELY out of memory" + oo2.Message);
          Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
          return null;
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("probably not enough memory" + e.Message);
        return null;
      }

      // now open the main data and fill the slice array
      FileInfo fileSliceData = new FileInfo(fileName + ".ids");
      BinaryReader brSliceData = new BinaryReader(fileSliceData.OpenRead());
      int xxx, yyy;
      byte[] bb;
      float[] ff;
      for (int s = 0; s < nrVal3; s++)
      {
        // Each slice is read at full size. A short read stops the loop, and the remaining slices
        // keep 0.
        bb = brSliceData.ReadBytes(4 * xDim * yDim);
        if (bb.Length < 4 * xDim * yDim)
          break; // the data file ends early: the remaining slices stay 0

        ff = new float[xDim * yDim];
        unsafe
        {
          fixed (float* pfo1 = ff)
          {
            float* pfo = pfo1;
            fixed (byte* pbb1 = bb)
            {
              // The bytes are reinterpreted as floats in the machine's byte order. On
              // little-endian hardware that matches a file stored least significant byte first.
              float* pf = (float*)pbb1;
              for (int j = 0; j < yDimOrig; j++)
              {
                for (int i = 0; i < xDimOrig; i++)
                {
                  *pfo = *pf;
                  pfo += 1;
                  pf += 1;
                }
              }
            }
          }
        }

        yyy = 0;
        int yy3 = 0;
        while (yyy < yDimOrig)
        {
          xxx = 0;
          int xx3 = 0;

          while (xxx < xDimOrig)
          {
            // Every subSampleFactor-th sample is kept, starting at row and column 0; the others
            // are skipped, not averaged.
            float fff2 = ff[yyy * xDim + xxx];

            ii[s, yy3, xx3] = (int)Math.Min(UInt16.MaxValue, Math.Max(0.0, Math.Round(fff2 * distScale)));

            xxx = xxx + subSampleFactor;
            xx3++;
          }
          yyy = yyy + subSampleFactor;
          yy3++;
        }
        ff = null;
        bb = null;
      }
      brSliceData.Close();

      return ii;
    }

    /// <summary>
    /// Getter for the ushort[,] part of a slice (selected along the z coordinate)
    /// </summary>
    /// <param name="sliceIndex">The index position of the slice to return</param>
    /// <returns>Returns a slice</returns>
    public ushort[,] GetSlice(int sliceIndex)
    {
      // Returns the stored array, not a copy; writes through it change the image.
      return sliceData16[sliceIndex];
    }

    /// <summary>
    /// Getter for the ushort[][,] part of the image (3D stack of slices)
    /// </summary>
    /// <returns>Returns a 3D stack of slices</returns>
    public ushort[][,] GetImageVolume()
    {
      return sliceData16;
    }


    /// <summary>
    /// returns the gradient of the image at the voxel boundaries
    /// on voxel p, not divided by the voxel size
    /// </summary>
    /// <param name="p">an integer 3D voxel coordinate</param>
    /// <returns>Returns the gradient in voxel units</returns>
    public Geometry.DoubleVector3D gradientSimple(IntPoint3D p)
    {
      Geometry.DoubleVector3D gr;
      gr = new DoubleVector3D();
      // Central difference over two voxels, neither halved nor divided by voxel size. On the first
      // and last voxel of an axis that component is 0.
      if ((p.x > 0) && (p.x < (this.NrOfVoxelsX - 1)))
        gr.x = this.GetVoxel(p.x + 1, p.y, p.z) -
               this.GetVoxel(p.x - 1, p.y, p.z);
      else
        gr.x = 0.0;
      if ((p.y > 0) && (p.y < (this.NrOfVoxelsY - 1)))
        gr.y = GetVoxel(p.x, p.y + 1, p.z) -
               this.GetVoxel(p.x, p.y - 1, p.z);
      else
        gr.y = 0.0;
      if ((p.z > 0) && (p.z < (this.NrOfVoxelsZ - 1)))
        gr.z = this.GetVoxel(p.x, p.y, p.z + 1) -
               this.GetVoxel(p.x, p.y, p.z - 1);
      else
        gr.z = 0.0;
      return gr;
    }

    /// <summary>
    /// returns the non normalized gradient of the image at the voxel boundaries
    /// on voxel p
    /// </summary>
    /// <param name="p">The 3D voxel coordinates to consider</param>
    /// <param name="vLow">GetVoxel values below this threshold are set to this vLow</param>
    /// <param name="vHigh">GetVoxel values above this threshold are set to this vHigh</param>
    /// <returns>Returns the non normalized gradient</returns>
    public Geometry.DoubleVector3D gradientSimpleClamped(IntPoint3D p, Int32 vLow, Int32 vHigh)
    {
      Geometry.DoubleVector3D gr;
      gr = new DoubleVector3D();
      // Both neighbours are clamped to [vLow, vHigh] before subtracting. With 300 above and 50
      // below and limits 0 and 200, the result is 200 - 50 = 150.
      if ((p.x > 0) && (p.x < (this.NrOfVoxelsX - 1)))
        gr.x = (Math.Min(Math.Max(this.GetVoxel(p.x + 1, p.y, p.z), vLow), vHigh) -
               Math.Min(Math.Max(GetVoxel(p.x - 1, p.y, p.z), vLow), vHigh));
      else
        gr.x = 0.0;
      if ((p.y > 0) && (p.y < (this.NrOfVoxelsY - 1)))
        gr.y = (Math.Min(Math.Max(GetVoxel(p.x, p.y + 1, p.z), vLow), vHigh) -
               Math.Min(Math.Max(GetVoxel(p.x, p.y - 1, p.z), vLow), vHigh));
      else
        gr.y = 0.0;
      if ((p.z > 0) && (p.z < (this.NrOfVoxelsZ - 1)))
        gr.z = (Math.Min(Math.Max(this.GetVoxel(p.x, p.y, p.z + 1), vLow), vHigh) -
               Math.Min(Math.Max(GetVoxel(p.x, p.y, p.z - 1), vLow), vHigh));
      else
        gr.z = 0.0;
      return gr;
    }

    /// <summary>
    /// returns the gradient of the image at the voxel boundaries
    /// on voxel p dggx = (G[3] - G[1])/(2.0*ds.x);
    /// </summary>
    /// <param name="p">an integer 3D voxel coordinate</param>
    /// <returns>Returns the gradient</returns>
    public Geometry.DoubleVector3D gradient(IntPoint3D p)
    {
      Geometry.DoubleVector3D gr;
      gr = new DoubleVector3D();
      // The two-voxel difference is divided by one voxel size: 140 and 100 around p with
      // VoxelSizeX 0.5 give 80.
      if ((p.x > 0) && (p.x < (this.NrOfVoxelsX - 1)))
        gr.x = (this.GetVoxel(p.x + 1, p.y, p.z) -
               this.GetVoxel(p.x - 1, p.y, p.z)) / this.VoxelSizeX;
      else
        gr.x = 0.0;
      if ((p.y > 0) && (p.y < (this.NrOfVoxelsY - 1)))
        gr.y = (GetVoxel(p.x, p.y + 1, p.z) -
               this.GetVoxel(p.x, p.y - 1, p.z)) / this.VoxelSizeY;
      else
        gr.y = 0.0;
      if ((p.z > 0) && (p.z < (this.NrOfVoxelsZ - 1)))
        gr.z = (this.GetVoxel(p.x, p.y, p.z + 1) -
               this.GetVoxel(p.x, p.y, p.z - 1)) / this.VoxelSizeZ;
      else
        gr.z = 0.0;
      return gr;
    }

    /// <summary>
    /// returns the gradient of the image at the voxel boundaries
    /// on voxel p dggx = (G[3] - G[1])/(2.0*ds.x);
    /// </summary>
    /// <param name="pp">a 3D voxel coordinate</param>
    /// <returns>Returns the gradient</returns>
    public Geometry.DoubleVector3D gradient(Geometry.DoublePoint3D pp)
    {
      Geometry.DoubleVector3D gr;
      gr = new DoubleVector3D();
      // Uses the floating-point indexer, so the current interpolationMode applies, and the range
      // test is on the continuous coordinate.
      if ((pp.x > 0) && (pp.x < (this.NrOfVoxelsX - 1)))
        gr.x = (this[pp.z, pp.y, pp.x + 1] -
               this[pp.z, pp.y, pp.x - 1]) / this.VoxelSizeX;
      else
        gr.x = 0.0;
      if ((pp.y > 0) && (pp.y < (this.NrOfVoxelsY - 1)))
        gr.y = (this[pp.z, pp.y + 1, pp.x] -
               this[pp.z, pp.y - 1, pp.x]) / this.VoxelSizeY;
      else
        gr.y = 0.0;
      if ((pp.z > 0) && (pp.z < (this.NrOfVoxelsZ - 1)))
        gr.z = (this[pp.z + 1, pp.y, pp.x] -
               this[pp.z - 1, pp.y, pp.x]) / this.VoxelSizeZ;
      else
        gr.z = 0.0;
      return gr;
    }

    /// <summary>
    /// returns the magnitude of the gradient of the image at the voxel boundaries
    /// on voxel p dggx = (G[3] - G[1])/(2.0*ds.x);
    /// </summary>
    /// <param name="pp">a 3D voxel coordinate</param>
    /// <returns>Returns the gradient magnitude</returns>
    public double gradientMag(Geometry.DoublePoint3D pp)
    {
      Geometry.FloatPoint3D p = new FloatPoint3D((float)pp.x, (float)pp.y, (float)pp.z);

      Geometry.DoublePoint3D gr;
      gr = new DoublePoint3D();
      if ((p.x > 0) && (p.x < (this.NrOfVoxelsX - 1)))
        gr.x = (this[p.z, p.y, p.x + 1] - this[p.z, p.y, p.x - 1]) / this.VoxelSizeX;
      else
        gr.x = 0.0;
      if ((p.y > 0) && (p.y < (this.NrOfVoxelsY - 1)))
        gr.y = (this[p.z, p.y + 1, p.x] - this[p.z, p.y - 1, p.x]) / this.VoxelSizeY;
      else
        gr.y = 0.0;
      if ((p.z > 0) && (p.z < (this.NrOfVoxelsZ - 1)))
        gr.z = (this[p.z + 1, p.y, p.x] - this[p.z - 1, p.y, p.x]) / this.VoxelSizeZ;
      else
        gr.z = 0.0;
      double magnitude = System.Math.Sqrt(gr.x * gr.x + gr.y * gr.y + gr.z * gr.z);
      return magnitude;
    }



    /// <summary>
    /// write image as 16 bit unsigned data (.ids) with a .mhd and an .ics header
    /// </summary> 
    public void WriteMhdIcsImage(string fileName, bool compress = false)
    {
      // Voxel data is written before both headers. An existing .ids is deleted first because
      // OpenWrite does not truncate. If the file cannot be opened, nothing is written.
      FileInfo fileI = new FileInfo(fileName + ".ids");
      if (fileI.Exists)
      {
        fileI.Delete();
      }
      BinaryWriter br;
      try
      {
        br = new BinaryWriter(fileI.OpenWrite());
      }
      catch
      {
        return;
      }

      if (this == null)
      {
        return;
      }

      int X = this.NrOfVoxelsX;
      int Y = this.NrOfVoxelsY;
      int Z = this.NrOfVoxelsZ;
      double dX = this.VoxelSizeX;
      double dY = this.VoxelSizeY;
      double dZ = this.VoxelSizeZ;

      byte[] slice = new byte[X * Y * 2];

      for (int k = 0; k < Z; k++)
      {
        int cnt = 0;
        for (int j = 0; j < Y; j++)
        {
          for (int i = 0; i < X; i++)
          {
            var x = this.GetVoxel(i, j, k);
            // Low byte first, matching BinaryDataByteOrderMSB = False in the .mhd and byte_order 1
            // 2 in the .ics header. Example: 1234 is written as 210, 4.
            slice[cnt] = (byte)(x % 256);
            slice[cnt + 1] = (byte)(x / 256);

            cnt = cnt + 2;
          }
        }
        br.Write(slice);
      }
      br.Close();


      // The data file name is taken before compression, and compression keeps that name, so
      // ElementDataFile stays valid for both settings.
      string mhd_elementDataFile = fileI.Name;
      if (compress)
      {
        CompressIdsButLeaveName(fileI);
      }

      System.Globalization.CultureInfo eng = ImageRW.culture_en_US;
      StreamWriter mhdFile = new StreamWriter(fileName + ".mhd", false);


      mhdFile.WriteLine("ObjectType = Image");
      mhdFile.WriteLine("NDims = 3");
      mhdFile.WriteLine("BinaryData = True");
      mhdFile.WriteLine("BinaryDataByteOrderMSB = False");
      if (compress)
      {
        mhdFile.WriteLine("CompressedData = True");
      }
      else
      {
        mhdFile.WriteLine("CompressedData = False");
      }
      mhdFile.WriteLine("TransformMatrix = 1 0 0 0 1 0 0 0 1");
      mhdFile.WriteLine("Offset = 0 0 0");
      mhdFile.WriteLine("CenterOfRotation = 0 0 0");
      mhdFile.WriteLine("AnatomicalOrientation = RAI");
      mhdFile.WriteLine("ElementSpacing = " + dX.ToString(eng) + " " + dY.ToString(eng) + " " + dZ.ToString(eng));
      mhdFile.WriteLine("DimSize = " + X.ToString(eng) + " " + Y.ToString(eng) + " " + Z.ToString(eng));
      mhdFile.WriteLine("ElementType = MET_USHORT");
      mhdFile.WriteLine("ElementDataFile = " + mhd_elementDataFile);
      mhdFile.Close();


      StreamWriter icsFile = new StreamWriter(fileName + ".ics", false);
      icsFile.WriteLine("\t");
      icsFile.WriteLine("ics_version\t1.0");
      icsFile.WriteLine("filename\tunknown");
      icsFile.WriteLine("layout\tparameters\t4");
      icsFile.WriteLine("layout\torder\tbits\tx\ty\tz");
      // The 16 in the sizes line makes ImageFromFloat32subSampled reject the file, so reading it
      // back goes through the 16-bit path. significant_bits is always written as 12.
      icsFile.WriteLine("layout\tsizes\t16\t" + X.ToString(eng) + "\t" + Y.ToString(eng) + "\t" + Z.ToString(eng));
      icsFile.WriteLine("layout\tcoordinates\tvideo");
      icsFile.WriteLine("layout\tsignificant_bits\t12");
      icsFile.WriteLine("representation\tformat\tinteger");
      icsFile.WriteLine("representation\tsign\tunsigned");
      if (compress)
      {
        icsFile.WriteLine("representation\tcompression\tgzip");
      }
      else
      {
        icsFile.WriteLine("representation\tcompression\tuncompressed");
      }
      icsFile.WriteLine("representation\tbyte_order\t1\t2");
      icsFile.WriteLine("representation\tSCIL_TYPE\tg3d");
      icsFile.WriteLine("parameter\tscale\t1\t" + dX.ToString(eng) + "\t" + dY.ToString(eng) + "\t" + dZ.ToString(eng));
      icsFile.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
      Geometry.DoublePoint3D ds0 = this.ImagePositionPatient;
      icsFile.WriteLine("parameter\tImagePositionPatient\t1" +
                        "\t" + ds0.x.ToString("0.000", eng) +
                        "\t" + ds0.y.ToString("0.000", eng) +
                        "\t" + ds0.z.ToString("0.000", eng));
      icsFile.Close();
    }
    //N--- end of writeMhdIcsImage


    #region helper methods

    /// <summary>
    /// helper to compress
    /// </summary>
    /// <param name="fileToCompress">The file that is replaced by its gzip compressed content under the same name</param>
    public static void CompressIdsButLeaveName(FileInfo fileToCompress)
    {
      fileToCompress.Refresh(); // the file may have been written after this FileInfo first looked
      string originalFileName = fileToCompress.FullName;
      string temporaryFileName = originalFileName + ".tmp";
      // After MoveTo this FileInfo refers to the .tmp path. The OpenRead and Delete below
      // therefore act on the temporary file, while the compressed output takes the original name.
      // MoveTo throws if the .tmp name already exists, which leaves the data uncompressed.
      fileToCompress.MoveTo(temporaryFileName);

      using (FileStream originalFileStream = fileToCompress.OpenRead())
      {
        using (FileStream compressedFileStream = File.Create(originalFileName))
        {
          using (System.IO.Compression.GZipStream compressionStream = new System.IO.Compression.GZipStream(compressedFileStream, System.IO.Compression.CompressionMode.Compress))
          {
            originalFileStream.CopyTo(compressionStream);

            Console.WriteLine("Compressed {0} from {1} to {2} bytes.",
            fileToCompress.Name, fileToCompress.Length.ToString(), compressedFileStream.Length.ToString());
          }
        }
      }
      fileToCompress.Delete();
    }

    /// <summary>
    /// write image as 16 bit unsigned data with .ics and .ids
    /// </summary>
    /// <param name="fileName">The full file name to the two files to save. Extensions will be added. The naming convention is: ImageCube*.ics, *.ids</param> 
    public void WriteIdsImage(string fileName)
    {
      // Same data layout as WriteMhdIcsImage, without the .mhd header and without compression.
      FileInfo fileI = new FileInfo(fileName + ".ids");
      if (fileI.Exists)
      {
        fileI.Delete();
      }
      BinaryWriter br;
      try
      {
        br = new BinaryWriter(fileI.OpenWrite());
      }
      catch
      {
        return;
      }

      if (this == null)
      {
        return;
      }

      int X = this.NrOfVoxelsX;
      int Y = this.NrOfVoxelsY;
      int Z = this.NrOfVoxelsZ;
      double dX = this.VoxelSizeX;
      double dY = this.VoxelSizeY;
      double dZ = this.VoxelSizeZ;

      byte[] slice = new byte[X * Y * 2];

      for (int k = 0; k < Z; k++)
      {
        int cnt = 0;
        for (int j = 0; j < Y; j++)
        {
          for (int i = 0; i < X; i++)
          {
            var x = this.GetVoxel(i, j, k);
            slice[cnt] = (byte)(x % 256);
            slice[cnt + 1] = (byte)(x / 256);

            cnt = cnt + 2;
          }
        }
        br.Write(slice);
      }
      br.Close();


      System.Globalization.CultureInfo eng = ImageRW.culture_en_US;
      StreamWriter icsFile = new StreamWriter(fileName + ".ics", false);
      icsFile.WriteLine("\t");
      icsFile.WriteLine("ics_version\t1.0");
      icsFile.WriteLine("filename\tunknown");
      icsFile.WriteLine("layout\tparameters\t4");
      icsFile.WriteLine("layout\torder\tbits\tx\ty\tz");
      icsFile.WriteLine("layout\tsizes\t16\t" + X.ToString(eng) + "\t" + Y.ToString(eng) + "\t" + Z.ToString(eng));
      icsFile.WriteLine("layout\tcoordinates\tvideo");
      icsFile.WriteLine("layout\tsignificant_bits\t12");
      icsFile.WriteLine("representation\tformat\tinteger");
      icsFile.WriteLine("representation\tsign\tunsigned");
      icsFile.WriteLine("representation\tcompression\tuncompressed");
      icsFile.WriteLine("representation\tbyte_order\t1\t2");
      icsFile.WriteLine("representation\tSCIL_TYPE\tg3d");
      icsFile.WriteLine("parameter\tscale\t1\t" + dX.ToString(eng) + "\t" + dY.ToString(eng) + "\t" + dZ.ToString(eng));
      icsFile.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
      Geometry.DoublePoint3D ds0 = this.ImagePositionPatient;
      icsFile.WriteLine("parameter\tImagePositionPatient\t1" +
                        "\t" + ds0.x.ToString("0.000", eng) +
                        "\t" + ds0.y.ToString("0.000", eng) +
                        "\t" + ds0.z.ToString("0.000", eng));
      icsFile.Close();
    }


    /// <summary>
    /// write a volume in positive z-direction towards the right as 16 bit unsigned data with .ics and .ids
    /// </summary>
    /// <param name="fileName">The full file name to the two files to save. Extensions will be added. The naming convention is: ImageCube*.ics, *.ids</param>
    public void WriteIdsImageSagittal(string fileName)
    {
      FileInfo fileI = new FileInfo(fileName + ".ids");
      if (fileI.Exists)
      {
        fileI.Delete();
      }
      BinaryWriter br;
      try
      {
        br = new BinaryWriter(fileI.OpenWrite());
      }
      catch
      {
        return;
      }

      if (this == null)
      {
        return;
      }

      int X = this.NrOfVoxelsX;
      int Y = this.NrOfVoxelsY;
      int Z = this.NrOfVoxelsZ;
      double dX = this.VoxelSizeX;
      double dY = this.VoxelSizeY;
      double dZ = this.VoxelSizeZ;

      byte[] slice = new byte[Y * Z * 2];

      // Output slice k is the plane at x = k. Within it, rows run over z from the last slice down
      // to 0 and columns run over y. The header lists sizes and scales as Y, Z, X to match, and
      // ImagePositionPatient is written unchanged.
      for (int k = 0; k < X; k++)
      {
        int cnt = 0;
        for (int j = 0; j < Z; j++)
        {
          for (int i = 0; i < Y; i++)
          {
            var x = this.GetVoxel(k, i, NrOfVoxelsZ - 1 - j);
            slice[cnt] = (byte)(x % 256);
            slice[cnt + 1] = (byte)(x / 256);

            cnt = cnt + 2;
          }
        }
        br.Write(slice);
      }
      br.Close();


      System.Globalization.CultureInfo eng = ImageRW.culture_en_US;
      StreamWriter icsFile = new StreamWriter(fileName + ".ics", false);
      icsFile.WriteLine("\t");
      icsFile.WriteLine("ics_version\t1.0");
      icsFile.WriteLine("filename\tunknown");
      icsFile.WriteLine("layout\tparameters\t4");
      icsFile.WriteLine("layout\torder\tbits\tx\ty\tz");
      icsFile.WriteLine("layout\tsizes\t16\t" + Y.ToString(eng) + "\t" + Z.ToString(eng) + "\t" + X.ToString(eng));
      icsFile.WriteLine("layout\tcoordinates\tvideo");
      icsFile.WriteLine("layout\tsignificant_bits\t12");
      icsFile.WriteLine("representation\tformat\tinteger");
      icsFile.WriteLine("representation\tsign\tunsigned");
      icsFile.WriteLine("representation\tcompression\tuncompressed");
      icsFile.WriteLine("representation\tbyte_order\t1\t2");
      icsFile.WriteLine("representation\tSCIL_TYPE\tg3d");
      icsFile.WriteLine("parameter\tscale\t1\t" + dY.ToString(eng) + "\t" + dZ.ToString(eng) + "\t" + dX.ToString(eng));
      icsFile.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
      Geometry.DoublePoint3D ds0 = this.ImagePositionPatient;
      icsFile.WriteLine("parameter\tImagePositionPatient\t1" +
                        "\t" + ds0.x.ToString("0.000", eng) +
                        "\t" + ds0.y.ToString("0.000", eng) +
                        "\t" + ds0.z.ToString("0.000", eng));
      icsFile.Close();
    }



    /// <summary>
    /// Creates a .bmp image from an ImageRWslices16
    /// </summary>
    /// <param name="sliceNr">The z-index in the ImageRWslices16 instance to write</param>
    /// <param name="level">As known from the USER as the level</param>
    /// <param name="window">As known from the USER as the window</param>
    /// <returns>An instance of class Bitmap that is 24bit per pixel</returns>
    unsafe public Bitmap toBitmap(int sliceNr, int level, int window)
    {
      // Gray maps level to 128 and level plus or minus window/2 to the ends, using integer
      // division. Level 1040 with window 400 gives 128 at 1040, 255 at 1240 and 1 at 840. A window
      // below 2 makes window / 2 zero, and the division throws.
      Bitmap result = new Bitmap(this.NrOfVoxelsX, this.NrOfVoxelsY);

      // The 24bpp lock hands out a converted buffer; the pixels reach the bitmap when UnlockBits
      // runs.
      System.Drawing.Imaging.BitmapData bmpLckd =
        result.LockBits(new Rectangle(0, 0, result.Width, result.Height),
                      System.Drawing.Imaging.ImageLockMode.ReadWrite,
                      System.Drawing.Imaging.PixelFormat.Format24bppRgb);

      var scan0 = (byte*)bmpLckd.Scan0;
      for (int i = 0; i < bmpLckd.Height; ++i)
      {
        byte* p = scan0 + i * bmpLckd.Stride;
        for (int j = 0; j < bmpLckd.Width; ++j)
        {
          // Uses the integer indexer, so sliceNr, i and j must be in range.
          int grayVal = 128 + (127 * (this[sliceNr, i, j] - level)) / (window / 2);
          if (grayVal < 0)
            grayVal = 0;
          else if (grayVal > 255)
            grayVal = 255;
          byte vall = (byte)grayVal;
          *p = vall;
          *(p + 1) = vall;
          *(p + 2) = vall;
          p += 3;
        }
        p = p + bmpLckd.Stride - (bmpLckd.Width * 3);
      }
      result.UnlockBits(bmpLckd);

      return result;
    }

    /// <summary>
    /// get the 3D distance transform of this image, weighting the growth in each
    /// direction according to the different voxel sizes
    /// </summary>
    public void distanceTransform()
    {
      // Two-pass chamfer transform in place. Voxels with value 0 act as sources, and every
      // positive voxel becomes the minimum of itself and each 3x3x3 neighbour plus the step
      // weight. Values only decrease, so positive voxels must start at least as large as the
      // distances wanted.
      ImageRWslices16 inputObject = this;
      int[,,] dist = new int[3, 3, 3];
      int xx1, yy1, zz1;
      double dx1, dy1, dz1;
      for (zz1 = -1; zz1 <= 1; zz1++)
      {
        for (yy1 = -1; yy1 <= 1; yy1++)
        {
          for (xx1 = -1; xx1 <= 1; xx1++)
          {
            dx1 = (double)xx1 * inputObject.VoxelSizeX;
            dy1 = (double)yy1 * inputObject.VoxelSizeY;
            dz1 = (double)zz1 * inputObject.VoxelSizeZ;
            // Weights use the real voxel sizes, truncated: sizes 0.5, 0.5 and 2.0 give 50 along x,
            // 70 diagonally in x-y and 200 along z. The centre weight is 0.
            dist[xx1 + 1, yy1 + 1, zz1 + 1] = (int)(DistScale * Math.Sqrt(dx1 * dx1 + dy1 * dy1 + dz1 * dz1));
          }
        }
      }

      // Only the first Valid voxels on each axis are processed and used as neighbours.
      if (inputObject.NrOfVoxelsXValid < 0)
      {
        inputObject.NrOfVoxelsXValid = inputObject.NrOfVoxelsX;
      }
      if (inputObject.NrOfVoxelsYValid < 0)
      {
        inputObject.NrOfVoxelsYValid = inputObject.NrOfVoxelsY;
      }
      if (inputObject.NrOfVoxelsZValid < 0)
      {
        inputObject.NrOfVoxelsZValid = inputObject.NrOfVoxelsZ;
      }

      int x2Index = inputObject.NrOfVoxelsXValid - 1;
      int y2Index = inputObject.NrOfVoxelsYValid - 1;
      int z2Index = inputObject.NrOfVoxelsZValid - 1;

      Console.WriteLine("distanceTransform dim   {0} {1} {2}",
                        inputObject.NrOfVoxelsX,
                        inputObject.NrOfVoxelsY,
                        inputObject.NrOfVoxelsZ);
      Console.WriteLine("distanceTransform valid {0} {1} {2}",
                        inputObject.NrOfVoxelsXValid,
                        inputObject.NrOfVoxelsYValid,
                        inputObject.NrOfVoxelsZValid);

      int z, y, x, x1, y1, z1, dx, dy, dz;
      int minVal;
      // Within a pass, the voxels already visited hold updated values. So the forward pass spreads
      // distance toward higher indices and the backward pass toward lower ones.
      for (z = 0; z <= z2Index; z++)
      {
        for (y = 0; y <= y2Index; y++)
        {
          for (x = 0; x <= x2Index; x++)
          {
            minVal = inputObject.GetVoxel(x, y, z);
            if (minVal > 0)
            {
              z1 = Math.Max(0, z - 1);
              dz = z1 - z + 1;
              while (z1 <= (Math.Min(z + 1, z2Index)))
              {
                y1 = Math.Max(0, y - 1);
                dy = y1 - y + 1;
                while (y1 <= (Math.Min(y + 1, y2Index)))
                {
                  x1 = Math.Max(0, x - 1);
                  // dx maps the neighbour offset -1..1 to index 0..2 of dist. Starting at
                  // Math.Max(0, x - 1) gives dx = 1 on the first voxel.
                  dx = x1 - x + 1;
                  while (x1 <= (Math.Min(x + 1, x2Index)))
                  {
                    minVal = Math.Min(minVal, dist[dx, dy, dz] +
                                      inputObject.GetVoxel(x1, y1, z1));
                    x1++;
                    dx++;
                  }
                  y1++;
                  dy++;
                }
                z1++;
                dz++;
              }
              // minVal never exceeds the voxel's previous value, so storing it as ushort cannot
              // wrap.
              inputObject.SetVoxel(x, y, z, minVal);
            }
          }
        }
      }
      for (z = z2Index; z >= 0; z--)
      {
        for (y = y2Index; y >= 0; y--)
        {
          for (x = x2Index; x >= 0; x--)
          {
            minVal = inputObject.GetVoxel(x, y, z);
            if (minVal > 0)
            {
              z1 = Math.Max(0, z - 1);
              dz = z1 - z + 1;
              while (z1 <= (Math.Min(z + 1, z2Index)))
              {
                y1 = Math.Max(0, y - 1);
                dy = y1 - y + 1;
                while (y1 <= (Math.Min(y + 1, y2Index)))
                {
                  x1 = Math.Max(0, x - 1);
                  dx = x1 - x + 1;
                  while (x1 <= (Math.Min(x + 1, x2Index)))
                  {
                    minVal = Math.Min(minVal, dist[dx, dy, dz] +
                                      inputObject.GetVoxel(x1, y1, z1));
                    x1++;
                    dx++;
                  }
                  y1++;
                  dy++;
                }
                z1++;
                dz++;
              }
              inputObject.SetVoxel(x, y, z, minVal);
            }
          }
        }
      }
    }

    /// <summary>
    /// converts a voxel to a coordinate
    /// </summary>
    /// <param name="p">The voxels that shall be converted</param>
    /// <returns>Returns a new double 3D point with its coordinates in mm</returns>
    public Geometry.DoublePoint3D convertPointToMM(IntPoint3D p)
    {
      // Voxel index times voxel size, with no origin or offset, so voxel 0 is at 0 mm.
      return new DoublePoint3D(p.x * this.voxelSizeX, p.y * this.voxelSizeY, p.z * this.voxelSizeZ);
    }

    /// <summary>
    /// converts a coordinate to a voxel
    /// </summary>
    /// <param name="pMM">The coordinates that shall be converted</param>
    /// <returns>Returns a new 3D point with its coordinates as voxel</returns>
    public Geometry.IntPoint3D convertPointToVoxel(DoublePoint3D pMM)
    {
      // Inverse of convertPointToMM, also without an origin.
      return new IntPoint3D(pMM.x / this.voxelSizeX, pMM.y / this.voxelSizeY, pMM.z / this.voxelSizeZ);
    }

    #endregion
  }
}
