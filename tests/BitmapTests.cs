/*
 * Checks the bitmaps drawn from image volumes: grey windowing of a slice and its way back into a
 * volume, maximum intensity and colour projections, lung lobe key images in coronal, sagittal and
 * axial cuts with their coloured lobe borders, region extracts that leave area outside the volume
 * black, and side-by-side joining and mirroring of bitmaps. Each test builds tiny volumes through
 * Volumes.make16 or make8 from a function of x, y and z, so every expected colour can be worked
 * out by hand from the formula and the window.
 */
using System;
using System.Drawing;
using ImageClasses;
using Interfaces;
using Xunit;

namespace ImageClasses.Tests
{
    public class BitmapTests
    {
        /// <summary>
        /// Compares only red, green and blue of one pixel, as one array so a failure shows all
        /// three; alpha is not checked.
        /// </summary>
        static void assertRgb(Bitmap bmp, int x, int y, int r, int g, int b)
        {
            Color c = bmp.GetPixel(x, y);
            Assert.Equal(new[] { r, g, b }, new int[] { c.R, c.G, c.B });
        }

        [Fact]
        public void SliceToGreyBitmap_AndBack()
        {
            var im = Volumes.make16(4, 3, 2, (x, y, z) => 50 * x + z);
            Bitmap bmp = im.toBitmap(0, 100, 200);      // 128 + 127 (v - 100) / 100
            Assert.Equal(4, bmp.Width);
            Assert.Equal(3, bmp.Height);
            // Slice 0 holds v = 50 x, so with the window's formula v = 0 gives 1, v = 100 gives
            // 128 and v = 150 gives 191.5, which the expected 191 shows is cut, not rounded up.
            assertRgb(bmp, 0, 1, 1, 1, 1);
            assertRgb(bmp, 2, 2, 128, 128, 128);
            assertRgb(bmp, 3, 0, 191, 191, 191);

            // The grey level of each bitmap pixel comes back as the voxel value of slice 0, while
            // the second of the 2 slices asked for stays 0.
            var back = new ImageRWslices16(bmp, 2);
            Assert.Equal(2, back.NrOfVoxelsZ);
            Assert.Equal(191, back[0, 0, 3]);
            Assert.Equal(128, back[0, 2, 2]);
            Assert.Equal(0, back[1, 2, 2]);

            // A voxel set to 200 sits at the top of the window and draws white; an unset voxel is
            // 0 and draws as 1, as in the grey slice above.
            var rgb = new ImageRWslices24(2, 2, 1, 1, 1, 1);
            rgb.SetVoxel(1, 0, 0, 200);
            Bitmap fromRW = rgb.toBitmap(0, 100, 200);
            assertRgb(fromRW, 1, 0, 255, 255, 255);
            assertRgb(fromRW, 0, 0, 1, 1, 1);
        }

        [Fact]
        public void MipBitmaps()
        {
            // The one bright voxel projects along y into a 3 by 2 image of x by z; it is drawn
            // white at column 1, row 1 (z = 1), while the 0 background draws mid grey 128.
            var im = Volumes.make16(3, 4, 2, (x, y, z) => x == 1 && y == 2 && z == 1 ? 700 : 0);
            Bitmap mip = KeyImageGenerator.MIPImage2BMP((ImageRWslices16)im.MIPcoronal());
            Assert.Equal(3, mip.Width);
            Assert.Equal(2, mip.Height);
            assertRgb(mip, 1, 1, 255, 255, 255);
            assertRgb(mip, 0, 1, 128, 128, 128);

            // Each slice of this label volume fills one colour channel, z = 2 red, z = 1 green and
            // z = 0 blue: at x = 1, y = 0 that gives 30, 21, 10, and at x = 0, y = 1 it gives 31,
            // 20, 10.
            var colour = Volumes.make8(2, 2, 3, (x, y, z) => z == 0 ? 10 : z == 1 ? 20 + x : 30 + y);
            Bitmap c = KeyImageGenerator.makeBitmapFromColorMIP(colour);
            assertRgb(c, 1, 0, 30, 21, 10);
            assertRgb(c, 0, 1, 31, 20, 10);
        }

