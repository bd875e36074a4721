/*
 * Reads a CT volume from the path given as the first argument, treating a folder as DICOM and a
 * file as a single volume, and rejects it if nothing usable was read. Every voxel is scanned once
 * for the minimum and maximum values, and the volume size and voxel size are printed. The same
 * image object is then smoothed and written under the output name. Its coronal MIP is saved as
 * PNG. The process exits with 2 for a usage error, 1 for a missing or unreadable input, and 0 on
 * success.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageClasses;
using ImageClasses.Filters;

namespace Example
{
    /// <summary>
    /// Reads a CT volume (a DICOM folder or an .ics/.mhd/.vsr file), prints its size and value range,
    /// smooths it, writes it as .mhd/.ics/.ids and writes a coronal MIP as PNG.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe <DICOM folder | volume.ics/.mhd/.vsr> <output name>");
                return 2;
            }
            string input = args[0];
            string output = args[1];

            ImageRWslices16 image;
            if (Directory.Exists(input))
            {
                image = new DICOMReader(new[] { input }).inputImage;
            }
            else if (File.Exists(input))
            {
                image = new ImageRWslices16(input);
            }
            else
            {
                Console.Error.WriteLine("no such file or folder: " + input);
                return 1;
            }
            // A volume whose x size is zero or below counts as unreadable, so no scan or output is
            // attempted.
            if (image == null || !image.HasVoxelData || image.NrOfVoxelsX <= 0)
            {
                Console.Error.WriteLine("could not read a volume from " + input);
                return 1;
            }

            // These start values mean the first voxel replaces both of them.
            int min = int.MaxValue, max = int.MinValue;
            for (int z = 0; z < image.NrOfVoxelsZ; z++)
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        min = Math.Min(min, image[z, y, x]);
                        max = Math.Max(max, image[z, y, x]);
                    }
            Console.WriteLine("size        {0} x {1} x {2} voxels", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            Console.WriteLine("voxel size  {0} x {1} x {2} mm", image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            Console.WriteLine("values      {0} .. {1}", min, max);

            // The min and max were taken before this call, so the PNG window below uses the
            // unsmoothed value range.
            new GaussFilter().smoothInPlaceXYZ(image, 1.0, BoundaryType.reflected);
            image.WriteMhdIcsImage(output);
            Console.WriteLine("wrote       {0}.mhd, {0}.ics, {0}.ids", output);

            var mip = (ImageRWslices16)image.MIPcoronal();
            // The window is centred on the midpoint of the range, with a width of at least 2. For
            // example, -1000..3000 gives (1000, 4000), and a constant volume still gets width 2.
            Bitmap bmp = mip.toBitmap(0, (min + max) / 2, Math.Max(2, max - min));
            bmp.Save(output + "_mip.png", ImageFormat.Png);
            Console.WriteLine("wrote       {0}_mip.png", output);
            return 0;
        }
    }
}
