/*
 * Renders 2D bitmaps from a 16-bit grey volume and an optional 8-bit label volume, both indexed
 * [z, y, x]. It produces full axial slices, sagittal and coronal slices with z resampled to the
 * in-plane spacing, and square regions around a given voxel. Each grey value is mapped through a
 * level/window ramp to 0–255. When contours are drawn, pixels where two different labels above 1
 * meet get one channel raised to 255 and the others capped at 100. The MaxSlice methods score
 * every sagittal or coronal plane by label counts and hand the best index to the matching
 * resampler; when no plane scores above zero they return null. Smaller helpers turn a
 * three-channel byte volume into a bitmap, join two bitmaps side by side and mirror one
 * horizontally.
 */
using System;
using System.Linq;

using System.Drawing;
using System.Drawing.Imaging;

namespace ImageClasses
{
    public class KeyImageGenerator
    {
        //input size = full res
        public static Bitmap MIPImage2BMP(ImageRWslices16 projectedImage)
        {
            ImageRWslices16 flippedMIP  = new ImageRWslices16(projectedImage.NrOfVoxelsX, projectedImage.NrOfVoxelsZ, projectedImage.NrOfVoxelsY, projectedImage.VoxelSizeX, projectedImage.VoxelSizeZ, projectedImage.VoxelSizeY);

            for (int z = 0; z < projectedImage.NrOfVoxelsZ; z++)
                for (int j = 0; j < projectedImage.NrOfVoxelsY; j++)
                    for (int i = 0; i < projectedImage.NrOfVoxelsX; i++)
                        flippedMIP.SetVoxel(i, z, j, projectedImage.GetVoxel(i, j, z));
            
            return projectedImage.toBitmap(0, 0, 10);
        }

        /// <summary>
        /// Copies a three-channel byte volume, read as colorMIP[channel, y, x], into a 24-bit
        /// bitmap of NrOfVoxelsX by NrOfVoxelsY pixels, writing directly into locked pixel memory
        /// instead of calling SetPixel per pixel.
        /// </summary>
        public static unsafe Bitmap makeBitmapFromColorMIP(Interfaces.IImageVolume8bitSlices colorMIP)
        {
            //colorMIP is supposed to have dim[0] = 3, dim[1] = y, dim[2] = x
            Bitmap bmp = new Bitmap(colorMIP.NrOfVoxelsX, colorMIP.NrOfVoxelsY); //dim[2] = x, dim[1] = y

            // Locking as Format24bppRgb exposes exactly 3 bytes per pixel, which the pointer
            // arithmetic below depends on; GDI+ converts to and from the bitmap's own format on
            // lock and unlock.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte* ptr = (byte*)(void*)data.Scan0;
            

            for (int y = 0; y < data.Height; y++)
            {
                // In Format24bppRgb memory the byte order is blue, green, red, so channel 0
                // becomes the blue component and channel 2 the red one.
                for (int x = 0; x < data.Width; x++)
                {
                    *ptr = colorMIP[0, y, x];
                    *(ptr + 1) = colorMIP[1, y, x];
                    *(ptr + 2) = colorMIP[2, y, x];

                    ptr += 3;
                }
                // Skips row padding, because Stride is rounded up to a multiple of 4 bytes: for a
                // width of 5 the pixels use 15 bytes, the stride is 16, and 1 byte is skipped at
                // the end of each row.
                ptr += (data.Stride - data.Width * 3);
            }
            // The written bytes only reach the bitmap once it is unlocked, so this must happen
            // before the bitmap is returned or used.
            bmp.UnlockBits(data);

            return bmp;
            
        }

        //This is CT + label image
        //find the sagittal slice with the most right lung lobe label voxels and return its bitmap
        public static Bitmap makeKeyLungLobeImMaxSliceSagittalRight(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int level, int window, bool drawContours)
        {
            byte tmpLabel;

            //count how many right lung lobe label voxels each slice contains
            double maxNrLungLabels = 0;
            // Starts below any valid x so that, if no plane contains a counted label, it stays
            // negative and the method returns null.
            int maxLabelImSlice = -1;

            // Each x is one sagittal plane; voxels labelled 4, 6 or 7 are counted over all its z
            // and y positions.
            for(int x = 0; x < im.NrOfVoxelsX; x++)
            {
                double nrLabels = 0;
                for(int i = 0; i < im.NrOfVoxelsZ; i++)
                    for (int j = 0; j < im.NrOfVoxelsY; j++)
                    {
                        tmpLabel = labelIm[i, j, x];
                        if (tmpLabel == 4 || tmpLabel == 6 || tmpLabel == 7 ||tmpLabel== 4)
                            nrLabels++;
                    }
               // The strict comparison keeps the lowest x when several planes share the highest
               // count.
               if (nrLabels > maxNrLungLabels)
               {
                   maxNrLungLabels = nrLabels;
                   maxLabelImSlice = x;
               }
            }
            if (maxLabelImSlice < 0)
                return null;

                // The winning plane is rendered by the private right-side resampler with the
                // caller's level, window and contour flag.
                return makeIsoKeySliceSagittalRight(im, labelIm, maxLabelImSlice, level, window, drawContours);
        }