        // CT grey: level 500, window 1000 maps v to 255 v / 1000
        const int level = 500, window = 1000;

        [Fact]
        public void CoronalKeyImage_PicksTheSliceWhereLobesMeet()
        {
            // 6 x 4 x 3 voxels of 1 x 1 x 2 mm; CT 200 + 100 z; in slice y = 2 labels 4 | 6 | 7, in y = 1 only 4
            var im = Volumes.make16(6, 4, 3, (x, y, z) => 200 + 100 * z, 1, 1, 2);
            var labels = Volumes.make8(6, 4, 3, (x, y, z) => y == 2 ? new[] { 4, 4, 6, 6, 7, 7 }[x] : y == 1 ? 4 : 0, 1, 1, 2);
            // Only slice y = 2 holds more than one label, so it is the cut expected. Grey is 255 v
            // / 1000 with v = 200 + 100 z, giving 51 at z = 0, 63 for 250 between slices and 102
            // at z = 2. A border is marked on the voxel whose right neighbour has another label: 4
            // then 6 at x = 1 draws blue, 6 then 7 at x = 3 red, and x = 5 inside lobe 7 stays
            // grey.
            Bitmap key = KeyImageGenerator.makeKeyImMaxSliceCoronal(im, labels, level, window);
            // The 3 slices of 2 mm become 6 rows, so rows match the 1 mm columns.
            Assert.Equal(6, key.Width);
            Assert.Equal(6, key.Height);           // isotropic height
            assertRgb(key, 0, 5, 51, 51, 51);      // bottom row: z = 0
            assertRgb(key, 0, 4, 63, 63, 63);      // z = 0.5
            assertRgb(key, 0, 0, 102, 102, 102);   // top row: z = 2
            assertRgb(key, 1, 5, 51, 51, 255);     // 4 meets 6: blue
            assertRgb(key, 3, 5, 255, 51, 51);     // 6 meets 7: red
            assertRgb(key, 5, 5, 51, 51, 51);

            var left = Volumes.make8(6, 4, 3, (x, y, z) => x < 3 ? 3 : 5, 1, 1, 2);
            // Labels 3 and 5 split at x = 3, so in slice y = 1 the border pixel at x = 2 draws
            // green over grey 51, while x = 0 stays grey.
            Bitmap green = KeyImageGenerator.makeIsoKeySliceCoronal(im, left, 1, level, window);
            assertRgb(green, 2, 5, 51, 255, 51);   // 3 meets 5: green
            assertRgb(green, 0, 5, 51, 51, 51);
        }

        [Fact]
        public void SagittalKeyImages_PickTheSliceWithMostLungLabels()
        {
            // CT 100 x + 100; labels: x = 1 holds 5 voxels of lobe 4, x = 2 holds 8 of lobe 7; left lung: x = 3 lobe 3 and 5
            var im = Volumes.make16(5, 4, 2, (x, y, z) => 100 * x + 100, 1, 1, 1);
            var labels = Volumes.make8(5, 4, 2, (x, y, z) =>
                x == 1 ? (y + 4 * z < 5 ? 4 : 0) : x == 2 ? 7 : x == 3 ? (y < 2 ? 3 : 5) : 0);
            // Sagittal slice x = 1 holds 5 voxels of lobe 4 and x = 2 holds 8 of lobe 7, so the
            // right-lung image is cut at x = 2, where CT 300 gives 76 (76.5 cut); the image is y
            // wide and z high.
            Bitmap right = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalRight(im, labels, level, window, false);
            Assert.Equal(4, right.Width);
            Assert.Equal(2, right.Height);
            assertRgb(right, 0, 0, 76, 76, 76);    // x = 2: 300
            Bitmap rightContours = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalRight(im, labels, level, window, true);
            assertRgb(rightContours, 0, 0, 76, 76, 76);   // all lobe 7: red as (blue, val, val) with no border

            // The left-lung image takes x = 3, whose 8 voxels are the only ones labelled 3 or 5,
            // and CT 400 gives grey 102; its border pixel carries 100 in red and blue rather than
            // the grey 102, and with contours off the same pixel is plain grey.
            Bitmap leftIm = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalLeft(im, labels, level, window, true);
            assertRgb(leftIm, 0, 1, 102, 102, 102);   // x = 3: 400, bottom row z = 0, y = 0
            assertRgb(leftIm, 1, 1, 100, 255, 100);   // y = 1 (3) meets y = 2 (5): green
            Bitmap leftPlain = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalLeft(im, labels, level, window, false);
            assertRgb(leftPlain, 1, 1, 102, 102, 102);
        }

