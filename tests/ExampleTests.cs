/*
 * Runs the example program end to end on three inputs: a 6 x 5 x 4 ICS volume whose values rise
 * with x, a folder of three DICOM slices made by DicomWriter, and a missing file. It checks exit
 * codes 0, 0 and 1 and the files that each success leaves behind.
 */
using System.Drawing;
using System.IO;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class ExampleTests : TempDirTest
    {
        [Fact]
        public void Example_ReadsSmoothsAndWritesAVolumeAndItsMip()
        {
            // Voxel values are 100 * x and voxel sizes 0.5, 0.5 and 2 mm; the written .mhd must
            // keep 6 voxels in x and the 2 mm slice spacing.
            Volumes.make16(6, 5, 4, (x, y, z) => 100 * x, 0.5, 0.5, 2).WriteIdsImage(path("in"));
            Assert.Equal(0, Example.Program.Main(new[] { path("in.ics"), path("out") }));
            var written = new ImageRWslices16(path("out.mhd"));
            Assert.Equal(6, written.NrOfVoxelsX);
            Assert.Equal(2, written.VoxelSizeZ);
            using (var mip = new Bitmap(path("out_mip.png")))
            {
                Assert.Equal(6, mip.Width);
                // The projection image is 6 wide and 4 high, the count of slices rather than the 5
                // rows in y.
                Assert.Equal(4, mip.Height);
                // Values rise with x, so the last column is brighter than the first.
                Assert.True(mip.GetPixel(5, 0).R > mip.GetPixel(0, 0).R);
            }

            string dicom = path("series");
            Directory.CreateDirectory(dicom);
            var writer = new DicomWriter();
            for (int i = 0; i < 3; i++)
                writer.write(Path.Combine(dicom, i + ".dcm"), 2.5 * i, (r, c) => 1000 + c);
            Assert.Equal(0, Example.Program.Main(new[] { dicom, path("ct") }));
            Assert.True(File.Exists(path("ct.ids")) && File.Exists(path("ct_mip.png")));

            Assert.Equal(1, Example.Program.Main(new[] { path("missing.ics"), path("x") }));
        }
    }
}