        /// <summary>
        /// Renders the coronal plane y = yCor with z resampled to the x spacing, so the image is
        /// NrOfVoxelsX wide. It colours points where particular label pairs meet, and it always
        /// reads labelIm because this method has no contour switch.
        /// </summary>
        public static Bitmap makeIsoKeySliceCoronal(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int yCor, int level, int window)
        {
            double vox_X = im.VoxelSizeX;
            double vox_Z = im.VoxelSizeZ;

            //iso size
            int sizeX = im.NrOfVoxelsX;
            // Output height is the physical z extent divided by the x spacing: 100 slices of 2.5
            // with an x spacing of 0.7 gives 250 / 0.7 = 357.1, rounded to 357 rows.
            int sizeZ = (int)Math.Round((im.NrOfVoxelsZ * im.VoxelSizeZ) / vox_X);
            Bitmap bmp = new Bitmap(sizeX, sizeZ);
            for (int k = 0; k < sizeZ; k++)
            {
                // Maps output row k back to a fractional slice position: with the spacings above,
                // k = 10 gives 10 × 0.28 = 2.8, so k_left = 2, alpha = 0.2 and beta = 0.8.
                double zPos_k = k * (vox_X / vox_Z);

                int k_left = ((int)Math.Floor(zPos_k));
                // Clamping at the last slice means the bottom rows read the same slice twice
                // instead of going past the volume.
                int k_rght = Math.Min(im.NrOfVoxelsZ - 1, k_left + 1);
                double alpha = 1.0 - (zPos_k - k_left); //left = zPos_k - k_left
                double beta = 1.0 - alpha;              //right = 1 - left

                for (int i = 0; i < sizeX; i++)
                {
                    // Linear interpolation between the two neighbouring slices; with the example
                    // weights the value is 0.2 × slice 2 + 0.8 × slice 3.
                    double valXZ = alpha * im[k_left, yCor, i] + beta * im[k_rght, yCor, i];

                    // Window/level ramp clamped to 0–255: with level -600 and window 1500 the
                    // lower edge is -600 - 750 = -1350, so a value of -600 gives 750 / 1500 = 0.5,
                    // and 127.5 is truncated to 127.
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte redInt = val;
                    byte greenInt = val;
                    byte blueInt = val;
                    //color label(s)

                    int labelIm_left = labelIm[k_left, yCor, i];
                    // Labels are taken from three samples: the lower slice, the next slice in z,
                    // and the next x column (clamped at the last column). A pair counts as meeting
                    // if the two values appear anywhere among these three samples.
                    int labelIm_rght = labelIm[k_rght, yCor, i];
                    int labelIm_propX = labelIm[k_left, yCor, Math.Min(im.NrOfVoxelsX - 1, i + 1)];

                    //green where labels 3 and 5 meet
                    if ((labelIm_left == 3 || labelIm_rght == 3 || labelIm_propX == 3 ))
                    {
                        // Reached whenever any sample is 3, so a 3 without a 5 leaves the pixel
                        // grey and the 7 and 6 checks below are skipped for it.
                        if ( (labelIm_left == 5 || labelIm_rght == 5 || labelIm_propX == 5) )
                        {
                            // The marked channel goes to 255 while the others are capped at 100,
                            // so the mark stays visible over bright tissue.
                            greenInt = 255; val = Math.Min((byte)100, val);
                            redInt = val;
                            blueInt = val;
                        }
                    }
                    //red where label 7 meets label 4 or 6
                    else if (labelIm_left == 7 || labelIm_rght == 7 || labelIm_propX == 7 )
                    {
                        // Label 7 next to 4 or 6 is marked red; this branch is evaluated only when
                        // no sample is 3.
                        if ((labelIm_left == 4 || labelIm_rght == 4 || labelIm_propX == 4 || labelIm_left == 6 || labelIm_rght == 6 || labelIm_propX == 6))
                        {
                            redInt = 255; val = Math.Min((byte)100, val);
                            greenInt = val;
                            blueInt = val;
                        }
                    }
                    //blue where labels 6 and 4 meet
                    else if (labelIm_left == 6 || labelIm_rght == 6 || labelIm_propX == 6 )
                    {
                        // Label 6 next to 4 is marked blue, checked only when no sample is 3 or 7.
                        if ((labelIm_left == 4 || labelIm_rght == 4 || labelIm_propX == 4))
                        {
                            blueInt = 255; val = Math.Min((byte)100, val);
                            redInt = val;
                            greenInt = val;
                        }
                    }

                    Color curColor = Color.FromArgb(255, redInt, greenInt, blueInt);

                    // Rows are written bottom-up, so slice 0 ends up at the bottom of the image.
                    bmp.SetPixel(i, sizeZ - 1 - k, curColor);
                }

            }
            return bmp;
        }