        [Fact]
        public void SagittalRightContours()
        {
            var im = Volumes.make16(3, 4, 2, (x, y, z) => 600, 1, 1, 1);
            var labels = Volumes.make8(3, 4, 2, (x, y, z) => y < 2 ? 4 : y == 2 ? 6 : 7);
            // All 3 sagittal slices hold the same labels. Grey is 153 for CT 600, yet border
            // pixels carry 100 in their two other channels: y = 1 next to lobe 6 draws blue, y = 2
            // next to lobe 7 red, both in the bottom row z = 0.
            Bitmap bmp = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalRight(im, labels, level, window, true);
            assertRgb(bmp, 1, 1, 100, 100, 255);   // 4 meets 6: blue
            assertRgb(bmp, 0, 1, 153, 153, 153);
            assertRgb(bmp, 2, 1, 255, 100, 100);   // 6 meets 7: red
        }

        [Fact]
        public void AxialKeyImages_FullSlice()
        {
            var im = Volumes.make16(4, 3, 2, (x, y, z) => 100 * x + 10 * y + 100 * z);
            var labels = Volumes.make8(4, 3, 2, (x, y, z) => x < 2 ? 4 : x == 2 ? 6 : 7);
            // Slice z = 1 is drawn, grey at x, y being (100 x + 10 y + 100) * 255 / 1000. Unlike
            // the sagittal key images, border pixels keep the grey in their other channels: x = 1
            // (200, grey 51) draws 51, 51, 255 and x = 2 (300, grey 76) draws 255, 76, 76.
            Bitmap right = KeyImageGenerator.makeIsoKeySliceAxialRight(im, labels, 1, level, window, true);
            Assert.Equal(4, right.Width);
            Assert.Equal(3, right.Height);
            assertRgb(right, 0, 2, 30, 30, 30);     // 120 at z = 1, x = 0, y = 2
            assertRgb(right, 1, 0, 51, 51, 255);    // 4 meets 6: blue
            assertRgb(right, 2, 0, 255, 76, 76);    // 6 meets 7: red
            assertRgb(right, 3, 0, 102, 102, 102);  // inside lobe 7: no border
            Bitmap plain = KeyImageGenerator.makeIsoKeySliceAxialRight(im, labels, 1, level, window, false);
            assertRgb(plain, 1, 0, 51, 51, 51);

            // In slice z = 0 labels 3 and 5 split between rows y = 0 and y = 1, so row 0 carries
            // the green border, while row 1 at x = 2 is plain grey for 210, 53.55 cut to 53.
            var leftLabels = Volumes.make8(4, 3, 2, (x, y, z) => y == 0 ? 3 : 5);
            Bitmap left = KeyImageGenerator.makeIsoKeySliceAxialLeft(im, leftLabels, 0, level, window, true);
            assertRgb(left, 2, 0, 51, 255, 51);     // 3 meets 5 above: green
            assertRgb(left, 2, 1, 53, 53, 53);      // 210
            assertRgb(KeyImageGenerator.makeIsoKeySliceAxialLeft(im, leftLabels, 0, level, window, false), 2, 0, 51, 51, 51);
        }

