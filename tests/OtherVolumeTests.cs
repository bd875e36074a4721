/*
 * Tests 8-bit, 1-bit, 32-bit, RGB, float, vector and generic volumes: voxel and slice access,
 * sampling between voxels, and reading ICS/IDS, MHD, text bit-mask and 1-bit VSR files. Each input
 * is written by hand into the temporary directory of the base class (path, writeIcs), or first
 * written by the volume and then read back. Every voxel is then compared with a function of (x, y,
 * z). The indexers take (z, y, x), while GetVoxel, SetVoxel and GetRGB take x first.
 */
using System;
using System.IO;
using System.Text;
using Geometry;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class OtherVolumeTests : TempDirTest
    {
        /// <summary>
        /// Gives values 0 to 6 that change along every axis, so swapped axes or a wrong stride
        /// fail. Its zeros also matter for the 1-bit VSR check.
        /// </summary>
        static int label(int x, int y, int z)
        {
            return (x + 2 * y + 5 * z) % 7;
        }

        /// <summary>
        /// Checks the dimensions, then every voxel through the [z, y, x] indexer.
        /// </summary>
        static void assert8(ImageRWslices8 im, int nx, int ny, int nz, Func<int, int, int, int> f)
        {
            Assert.Equal(nx, im.NrOfVoxelsX);
            Assert.Equal(ny, im.NrOfVoxelsY);
            Assert.Equal(nz, im.NrOfVoxelsZ);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        Assert.Equal(f(x, y, z), im[z, y, x]);
        }

        [Fact]
        public void Volume8_VoxelsSlicesAndSampling()
        {
            // 5×3×3 ramp of 10 + 20x. GetVoxel takes x first, so (1, 2, 2) gives 30.
            var im = Volumes.make8(5, 3, 3, (x, y, z) => 10 + 20 * x);
            Assert.Equal(30, im.GetVoxel(1, 2, 2));
            byte[,] slice = new byte[3, 5];
            slice[1, 4] = 77;
            // The same array instance is stored and returned, so writes into the slice show up in
            // the volume.
            im.SetSlice(2, slice);
            Assert.Same(slice, im.GetSlice(2));
            Assert.Equal(77, im[2, 1, 4]);
            Assert.Same(slice, im.GetImageVolume()[2]);

            // x = 2.5 lies between 50 and 70, giving 60. Every cubic and quadratic mode reproduces
            // this straight ramp.
            Assert.Equal(60, im[1.0, 1.0, 2.5]);
            foreach (var mode in new[] { InterpolationType.tricubic, InterpolationType.Catmull_Rom, InterpolationType.triquadratic, InterpolationType.Franz_quadratic_cubic })
            {
                im.interpolationMode = mode;
                Assert.Equal(60, im[0.0, 1.0, 2.5]);
            }
            // Step from 0 to 255 between x = 1 and x = 2. Catmull-Rom at x = 2.5 uses 0, 255, 255,
            // 255, giving 17/16·255 ≈ 271, and the byte result is held at 255.
            var edge = Volumes.make8(5, 4, 4, (x, y, z) => x < 2 ? 0 : 255);
            edge.interpolationMode = InterpolationType.Catmull_Rom;
            Assert.Equal(255, edge[1.0, 1.0, 2.5]);   // the overshoot above 255 stays bright
            im.interpolationMode = InterpolationType.nearestNeighbor;
            // Nearest neighbour rounds 2.6 to 3 (value 70). A point outside the volume gives 0.
            Assert.Equal(70, im[0.0, 1.0, 2.6]);
            Assert.Equal(0, im[0.0, 1.0, 7.0]);
            im.Clear();
            Assert.Equal(0, im[2, 1, 4]);
        }

        [Fact]
        public void Read8_FilesWrittenByHand()
        {
            // ICS with 8-bit and with 16-bit data (clamped to 255)
            string n8 = writeIcs("a", "layout\tsizes\t8\t2\t1\t1", "parameter\tscale\t1\t0.5\t0.5\t2");
            // The IDS data holds one byte per voxel.
            File.WriteAllBytes(path("a.ids"), new byte[] { 3, 250 });
            var a = new ImageRWslices8(n8 + ".ics");
            assert8(a, 2, 1, 1, (x, y, z) => x == 0 ? 3 : 250);
            Assert.Equal(2, a.VoxelSizeZ);
            string n16 = writeIcs("b", "layout\tsizes\t16\t2\t1\t1");
            // 16-bit data is little-endian: 5, 0 reads as 5, and 0x2C, 1 reads as 300, which is
            // clamped to 255.
            File.WriteAllBytes(path("b.ids"), new byte[] { 5, 0, 0x2C, 1 });
            assert8(new ImageRWslices8(n16), 2, 1, 1, (x, y, z) => x == 0 ? 5 : 255);

            // MHD with MET_UCHAR and MET_USHORT
            File.WriteAllText(path("c.mhd"), "DimSize = 3 1 1\nElementSpacing = 1 1 4\nElementType = MET_UCHAR\n");
            // No ElementDataFile line is given, so the data is found as c.raw next to the header.
            File.WriteAllBytes(path("c.raw"), new byte[] { 1, 128, 255 });
            assert8(new ImageRWslices8(path("c.mhd")), 3, 1, 1, (x, y, z) => new[] { 1, 128, 255 }[x]);
            File.WriteAllText(path("d.mhd"), "DimSize = 3 1 1\nElementType = MET_USHORT\nElementDataFile = d.dat\n");
            // MET_USHORT little-endian: 5, 0x0090 = 144, and 0x0100 = 256, which is clamped to
            // 255.
            File.WriteAllBytes(path("d.dat"), new byte[] { 5, 0, 0x90, 0, 0, 1 });
            assert8(new ImageRWslices8(path("d.mhd")), 3, 1, 1, (x, y, z) => new[] { 5, 144, 255 }[x]);
            File.WriteAllBytes(path("d.dat"), new byte[] { 5, 0, 0x90, 0 });   // too short for 3 MET_USHORT voxels: refused
            Assert.Null(new ImageRWslices8(path("d.mhd")).GetImageVolume());

            // .bm bit mask as text
            File.WriteAllText(path("e.bm"), "# mask\nNUMVOX\n3 2 1\nVOXEXT\n0.5 0.5 1\nBITMASK\n\u0001\u0000\u0001\u0000\u0001\u0000");
            // The text header lists the sizes and voxel extents, followed by one byte per voxel.
            // The pattern 1 0 1 / 0 1 0 equals (x + y + 1) % 2.
            var e = new ImageRWslices8(path("e.bm"));
            assert8(e, 3, 2, 1, (x, y, z) => (x + y + 1) % 2);
            Assert.Equal(0.5, e.VoxelSizeX);

            // 1-bit VSR: 33 voxels wide, so each row needs two words of data
            int nx = 33, ny = 2, nz = 1, nxt = (nx + 31) / 32 + 1;
            // nxt = (33 + 31) / 32 + 1 = 3 words per row. The data size written before the bits is
            // (2 + 2)·3·4 = 48 bytes, for a zero row before and after the two data rows.
            using (var w = new BinaryWriter(File.Create(path("f.vsr"))))
            {
                w.Write(6); w.Write(nx); w.Write(ny); w.Write(nz);
                w.Write(3); w.Write(Encoding.ASCII.GetBytes("abc"));
                w.Write(1); w.Write(1); w.Write(1L); w.Write(0L); w.Write(0); w.Write(nx);
                for (int i = 0; i < 12; i++) w.Write(0.0);
                w.Write(16.5); w.Write(2.0); w.Write(3.0);
                w.Write((uint)((ny + 2) * nxt * 4));
                for (int i = 0; i < nxt; i++) w.Write(0);
                // The most significant bit is the lowest x in each word: 0x80000001 sets x = 0 and
                // x = 31, 0x80000000 in the next word sets x = 32, and the third word stays zero.
                w.Write(0x80000001u); w.Write(0x80000000u); w.Write(0);   // row 0: x = 0, 31, 32
                w.Write(0x40000000u); w.Write(0u); w.Write(0);            // row 1: x = 1
                for (int i = 0; i < nxt; i++) w.Write(0);
            }
            var f = new ImageRWslices8(path("f.vsr"));
            assert8(f, 33, 2, 1, (x, y, z) => y == 0 ? (x == 0 || x == 31 || x == 32 ? 1 : 0) : (x == 1 ? 1 : 0));
            Assert.Equal(0.5, f.VoxelSizeX);
        }

        [Fact]
        public void Write8_ReadBack()
        {
            // Voxel sizes 0.5, 0.5 and 2. The IDS file written here is read back by its bare name
            // without an extension.
            var im = Volumes.make8(4, 3, 2, label, 0.5, 0.5, 2);
            im.WriteIdsImage(path("w16"));
            assert8(new ImageRWslices8(path("w16")), 4, 3, 2, label);
            im.WriteIdsImage8bit(path("w8"));
            var w8 = new ImageRWslices8(path("w8.ids"));
            assert8(w8, 4, 3, 2, label);
            Assert.Equal(2, w8.VoxelSizeZ);

            im.WriteMhdIcsImage8bit(path("m"));
            assert8(new ImageRWslices8(path("m.mhd")), 4, 3, 2, label);
            // With the compression flag set, the header reports GZIP. Both the 16-bit and the
            // 8-bit reader load the data through the .mhd file, but through .ics the 8-bit reader
            // returns no volume.
            im.WriteMhdIcsImage8bit(path("mz"), true);
            Assert.Equal(ICSHeader.CompressionType.GZIP, new ICSHeader(path("mz")).ComType);
            Volumes.assertValues(new ImageRWslices16(path("mz.mhd")), 4, 3, 2, label);
            assert8(new ImageRWslices8(path("mz.mhd")), 4, 3, 2, label);
            Assert.Null(new ImageRWslices8(path("mz.ics")).GetImageVolume());   // a gzip .ids is left unread

            // The VSR file stores one bit per voxel, so each nonzero label reads back as 1, and
            // the z voxel size is kept.
            im.WriteVSRImage(path("v"));
            var v = new ImageRWslices8(path("v.vsr"));
            assert8(v, 4, 3, 2, (x, y, z) => label(x, y, z) != 0 ? 1 : 0);
            Assert.Equal(2, v.VoxelSizeZ);
        }

        [Fact]
        public void Mask1_SetGetAndFileRoundTrip()
        {
            // 40 voxels wide, so each row takes two 32-bit words. Any nonzero assignment (such as
            // 7) sets the bit, and 0 clears it.
            var m = new ImageRWslices1(40, 2, 2, 0.5, 0.5, 1);
            m[0, 0, 0] = 1;
            m[0, 1, 33] = 7;
            m[1, 0, 39] = 1;
            m[0, 0, 5] = 1;
            m[0, 0, 5] = 0;
            Assert.NotEqual(0u, m[0, 0, 0]);
            Assert.Equal(0u, m[0, 0, 5]);
            // GetSlice returns words indexed [y, word]. x = 33 is bit 1 of word 1 in row 1, which
            // is 0x40000000.
            Assert.Equal(0x80000000u, m.GetSlice(0)[0, 0]);       // most significant bit first
            Assert.Equal(0x40000000u, m.GetSlice(0)[1, 1]);       // x = 33: second word, second bit

            m.WriteIdsImage1bit(path("mask"));
            var back = new ImageRWslices1(path("mask.ics"));
            Assert.Equal(40, back.NrOfVoxelsX);
            Assert.Equal(0.5, back.VoxelSizeX);
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 40; x++)
                        Assert.Equal(m[z, y, x] != 0, back[z, y, x] != 0);
            back.Clear();
            Assert.Equal(0u, back[0, 1, 33]);
            // Writing into a directory that does not exist throws an IOException or a subtype.
            Assert.ThrowsAny<IOException>(() => m.WriteIdsImage1bit(path("missing/mask")));
            Assert.False(new ImageRWslices1(40, -1, 2, 0.5, 0.5, 1).HasVoxelData);
        }

        [Fact]
        public void Volume32_ReadIcsAndVoxels()
        {
            // The extra Cava lines become bbOffsetMM (1, 2, 3), isoImDim and isoImDist.
            string name = writeIcs("i", "layout\tsizes\t32\t2\t2\t1", "parameter\tscale\t1\t0.5\t0.5\t3",
                "Cava\tBBminMM\t1\t2\t3", "Cava\tisoImDim\t10\t11\t12", "Cava\tisoImDist\t0.7\t0.8\t0.9");
            using (var w = new BinaryWriter(File.Create(path("i.ids"))))
                foreach (int v in new[] { 70000, 5, 123456, 0 })
                    w.Write(v);
            var im = new ImageRWslices32(name);
            Assert.Equal(70000, im[0, 0, 0]);
            Assert.Equal(123456, im[0, 1, 0]);
            Assert.Equal(3, im.VoxelSizeZ);
            Assert.Equal(2, im.bbOffsetMM.y);
            Assert.Equal(new IntPoint3D(10, 11, 12), im.isoImDim);
            Assert.Equal(0.9, im.isoImDist.z);

            im[0, 1, 1] = 80000;
            Assert.Equal(80000, im[0, 1, 1]);
            // Nearest-voxel sampling rounds (0.6, 0.6) to (1, 1). Trilinear sampling at x = 0.5
            // gives 35002.5, which comes back as 35002.
            Assert.Equal(80000, im[0.0, 0.6, 0.6]);    // nearest voxel by default
            im.interpolationMode = InterpolationType.trilinear;
            Assert.Equal(35002, im[0.0, 0.0, 0.5]);    // between 70000 and 5
        }

        [Fact]
        public void Rgb_ColoursAtVoxelAndPoint()
        {
            var im = new ImageRWslices24(3, 2, 2, 1, 1, 1);
            // SetVoxel takes x, y, z and then the red, green and blue bytes.
            im.SetVoxel(1, 1, 1, 10, 20, 30);
            im.SetVoxel(2, 0, 0, 200, 0, 5);
            Assert.Equal(new byte[] { 10, 20, 30 }, im.GetRGB(1, 1, 1));
            Assert.Equal(new byte[] { 10, 20, 30 }, im.GetRGB(new IntPoint3D(1, 1, 1)));
            // Fractional coordinates pick the nearest voxel: (1.2, 0.6, 1.4) gives (1, 1, 1) and
            // (1.7, 0.2, -0.3) gives (2, 0, 0). A point outside the volume gives black.
            Assert.Equal(new byte[] { 10, 20, 30 }, im.GetRGB(1.2, 0.6, 1.4));
            Assert.Equal(new byte[] { 200, 0, 5 }, im.GetRGB(1.7, 0.2, -0.3));
            Assert.Equal(new byte[] { 0, 0, 0 }, im.GetRGB(5.0, 0.0, 0.0));
            // The packed value 0x1E140A holds red in the lowest byte: 0x0A = 10, 0x14 = 20, 0x1E =
            // 30.
            im.SetVoxel(0, 1, 0, 0x1E140A);
            Assert.Equal(0x1E140A, im.GetVoxel(0, 1, 0));   // the packed value comes back
            Assert.Equal(new byte[] { 10, 20, 30 }, im.GetRGB(0, 1, 0));
            im.Clear();
            Assert.Equal(new byte[] { 0, 0, 0 }, im.GetRGB(1, 1, 1));
        }

        static ImageRWfloatSlices floatVolume()
        {
            // Values with fractional parts and a large z step check that floats come back exactly
            // after the file round trip.
            var f = new ImageRWfloatSlices(3, 2, 2, 0.5, 0.6, 2.5);
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        f[z, y, x] = 1.5f * x - y + 100.25f * z;
            return f;
        }

        /// <summary>
        /// Takes the base type, so the slice reader and the static readIdsImage are checked by the
        /// same code.
        /// </summary>
        static void assertFloat(ImageRWfloat im)
        {
            Assert.Equal(3, im.NrOfVoxelsX);
            Assert.Equal(2, im.NrOfVoxelsZ);
            Assert.Equal(0.6, im.VoxelSizeY);
            Assert.Equal(2.5, im.VoxelSizeZ);
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        Assert.Equal(1.5f * x - y + 100.25f * z, im[z, y, x]);
        }

        [Fact]
        public void Float_WriteIdsAndReadBack_AndMhd()
        {
            floatVolume().WriteIdsImage(path("f"));
            assertFloat(new ImageRWfloatSlices(path("f.ics")));
            assertFloat(ImageRWfloat.readIdsImage(path("f.ics")));
            // A missing file leaves sliceData32 null rather than throwing.
            Assert.Null(new ImageRWfloatSlices(path("nothere.ics")).sliceData32);

            // Two MET_FLOAT voxels with a z spacing of 2.
            File.WriteAllText(path("g.mhd"), "DimSize = 2 1 1\nElementSpacing = 1 1 2\nElementType = MET_FLOAT\nElementDataFile = g.raw\n");
            using (var w = new BinaryWriter(File.Create(path("g.raw"))))
            {
                w.Write(1.5f);
                w.Write(-2.25f);
            }
            var g = new ImageRWfloatSlices(path("g.mhd"));
            Assert.Equal(1.5f, g[0, 0, 0]);
            Assert.Equal(-2.25f, g[0, 0, 1]);
            Assert.Equal(2, g.VoxelSizeZ);
        }

        [Fact]
        public void VectorVolume_LoadsItsThreeComponents_AndEigenvaluesOfItsGradients()
        {
            var cx = new ImageRWfloatSlices(3, 3, 3, 1, 1, 1);
            var cy = new ImageRWfloatSlices(3, 3, 3, 1, 1, 1);
            var cz = new ImageRWfloatSlices(3, 3, 3, 1, 1, 1);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 3; x++)
                    {
                        cx[z, y, x] = x;       // v = (x, 3y, -2z)
                        cy[z, y, x] = 3 * y;
                        cz[z, y, x] = -2 * z;
                    }
            // The three components are written as v.x, v.y and v.z, and ImageVec loads all three
            // from the prefix v.
            cx.WriteIdsImage(path("v.x"));
            cy.WriteIdsImage(path("v.y"));
            cz.WriteIdsImage(path("v.z"));

            var vec = new ImageVec(path("v"));
            Assert.Equal(3, vec.NrOfVoxelsZ);
            Assert.Equal(new DoubleVector3D(2, 6, -4), vec[2, 2, 2]);
            // A missing prefix gives a volume with zero size.
            Assert.Equal(0, new ImageVec(path("nothere")).NrOfVoxelsX);

            // The expected order 6, -4, 2 runs by magnitude, not by signed value.
            DoubleVector3D ev = vec.getGrads()[1, 1, 1];   // central differences: diag(2, 6, -4)
            Assert.Equal(6, ev.x, 9);
            Assert.Equal(-4, ev.y, 9);
            Assert.Equal(2, ev.z, 9);
        }

        [Fact]
        public void GenericVolume_Indexers_ClearAndGeometry()
        {
            // Wraps a 4×3×2 16-bit volume. The int indexer takes (z, y, x), while IntPoint3D is
            // (x, y, z).
            var g = new GenericVolume<int>(new ImageRWslices16(4, 3, 2, 0.5, 0.6, 2));
            Assert.Equal(4, g.xdim);
            Assert.Equal(2, g.zdim);
            Assert.Equal(0.6, g.ydist);
            g[1, 2, 3] = 42;
            Assert.Equal(42, g[new IntPoint3D(3, 2, 1)]);
            g[new IntPoint3D(0, 1, 0)] = 7;
            // data[z] is a flat slice indexed y·xdim + x, so (0, 1, 0) is data[0][1·4 + 0].
            Assert.Equal(7, g.data[0][4]);
            g.Clear();
            Assert.Equal(0, g[1, 2, 3]);
        }
    }
}