        /// <summary>
        /// Chooses the coronal plane where labels 4, 6 and 7 are all well represented, then renders
        /// it with makeIsoKeySliceCoronal; returns null if no plane contains all three.
        /// </summary>
        public static Bitmap makeKeyImMaxSliceCoronal(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int level, int window)
        {
            byte tmpLabel;

            //count how many label voxels each slice contains
            double maxNrMergedLungLabels = 0;
            int maxLabelImSlice = -1;
            double[] nrLabels = null;
            for (int y = 0; y < im.NrOfVoxelsY; y++)
            {
                // Counts are reset for every plane and indexed directly by label value, so label
                // values must be below 10 to fit this array.
                nrLabels = new double[10];

                for (int i = 0; i < im.NrOfVoxelsZ; i++)
                    for (int j = 0; j < im.NrOfVoxelsX; j++)
                    {
                        tmpLabel = labelIm[i, y, j];
                        if (tmpLabel > 0)
                            nrLabels[tmpLabel] = nrLabels[tmpLabel] + 1;
                    }
                // The score is the smallest of the three counts: counts of 120, 30 and 0 score 0
                // and can never be chosen, so the winning plane must contain every one of labels
                // 4, 6 and 7.
                double minMergeLabel = Math.Min(Math.Min(nrLabels[4], nrLabels[6]), nrLabels[7]);
                if (minMergeLabel > maxNrMergedLungLabels)
                {
                    maxNrMergedLungLabels = minMergeLabel;
                    maxLabelImSlice = y;
                }
            }
            if (maxLabelImSlice < 0)
                return null;

                return makeIsoKeySliceCoronal(im, labelIm, maxLabelImSlice, level, window);
        }

        //we are assuming that isotropic iso images are generated based on the axial images
        public static Bitmap makeIsoKeySliceAxialExtract(Interfaces.IImageVolume16bitSlices im, int xPos, int yPos, int zPos, int roiSize, int level, int window)
        {
            //iso size
            int sizeX = roiSize + 1;
            // The square is roiSize + 1 pixels, while offsets run from -(roiSize / 2) to roiSize /
            // 2. For roiSize 4 that is -2..2 and fills all 5 columns; for roiSize 5 it is also
            // -2..2, so the sixth column and row are never set.
            int sizeY = roiSize + 1;
            Bitmap bmp = new Bitmap(sizeX, sizeY);
            for (int j = -roiSize / 2; j <= roiSize / 2; j++)
            {
                // j selects the x column around xPos and k the y row around yPos; the slice stays
                // at zPos throughout.
                int i_pos = xPos + j;

                for (int k = -roiSize / 2; k <= roiSize / 2; k++)
                {
                    int k_pos = yPos + k;

                    // Positions outside the x/y extent of the volume are drawn black instead of
                    // being read.
                    if (i_pos < 0 || i_pos > im.NrOfVoxelsX - 1 || //points 'withtin' the CT volume
                       (k_pos < 0 || k_pos > im.NrOfVoxelsY - 1))
                    {
                        bmp.SetPixel(j + roiSize / 2, k + roiSize / 2, Color.Black);
                        continue;
                    }

                    // Reads the axial slice zPos directly, since the in-plane x/y grid needs no
                    // resampling.
                    double valXZ = im[zPos, k_pos, i_pos];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte redInt = val;
                    byte greenInt = val;
                    byte blueInt = val;

                    Color curColor = Color.FromArgb(255, redInt, greenInt, blueInt);

                    // The pixel at column j + roiSize / 2 puts xPos at column roiSize / 2, the
                    // centre for even sizes.
                    bmp.SetPixel(j + roiSize / 2, k + roiSize / 2, curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Mirrors makeKeyLungLobeImMaxSliceSagittalRight but counts voxels labelled 3 or 5 and
        /// renders with the left resampler, which marks borders in green; returns null when no
        /// plane holds either label.
        /// </summary>
        public static Bitmap makeKeyLungLobeImMaxSliceSagittalLeft(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int level, int window, bool drawContours)
        {
            byte tmpLabel;

            //count how many left lung lobe label voxels each slice contains
            double maxNrLungLabels = 0;
            int maxLabelImSlice = -1;

            for (int x = 0; x < im.NrOfVoxelsX; x++)
            {
                double nrLabels = 0;
                for (int i = 0; i < im.NrOfVoxelsZ; i++)
                    for (int j = 0; j < im.NrOfVoxelsY; j++)
                    {
                        tmpLabel = labelIm[i, j, x];
                        if (tmpLabel == 3 || tmpLabel == 5 || tmpLabel == 3)
                            nrLabels++;
                    }
                if (nrLabels > maxNrLungLabels)
                {
                    maxNrLungLabels = nrLabels;
                    maxLabelImSlice = x;
                }
            }
            if (maxLabelImSlice < 0)
                return null;

                return makeIsoKeySliceSagittalLeft(im, labelIm, maxLabelImSlice, level, window, drawContours);
        }

        /// <summary>
        /// Places bmp2 to the right of bmp1. The output height comes from bmp1 alone, so bmp2 must
        /// be at least that tall; any rows of bmp2 below that height are dropped.
        /// </summary>
        public static Bitmap combineBitmaps(Bitmap bmp1, Bitmap bmp2)
        {
            int height = bmp1.Height; 
            int width = bmp1.Width + bmp2.Width;

            //create final bitmap
            Bitmap bmp = new Bitmap(width, height);

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < bmp1.Width; column++)
                {
                    bmp.SetPixel(column, row, bmp1.GetPixel(column, row));
                }
            }

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < bmp2.Width; column++)
                {
                    bmp.SetPixel(bmp1.Width + column, row, bmp2.GetPixel(column, row));
                }
            }

            return bmp;
        }