        [Fact]
        public void RoiExtracts_AreBlackOutsideTheVolume()
        {
            var im = Volumes.make16(5, 5, 5, (x, y, z) => 100 * x + 10 * y + 200, 1, 1, 1);
            var labels = Volumes.make8(5, 5, 5, (x, y, z) => x < 2 ? 4 : 6);
            // In all three axial extracts pixel column 2 is x = 0 and the pixel row is y, so
            // column 1 lies at x = -1 outside the volume and draws black, and column 4, row 0 is x
            // = 2, y = 0 with CT 400 and grey 102.
            foreach (Bitmap axial in new[] {
                KeyImageGenerator.makeIsoKeySliceAxialExtract(im, 0, 2, 2, 4, level, window),
                KeyImageGenerator.makeIsoKeySliceAxialRightExtract(im, labels, 0, 2, 2, 4, level, window, false),
                KeyImageGenerator.makeIsoKeySliceAxialLeftExtract(im, labels, 0, 2, 2, 4, level, window, false) })
            {
                Assert.Equal(5, axial.Width);
                assertRgb(axial, 1, 2, 0, 0, 0);        // x = -1
                assertRgb(axial, 2, 2, 56, 56, 56);     // x = 0, y = 2: 220
                assertRgb(axial, 4, 0, 102, 102, 102);  // x = 2, y = 0: 400
            }
            // Pixel (3, 2) is x = 1, y = 2 with CT 320, grey 81; labels 4 and 6 meet there, drawn
            // blue on the right extract and green on the left one.
            assertRgb(KeyImageGenerator.makeIsoKeySliceAxialRightExtract(im, labels, 0, 2, 2, 4, level, window, true), 3, 2, 81, 81, 255);
            assertRgb(KeyImageGenerator.makeIsoKeySliceAxialLeftExtract(im, labels, 0, 2, 2, 4, level, window, true), 3, 2, 81, 255, 81);

            var zLabels = Volumes.make8(5, 5, 5, (x, y, z) => z < 2 ? 7 : 6);
            // In these sagittal extracts of slice x = 1 pixel column 2 is y = 0, and rows run
            // downward from z = 6, above the volume and black, to z = 2; column 0 at y = -2 is
            // black as well.
            foreach (Bitmap sag in new[] {
                KeyImageGenerator.makeIsoKeySliceSagittalExtract(im, 1, 0, 4, 4, level, window),
                KeyImageGenerator.makeIsoKeySliceSagittalRightExtract(im, zLabels, 1, 0, 4, 4, level, window, false),
                KeyImageGenerator.makeIsoKeySliceSagittalLeftExtract(im, zLabels, 1, 0, 4, 4, level, window, false) })
            {
                Assert.Equal(5, sag.Height);
                assertRgb(sag, 0, 2, 0, 0, 0);           // y = -2
                assertRgb(sag, 2, 2, 76, 76, 76);        // y = 0, z = 4: 300
                assertRgb(sag, 3, 0, 0, 0, 0);           // z = 6 is outside
            }
            // With the third argument 2 instead of 4 the rows move down two slices, so row 3 is z
            // = 1, the last slice of lobe 7 before lobe 6 starts at z = 2; its border draws red on
            // the right extract and green on the left, over grey 76 for CT 300.
            Bitmap sagRight = KeyImageGenerator.makeIsoKeySliceSagittalRightExtract(im, zLabels, 1, 0, 2, 4, level, window, true);
            assertRgb(sagRight, 2, 3, 255, 76, 76);      // z = 1 (lobe 7) meets z = 2 (6): red
            Bitmap sagLeft = KeyImageGenerator.makeIsoKeySliceSagittalLeftExtract(im, zLabels, 1, 0, 2, 4, level, window, true);
            assertRgb(sagLeft, 2, 3, 76, 255, 76);
        }

        [Fact]
        public void CombineAndFlip()
        {
            // A new Bitmap starts transparent black, so pixels never set read as 0, 0, 0. Joining
            // puts b right of a, so b's pixel (0, 0) lands at x = 2 of the 5 wide result, and
            // mirroring b moves it to x = 2 of its 3 columns, leaving column 0 black.
            var a = new Bitmap(2, 2);
            var b = new Bitmap(3, 2);
            a.SetPixel(1, 1, Color.Red);
            b.SetPixel(0, 0, Color.Blue);
            Bitmap both = KeyImageGenerator.combineBitmaps(a, b);
            Assert.Equal(5, both.Width);
            assertRgb(both, 1, 1, 255, 0, 0);
            assertRgb(both, 2, 0, 0, 0, 255);
            Bitmap flipped = KeyImageGenerator.flipBitmap(b);
            assertRgb(flipped, 2, 0, 0, 0, 255);
            assertRgb(flipped, 0, 0, 0, 0, 0);
        }
    }
}
