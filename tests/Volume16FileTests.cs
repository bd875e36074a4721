/*
 * Writes volumes and headers into the per-test temporary folder and reads them back through
 * ImageRWslices16, ImageRWslices8 and ICSHeader. Formats covered are ICS/IDS, MHD, VSR with or
 * without a text sidecar, and 32-bit float ICS input. Byte files are built with BinaryWriter,
 * which writes little-endian, so big-endian data is written byte by byte. Value functions such as
 * f make every voxel distinct, so a swap or flip of axes changes the values read back. The last
 * tests work on in-memory volumes: arrays, interpolation, gradients and distance transforms.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Geometry;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class Volume16FileTests : TempDirTest
    {
        /// <summary>
        /// The digits of the value spell z, y and x; for example f(3, 2, 1) = 1123.
        /// </summary>
        static int f(int x, int y, int z)
        {
            return 1000 + 100 * z + 10 * y + x;
        }

        /// <summary>
        /// Creates the file in the temporary folder and disposes the writer before returning, so
        /// the data is flushed before a reader opens it.
        /// </summary>
        void writeBytes(string name, Action<BinaryWriter> write)
        {
            using (var w = new BinaryWriter(File.Create(path(name))))
                write(w);
        }

        [Fact]
        public void IcsHeader_ParsesItsLines()
        {
            string name = writeIcs("h",
                "layout\tsizes\t16\t4\t3\t2",
                "parameter\tscale\t1\t0.5\t0.75\t2.5",
                "parameter\torigin\tinteger\t10\t20\t30",
                "representation\tsign\tsigned",
                "representation\tbyte_order\t2\t1",
                "representation\tcompression\tgzip",
                "history\tDICOM\t(0010,1010)[AS](Patient's Age) = 061Y",
                "history\tDICOM\t(0010,0040)[CS](Patient's Sex) = F");
            // The header must be found both with and without the .ics extension.
            foreach (var h in new[] { new ICSHeader(name), new ICSHeader(name + ".ics") })
            {
                Assert.Equal(4, h.NrOfVoxelsX);
                Assert.Equal(3, h.NrOfVoxelsY);
                Assert.Equal(2, h.NrOfVoxelsZ);
                Assert.Equal(0.75, h.VoxelSizeY);
                Assert.Equal(2.5, h.VoxelSizeZ);
                Assert.Equal(20, h.OriginY);
                Assert.True(h.Signed);
                Assert.Equal(2, h.ByteOrder);
                Assert.Equal(ICSHeader.CompressionType.GZIP, h.ComType);
                // The DICOM history values keep the text after the equals sign, leading space
                // included.
                Assert.Equal(" 061Y", h.PatientAge);
                Assert.Equal(" F", h.PatientSex);
            }
            // Without sign and compression lines the header reads as unsigned and uncompressed.
            var plain = new ICSHeader(writeIcs("p", "layout\tsizes\t16\t1\t1\t1", "representation\tbyte_order\t1\t2"));
            Assert.False(plain.Signed);
            Assert.Equal(1, plain.ByteOrder);
            Assert.Equal(ICSHeader.CompressionType.Uncompressed, plain.ComType);
        }

        [Fact]
        public void ReadIcs_UnsignedLittleEndian_ByAnyOfItsNames()
        {
            string name = writeIcs("u", "layout\tsizes\t16\t3\t2\t2", "parameter\tscale\t1\t0.5\t0.6\t2",
                "representation\tsign\tunsigned", "representation\tbyte_order\t1\t2", "Cava\tBBminMM\t1.5\t2.5\t3.5");
            // Twelve little-endian unsigned 16-bit values, 0, 300, ..., 3300, fill x fastest, then
            // y, then z.
            writeBytes("u.ids", w => { for (int i = 0; i < 12; i++) w.Write((ushort)(300 * i)); });
            // The volume must open from the bare name, from the header file or from the data file.
            foreach (string n in new[] { name, name + ".ics", name + ".ids" })
            {
                var im = new ImageRWslices16(n);
                Volumes.assertValues(im, 3, 2, 2, (x, y, z) => 300 * (6 * z + 3 * y + x));
                Assert.Equal(0.6, im.VoxelSizeY);
                Assert.Equal(1, im.Slope);
                // Unsigned data gets slope 1 and intercept -1000, and the second BBminMM value
                // becomes the y of bbOffsetMM.
                Assert.Equal(-1000, im.Intercept);
                Assert.Equal(2.5, im.bbOffsetMM.y);
            }
        }

        [Fact]
        public void ReadIcs_SignedBigEndian_AddsTheHUOffset()
        {
            string name = writeIcs("s", "layout\tsizes\t16\t3\t1\t1", "representation\tsign\tsigned", "representation\tbyte_order\t2\t1");
            // Each value is written high byte first, to match byte order 2 1.
            writeBytes("s.ids", w => { foreach (short v in new short[] { -1024, 24, -200 }) { w.Write((byte)((ushort)v >> 8)); w.Write((byte)v); } });
            var im = new ImageRWslices16(name);
            // Signed values are shifted by 1000: -1024 gives -24, stored as 0; 24 gives 1024; -200
            // gives 800.
            Assert.Equal(0, im[0, 0, 0]);      // -1024 + 1000 clamped
            Assert.Equal(1024, im[0, 0, 1]);
            Assert.Equal(800, im[0, 0, 2]);
        }

        [Fact]
        public void ReadIcs_SignedWithRescale()
        {
            string name = writeIcs("r", "layout\tsizes\t16\t2\t1\t1", "representation\tsign\tsigned",
                "representation\tbyte_order\t1\t2", "history\trescale_slope\t2", "history\trescale_intercept\t-100");
            writeBytes("r.ids", w => { w.Write((short)300); w.Write((short)-200); });
            var im = new ImageRWslices16(name);
            Assert.Equal(1500, im[0, 0, 0]);   // 300 * 2 - 100 + 1000
            Assert.Equal(500, im[0, 0, 1]);    // -200 * 2 - 100 + 1000
            Assert.Equal(-1000, im.Intercept);
        }

        [Fact]
        public void WriteIds_AndSagittal_ReadBack()
        {
            var im = Volumes.make16(4, 3, 2, f, 0.5, 0.6, 2);
            im.WriteIdsImage(path("a"));
            var back = new ImageRWslices16(path("a"));
            Volumes.assertValues(back, 4, 3, 2, f);
            // Counts, values and voxel sizes must survive the round trip through WriteIdsImage.
            Assert.Equal(0.6, back.VoxelSizeY);

            im.WriteIdsImageSagittal(path("sag"));
            var sag = new ImageRWslices16(path("sag.ics"));
            // sizes Y Z X, z inverted
            Volumes.assertValues(sag, 3, 2, 4, (i, j, k) => f(k, i, 1 - j));
            // The sagittal file swaps the voxel sizes too: y takes the 2 mm of z, and z the 0.5 mm
            // of x.
            Assert.Equal(2, sag.VoxelSizeY);
            Assert.Equal(0.5, sag.VoxelSizeZ);
        }

        [Fact]
        public void ImageRWWriters_ReadBack()
        {
            // After each write a fractional voxel size such as 1.25 is read back and checked.
            underGermanCulture(writeImageRWAndReadBack);   // voxel sizes are written in en-US all the same
        }

        void writeImageRWAndReadBack()
        {
            // The 24-bit volume holds 1 + x + 3y + 6z, which every writer must reproduce in its
            // own axis order.
            var rgb = new ImageRWslices24(3, 2, 2, 0.5, 1.25, 2);
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        rgb.SetVoxel(x, y, z, 1 + x + 3 * y + 6 * z);
            Func<int, int, int, int> g = (x, y, z) => 1 + x + 3 * y + 6 * z;

            rgb.WriteIdsImage(path("w"));
            Volumes.assertValues(new ImageRWslices16(path("w")), 3, 2, 2, g);
            Assert.Equal(1.25, new ImageRWslices16(path("w")).VoxelSizeY);
            rgb.WriteIdsImageInvertedY(path("iy"));
            // With y inverted, row y of the file holds source row 1 - y.
            Volumes.assertValues(new ImageRWslices16(path("iy")), 3, 2, 2, (x, y, z) => g(x, 1 - y, z));
            Assert.Equal(1.25, new ImageRWslices16(path("iy")).VoxelSizeY);
            rgb.WriteIdsImageSagittalInvertedZ(path("sz"));
            // Sagittal with z inverted: the file axes are source y, z, x with z flipped, and the
            // file z size is the source x size, 0.5.
            Volumes.assertValues(new ImageRWslices16(path("sz")), 2, 2, 3, (y, z, x) => g(x, y, 1 - z));
            Assert.Equal(0.5, new ImageRWslices16(path("sz")).VoxelSizeZ);
            rgb.WriteIdsImageCoronalInvertedZ(path("cz"));
            // Coronal with z inverted: the file axes are source x, z, y, and the file z size is
            // the source y size, 1.25.
            Volumes.assertValues(new ImageRWslices16(path("cz")), 3, 2, 2, (x, z, y) => g(x, y, 1 - z));
            Assert.Equal(1.25, new ImageRWslices16(path("cz")).VoxelSizeZ);
            rgb.WriteIdsImageSagittal(path("s"));
            Volumes.assertValues(new ImageRWslices16(path("s")), 2, 2, 3, (y, z, x) => g(x, y, z));
            Assert.Equal(1.25, new ImageRWslices16(path("s")).VoxelSizeX);
            // The 8-bit writer keeps x, y, z and the voxel sizes, and the header line listing four
            // layout parameters is checked directly.
            rgb.WriteIdsImage8bit(path("b"));
            var b = new ImageRWslices8(path("b"));
            Assert.Equal(3, b.NrOfVoxelsX);
            Assert.Equal(0.5, b.VoxelSizeX);
            Assert.Equal(g(2, 1, 0), b[0, 1, 2]);
            Assert.Equal(g(1, 0, 1), b[1, 0, 1]);
            Assert.Contains("layout\tparameters\t4", File.ReadAllLines(path("b.ics")));   // bits, x, y and z
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WriteMhdIcs_ReadBackThroughTheMhd(bool compress)
        {
            var im = Volumes.make16(4, 3, 2, (x, y, z) => 300 * x + 7 * y + 1000 * z, 0.5, 0.6, 2);
            // Writes an ICS pair plus an MHD header. The volume is read back through the MHD, and
            // the ICS header records gzip only when compress is set.
            im.WriteMhdIcsImage(path("m"), compress);
            var back = new ImageRWslices16(path("m.mhd"));
            Volumes.assertValues(back, 4, 3, 2, (x, y, z) => 300 * x + 7 * y + 1000 * z);
            Assert.Equal(2, back.VoxelSizeZ);
            var header = new ICSHeader(path("m"));
            Assert.Equal(compress ? ICSHeader.CompressionType.GZIP : ICSHeader.CompressionType.Uncompressed, header.ComType);
            Assert.Equal(4, header.NrOfVoxelsX);
        }

        [Fact]
        public void ReadMhd_WrittenByHand()
        {
            // The MHD names its data file. 65535 reads back unchanged, and the default intercept
            // is -1000.
            File.WriteAllText(path("h.mhd"), "NDims = 3\nDimSize = 2 2 1\nElementSpacing = 0.5 0.5 3\nElementType = MET_USHORT\nElementDataFile = data.bin\n");
            writeBytes("data.bin", w => { foreach (ushort v in new ushort[] { 1, 300, 65535, 4 }) w.Write(v); });
            var im = new ImageRWslices16(path("h.mhd"));
            Volumes.assertValues(im, 2, 2, 1, (x, y, z) => new[] { 1, 300, 65535, 4 }[2 * y + x]);
            Assert.Equal(3, im.VoxelSizeZ);
            Assert.Equal(-1000, im.Intercept);

            File.WriteAllText(path("c.mhd"), "DimSize = 3 1 1\nElementType = MET_UCHAR\nCompressedData = True\n");
            using (var gz = new GZipStream(File.Create(path("c.raw")), CompressionMode.Compress))
                gz.Write(new byte[] { 7, 200, 255 }, 0, 3);
            // Only the raw file is named, yet the voxels come out as its three bytes, so the size,
            // unsigned byte type and gzip are taken from c.mhd beside it.
            Volumes.assertValues(new ImageRWslices16(path("c.raw")), 3, 1, 1, (x, y, z) => new[] { 7, 200, 255 }[x]);
        }

        /// <summary>
        /// Builds a VSR file: a leading int, the column, row and slice counts, a length-prefixed
        /// name, further fixed fields, eleven zero doubles, 1.0 and the three extents, then the
        /// 16-bit voxels.
        /// </summary>
        void writeVsr(string name, int nc, int nr, int ns, double extentX, double extentY, double extentZ, ushort[] data)
        {
            writeBytes(name, w =>
            {
                w.Write(0x565352); w.Write(nc); w.Write(nr); w.Write(ns);
                byte[] p = Encoding.ASCII.GetBytes("vol");
                w.Write(p.Length); w.Write(p);
                w.Write(1); w.Write(0); w.Write(0L); w.Write(0L); w.Write(0); w.Write(0);
                for (int i = 0; i < 11; i++) w.Write(0.0);
                w.Write(1.0); w.Write(extentX); w.Write(extentY); w.Write(extentZ);
                foreach (ushort v in data) w.Write(v);
            });
        }

        [Fact]
        public void ReadVsr_AndTxtVsr()
        {
            ushort[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
            writeVsr("v.vsr", 3, 2, 2, 1.5, 1.0, 5.0, data);
            var im = new ImageRWslices16(path("v.vsr"));
            Volumes.assertValues(im, 3, 2, 2, (x, y, z) => 1 + x + 3 * y + 6 * z);
            // Voxel sizes are extents over counts: 1.5 / 3 = 0.5 in x and 5 / 2 = 2.5 in z.
            Assert.Equal(0.5, im.VoxelSizeX);
            Assert.Equal(2.5, im.VoxelSizeZ);

            File.WriteAllText(path("v.txt"), "name=v\nvoxels=[3,2,2]\nvoxelextent=[0.25,0.5,3]\n");
            // With a text sidecar, its voxelextent values become the voxel sizes, while the voxels
            // still come from the VSR file.
            var im2 = new ImageRWslices16(path("v.txt"), path("v.vsr"));
            Volumes.assertValues(im2, 3, 2, 2, (x, y, z) => 1 + x + 3 * y + 6 * z);
            Assert.Equal(0.25, im2.VoxelSizeX);
            Assert.Equal(3, im2.VoxelSizeZ);
        }

        [Fact]
        public void ImportFloat32Ics_ScalesAndSubsamplesLargeSlices()
        {
            string name = writeIcs("f", "layout\tsizes\t32\t1001\t2\t1", "parameter\tscale\t1\t0.5\t0.5\t2");
            // 2002 floats: -1 first, 3 at index 2, and i * 0.001 everywhere else.
            writeBytes("f.ids", w => { for (int i = 0; i < 2002; i++) w.Write(i == 0 ? -1f : i == 2 ? 3f : i * 0.001f); });
            foreach (var im in new[] { (ImageRWslices16)ImageRWslices16.ImageFromFloat32subSampled(name), new ImageRWslices16(name + ".ics") })
            {
                // 1001 columns exceed 1000, so every second sample is kept: x has 501 voxels and
                // its size doubles to 1.0, and y drops from 2 to 1.
                Assert.Equal(501, im.NrOfVoxelsX);  // every 2nd sample above 1000 voxels
                Assert.Equal(1, im.NrOfVoxelsY);
                Assert.Equal(1.0, im.VoxelSizeX);
                Assert.Equal(2, im.VoxelSizeZ);
                Assert.Equal(0, im[0, 0, 0]);       // negative clamped
                Assert.Equal(65535, im[0, 0, 1]);   // 3 * 25000 clamped
                // Output x = 2 is source sample 4: 0.004 * 25000 = 100.
                Assert.Equal(100, im[0, 0, 2]);     // 0.004 * 25000
            }
            // A 16-bit header is not imported as float and gives null.
            Assert.Null(ImageRWslices16.ImageFromFloat32subSampled(writeIcs("i", "layout\tsizes\t16\t1\t1\t1")));
            writeBytes("g.ids", w => { w.Write(0.002f); w.Write(0.004f); });   // the second slice is missing
            var g = ImageRWslices16.ImageFromFloat32subSampled(writeIcs("g", "layout\tsizes\t32\t2\t1\t2"));
            // The file holds only slice 0, with 0.002 and 0.004 giving 50 and 100; the missing
            // slice 1 reads as 0.
            Assert.Equal(100, g[0, 0, 1]);
            Assert.Equal(0, g[1, 0, 0]);
        }

        [Fact]
        public void BuildFromArrays_Copy_Clear_AndPointConversions()
        {
            var slices = new[] { new ushort[,] { { 1, 2, 3 }, { 4, 5, 6 } }, new ushort[,] { { 7, 8, 9 }, { 10, 11, 12 } } };
            var im = new ImageRWslices16(slices, 0.5, 0.25, 2);
            Volumes.assertValues(im, 3, 2, 2, (x, y, z) => 1 + x + 3 * y + 6 * z);
            // The volume keeps the passed arrays themselves, not copies.
            Assert.Same(slices[1], im.GetSlice(1));
            Assert.Same(slices, im.GetImageVolume());

            var flat = new ImageRWslices16(new int[,] { { 5, 6 }, { 7, 8 } });
            // A 2-D int array becomes one slice, with its rows as y.
            Volumes.assertValues(flat, 2, 2, 1, (x, y, z) => 5 + x + 2 * y);

            var copy = im.Copy();
            im.Clear();
            // The copy keeps its values after the source is cleared.
            Volumes.assertValues(copy, 3, 2, 2, (x, y, z) => 1 + x + 3 * y + 6 * z);
            Volumes.assertValues(im, 3, 2, 2, (x, y, z) => 0);

            Assert.Equal(new DoublePoint3D(1, 0.25, 2), im.convertPointToMM(new IntPoint3D(2, 1, 1)));
            // (1.1, 0.3, 2.9) mm over sizes 0.5, 0.25 and 2 gives (2.2, 1.2, 1.45), and so voxel
            // (2, 1, 1).
            Assert.Equal(new IntPoint3D(2, 1, 1), im.convertPointToVoxel(new DoublePoint3D(1.1, 0.3, 2.9)));
        }

        [Fact]
        public void ImageRWJobs_ThroughItsSubclass()
        {
            var im = new ImageRWslices24(5, 3, 3, 0.5, 1, 1);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 5; x++)
                        im.SetVoxel(x, y, z, 100 + 20 * x);
            // The double indexer is [z, y, x]. Between 140 at x = 2 and 160 at x = 3, x = 2.5
            // interpolates to 150; nearest neighbour takes 2.7 to x = 3.
            Assert.Equal(150, im[1.0, 1.0, 2.5]);
            im.interpolationMode = InterpolationType.nearestNeighbor;
            Assert.Equal(160, im[1.0, 1.0, 2.7]);
            im.interpolationMode = InterpolationType.Catmull_Rom;
            Assert.Equal(150, im[1.0, 1.0, 2.5]);

            DoublePoint3D g = im.gradient(new IntPoint3D(2, 1, 1));
            Assert.Equal(80, g.x);   // (160 - 120) / 0.5
            Assert.Equal(0, g.y);
            // A linear row has Laplacian 0. With the centre set to 0, the result is the mean of
            // the six neighbours: 120, 160 and four of 140.
            Assert.Equal(0, im.GetLaplaceSimple(new IntPoint3D(2, 1, 1)));
            im.SetVoxel(2, 1, 1, 0);
            Assert.Equal((120 + 160 + 4 * 140) / 6, im.GetLaplaceSimple(2, 1, 1));
            // Restores the centre so the copy below sees the plain ramp.
            im.SetVoxel(2, 1, 1, 140);

            var copy = im.Copy();
            Volumes.assertValues(copy, 5, 3, 3, (x, y, z) => 100 + 20 * x);

            // mean shift on a step: from 130 it takes the mean of the voxels within 40 (100 and 130)
            int[] step = { 100, 100, 130, 200, 200 };
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 5; x++)
                        im.SetVoxel(x, y, z, step[x]);
            Assert.Equal(115, im.meanShiftFilter26(new IntPoint3D(2, 1, 1), 80, 5));

            // central differences next to the last row and slice of a ramp 10 + 20x + 30y + 50z
            var ramp = new ImageRWslices24(5, 3, 3, 0.5, 1, 2);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 5; x++)
                        ramp.SetVoxel(x, y, z, 10 + 20 * x + 30 * y + 50 * z);
            // Central differences over the voxel size: x 2 * 20 / 0.5 = 80, y 2 * 30 / 1 = 60, z 2
            // * 50 / 2 = 50.
            Assert.Equal(Math.Sqrt(80 * 80 + 60 * 60 + 50 * 50), ramp.gradientMag(new DoublePoint3D(2, 1, 1)), 6);
            // Index x = 5 is past the last column, 4, so the read gives 0.
            Assert.Equal(0, ramp[1f, 1f, 5f]);   // outside the volume
        }

        [Fact]
        public void DistanceTransform_ChamferDistancesFromZeroVoxels()
        {
            var im = Volumes.make16(3, 3, 3, (x, y, z) => x == 1 && y == 1 && z == 1 ? 0 : 32000);
            // Distances to the zero voxel are scaled by 100: a face neighbour gets 100, an edge
            // neighbour 141 and a corner 173.
            im.distanceTransform();
            Assert.Equal(100, im[1, 1, 0]);
            Assert.Equal(141, im[1, 0, 0]);
            Assert.Equal(173, im[0, 0, 0]);
            Assert.Equal(173, im[2, 2, 2]);
            Assert.Equal(0, im[1, 1, 1]);

            var rgb = new ImageRWslices24(3, 3, 3, 1, 1, 1);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 3; x++)
                        rgb.SetVoxel(x, y, z, x == 1 && y == 1 && z == 1 ? 0 : 250);
            rgb.distanceTransform();
            // The 24-bit volume stores the same 100 for the face neighbour in its slice data.
            Assert.Equal(100, rgb.sliceData24[1][1, 0, 0]);  // the distance as stored
        }
    }
}