        /// <summary>
        /// Mirrors left to right: column c moves to width - 1 - c, so for width 4 column 0 becomes
        /// 3 and column 1 becomes 2; rows keep their order.
        /// </summary>
        public static Bitmap flipBitmap(Bitmap bmp)
        {
            int height = bmp.Height;
            int width = bmp.Width;

            //create final bitmap
            Bitmap flippedBmp = new Bitmap(width, height);

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    flippedBmp.SetPixel(width - 1 - column, row, bmp.GetPixel(column, row));
                }
            }

            return flippedBmp;
        }

        //we are assuming that isotropic iso images are generated based on the axial images
        public static Bitmap makeIsoKeySliceAxialRightExtract(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            //iso size
            int sizeX = roiSize + 1;
            int sizeY = roiSize + 1;
            // Same region extraction as makeIsoKeySliceAxialExtract; in addition it marks label
            // borders in blue, or red where label 7 is involved.
            Bitmap bmp = new Bitmap(sizeX, sizeY);
            for (int j = -(roiSize / 2); j <= (roiSize / 2); j++)
            {
                int i_pos = xPos + j;

                for (int k = -(roiSize / 2); k <= (roiSize / 2); k++)
                {
                    int k_pos = yPos + k;

                    if (i_pos < 0 || i_pos > im.NrOfVoxelsX - 1 || //points 'withtin' the CT volume
                       (k_pos < 0 || k_pos > im.NrOfVoxelsY - 1))
                    {
                        bmp.SetPixel(j + roiSize / 2, k + roiSize / 2, Color.Black);
                        continue;
                    }

                    double valXZ = im[zPos, k_pos, i_pos];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    // blueInt starts equal to the grey value and only changes if a border is
                    // found, so pixels away from borders stay grey.
                    byte blueInt = val;

                    Color curColor = Color.FromArgb(255, val, val, blueInt);

                    if (drawContours)
                    {
                        // i_pos_left holds x + 1, clamped to the last column. At that edge the
                        // voxel is compared with itself, so no border is marked there.
                        int i_pos_left = Math.Min(im.NrOfVoxelsX - 1, i_pos + 1);
                        int labelAtPos = labelIm[zPos, k_pos, i_pos];
                        int labelAtPos_left = labelIm[zPos, k_pos, i_pos_left];

                        int k_pos_left = 0;

                        // A border is marked only where two different labels that are both above 1
                        // meet, so edges against label 0 or 1 are not drawn.
                        if (labelAtPos != labelAtPos_left)
                        {
                            if (labelAtPos > 1 && labelAtPos_left > 1)
                            {
                                blueInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        // Checks the y + 1 neighbour, clamped to the last row. Its label is kept
                        // in k_pos_left for the 7 test below, and it stays 0 if not read.
                        int k_pos_up = Math.Min(im.NrOfVoxelsY - 1, k_pos + 1);
                        if (k_pos_up >= 0)
                        {
                            k_pos_left = labelIm[zPos, k_pos_up, i_pos];
                            if (labelAtPos != k_pos_left)
                            {
                                if (labelAtPos > 1 && k_pos_left > 1)
                                {
                                    blueInt = 255;
                                    val = Math.Min((byte)100, val);
                                }
                            }

                        }

                        // The colour is rebuilt from the possibly raised blue and capped grey;
                        // then, if the largest of the three labels is 7, red and blue are swapped.
                        // Without a border blueInt equals val, so the swap only changes marked
                        // pixels, turning them red; any neighbour label above 7 prevents the swap.
                        curColor = Color.FromArgb(255, val, val, blueInt);
                        //red for RUL
                        if (Math.Max(Math.Max(labelAtPos, labelAtPos_left), k_pos_left) == 7)
                            curColor = Color.FromArgb(255, blueInt, val, val);
                    }
                    bmp.SetPixel(j + roiSize / 2, k + roiSize / 2, curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Renders the whole axial slice z at native resolution, pixel (x, y) = (i, k) with no
        /// flip, using the same blue border and red label-7 rule as the extract version.
        /// </summary>
        public static Bitmap makeIsoKeySliceAxialRight(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int z, int level, int window, bool drawContours)
        {
            Bitmap bmp = new Bitmap(im.NrOfVoxelsX, im.NrOfVoxelsY);
            for (int i = 0; i < im.NrOfVoxelsX; i++)
            {
                for (int k = 0; k < im.NrOfVoxelsY; k++)
                {
                    double valXY = im[z, k, i];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXY - (level - window / 2)) / window))));

                    byte blueInt = val;

                    Color curColor = Color.FromArgb(255, val, val, blueInt);

                    if (drawContours)
                    {
                        int labelAtPos = labelIm[z, k, i];
                        // The x + 1 and y + 1 neighbours are clamped, so the last column and row
                        // compare with themselves and never show a border.
                        int labelAtPos_right = labelIm[z, k, Math.Min(im.NrOfVoxelsX - 1, i + 1)];
                        int labelAtPos_up = labelIm[z, Math.Min(im.NrOfVoxelsY - 1, k + 1), i];

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                blueInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (labelAtPos != labelAtPos_up)
                        {
                            if (labelAtPos > 1 && labelAtPos_up > 1)
                            {
                                blueInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        curColor = Color.FromArgb(255, val, val, blueInt);
                        //red for RUL
                        if (Math.Max(Math.Max(labelAtPos, labelAtPos_right), labelAtPos_up) == 7)
                            curColor = Color.FromArgb(255, blueInt, val, val);
                    }
                    bmp.SetPixel(i, k, curColor);
                }
            }
            return bmp;
        }

            //we are assuming that isotropic iso images are generated based on the axial images
        public static Bitmap makeIsoKeySliceSagittalExtract(Interfaces.IImageVolume16bitSlices im, int xPos, int yPos, int zPos, int roiSize, int level, int window)
        {
            // Renders a sagittal region at column xPos: image columns follow y around yPos, and
            // image rows follow z, stepped in x-spacing units around zPos.
            double vox_X = im.VoxelSizeX;
            double vox_Z = im.VoxelSizeZ;

            //iso size
            int sizeX = roiSize + 1;
            int sizeZ = roiSize + 1;
            Bitmap bmp = new Bitmap(sizeX, sizeZ);
            for (int j = -(roiSize / 2); j <= (roiSize / 2); j++)
            {
                // Fractional slice position for offset j: with zPos 50, x spacing 0.7 and z
                // spacing 2.5, j = -2 gives 50 - 0.56 = 49.44. The volume is read at this double
                // index.
                double zPos_j = zPos + j * vox_X / vox_Z;

                for (int k = -(roiSize / 2); k <= (roiSize / 2); k++)
                {
                    int k_pos = yPos + k;

                    // Rows whose z position falls outside 0 to NrOfVoxelsZ - 1, and columns
                    // outside the y extent, are drawn black.
                    if (zPos_j < 0.0 || zPos_j > im.NrOfVoxelsZ - 1 || //points 'withtin' the CT volume
                       (k_pos < 0 || k_pos > im.NrOfVoxelsY - 1))
                    {
                        // The row is sizeZ - 1 - j - roiSize / 2, so higher z is drawn higher:
                        // with roiSize 4, j = -2 lands on row 4 at the bottom and j = 2 on row 0
                        // at the top.
                        bmp.SetPixel(k + roiSize / 2, sizeZ - 1 - j - (roiSize / 2), Color.Black);
                        continue;
                    }

                    double valXZ = im[zPos_j, k_pos, xPos];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte redInt = val;
                    byte greenInt = val;
                    byte blueInt = val;

                    Color curColor = Color.FromArgb(255, redInt, greenInt, blueInt);

                    bmp.SetPixel(k + roiSize / 2, sizeZ - 1 - j - (roiSize / 2), curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Sagittal region like makeIsoKeySliceSagittalExtract, plus blue label borders and red for
        /// label 7. Labels are read at whole slices around the fractional z position.
        /// </summary>
        public static Bitmap makeIsoKeySliceSagittalRightExtract(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {

            double vox_X = im.VoxelSizeX;
            double vox_Z = im.VoxelSizeZ;

            //iso size
            int sizeX = roiSize + 1;
            int sizeZ = roiSize + 1;
            Bitmap bmp = new Bitmap(sizeX, sizeZ);
            for (int j = -(roiSize / 2); j <= (roiSize / 2); j++)
            {
                double zPos_j = zPos + j * vox_X / vox_Z;

                // k_left and k_rght bracket the fractional z position and are used only for label
                // lookups; the grey value is still read at zPos_j.
                int k_left = ((int)Math.Floor(zPos_j));
                int k_rght = Math.Min(im.NrOfVoxelsZ - 1, k_left + 1);



                for (int k = -(roiSize / 2); k <= (roiSize / 2); k++)
                {
                    int k_pos = yPos + k;

                    // This check runs before any label read, so k_left lies within 0 to
                    // NrOfVoxelsZ - 1 whenever labels are sampled.
                    if (zPos_j < 0.0 || zPos_j > im.NrOfVoxelsZ - 1 || //points 'withtin' the CT volume
                       (k_pos < 0 || k_pos > im.NrOfVoxelsY - 1))
                    {
                        bmp.SetPixel(k + roiSize / 2, sizeZ - 1 - j - (roiSize / 2), Color.Black);
                        continue;
                    }

                    double valXZ = im[zPos_j, k_pos, xPos];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte blueInt = val;

                    Color curColor = Color.FromArgb(255, val, val, blueInt);

                    if (drawContours)
                    {
                        int k_pos_up = Math.Min(im.NrOfVoxelsY-1, k_pos + 1);
                        // Here labelAtPos_right is the next z slice and labelAtPos_up the next y
                        // row, so borders are detected along z and y within the sagittal plane.
                        int labelAtPos = labelIm[k_left, k_pos, xPos];
                        int labelAtPos_right = labelIm[k_rght, k_pos, xPos];
                        int labelAtPos_up = 0;

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                blueInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (k_pos_up >= 0)
                        {
                            labelAtPos_up = labelIm[k_left, k_pos_up, xPos];
                            if (labelAtPos != labelAtPos_up)
                            {
                                if (labelAtPos > 1 && labelAtPos_up > 1)
                                {
                                    blueInt = 255;
                                    val = Math.Min((byte)100, val);
                                }
                            }

                        }

                        // Same rebuild and label-7 red swap as in the axial version; labelAtPos_up
                        // stays 0 if not read.
                        curColor = Color.FromArgb(255, val, val, blueInt);
                        //red for RUL
                        if (Math.Max(Math.Max(labelAtPos, labelAtPos_right), labelAtPos_up) == 7)
                            curColor = Color.FromArgb(255, blueInt, val, val);
                    }
                    bmp.SetPixel(k + roiSize / 2, sizeZ - 1 - j - (roiSize / 2), curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Resamples the whole sagittal plane x = xSag so that z uses the y spacing; the image is
        /// NrOfVoxelsY wide and rows run bottom-up in z.
        /// </summary>
        private static Bitmap makeIsoKeySliceSagittalRight(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int xSag, int level, int window, bool drawContours)
        {
            double vox_Y = im.VoxelSizeY;
            double vox_Z = im.VoxelSizeZ;

            //iso size
            int sizeX = im.NrOfVoxelsY;
            // Height is the z extent over the y spacing: 120 slices of 1.25 with a y spacing of
            // 0.625 gives 150 / 0.625 = 240 rows.
            int sizeZ = (int)Math.Round((im.NrOfVoxelsZ * im.VoxelSizeZ) / vox_Y);
            Bitmap bmp = new Bitmap(sizeX, sizeZ);
            for (int k = 0; k < sizeZ; k++)
            {
                // With that spacing each output row advances 0.5 slices, so rows alternate between
                // a single slice and an equal mix of two neighbouring slices.
                double zPos_k = k * (vox_Y / vox_Z);

                int k_left = ((int)Math.Floor(zPos_k));
                int k_rght = Math.Min(im.NrOfVoxelsZ - 1, k_left + 1);
                double alpha = 1.0 - (zPos_k - k_left); //left = zPos_k - k_left
                double beta = 1.0 - alpha;              //right = 1 - left

                for (int i = 0; i < sizeX; i++)
                {
                    double valXZ = alpha * im[k_left, i, xSag] + beta * im[k_rght, i, xSag];

                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte blueInt = val;

                    Color curColor = Color.FromArgb(255, val, val, blueInt);

                    if (drawContours)
                    {
                        int labelAtPos = labelIm[k_left, i, xSag];
                        // Borders are tested against the next z slice and the next y row, both
                        // clamped, with the same rule of two different labels above 1.
                        int labelAtPos_right = labelIm[k_rght, i, xSag];
                        int labelAtPos_up = labelIm[k_left, Math.Min(im.NrOfVoxelsY - 1, i + 1), xSag];

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                blueInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (labelAtPos != labelAtPos_up)
                        {
                            if (labelAtPos > 1 && labelAtPos_up > 1)
                            {
                                blueInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        curColor = Color.FromArgb(255, val, val, blueInt);
                        //red for RUL
                        if (Math.Max(Math.Max(labelAtPos, labelAtPos_right), labelAtPos_up) == 7)
                            curColor = Color.FromArgb(255, blueInt, val, val);
                    }
                    bmp.SetPixel(i, sizeZ - 1 - k, curColor);
                }
            }
            return bmp;
        }

        //we are assuming that isotropic iso images are generated based on the axial images
        public static Bitmap makeIsoKeySliceAxialLeftExtract(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            //iso size
            int sizeX = roiSize + 1;
            // Same extraction as the right-side version, but borders raise the green channel and
            // cap red and blue at 100; there is no label-7 colouring.
            int sizeY = roiSize + 1;
            Bitmap bmp = new Bitmap(sizeX, sizeY);
            for (int j = -(roiSize / 2); j <= (roiSize / 2); j++)
            {
                int i_pos = xPos + j;

                for (int k = -(roiSize / 2); k <= (roiSize / 2); k++)
                {
                    int k_pos = yPos + k;

                    if (i_pos < 0 || i_pos > im.NrOfVoxelsX - 1 || //points 'withtin' the CT volume
                       (k_pos < 0 || k_pos > im.NrOfVoxelsY - 1))
                    {
                        bmp.SetPixel(j + roiSize / 2, k + roiSize / 2, Color.Black);
                        continue;
                    }

                    double valXZ = im[zPos, k_pos, i_pos];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    // Green starts equal to grey, so pixels without a border keep equal red, green
                    // and blue.
                    byte greenInt = val;

                    if (drawContours)
                    {
                        int i_pos_right = Math.Min(im.NrOfVoxelsX - 1, i_pos + 1);
                        int k_pos_up = Math.Min(im.NrOfVoxelsY - 1, k_pos + 1);
                        int labelAtPos = labelIm[zPos, k_pos, i_pos];
                        int labelAtPos_right = labelIm[zPos, k_pos, i_pos_right];
                        int labelAtPos_up = labelIm[zPos, k_pos_up, i_pos];

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (labelAtPos != labelAtPos_up)
                        {
                            if (labelAtPos > 1 && labelAtPos_up > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                    }

                    //green for lobe borders
                    Color curColor = Color.FromArgb(255, val, greenInt, val);

                    // Output pixel layout matches makeIsoKeySliceAxialExtract: xPos at column
                    // roiSize / 2, yPos at row roiSize / 2.
                    bmp.SetPixel(j + roiSize / 2, k + roiSize / 2, curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Whole axial slice z with green borders between different labels above 1; pixel (x, y) =
        /// (i, k) with no flip.
        /// </summary>
        public static Bitmap makeIsoKeySliceAxialLeft(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int z, int level, int window, bool drawContours)
        {
            Bitmap bmp = new Bitmap(im.NrOfVoxelsX, im.NrOfVoxelsY);
            for (int i = 0; i < im.NrOfVoxelsX; i++)
            {
                for (int k = 0; k < im.NrOfVoxelsY; k++)
                {
                    double valXY = im[z, k, i];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXY - (level - window / 2)) / window))));

                    byte greenInt = val;

                    if (drawContours)
                    {
                        int labelAtPos = labelIm[z, k, i];
                        int labelAtPos_right = labelIm[z, k, Math.Min(im.NrOfVoxelsX - 1, i + 1)];
                        int labelAtPos_up = labelIm[z, Math.Min(im.NrOfVoxelsY - 1, k + 1), i];

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (labelAtPos != labelAtPos_up)
                        {
                            if (labelAtPos > 1 && labelAtPos_up > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                    }

                    //green for lobe borders
                    Color curColor = Color.FromArgb(255, val, greenInt, val);

                    bmp.SetPixel(i, k, curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Sagittal region with green borders, using the same z stepping, black padding and
        /// bottom-up row mapping as makeIsoKeySliceSagittalRightExtract.
        /// </summary>
        public static Bitmap makeIsoKeySliceSagittalLeftExtract(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            double vox_X = im.VoxelSizeX;
            double vox_Z = im.VoxelSizeZ;

            //iso size
            int sizeX = roiSize + 1;
            int sizeZ = roiSize + 1;
            Bitmap bmp = new Bitmap(sizeX, sizeZ);
            for (int j = -(roiSize / 2); j <= (roiSize / 2); j++)
            {
                double zPos_j = zPos + j * vox_X / vox_Z;

                int k_left = ((int)Math.Floor(zPos_j));
                int k_rght = Math.Min(im.NrOfVoxelsZ - 1, k_left + 1);

                for (int k = -(roiSize / 2); k <= (roiSize / 2); k++)
                {
                    int k_pos = yPos + k;

                    if (zPos_j < 0.0 || zPos_j > im.NrOfVoxelsZ - 1 || //points 'withtin' the CT volume
                       (k_pos < 0 || k_pos > im.NrOfVoxelsY - 1))
                    {
                        bmp.SetPixel(k + roiSize / 2, sizeZ - 1 - j - (roiSize / 2), Color.Black);
                        continue;
                    }

                    double valXZ = im[zPos_j, k_pos, xPos];
                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte greenInt = val;

                    if (drawContours)
                    {
                        int k_pos_up = Math.Min(im.NrOfVoxelsY - 1, k_pos + 1);
                        int labelAtPos = labelIm[k_left, k_pos, xPos];
                        int labelAtPos_right = labelIm[k_rght, k_pos, xPos];
                        // Defaults to 0 so that, if the up neighbour is not read, the up
                        // comparison cannot mark a border, since 0 is not above 1.
                        int labelAtPos_up = 0;
                        if (k_pos_up >= 0)
                            labelAtPos_up = labelIm[k_left, k_pos_up, xPos];

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (labelAtPos != labelAtPos_up)
                        {
                            if (labelAtPos > 1 && labelAtPos_up > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                    }

                    //green for lobe borders
                    Color curColor = Color.FromArgb(255, val, greenInt, val);

                    bmp.SetPixel(k + roiSize / 2, sizeZ - 1 - j - (roiSize / 2), curColor);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Whole sagittal plane x = xSag resampled with the y spacing, like the private right-side
        /// version, but borders are green and there is no label-7 colouring.
        /// </summary>
        private static Bitmap makeIsoKeySliceSagittalLeft(Interfaces.IImageVolume16bitSlices im, Interfaces.IImageVolume8bitSlices labelIm, int xSag, int level, int window, bool drawContours)
        {
            double vox_Y = im.VoxelSizeY;
            double vox_Z = im.VoxelSizeZ;

            //iso size
            int sizeX = im.NrOfVoxelsY;
            int sizeZ = (int)Math.Round((im.NrOfVoxelsZ * im.VoxelSizeZ) / vox_Y);
            Bitmap bmp = new Bitmap(sizeX, sizeZ);
            for (int k = 0; k < sizeZ; k++)
            {
                double zPos_k = k * (vox_Y / vox_Z);

                int k_left = ((int)Math.Floor(zPos_k));
                int k_rght = Math.Min(im.NrOfVoxelsZ - 1, k_left + 1);
                double alpha = 1.0 - (zPos_k - k_left); //left = zPos_k - k_left
                double beta = 1.0 - alpha;              //right = 1 - left

                for (int i = 0; i < sizeX; i++)
                {
                    double valXZ = alpha * im[k_left, i, xSag] + beta * im[k_rght, i, xSag];

                    byte val = (byte)(255.0 * Math.Min(1.0, (Math.Max(0.0, (valXZ - (level - window / 2)) / window))));

                    byte greenInt = val;

                    if (drawContours)
                    {
                        int labelAtPos = labelIm[k_left, i, xSag];
                        int labelAtPos_right = labelIm[k_rght, i, xSag];
                        int labelAtPos_up = labelIm[k_left, Math.Min(im.NrOfVoxelsY - 1, i + 1), xSag];

                        if (labelAtPos != labelAtPos_right)
                        {
                            if (labelAtPos > 1 && labelAtPos_right > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                        if (labelAtPos != labelAtPos_up)
                        {
                            if (labelAtPos > 1 && labelAtPos_up > 1)
                            {
                                greenInt = 255;
                                val = Math.Min((byte)100, val);
                            }
                        }
                    }

                    //green for lobe borders
                    Color curColor = Color.FromArgb(255, val, greenInt, val);

                    bmp.SetPixel(i, sizeZ - 1 - k, curColor);
                }
            }
            return bmp;
        }

    }
}
