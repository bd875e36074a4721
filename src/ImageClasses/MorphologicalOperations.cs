/*
 * Changes an 8-bit label volume in place: 2D dilation and erosion slice by slice with a
 * 4-neighbourhood, and 3D erosion with a 6-neighbourhood. Each method runs times + 1 passes, so
 * times = 0 still performs one pass. Every pass reads only the volume as it stood before the pass,
 * writes to a separate buffer, then copies back, so a change cannot spread further within the same
 * pass. Voxels on the outer rows and columns, and for the 3D erosion the first and last slices,
 * are never examined or changed.
 */
namespace ImageClasses
{
    public class MorphologicalOperations
    {
        /// <summary>
        /// Each pass grows labelled regions by one pixel: a zero voxel takes the label of its
        /// non-zero left, right, up and down neighbours, but only when they all carry the same
        /// label.
        /// </summary>
        public static void dilateSliceWise(ImageRWslices8 image, int times)
        {
            for (int i = 0; i < image.NrOfVoxelsZ; i++)
            {
                for (int time = 0; time < (times + 1); time++)
                {
                    // The copy starts as the current slice, so border pixels and skipped voxels
                    // keep their existing values when it is written back.
                    byte[,] tmpSlice = (byte[,])image.GetSlice(i).Clone();

                    for (int y = 1; y < (image.NrOfVoxelsY - 1); y++)
                    {
                        for (int x = 1; x < (image.NrOfVoxelsX - 1); x++)
                        {
                            if (image[i, y, x] == 0)
                            {
                                //find if any neighbouring voxel is non-zero
                                int label = 0;
                                if (image[i, y, x + 1] != 0)
                                {
                                    label = image[i, y, x + 1];
                                }
                                if (image[i, y, x - 1] != 0)
                                {
                                    // If a second non-zero neighbour disagrees with the label
                                    // found so far, the voxel is skipped and stays 0 in the copy.
                                    // For example, 3 on the right and 5 on the left leaves a zero
                                    // gap, so two labels never grow into each other.
                                    if (label != 0 && image[i, y, x - 1] != label)
                                        continue;
                                    label = image[i, y, x - 1];
                                }
                                if (image[i, y + 1, x] != 0)
                                {
                                    if (label != 0 && image[i, y + 1, x] != label)
                                        continue;
                                    label = image[i, y + 1, x];
                                }
                                if (image[i, y - 1, x] != 0)
                                {
                                    if (label != 0 && image[i, y - 1, x] != label)
                                        continue;
                                    label = image[i, y - 1, x];
                                }

                                tmpSlice[y, x] = (byte)label;
                            }
                            else
                                tmpSlice[y, x] = image[i, y, x];
                        }
                    }
                    // The slice is replaced only after the whole pass, so the next pass builds on
                    // this result.
                    image.SetSlice(i, tmpSlice);
                }
            }
        }

        /// <summary>
        /// Each pass removes one pixel from every region edge in the slice: any non-zero voxel with
        /// a zero 4-neighbour becomes 0. z neighbours are ignored.
        /// </summary>
        public static void erodeSliceWise(ImageRWslices8 image, int times)
        {
            for (int i = 0; i < image.NrOfVoxelsZ; i++)
            {
                for (int time = 0; time < (times + 1); time++)
                {
                    byte[,] tmpSlice = (byte[,])image.GetSlice(i).Clone();

                    for (int y = 1; y < (image.NrOfVoxelsY - 1); y++)
                    {
                        for (int x = 1; x < (image.NrOfVoxelsX - 1); x++)
                        {
                            // Zero voxels need no work because the copy already holds 0 for them.
                            if (image[i, y, x] != 0)
                            {
                                //find if any neighbouring voxel is zero -- forget about the slice dim
                                if (image[i, y, x + 1] == 0 || image[i, y, x - 1] == 0 ||
                                    image[i, y + 1, x] == 0 || image[i, y - 1, x] == 0)
                                {
                                    tmpSlice[y, x] = 0;
                                }
                                else
                                    tmpSlice[y, x] = image[i, y, x];
                            }
                        }
                    }
                    image.SetSlice(i, tmpSlice);
                }
            }
        }

        /// <summary>
        /// 3D erosion: a voxel keeps its label only if all six face neighbours are non-zero;
        /// otherwise it becomes 0, so each pass peels one voxel layer off every region.
        /// </summary>
        public static void erode(ImageRWslices8 image, int times)
        {
            // The buffer is allocated once with the same size and spacing, and every interior
            // voxel of it is rewritten on each pass.
            ImageRWslices8 tmp_img = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            for (int time = 0; time < (times + 1); time++)
            {
                for (int z = 1; z < (image.NrOfVoxelsZ - 1); z++)
                {
                    for (int y = 1; y < (image.NrOfVoxelsY - 1); y++)
                    {
                        for (int x = 1; x < (image.NrOfVoxelsX - 1); x++)
                        {
                            // Cleared first so a value left over from an earlier pass cannot
                            // survive when the voxel fails the test.
                            tmp_img[z, y, x] = 0;
                            if (image[z, y, x] != 0)
                            {
                                if (image[z, y, x + 1] != 0 && image[z, y, x - 1] != 0 &&
                                    image[z, y + 1, x] != 0 && image[z, y - 1, x] != 0 &&
                                    image[z + 1, y, x] != 0 && image[z - 1, y, x] != 0)
                                {
                                    tmp_img[z, y, x] = image[z, y, x];
                                }
                            }
                        }
                    }
                }
                // Only interior voxels are copied back, leaving the outer faces of the volume as
                // they were.
                for (int z = 1; z < (image.NrOfVoxelsZ - 1); z++)
                {
                    for (int y = 1; y < (image.NrOfVoxelsY - 1); y++)
                    {
                        for (int x = 1; x < (image.NrOfVoxelsX - 1); x++)
                        {
                            image[z, y, x] = tmp_img[z, y, x];
                        }
                    }
                }
            }
        }
    }
}
