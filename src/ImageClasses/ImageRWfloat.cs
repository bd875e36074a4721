/*
 * Provides a 3D float voxel volume whose storage is left to subclasses: they supply
 * GetVoxel/SetVoxel in x, y, z order, the [z, y, x] indexers and newImage, and every other method
 * here is built on those accessors. Gaussian filtering flows from KernelX/KernelY/KernelZ, which
 * build 1D kernels sampled in mm, into convolveSliceX/convolveSliceY, which work on one slice at a
 * time, and convolveZ, which works on whole columns and runs after the slice passes; the Smooth,
 * Gradient and Laplace methods chain these and most of them overwrite this in place. Two fields
 * act as shared settings: boundaryMode, which the filter methods set and the convolve methods read
 * from their source image, and interpolationMode, which the fractional indexer reads. Volumes are
 * written as a tab-separated .ics header plus a raw .ids data file and read back by readIdsImage.
 * The flood methods near the end walk 26-neighborhoods with an explicit stack, limited by the
 * NrOfVoxels*Valid extents.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Geometry;


namespace ImageClasses
{
	/// <summary>
	/// Every voxel-level routine here goes through the abstract accessors, so the cost and thread
	/// behavior of its loops depend on the subclass. readIdsImage, copy, the *copy smoothing
	/// methods, WriteIdsImageMaxProjectionZ and trickleDownSteepest still construct
	/// ImageRWfloatSlices directly, whatever the concrete type of this.
	/// </summary>
	public abstract class ImageRWfloat
	{
        public const float nonDefVal = 0.0f;
        public const int HighDistVal = 32000;
		/// <summary>
		/// Valid indices on each axis run from 0 to N−1; the indexers take them as z, y, x, while
		/// GetVoxel/SetVoxel take x, y, z.
		/// </summary>
		public int NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ;  // nr of voxels in IM
        /// <summary>
        /// Millimetres per voxel on each axis; toMM, pointDist, the gradients and the kernel
        /// builders scale by them, and toVox and KernelX/Y/Z divide by them, so those callers
        /// expect nonzero sizes.
        /// </summary>
        public double VoxelSizeX = 1.0, VoxelSizeY = 1.0, VoxelSizeZ = 1.0; // voxel size
        public double sliceThickness;
        public double origSliceThickness;
        /// <summary>
        /// A value of −1 means no valid extent was set; the three flood methods and
        /// trickleDownSteepest replace any negative value with the full extent, store it back here,
        /// and visit only indices below it. newImageLikeThis and newImageSlices16LikeThis carry
        /// these values over.
        /// </summary>
        public int NrOfVoxelsXValid = -1, NrOfVoxelsYValid = -1, NrOfVoxelsZValid = -1;
        public string fileName;
        public string fullFileName;
        public ImageType imageType;
        public string description;
        public int HUoffset = 1000;
        public int maxValidHU = 4000;
        public DoublePoint3D originMM;   // center of center voxel
        public DoublePoint3D originTopMM;
        public IntPoint3D origin;   // center of center voxel
        public ImageRW parentImage = null;
        public int maxValidValue = 5000;
        public int smoothXYiter = 0;
        public int anisoFilterIter = 0;
        /// <summary>
        /// The convolve methods read this from the source image passed to them, not from the image
        /// they are called on; the Smooth, Gradient and Laplace methods overwrite it on this and
        /// leave it set after they return.
        /// </summary>
        public BoundaryType boundaryMode = BoundaryType.reflected;
        /// <summary>
        /// Read only by the float indexer: trilinear blends eight neighbors, and any other value
        /// falls back to the nearest voxel by rounding.
        /// </summary>
        public InterpolationType interpolationMode = InterpolationType.trilinear;
        /// <summary>
        /// Kernel half-width in multiples of sigma: KernelX/Y/Z take r = round(GaussSupport · sigma
        /// / voxel size). LaplaceGaussXY and LaplaceGaussXYZ hide this field behind local values of
        /// 4.0 and 2.0.
        /// </summary>
        public double GaussSupport = 2.0;

        /// <summary>
        /// Argument order is x, y, z, the reverse of the integer indexers; every loop in this class
        /// that calls SetVoxel or GetVoxel passes x first.
        /// </summary>
        public abstract bool SetVoxel(int x, int y, int z, float val);

        public abstract float GetVoxel(int x, int y, int z);

        /// <summary>
        /// Factory behind newImageLikeThis, so that derived images keep the concrete storage type
        /// of this; it receives only extents and voxel sizes.
        /// </summary>
        public abstract ImageRWfloat newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, 
            double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ);

        /// <summary>
        /// Converts a voxel index to mm by plain scaling, measured from voxel 0 with no origin
        /// offset: with VoxelSizeX 0.5, x = 4 maps to 2.0 mm.
        /// </summary>
        public DoublePoint3D toMM(int x, int y, int z)
        {
            return new DoublePoint3D(x * VoxelSizeX, y * VoxelSizeY, z * VoxelSizeZ);
        }
        public DoublePoint3D toMM(IntPoint3D p)
        {
            return new DoublePoint3D(p.x * VoxelSizeX, p.y * VoxelSizeY, p.z * VoxelSizeZ);
        }
        public DoublePoint3D toMM(DoublePoint3D p)
        {
            return new DoublePoint3D(p.x * VoxelSizeX, p.y * VoxelSizeY, p.z * VoxelSizeZ);
        }
        /// <summary>
        /// Inverse of toMM; the IntPoint3D constructor decides how the fractional quotients become
        /// integer indices.
        /// </summary>
        public IntPoint3D toVox(DoublePoint3D p)
        {
            return new IntPoint3D(p.x / VoxelSizeX, p.y / VoxelSizeY, p.z / VoxelSizeZ);
        }

        /// <summary>
        /// The integer indexers take z first, then y, then x.
        /// </summary>
        public abstract float this[int z, int y, int x]
        {
            get;
            set;
        }
        public abstract float this[IntPoint3D p]
        {
            get;
            set;
        }
        /// <summary>
        /// Read-only lookup with fractional y and x on an integer slice; the subclass decides how
        /// it interpolates.
        /// </summary>
        public abstract float this[int z, double y, double x]
        {
            get;
        }

        public bool isInside(IntPoint3D p)
        {
            if (p.x >= 0 && p.x < NrOfVoxelsX
                && p.y >= 0 && p.y < NrOfVoxelsY
                && p.z >= 0 && p.z < NrOfVoxelsZ) return true;
            return false;
        }
        /// <summary>
        /// Excludes the outer one-voxel shell, so index ±1 on every axis is still inside; for N = 5
        /// only 1, 2 and 3 pass.
        /// </summary>
        public bool isInside1(IntPoint3D p)
        {
            if (p.x >= 1 && p.x < NrOfVoxelsX - 1
                && p.y >= 1 && p.y < NrOfVoxelsY - 1
                && p.z >= 1 && p.z < NrOfVoxelsZ - 1) return true;
            return false;
        }


        /// <summary>
        /// Compares exactly, including the double voxel sizes, so sizes that differ only by
        /// rounding count as unequal. The local b is never changed, so reaching the end means all
        /// six values matched.
        /// </summary>
        public bool equalDimsTo(Interfaces.IImageVolume otherIm)
        {
            bool b = true;
            if (otherIm.NrOfVoxelsX != this.NrOfVoxelsX) return false;
            if (otherIm.NrOfVoxelsY != this.NrOfVoxelsY) return false;
            if (otherIm.NrOfVoxelsZ != this.NrOfVoxelsZ) return false;
            if (otherIm.VoxelSizeX != this.VoxelSizeX) return false;
            if (otherIm.VoxelSizeY != this.VoxelSizeY) return false;
            if (otherIm.VoxelSizeZ != this.VoxelSizeZ) return false;
            return b;
        }
        /// <summary>
        /// Same test against another float image; the arithmetic operators use the private check
        /// instead, which throws rather than returning false.
        /// </summary>
        public bool equalDimsTo(ImageRWfloat otherIm)
        {
            bool b = true;
            if (otherIm.NrOfVoxelsX != this.NrOfVoxelsX) return false;
            if (otherIm.NrOfVoxelsY != this.NrOfVoxelsY) return false;
            if (otherIm.NrOfVoxelsZ != this.NrOfVoxelsZ) return false;
            if (otherIm.VoxelSizeX != this.VoxelSizeX) return false;
            if (otherIm.VoxelSizeY != this.VoxelSizeY) return false;
            if (otherIm.VoxelSizeZ != this.VoxelSizeZ) return false;
            return b;
        }
        /// <summary>
        /// Reads an ICS header and its raw .ids companion into a new ImageRWfloatSlices; it returns
        /// null only when the header file does not exist.
        /// </summary>
        public static ImageRWfloat readIdsImage(string fileName)
        {
            ImageRWfloatSlices im = null;
            System.IO.FileInfo fi = new System.IO.FileInfo(fileName);
            if (!fi.Exists) return null;
            TextReader tr = fi.OpenText();
            string inli;
            string[] W;
            int nrVox0 = -1, nrVox1 = -1, nrVox2 = -1, bits = 32;
            // Scans tab-separated header lines until the layout sizes entry: the first number is
            // bits, then come the X, Y and Z extents, in the same order that WriteIdsImage and
            // WriteIdsImageFloat emit them.
            while ((inli = tr.ReadLine()) != null)
            {
                W = inli.Split('\t');
                if (W[0] == "layout" && W[1] == "sizes")
                {
                    //layout        sizes   16      520     520     177
                    bits = Convert.ToInt32(W[2]);
                    nrVox0 = Convert.ToInt32(W[3]);
                    nrVox1 = Convert.ToInt32(W[4]);
                    nrVox2 = Convert.ToInt32(W[5]);
                    break;
                }
            }
            tr.Close();
            // Voxel sizes start at 1.0 and are replaced from ICSHeader only after the data has
            // been read.
            im = new ImageRWfloatSlices(nrVox0, nrVox1, nrVox2, 1.0, 1.0, 1.0);
            // The data file shares the header's path with the extension swapped to .ids.
            System.IO.FileInfo fid = new System.IO.FileInfo(Path.ChangeExtension(fileName, ".ids"));
            System.IO.BinaryReader r = new System.IO.BinaryReader(fid.OpenRead());
            int nx, ny, nz;
            // Samples are stored with x varying fastest, then y, then z. A 16-bit file is read as
            // unsigned shorts widened to float, and any other bits value as 4-byte floats, so a
            // file written by WriteIdsImage comes back holding the scaled integers rather than the
            // values before scaling.
            for (nz = 0; nz < nrVox2; nz++)
            {
                for (ny = 0; ny < nrVox1; ny++)
                {
                    for (nx = 0; nx < nrVox0; nx++)
                    {
                        im.sliceData32[nz][ny, nx] = bits == 16 ? r.ReadUInt16() : r.ReadSingle();
                    }
                }
            }
            r.Close();
            ICSHeader header = new ICSHeader(fileName);
            im.VoxelSizeX = header.VoxelSizeX;
            im.VoxelSizeY = header.VoxelSizeY;
            im.VoxelSizeZ = header.VoxelSizeZ;
            return im;
        }
        /// <summary>
        /// Both size arguments are ignored; the extents come from the header that readIdsImage
        /// parses.
        /// </summary>
        public static ImageRWfloat readFloatImageSlice4Byte(string fileName, int NrOfVoxelsX, int NrOfVoxelsY)
        {
            return readIdsImage(fileName);
        }

        /// <summary>
        /// Builds a new image of the same concrete type, extents and voxel sizes, then copies
        /// imageType, the valid extents and origin. Voxel data, boundaryMode, interpolationMode,
        /// originMM and description are not copied.
        /// </summary>
        public ImageRWfloat newImageLikeThis()
        {
            ImageRWfloat imNew = newImage(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            imNew.imageType = this.imageType;
            imNew.NrOfVoxelsXValid = this.NrOfVoxelsXValid;
            imNew.NrOfVoxelsYValid = this.NrOfVoxelsYValid;
            imNew.NrOfVoxelsZValid = this.NrOfVoxelsZValid;
            imNew.origin = this.origin;
            return imNew;
        }
        /// <summary>
        /// Copies the valid extents, origin and interpolation mode, but not imageType or voxel
        /// data.
        /// </summary>
        public ImageRWslices16 newImageSlices16LikeThis()
        {
            ImageRWslices16 imNew = new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ,
                VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            imNew.NrOfVoxelsXValid = this.NrOfVoxelsXValid;
            imNew.NrOfVoxelsYValid = this.NrOfVoxelsYValid;
            imNew.NrOfVoxelsZValid = this.NrOfVoxelsZValid;
            imNew.origin = this.origin;
            imNew.interpolationMode = this.interpolationMode;
            return imNew;
        }
        /// <summary>
        /// Carries over only the extents, the voxel sizes and the interpolation mode.
        /// </summary>
        public ImageRWslices8 newImageSlices8LikeThis()
        {
            ImageRWslices8 imNew = new ImageRWslices8(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ,
                VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            imNew.interpolationMode = this.interpolationMode;
            return imNew;
        }
        /// <summary>
        /// Samples at fractional voxel coordinates, given as z, y, x like the integer indexer; a
        /// position whose lower corner lies outside the volume returns 0.
        /// </summary>
        public virtual float this[float z, float y, float x]
        {
            get
            {
                float val;
                if (interpolationMode == InterpolationType.trilinear)
                {
                    // Truncation gives the lower corner. The upper corner is clamped to the last
                    // index, so sampling at the final voxel reads that voxel twice instead of
                    // stepping outside the volume.
                    int ix1 = (int)x;
                    int ix2 = Math.Min(ix1 + 1, NrOfVoxelsX - 1);
                    int iy1 = (int)y;
                    int iy2 = Math.Min(iy1 + 1, NrOfVoxelsY - 1);
                    int iz1 = (int)z;
                    int iz2 = Math.Min(iz1 + 1, NrOfVoxelsZ - 1);

                    // The fractional offsets act as weights: x = 2.25 gives ix1 = 2, ix2 = 3 and
                    // dx = 0.25, so the x blend is 0.75·v(2) + 0.25·v(3). The same holds on y and
                    // z, and the eight weights sum to 1.
                    float dx = x - ix1;
                    float dy = y - iy1;
                    float dz = z - iz1;

                    float ndx = 1 - dx; // ndx = normed dx
                    float ndy = 1 - dy;
                    float ndz = 1 - dz;

                    // Only the lower corner needs testing, because the upper corner is already
                    // clamped from above.
                    if (ix1 >= 0 && ix1 < NrOfVoxelsX && iy1 >= 0 && iy1 < NrOfVoxelsY && iz1 >= 0 && iz1 < NrOfVoxelsZ)
                    {
                        val = (ndx * GetVoxel(ix1, iy1, iz1) + dx * GetVoxel(ix2, iy1, iz1)) * ndy * ndz
                            + (ndx * GetVoxel(ix1, iy2, iz1) + dx * GetVoxel(ix2, iy2, iz1)) * dy * ndz
                            + (ndx * GetVoxel(ix1, iy1, iz2) + dx * GetVoxel(ix2, iy1, iz2)) * ndy * dz
                            + (ndx * GetVoxel(ix1, iy2, iz2) + dx * GetVoxel(ix2, iy2, iz2)) * dy * dz;
                    }
                    else
                    {
                        val = 0.0f;
                    }
                    return val;
                }
                else
                {
                    // Nearest mode rounds each coordinate with Math.Round, whose default sends
                    // halves to the even neighbor, so 2.5 reads index 2 and 3.5 reads index 4.
                    int ix = (int)Math.Round(x);
                    int iy = (int)Math.Round(y);
                    int iz = (int)Math.Round(z);
                    if (ix >= 0 && ix < NrOfVoxelsX && iy >= 0 && iy < NrOfVoxelsY && iz >= 0 && iz < NrOfVoxelsZ)
                    {
                        return this[iz, iy, ix];
                    }
                    else
                    {
                        return 0.0f;
                    }
                }
            }
        }
        /// <summary>
        /// Filters every row of slice z along x with kernel and writes the result into slice z of
        /// smoothIm. Only slice z is read and written, which lets callers run one call per z in
        /// parallel. The kernel is correlated, not flipped: tap k multiplies the sample at offset k
        /// − kCenter. The treatment of out-of-range samples comes from image.boundaryMode, the mode
        /// of the source image.
        /// </summary>
        public virtual void convolveSliceX(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int kLen = kernel.Length;
            // For the odd lengths 2r+1 that KernelX, KernelY and KernelZ build, kCenter equals r
            // and every tap is used; with an even length the last tap is never reached.
            int kCenter = (kLen - 1) / 2;
            // Each row is gathered in h first and copied out afterwards, so image and smoothIm may
            // be the same object without a row reading its own filtered values.
            float[] h = new float[image.NrOfVoxelsX];
            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        float s = 0.0f;
                        int xx = x - kCenter;
                        int k = 0;
                        while (xx <= x + kCenter)
                        {
                            // Reflected mode mirrors without repeating the edge voxel: −1 maps to
                            // 1, and for N = 5 index 5 maps to 3 and index 6 to 2.
                            int xr = xx;
                            if (xr < 0) xr = -xr;
                            else if (xr >= image.NrOfVoxelsX) xr = image.NrOfVoxelsX - 2 - (xr - image.NrOfVoxelsX);
                            // When the kernel is wider than the row, a reflected index can still
                            // fall outside; such a tap is dropped rather than reflected a second
                            // time.
                            if (xr >= 0 && xr < image.NrOfVoxelsX)
                            {
                                s += image[z, y, xr] * kernel[k];
                            }
                            xx++; k++;
                        }
                        h[x] = s;
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = h[x];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        h[x] = 0.0f;
                        int xx = x - kCenter;
                        int k = 0;
                        while (xx <= x + kCenter)
                        {
                            // Zero mode skips taps outside the row as if those samples were 0, so
                            // a normalized kernel pulls values down near the edges.
                            if (xx >= 0 && xx < image.NrOfVoxelsX)
                            {
                                h[x] += image[z, y, xx] * kernel[k];
                            }
                            xx++; k++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = h[x];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        h[x] = 0.0f;
                        int xx = x - kCenter;
                        int k = 0;
                        while (xx <= x + kCenter)
                        {
                            // Continued mode clamps to the first or last voxel, repeating the edge
                            // value for every tap beyond it.
                            int xc = xx;
                            if (xc < 0) xc = 0;
                            else if (xc >= image.NrOfVoxelsX)
                            {
                                xc = image.NrOfVoxelsX - 1;
                            }

                            h[x] += image[z, y, xc] * kernel[k];
                            xx++; k++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = h[x];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        h[x] = 0.0f;
                        int xx = x - kCenter;
                        int k = 0;
                        while (xx <= x + kCenter)
                        {
                            // Periodic mode wraps by whole row lengths. The loops handle offsets
                            // of more than one row length, so kernels longer than the row still
                            // wrap: for N = 4, −5 becomes 3.
                            int xc = xx;

                            while (xc < 0) xc += image.NrOfVoxelsX;
                            while (xc >= image.NrOfVoxelsX)
                            {
                                xc -= image.NrOfVoxelsX;
                            }

                            h[x] += image[z, y, xc] * kernel[k];
                            xx++; k++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = h[x];
                    }
                }
            }
        }
        /// <summary>
        /// Applies the same four boundary rules as convolveSliceX, down each column of slice z
        /// along y; the column buffer h lets image and smoothIm be the same object.
        /// </summary>
        public virtual void convolveSliceY(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int kLen = kernel.Length;
            int kCenter = (kLen - 1) / 2;
            float[] h = new float[image.NrOfVoxelsY];
            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        float s = 0.0f;
                        int yy = y - kCenter;
                        int k = 0;
                        while (yy <= y + kCenter)
                        {
                            int yr = yy;
                            // Mirrors about index 0 and about index N−1, as in the x version: for
                            // N = 6, index 7 maps to 3.
                            if (yr < 0) yr = -yr;
                            else if (yr >= image.NrOfVoxelsY)
                            {
                                yr = image.NrOfVoxelsY - 2 - (yr - image.NrOfVoxelsY);
                            }
                            if (yr >= 0 && yr < image.NrOfVoxelsY)
                            {
                                s += image[z, yr, x] * kernel[k];
                            }
                            yy++; k++;
                        }
                        h[y] = s;
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = h[y];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        h[y] = 0.0f;
                        int yy = y - kCenter;
                        int k = 0;
                        while (yy <= y + kCenter)
                        {
                            // Taps outside the column contribute nothing, which matches treating
                            // the samples there as 0.
                            if (yy >= 0 && yy < image.NrOfVoxelsY)
                            {
                                h[y] += image[z, yy, x] * kernel[k];
                            }
                            yy++; k++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = h[y];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        h[y] = 0.0f;
                        int yy = y - kCenter;
                        int k = 0;
                        while (yy <= y + kCenter)
                        {
                            int yc = yy;
                            // Repeats the first or last row value for taps beyond the slice edge.
                            if (yc < 0) yc = 0;
                            else if (yc >= image.NrOfVoxelsY) yc = image.NrOfVoxelsY - 1;
                            h[y] += image[z, yc, x] * kernel[k];
                            yy++; k++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = h[y];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        h[y] = 0.0f;
                        int yy = y - kCenter;
                        int k = 0;
                        while (yy <= y + kCenter)
                        {
                            // Wraps by whole column heights until the index lies inside, however
                            // far the tap reaches.
                            int yc = yy;

                            while (yc < 0) yc += image.NrOfVoxelsY;
                            while (yc >= image.NrOfVoxelsY)
                            {
                                yc -= image.NrOfVoxelsY;
                            }

                            h[y] += image[z, yc, x] * kernel[k];
                            yy++; k++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = h[y];
                    }
                }
            }
        }

        // BoundaryType.zero  // out of volume values are zero
        // BoundaryType.continued // out of volume values are next inside voxel
        // BoundaryType.reflected // out of volume values are reflected
        // BoundaryType.periodic // out of volume values are put into next valid value
        public virtual void convolveZ(ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            // Filters every (y, x) column along z across all slices at once, so it cannot be split
            // per slice; callers run it after the per-slice X/Y passes have finished. It runs on
            // one thread and logs elapsed wall time.
            int kLen = kernel.Length;
            int kCenter = (kLen - 1) / 2;
            Console.WriteLine("convolveZ ...");
            DateTime startTime;
            startTime = DateTime.Now;
            // h holds one full column and is reused for each (y, x); values are written back only
            // after the whole column is computed, which makes in-place use safe.
            float[] h = new float[image.NrOfVoxelsZ];
            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            float s = 0.0f;
                            int zz = z - kCenter;
                            int k = 0;
                            while (zz <= z + kCenter)
                            {
                                int zr = zz;
                                // Same mirror rule as the slice methods: for NrOfVoxelsZ = 10,
                                // index 10 maps to 8 and index −2 maps to 2.
                                if (zr < 0) zr = (-zr);
                                else if (zr >= image.NrOfVoxelsZ) zr = image.NrOfVoxelsZ - 2 - (zr - image.NrOfVoxelsZ);
                                if (zr >= 0 && zr < image.NrOfVoxelsZ)
                                    s += image[zr, y, x] * kernel[k];
                                zz += 1; k += 1;
                            }
                            h[z] = s;
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            smoothIm[z, y, x] = h[z];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            h[z] = 0.0f;
                            int zz = z - kCenter;
                            int k = 0;
                            while (zz <= z + kCenter)
                            {
                                // Taps outside the volume depth are skipped, as in the zero mode
                                // of the slice methods.
                                if (zz >= 0 && zz < image.NrOfVoxelsZ)
                                    h[z] += image[zz, y, x] * kernel[k];
                                zz += 1; k += 1;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            smoothIm[z, y, x] = h[z];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            h[z] = 0.0f;
                            int zz = z - kCenter;
                            int k = 0;
                            while (zz <= z + kCenter)
                            {
                                int zc = zz;
                                // Clamps to the first or last slice, repeating the edge slice's
                                // value.
                                if (zc < 0) zc = 0;
                                else if (zc >= image.NrOfVoxelsZ) zc = image.NrOfVoxelsZ - 1;
                                h[z] += image[zc, y, x] * kernel[k];
                                zz += 1; k += 1;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            smoothIm[z, y, x] = h[z];
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            h[z] = 0.0f;
                            int zz = z - kCenter;
                            int k = 0;
                            while (zz <= z + kCenter)
                            {

                                // Wraps by whole volume depths, so slice −1 reads the last slice.
                                int zc = zz;

                                while (zc < 0) zc += image.NrOfVoxelsZ;
                                while (zc >= image.NrOfVoxelsZ) zc -= image.NrOfVoxelsZ;

                                h[z] += image[zc, y, x] * kernel[k];
                                zz += 1; k += 1;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            smoothIm[z, y, x] = h[z];
                    }
                }
            }
            // Elapsed time is measured from DateTime.Now, i.e. wall clock, not processor time.
            TimeSpan lapsedTime = DateTime.Now - startTime;
            Console.WriteLine("convolveZ done lapsedTime " + lapsedTime);
        }
        // create kernel for 1st or 2nd derivate of gaussian, with sigma in mm
        public float[] KernelX(ImageRWfloat image, double sigma, double support, int derivative)
        {
            // Radius in voxels: sigma 1.5 mm, support 2 and VoxelSizeX 0.5 give r = round(6.0) = 6
            // and 13 taps. When support·sigma is under half a voxel, r = 0 and the kernel has a
            // single tap.
            int r = (int)Math.Round(support * sigma / image.VoxelSizeX);
            int m = 2 * r + 1;
            float[] k = new float[m];
            Console.WriteLine("kernelX n(3sigma) " + m);
            for (int i = 0; i < m; i++)
            {
                // Tap i sits at a signed distance of (i − r) voxels, converted to mm, so sigma is
                // in mm and the same sigma yields a different tap count on each axis that has a
                // different voxel size.
                double x = (i - r) * image.VoxelSizeX;
                switch (derivative)
                {
                    // Case 0 is the Gaussian density. Case 1 is that density times x/σ², which is
                    // odd in x (negative left of the center, positive right), so with the
                    // unflipped correlation in the convolve methods a value rising with x gives a
                    // positive response. Case 2 is (x² − σ²)/σ⁴ times the density, which is the
                    // Gaussian's second derivative.
                    case 0:
                        k[i] = (float)(Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        k[i] = (float)(x * Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        k[i] = (float)((x - sigma) * (x + sigma) * Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                    // Any other derivative value leaves every tap at 0.
                    default: break;
                }
            }
            // Only the smoothing kernel is rescaled to sum to 1, so filtering a constant region
            // away from the edges returns the same constant; with one tap this makes the kernel
            // exactly 1, an identity filter. Derivative kernels keep their analytic values.
            if (derivative == 0)
            {
                float s = 0.0f;
                for (int i = 0; i < m; i++) s += k[i];
                for (int i = 0; i < m; i++) k[i] /= s;
            }
            return k;
        }
        public float[] KernelY(ImageRWfloat image, double sigma, double support, int derivative)
        {
            // kernel from -m to m with value d(x) in x  // pixelsize
            // exp(-x^2/2s^2)  / ( sqrt(2 pi) s )
            //  2.0 * s * s * pi
            int r = (int)Math.Round(support * sigma / image.VoxelSizeY);
            // Uses the same tap layout and normalization as KernelX, with VoxelSizeY setting both
            // the radius and the tap spacing.
            int m = 2 * r + 1;
            float[] k = new float[m];

            Console.WriteLine("kernelY n(3sigma) " + m);

            for (int i = 0; i < m; i++)
            {
                double x = (i - r) * image.VoxelSizeY;
                switch (derivative)
                {
                    case 0:
                        k[i] = (float)(Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        k[i] = (float)(x * Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        k[i] = (float)((x - sigma) * (x + sigma) * Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                    default: break;
                }
            }
            if (derivative == 0)
            {
                float s = 0.0f;
                for (int i = 0; i < m; i++) s += k[i];
                for (int i = 0; i < m; i++) k[i] /= s;
            }
            return k;
        }
        public float[] KernelZ(ImageRWfloat image, double sigma, double support, int derivative)
        {
            // kernel from -m to m with value d(x) in x  // pixelsize
            // exp(-x^2/2s^2)  / ( sqrt(2 pi) s )
            //  2.0 * s * s * pi
            int r = (int)Math.Round(support * sigma / image.VoxelSizeZ);
            // Uses the same tap layout and normalization as KernelX, with VoxelSizeZ setting both
            // the radius and the tap spacing.
            int m = 2 * r + 1;
            float[] k = new float[m];

            Console.WriteLine("kernelZ n(3sigma) " + m);

            for (int i = 0; i < m; i++)
            {
                double x = (i - r) * image.VoxelSizeZ;
                switch (derivative)
                {
                    case 0:
                        k[i] = (float)(Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        k[i] = (float)(x * Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        k[i] = (float)((x - sigma) * (x + sigma) * Math.Exp(-x * x / (2.0 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                    default: break;
                }
            }
            if (derivative == 0)
            {
                float s = 0.0f;
                for (int i = 0; i < m; i++) s += k[i];
                for (int i = 0; i < m; i++) k[i] /= s;
            }
            return k;
        }
        /// <summary>
        /// Smooths this in place along x only, one slice at a time on the calling thread;
        /// boundaryMode is stored on this and stays set after the call.
        /// </summary>
        public virtual void SmoothGaussX(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussX {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
            }
            Console.WriteLine("SmoothGaussX ... done ");
        }
        /// <summary>
        /// Smooths this in place along y only, slice by slice on the calling thread, leaving
        /// boundaryMode set to the argument.
        /// </summary>
        public virtual void SmoothGaussY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, im, im, kernelY);
            }
            Console.WriteLine("SmoothGaussY ... done ");
        }
        /// <summary>
        /// Leaves the voxel data of this unchanged and returns the x-smoothed result in a new
        /// ImageRWfloatSlices, whatever the subclass of this; this.boundaryMode is still
        /// overwritten.
        /// </summary>
        public virtual ImageRWfloat SmoothGaussXcopy(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat imCopy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, imCopy, kernelX);
            }
            Console.WriteLine("SmoothGaussXcopy ... done ");
            return imCopy;
        }
        /// <summary>
        /// Returns a y-smoothed copy in a new ImageRWfloatSlices and leaves the voxels of this
        /// unchanged.
        /// </summary>
        public virtual ImageRWfloat SmoothGaussYcopy(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat imCopy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, im, imCopy, kernelY);
            }
            Console.WriteLine("SmoothGaussYcopy ... done ");
            return imCopy;
        }
        /// <summary>
        /// The X pass goes from this into imCopy, then the Y pass runs in place on imCopy. Because
        /// the convolve methods read the boundary rule from their source argument, the Y pass uses
        /// imCopy.boundaryMode rather than the parameter.
        /// </summary>
        public virtual ImageRWfloat SmoothGaussXYcopy(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat imCopy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, imCopy, kernelX);
                convolveSliceY(z, imCopy, imCopy, kernelY);
            }
            Console.WriteLine("SmoothGaussXYcopy ... done ");
            return imCopy;
        }
        /// <summary>
        /// Separable XY smoothing in place; sigma ≤ 0 returns at once without touching the image or
        /// its boundaryMode. Slices run in parallel, and within a slice the X pass finishes before
        /// the Y pass reads its output.
        /// </summary>
        public virtual void SmoothGaussXY(double sigma, BoundaryType boundaryMode = BoundaryType.zero)
        {
            if (sigma <= 0.0) return;
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            System.Threading.Tasks.Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            });
            Console.WriteLine("SmoothGaussXY ... done ");
        }
        /// <summary>
        /// The XY passes run per slice in parallel. Parallel.For returns only after every slice is
        /// done, and only then does convolveZ mix values across slices, so every z column sees
        /// X/Y-smoothed data.
        /// </summary>
        public virtual void SmoothGaussXYZ(double sigma, BoundaryType boundaryMode = BoundaryType.zero)
        {
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussXYZ {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(im, sigma, GaussSupport, derivative);
            Parallel.For(0, NrOfVoxelsZ,z =>
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            });
            convolveZ(im, im, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }

        /// <summary>
        /// Writes the in-plane gradient magnitude into this. For each slice the x-derivative goes
        /// into imTemp first, while this still holds the unfiltered slice, and only then does the
        /// y-derivative overwrite this; swapping the two calls would make the x-derivative read
        /// y-filtered data. Example: gx = 3 and gy = 4 give 5.
        /// </summary>
        public virtual void GradientGaussXY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat imTemp = im.newImageLikeThis();
            Console.WriteLine("GradientGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 1;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, imTemp, kernelX);
                convolveSliceY(z, im, im, kernelY);
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        im[z, y, x] = (float)Math.Sqrt(im[z, y, x] * im[z, y, x] + imTemp[z, y, x] * imTemp[z, y, x]);
                    }
                }
            }
            Console.WriteLine("GradientGaussXY ... done ");
        }
        /// <summary>
        /// Replaces this with its x-derivative response. Derivative kernels are not normalized, so
        /// the output scale follows from sigma and the voxel size.
        /// </summary>
        public virtual void GradientGaussX(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("GradientGaussX {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 1;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
            }
            Console.WriteLine("GradientGaussX ... done ");
        }
        /// <summary>
        /// Replaces this with its y-derivative response, slice by slice on the calling thread.
        /// </summary>
        public virtual void GradientGaussY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("GradientGaussY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 1;
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, im, im, kernelY);
            }
            Console.WriteLine("GradientGaussY ... done ");
        }
        /// <summary>
        /// Sums the 1D second-derivative responses along x and along y, slice by slice, into this.
        /// The ordering rule of GradientGaussXY holds here too: the x response goes into imTemp
        /// before the y pass overwrites the slice. Each pass differentiates along one axis without
        /// smoothing along the other.
        /// </summary>
        public virtual void LaplaceGaussXY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat imTemp = im.newImageLikeThis();
            Console.WriteLine("LaplaceGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            // The local GaussSupport = 4.0 hides the field and gives a wider kernel for the second
            // derivative: sigma 1 mm at 0.5 mm voxels yields r = 8 and 17 taps.
            int derivative = 2; double GaussSupport = 4.0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, imTemp, kernelX);
                convolveSliceY(z, im, im, kernelY);
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        im[z, y, x] = im[z, y, x] + imTemp[z, y, x];
                    }
                }
            }
            Console.WriteLine("LaplaceGaussXY ... done ");
        }
        /// <summary>
        /// Approximates a Laplacian of Gaussian as the difference of two 3D Gaussian smoothings:
        /// imTemp receives this smoothed with sigma/1.6, then this is smoothed in place with sigma,
        /// and the narrow result is subtracted from the wide one. imTemp must be filled first,
        /// while this still holds the unsmoothed data. Example: sigma 3.2 mm gives an inner sigma
        /// of 2.0 mm.
        /// </summary>
        public virtual void LaplaceGaussXYZ(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat imTemp = im.newImageLikeThis();
            Console.WriteLine("LaplaceGaussXYZ {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0; double GaussSupport = 2.0;
            double innerSigmaFact = 1.6;
            float[] kernelX = KernelX(im, sigma / innerSigmaFact, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma / innerSigmaFact, GaussSupport, derivative);
            float[] kernelZ = KernelZ(im, sigma / innerSigmaFact, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, imTemp, kernelX);
                // Only the X pass reads this; the Y and Z passes then work in place on imTemp and
                // take their boundary rule from imTemp.
                convolveSliceY(z, imTemp, imTemp, kernelY);
            }
            convolveZ(imTemp, imTemp, kernelZ);

            // The second smoothing reuses the kernel variables with the full sigma, now applied in
            // place to this.
            kernelX = KernelX(im, sigma, GaussSupport, derivative);
            kernelY = KernelY(im, sigma, GaussSupport, derivative);
            kernelZ = KernelZ(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            }
            convolveZ(im, im, kernelZ);

            // im - imTemp
            // sigma / innerSigmaFact = 1.6 approaches difference-of-gaussians
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        // Wide minus narrow: a bright spot smaller than the narrow blur comes out
                        // negative at its center.
                        im[z, y, x] = im[z, y, x] - imTemp[z, y, x];
                    }
                }
            }
            Console.WriteLine("LaplaceGaussXYZ ... done ");
        }

        /// <summary>
        /// Writes 16-bit unsigned samples to fileName.ids and a tab-separated ICS header to
        /// fileName.ics; fileName is a base path without extension, and an existing data file is
        /// deleted first.
        /// </summary>
        public virtual void WriteIdsImage(string fileName, int zeroVal, float scale)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(fileName + ".ids");
            if (fi.Exists) fi.Delete();
            System.IO.BinaryWriter sw;
            sw = new System.IO.BinaryWriter(fi.OpenWrite());
            ImageRWfloat im = this;
            if (im == null) return;
            int nrVoxX = im.NrOfVoxelsX;
            int nrVoxY = im.NrOfVoxelsY;
            int nrVoxZ = im.NrOfVoxelsZ;
            double voxSizeX = im.VoxelSizeX;
            double voxSizeY = im.VoxelSizeY;
            double voxSizeZ = im.VoxelSizeZ;

            int z, y, x;
            float val;
            for (z = 0; z < nrVoxZ; z++)
            {
                for (y = 0; y < nrVoxY; y++)
                {
                    for (x = 0; x < nrVoxX; x++)
                    {
                        // Maps each value linearly, then clamps to 0..32000 before truncating to
                        // ushort: a value of 2.5 with scale 100 and zeroVal 1000 becomes 1250, and
                        // negative results become 0.
                        val = im[z, y, x] * scale + zeroVal;
                        if (val < 0.0f) val = 0.0f;
                        else if (val > 32000.0f) val = 32000.0f;
                        // BinaryWriter writes little-endian, which is the order the byte_order
                        // header line declares.
                        sw.Write((System.UInt16)val);
                    }
                }
            }
            sw.Close();

            System.IO.StreamWriter tw;
            tw = new System.IO.StreamWriter(fileName + ".ics", false);
            tw.WriteLine("\t\n");
            tw.WriteLine("ics_version\t1.0");
            tw.WriteLine("filename\tunknown");
            tw.WriteLine("layout\tparameters\t4");
            tw.WriteLine("layout\torder\tbits\tx\ty\tz");
            // The sizes line lists bits and then X, Y, Z; readIdsImage parses exactly this line.
            tw.WriteLine("layout\tsizes\t16\t" + nrVoxX.ToString()
                + "\t" + nrVoxY.ToString()
                + "\t" + nrVoxZ.ToString()
                );
            tw.WriteLine("representation\tformat\tinteger");
            tw.WriteLine("representation\tsign\tunsigned");
            tw.WriteLine("representation\tcompression\tuncompressed");
            tw.WriteLine("representation\tbyte_order\t1\t2");
            tw.WriteLine("representation\tSCIL_TYPE\tg3d");
            // Voxel sizes are formatted with the en-US culture so that the decimal separator is a
            // point whatever the machine's locale.
            tw.WriteLine("sampling\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tscale\t1\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            tw.Close();
        }
        /// <summary>
        /// Works like WriteIdsImage, but each slice gets its own scale so that its maximum maps to
        /// 1000: a slice whose largest value is 250 is multiplied by 4. Gray values are therefore
        /// not comparable between slices of the output.
        /// </summary>
        public virtual void WriteIdsImageScaleSliceWise(string fileName)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(fileName + ".ids");
            if (fi.Exists) fi.Delete();
            System.IO.BinaryWriter sw;
            sw = new System.IO.BinaryWriter(fi.OpenWrite());
            ImageRWfloat im = this;
            if (im == null) return;
            int nrVoxX = im.NrOfVoxelsX;
            int nrVoxY = im.NrOfVoxelsY;
            int nrVoxZ = im.NrOfVoxelsZ;
            double voxSizeX = im.VoxelSizeX;
            double voxSizeY = im.VoxelSizeY;
            double voxSizeZ = im.VoxelSizeZ;

            int z, y, x;
            float max;
            float min;
            float scale;
            float val;

            for (z = 0; z < nrVoxZ; z++)
            {
                // max starts at 0, so a slice with no positive value gets scale 0 and is written
                // as all zeros; negative values are clamped to 0 in every case.
                max = 0.0f;
                for (y = 0; y < nrVoxY; y++)
                {
                    for (x = 0; x < nrVoxX; x++)
                    {
                        val = im[z, y, x];
                        if (val > max) max = val;
                    }
                }
                min = 0f;
                scale = max > 0.0f ? 1000.0f / max : 0.0f;
                for (y = 0; y < nrVoxY; y++)
                {
                    for (x = 0; x < nrVoxX; x++)
                    {
                        val = im[z, y, x] * scale + min;
                        if (val < 0.0f) val = 0.0f;
                        else if (val > 32000.0f) val = 32000.0f;
                        sw.Write((System.UInt16)val);
                    }
                }
            }
            sw.Close();
            System.IO.StreamWriter tw;
            tw = new System.IO.StreamWriter(fileName + ".ics");
            tw.WriteLine("\t\n");
            tw.WriteLine("ics_version\t1.0");
            tw.WriteLine("filename\tunknown");
            tw.WriteLine("layout\tparameters\t4");
            tw.WriteLine("layout\torder\tbits\tx\ty\tz");
            tw.WriteLine("layout\tsizes\t16\t" + nrVoxX.ToString()
                + "\t" + nrVoxY.ToString()
                + "\t" + nrVoxZ.ToString()
                );
            tw.WriteLine("representation\tformat\tinteger");
            tw.WriteLine("representation\tsign\tunsigned");
            tw.WriteLine("representation\tcompression\tuncompressed");
            tw.WriteLine("representation\tbyte_order\t1\t2");
            tw.WriteLine("representation\tSCIL_TYPE\tg3d");
            tw.WriteLine("sampling\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tscale\t1\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            tw.Close();

        }
        /// <summary>
        /// Gives the same output as WriteIdsImage except that the rows of each slice are written
        /// from y = NrOfVoxelsY − 1 down to 0, flipping each slice vertically in the file.
        /// </summary>
        public virtual void WriteIdsImageInvertedY(string fileName, int zeroVal, float scale)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(fileName + ".ids");
            if (fi.Exists) fi.Delete();
            System.IO.BinaryWriter sw;
            sw = new System.IO.BinaryWriter(fi.OpenWrite());
            ImageRWfloat im = this;
            if (im == null) return;
            int nrVoxX = im.NrOfVoxelsX;
            int nrVoxY = im.NrOfVoxelsY;
            int nrVoxZ = im.NrOfVoxelsZ;
            double voxSizeX = im.VoxelSizeX;
            double voxSizeY = im.VoxelSizeY;
            double voxSizeZ = im.VoxelSizeZ;

            int z, y, x;
            float val;
            for (z = 0; z < nrVoxZ; z++)
            {
                for (y = nrVoxY - 1; y >= 0; y--)
                {
                    for (x = 0; x < nrVoxX; x++)
                    {
                        val = im[z, y, x] * scale + zeroVal;
                        if (val < 0.0f) val = 0.0f;
                        else if (val > 32000.0f) val = 32000.0f;
                        sw.Write((System.UInt16)val);
                    }
                }
            }
            sw.Close();

            StreamWriter tw;
            tw = new StreamWriter(fileName + ".ics", false);
            tw.WriteLine("\t\n");
            tw.WriteLine("ics_version\t1.0");
            tw.WriteLine("filename\tunknown");
            tw.WriteLine("layout\tparameters\t4");
            tw.WriteLine("layout\torder\tbits\tx\ty\tz");
            tw.WriteLine("layout\tsizes\t16\t" + nrVoxX.ToString()
                + "\t" + nrVoxY.ToString()
                + "\t" + nrVoxZ.ToString()
                );
            tw.WriteLine("representation\tformat\tinteger");
            tw.WriteLine("representation\tsign\tunsigned");
            tw.WriteLine("representation\tcompression\tuncompressed");
            tw.WriteLine("representation\tbyte_order\t1\t2");
            tw.WriteLine("representation\tSCIL_TYPE\tg3d");
            tw.WriteLine("sampling\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tscale\t1\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            tw.Close();
        }
        /// <summary>
        /// Reslices the volume: each file slice is one y row of the volume, written with z
        /// descending, so the stored axes are x, reversed z, then y. The header lists the extents
        /// and voxel sizes in the same X, Z, Y order.
        /// </summary>
        public virtual void WriteIdsImageCoronal(string fileName, int zeroVal, float scale)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(fileName + ".ids");
            if (fi.Exists) fi.Delete();
            System.IO.BinaryWriter sw;
            sw = new System.IO.BinaryWriter(fi.OpenWrite());
            ImageRWfloat im = this;
            if (im == null) return;
            int nrVoxX = im.NrOfVoxelsX;
            int nrVoxY = im.NrOfVoxelsY;
            int nrVoxZ = im.NrOfVoxelsZ;
            double voxSizeX = im.VoxelSizeX;
            double voxSizeY = im.VoxelSizeY;
            double voxSizeZ = im.VoxelSizeZ;

            int z, y, x;
            float val;
            for (y = 0; y < nrVoxY; y++)
            {
                for (z = nrVoxZ - 1; z >= 0; z--)
                {
                    for (x = 0; x < nrVoxX; x++)
                    {
                        val = im[z, y, x] * scale + zeroVal;
                        if (val < 0.0f) val = 0.0f;
                        else if (val > 32000.0f) val = 32000.0f;
                        sw.Write((System.UInt16)val);
                    }
                }
            }
            sw.Close();

            StreamWriter tw;
            tw = new StreamWriter(fileName + ".ics", false);
            tw.WriteLine("\t\n");
            tw.WriteLine("ics_version\t1.0");
            tw.WriteLine("filename\tunknown");
            tw.WriteLine("layout\tparameters\t4");
            tw.WriteLine("layout\torder\tbits\tx\ty\tz");
            tw.WriteLine("layout\tsizes\t16\t" + nrVoxX.ToString()
                + "\t" + nrVoxZ.ToString()
                + "\t" + nrVoxY.ToString()
                );
            tw.WriteLine("representation\tformat\tinteger");
            tw.WriteLine("representation\tsign\tunsigned");
            tw.WriteLine("representation\tcompression\tuncompressed");
            tw.WriteLine("representation\tbyte_order\t1\t2");
            tw.WriteLine("representation\tSCIL_TYPE\tg3d");
            tw.WriteLine("sampling\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tscale\t1\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            tw.Close();
        }
        /// <summary>
        /// Takes the maximum along z for every (x, y), stores it in a one-slice image and writes it
        /// with the autoscaling WriteIdsImage overload.
        /// </summary>
        public virtual void WriteIdsImageMaxProjectionZ(String fileName)
        {
            ImageRWfloat im = this;
            ImageRWfloat imMax;
            imMax = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, 1,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            float val;
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        val = im[z, y, x];
                        // z == 0 seeds each pixel with the first slice's value, so the result does
                        // not depend on the initial contents of imMax and negative maxima are
                        // kept.
                        if (z == 0 || val > imMax[0, y, x]) imMax[0, y, x] = val;
                    }
                }
            }

            imMax.WriteIdsImage(fileName);

        }
        /// <summary>
        /// Autoscaling writer: it finds the maximum and maps it to 1000 with zero offset, so a
        /// maximum of 40 gives scale 25. Negative values clamp to 0, a volume whose maximum is ≤ 0
        /// is written as all zeros, and the minimum is only printed.
        /// </summary>
        public virtual void WriteIdsImage(string fileName)
        {
            ImageRWfloat im = this;
            float maxVal = im[0, 0, 0];
            float minVal = im[0, 0, 0];
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        if (im[z, y, x] > maxVal) maxVal = im[z, y, x];
                        if (im[z, y, x] < minVal) minVal = im[z, y, x];
                    }
                }
            }
            Console.Write("float minVal " + minVal + "   ");
            Console.WriteLine("float maxVal " + maxVal);
            float scale = maxVal > 0.0f ? 1000.0f / maxVal : 0.0f;
            WriteIdsImage(fileName, 0, scale);
        }

        /// <summary>
        /// Writes raw 4-byte floats with a 32-bit float header; readIdsImage reads such files back
        /// with their exact values, since it reads any bits value other than 16 as float.
        /// </summary>
        public virtual void WriteIdsImageFloat(string fileName)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(fileName + ".ids");
            if (fi.Exists) fi.Delete();
            System.IO.BinaryWriter sw;
            sw = new System.IO.BinaryWriter(fi.OpenWrite());
            ImageRWfloat im = this;
            if (im == null) return;
            int nrVoxX = im.NrOfVoxelsX;
            int nrVoxY = im.NrOfVoxelsY;
            int nrVoxZ = im.NrOfVoxelsZ;
            double voxSizeX = im.VoxelSizeX;
            double voxSizeY = im.VoxelSizeY;
            double voxSizeZ = im.VoxelSizeZ;

            int z, y, x;
            float val;
            for (z = 0; z < nrVoxZ; z++)
            {
                for (y = 0; y < nrVoxY; y++)
                {
                    for (x = 0; x < nrVoxX; x++)
                    {
                        val = im[z, y, x];
                        sw.Write(val);
                    }
                }
            }
            sw.Close();

            System.IO.StreamWriter tw;
            tw = new System.IO.StreamWriter(fileName + ".ics", false);
            tw.WriteLine("\t\n");
            tw.WriteLine("ics_version\t1.0");
            tw.WriteLine("filename\tunknown");
            tw.WriteLine("layout\tparameters\t4");
            tw.WriteLine("layout\torder\tbits\tx\ty\tz");
            tw.WriteLine("layout\tsizes\t32\t" + nrVoxX.ToString()
                + "\t" + nrVoxY.ToString()
                + "\t" + nrVoxZ.ToString()
                );
            tw.WriteLine("representation\tformat\tfloat");
            tw.WriteLine("representation\tcompression\tuncompressed");
            tw.WriteLine("representation\tbyte_order\t1\t2\t3\t4");
            tw.WriteLine("representation\tSCIL_TYPE\tg3d");
            tw.WriteLine("sampling\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tscale\t1\t"
                + voxSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeY.ToString(ImageRW.culture_en_US)
                + "\t" + voxSizeZ.ToString(ImageRW.culture_en_US)
                );
            tw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            tw.Close();
        }
        /// <summary>
        /// Voxel-wise sum; check throws unless extents and voxel sizes match exactly. The result
        /// comes from im1.newImageLikeThis, so it has im1's concrete type and metadata.
        /// </summary>
        public static ImageRWfloat operator +(ImageRWfloat im1, ImageRWfloat im2)
        {
            check(im1, im2);
            ImageRWfloat imRes = im1.newImageLikeThis();
            for (int x = 0; x < im1.NrOfVoxelsX; x++)
            {
                for (int y = 0; y < im1.NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < im1.NrOfVoxelsZ; z++)
                    {
                        imRes.SetVoxel(x, y, z, im1.GetVoxel(x, y, z) + im2.GetVoxel(x, y, z));
                    }
                }
            }
            return imRes;
        }
        /// <summary>
        /// Voxel-wise im1 − im2, with the same size check and result type as the + operator.
        /// </summary>
        public static ImageRWfloat operator -(ImageRWfloat im1, ImageRWfloat im2)
        {
            check(im1, im2);
            ImageRWfloat imRes = im1.newImageLikeThis();
            for (int x = 0; x < im1.NrOfVoxelsX; x++)
            {
                for (int y = 0; y < im1.NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < im1.NrOfVoxelsZ; z++)
                    {
                        imRes.SetVoxel(x, y, z, im1.GetVoxel(x, y, z) - im2.GetVoxel(x, y, z));
                    }
                }
            }
            return imRes;
        }
        /// <summary>
        /// Voxel-wise product of matching voxels, not a matrix product.
        /// </summary>
        public static ImageRWfloat operator *(ImageRWfloat im1, ImageRWfloat im2)
        {
            check(im1, im2);
            ImageRWfloat imRes = im1.newImageLikeThis();
            for (int x = 0; x < im1.NrOfVoxelsX; x++)
            {
                for (int y = 0; y < im1.NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < im1.NrOfVoxelsZ; z++)
                    {
                        imRes.SetVoxel(x, y, z, im1.GetVoxel(x, y, z) * im2.GetVoxel(x, y, z));
                    }
                }
            }
            return imRes;
        }
        /// <summary>
        /// Only the scalar-first form is declared here; the result takes its type and metadata from
        /// im.
        /// </summary>
        public static ImageRWfloat operator *(float c, ImageRWfloat im)
        {
            ImageRWfloat imRes = im.newImageLikeThis();
            for (int x = 0; x < im.NrOfVoxelsX; x++)
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < im.NrOfVoxelsZ; z++)
                    {
                        imRes.SetVoxel(x, y, z, c * im.GetVoxel(x, y, z));
                    }
                }
            }
            return imRes;
        }

        /// <summary>
        /// Deep-copies voxel values into a new ImageRWfloatSlices, parallel over slices; metadata
        /// such as imageType, the valid extents and origin are not carried over.
        /// </summary>
        public virtual ImageRWfloat copy()
        {
            ImageRWfloat image = this;
            ImageRWfloat copy = new ImageRWfloatSlices(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            System.Threading.Tasks.Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        copy[z, y, x] = image[z, y, x];
                    }
                }
            });
            return copy;
        }



        /// <summary>
        /// fromWhere 1 caps values above threshold and −1 raises values below it, both returning
        /// true; any other value changes nothing and returns false.
        /// </summary>
        public bool clamp(float threshold, int fromWhere)
        {
            if (fromWhere == 1)
            {
                for (int x = 0; x < NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            if (GetVoxel(x, y, z) > threshold)
                            {
                                SetVoxel(x, y, z, threshold);
                            }
                        }
                    }
                }
                return true;
            }
            else if (fromWhere == -1)
            {
                for (int x = 0; x < NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            if (GetVoxel(x, y, z) < threshold)
                            {
                                SetVoxel(x, y, z, threshold);
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Starts from voxel (0,0,0) rather than from a sentinel, so the result is always an actual
        /// voxel value.
        /// </summary>
        public float min()
        {
            float a = GetVoxel(0, 0, 0);
            for (int x = 0; x < NrOfVoxelsX; x++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        if (GetVoxel(x, y, z) < a)
                            a = GetVoxel(x, y, z);
                    }
                }
            }
            return a;
        }
        /// <summary>
        /// Each parallel iteration writes only maxZ[z], so threads never share a running maximum;
        /// the serial loop then reduces the per-slice maxima.
        /// </summary>
        public float max()
        {
            float[] maxZ = new float[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, z =>
             {
                 maxZ[z] = GetVoxel(0, 0, z);
                 for (int y = 0; y < NrOfVoxelsY; y++)
                 {
                     for (int x = 0; x < NrOfVoxelsX; x++)
                     {
                         if (GetVoxel(x, y, z) > maxZ[z])
                             maxZ[z] = GetVoxel(x, y, z);
                     }
                 }
             });
            float maxVal = maxZ[0];
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                maxVal = Math.Max(maxVal, maxZ[z]);
            }
            return maxVal;
        }

        /// <summary>
        /// Multiplies every voxel so that the current maximum becomes newMax: a maximum of 250 and
        /// newMax 1000 give a factor of 4. A maximum of exactly 0 returns without change.
        /// </summary>
        public void scaleToMax(float newMax)
        {
            float max = this.max();
            if (max == 0.0f) return;
            float scale = newMax / max;
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        SetVoxel(x, y, z, scale * GetVoxel(x, y, z));
                    }
                }
            });
        }
        /// <summary>
        /// Returns a new image holding the derivative along one axis (1 = x, 2 = y, 3 = z) in value
        /// per mm; any other axis number throws.
        /// </summary>
        public ImageRWfloat gradient(int axis)
        {
            ImageRWfloat gradIm = this.newImageLikeThis();
            float ox = (float)VoxelSizeX;
            float oy = (float)VoxelSizeY;
            float oz = (float)VoxelSizeZ;
            if (axis == 1)
            {
                // With fewer than two voxels no difference exists, so the whole axis gets zeros.
                if (NrOfVoxelsX < 2)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                            {
                                gradIm.SetVoxel(x, y, z, 0.0f);
                            }
                        }
                    }
                }
                else
                {
                    // Interior voxels use central differences over two spacings and the two ends
                    // use one-sided differences. Along x with values 1, 3, 7 at 0.5 mm spacing: x
                    // = 1 gives (7 − 1)/1.0 = 6, x = 0 gives (3 − 1)/0.5 = 4, and x = 2 gives (7 −
                    // 3)/0.5 = 8.
                    for (int x = 1; x < NrOfVoxelsX - 1; x++)
                    {
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                            {
                                gradIm.SetVoxel(x, y, z, (GetVoxel(x + 1, y, z) - GetVoxel(x - 1, y, z)) / (2.0f * ox));
                            }
                        }
                    }
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            gradIm.SetVoxel(0, y, z, (GetVoxel(1, y, z) - GetVoxel(0, y, z)) / ox);
                            gradIm.SetVoxel(NrOfVoxelsX - 1, y, z, (GetVoxel(NrOfVoxelsX - 1, y, z) - GetVoxel(NrOfVoxelsX - 2, y, z)) / ox);
                        }
                    }
                }
            }
            else if (axis == 2)
            {
                if (NrOfVoxelsY < 2)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                            {
                                gradIm.SetVoxel(x, y, z, 0.0f);
                            }
                        }
                    }
                }
                else
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int y = 1; y < NrOfVoxelsY - 1; y++)
                        {
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                            {
                                gradIm.SetVoxel(x, y, z, (GetVoxel(x, y + 1, z) - GetVoxel(x, y - 1, z)) / (2.0f * oy));
                            }
                        }
                    }
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            gradIm.SetVoxel(x, 0, z, (GetVoxel(x, 1, z) - GetVoxel(x, 0, z)) / oy);
                            gradIm.SetVoxel(x, NrOfVoxelsY - 1, z, (GetVoxel(x, NrOfVoxelsY - 1, z) - GetVoxel(x, NrOfVoxelsY - 2, z)) / oy);
                        }
                    }
                }
            }
            else if (axis == 3)
            {
                if (NrOfVoxelsZ < 2)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                            {
                                gradIm.SetVoxel(x, y, z, 0.0f);
                            }
                        }
                    }
                }
                else
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int z = 1; z < NrOfVoxelsZ - 1; z++)
                            {
                                gradIm.SetVoxel(x, y, z, (GetVoxel(x, y, z + 1) - GetVoxel(x, y, z - 1)) / (2.0f * oz));
                            }
                        }
                    }
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            gradIm.SetVoxel(x, y, 0, (GetVoxel(x, y, 1) - GetVoxel(x, y, 0)) / oz);
                            gradIm.SetVoxel(x, y, NrOfVoxelsZ - 1, (GetVoxel(x, y, NrOfVoxelsZ - 1) - GetVoxel(x, y, NrOfVoxelsZ - 2)) / oz);
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("image has no " + axis + "th dimension");
            }
            return gradIm;
        }
        /// <summary>
        /// Accumulates in double to limit rounding over many voxels.
        /// </summary>
        public double sum()
        {
            double s = 0.0;
            for (int x = 0; x < NrOfVoxelsX; x++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        s += GetVoxel(x, y, z);
                    }
                }
            }
            return (s);
        }
        /// <summary>
        /// Each square is formed in float before it is added to the double sum.
        /// </summary>
        public double sq2norm()
        {
            double s = 0.0;
            for (int x = 0; x < NrOfVoxelsX; x++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        s += GetVoxel(x, y, z) * GetVoxel(x, y, z);
                    }
                }
            }
            return (s);
        }

        /// <summary>
        /// Uses the non-short-circuit &amp; so all six comparisons are evaluated; voxel sizes must
        /// be exactly equal doubles.
        /// </summary>
        private static void check(ImageRWfloat im1, ImageRWfloat im2)
        {
            if (!(im1.NrOfVoxelsX == im2.NrOfVoxelsX &
                im1.NrOfVoxelsY == im2.NrOfVoxelsY &
                im1.NrOfVoxelsZ == im2.NrOfVoxelsZ &
                im1.VoxelSizeX == im2.VoxelSizeX &
                im1.VoxelSizeY == im2.VoxelSizeY &
                im1.VoxelSizeZ == im2.VoxelSizeZ))
            {
                throw new InvalidOperationException("incompatible image sizes or voxel sizes");
            }
        }
        /// <summary>
        /// Central differences in raw value units, neither halved nor divided by the voxel size; a
        /// component is 0 when p lies on or beyond either face of that axis.
        /// </summary>
        public virtual DoubleVector3D gradientSimple(IntPoint3D p)
        {
            DoubleVector3D g; g.x = 0.0; g.y = 0.0; g.z = 0.0;
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
            {
                g.x = (GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z));
            }
            else g.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
            {
                g.y = (GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z));
            }
            else g.y = 0.0f;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
            {
                g.z = (GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1));
            }
            else { g.z = 0.0f; }
            return g;
        }
        /// <summary>
        /// Uses the same stencil as gradientSimple but divides by twice the voxel size, giving
        /// value per mm; this matches the interior of gradient(axis).
        /// </summary>
        public virtual DoublePoint3D gradient(IntPoint3D p)
        {
            DoublePoint3D g; g.x = 0.0; g.y = 0.0; g.z = 0.0;
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
            {
                g.x = (GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z)) / (2.0 * VoxelSizeX);
            }
            else g.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
            {
                g.y = (GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z)) / (2.0 * VoxelSizeY);
            }
            else g.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
            {
                g.z = (GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1)) / (2.0 * VoxelSizeZ);
            }
            else { g.z = 0.0; }
            return g;
        }
        /// <summary>
        /// Fractional version: samples ±1 voxel through the float indexer, so interpolationMode
        /// decides whether neighbors are blended or rounded. A component is 0 unless that
        /// coordinate lies strictly between 0 and N − 1.
        /// </summary>
        public virtual DoublePoint3D gradient(FloatPoint3D p)
        {
            DoublePoint3D g; g.x = 0.0; g.y = 0.0; g.z = 0.0;
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
            {
                g.x = (this[p.z, p.y, p.x + 1.0f] - this[p.z, p.y, p.x - 1.0f]) / (2.0 * VoxelSizeX);
            }
            else g.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
            {
                g.y = (this[p.z, p.y + 1.0f, p.x] - this[p.z, p.y - 1.0f, p.x]) / (2.0 * VoxelSizeY);
            }
            else g.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
            {
                g.z = (this[p.z + 1.0f, p.y, p.x] - this[p.z - 1.0f, p.y, p.x]) / (2.0 * VoxelSizeZ);
            }
            else { g.z = 0.0; }
            return g;
        }
        /// <summary>
        /// One-sided gradient that ignores non-positive neighbors, returning zero if the value at p
        /// itself is not positive. Per axis, a positive backward neighbor gives g = v − back and
        /// becomes the reference; a positive forward neighbor lower than that reference replaces it
        /// with g = fwd − v. Example: v = 5, back = 3, fwd = 1 gives −4; with fwd = 4 the result
        /// stays 2.
        /// </summary>
        public virtual DoublePoint3D gradientAboveZero(FloatPoint3D p)
        {
            DoublePoint3D g; g.x = 0.0; g.y = 0.0; g.z = 0.0;
            float vVal = this[p.z, p.y, p.x]; if (vVal <= 0.0) { return g; }
            float tVal;
            float minVal = vVal;
            if (p.x > 0.0)
            {
                tVal = this[p.z, p.y, p.x - 1.0f];
                if (tVal > 0.0)
                {
                    minVal = tVal; g.x = vVal - tVal;
                }
            }
            // The forward side is tried only below N − 2, so a point one voxel from the far face
            // uses the backward side alone.
            if (p.x < NrOfVoxelsX - 2)
            {
                tVal = this[p.z, p.y, p.x + 1.0f];
                if (tVal > 0.0 && tVal < minVal) g.x = tVal - vVal;
            }
            minVal = vVal;
            if (p.y > 0.0)
            {
                tVal = this[p.z, p.y - 1.0f, p.x];
                if (tVal > 0.0)
                {
                    minVal = tVal; g.y = vVal - tVal;
                }
            }
            if (p.y < NrOfVoxelsY - 2)
            {
                tVal = this[p.z, p.y + 1.0f, p.x];
                if (tVal > 0.0 && tVal < minVal) g.y = tVal - vVal;
            }
            minVal = vVal;
            if (p.z > 0.0)
            {
                tVal = this[p.z - 1.0f, p.y, p.x];
                if (tVal > 0.0)
                {
                    minVal = tVal; g.z = vVal - tVal;
                }
            }
            if (p.z < NrOfVoxelsZ - 2)
            {
                tVal = this[p.z + 1.0f, p.y, p.x];
                if (tVal > 0.0 && tVal < minVal) g.z = tVal - vVal;
            }

            // The raw differences are converted to value per mm at the end.
            g.x /= VoxelSizeX;
            g.y /= VoxelSizeY;
            g.z /= VoxelSizeZ;

            return g;
        }

        /// <summary>
        /// Returns the component of gradient(p) along the direction from c to p, in mm-scaled
        /// space; it is positive when values grow moving away from c. When p equals c there is no
        /// direction and 0 is returned. Example: c = (0,0,0) and p = (2,0,0) give g.x.
        /// </summary>
        public virtual double projectedGradient(IntPoint3D p, IntPoint3D c)
        {
            double pG = 0.0;
            DoublePoint3D g = this.gradient(p);
            DoublePoint3D s; s.x = 0.0; s.y = 0.0; s.z = 0.0;
            s.x = (p.x - c.x) * VoxelSizeX;
            s.y = (p.y - c.y) * VoxelSizeY;
            s.z = (p.z - c.z) * VoxelSizeZ;
            double dist = s.x * s.x + s.y * s.y + s.z * s.z;
            if (dist > 0.0)
                pG = (s.x * g.x + s.y * g.y + s.z * g.z) / Math.Sqrt(dist);
            return pG;
        }
        /// <summary>
        /// Zeroes every voxel sequentially; Fill(0.0f) does the same in parallel.
        /// </summary>
        public virtual void Clear()
        {
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        SetVoxel(x, y, z, 0.0f);
                    }
                }
            }
        }
        /// <summary>
        /// Runs in parallel over slices, each iteration writing only its own slice.
        /// </summary>
        public virtual void Fill(float val)
        {
            Parallel.For (0, NrOfVoxelsZ, zz=> 
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        SetVoxel(x, y, zz, val);
                    }
                }
            });
        }
        /// <summary>
        /// Runs sequentially; val is converted to float for SetVoxel.
        /// </summary>
        public virtual void Fill(int val)
        {
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        SetVoxel(x, y, z, val);
                    }
                }
            }
        }
        /// <summary>
        /// Euclidean distance in mm between two voxel positions: points 3 and 4 voxels apart at 0.5
        /// mm give sqrt(1.5² + 2²) = 2.5. The overloads differ only in their point types.
        /// </summary>
        public double pointDist(ColorPoint p, ColorPoint pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return d;
        }
        public double pointDist(IntPoint3D p, IntPoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return d;
        }
        public double pointDist(IntPoint3D p, int x, int y, int z)
        {
            ImageRWfloat im = this;
            double dx = (p.x - x) * im.VoxelSizeX;
            double dy = (p.y - y) * im.VoxelSizeY;
            double dz = (p.z - z) * im.VoxelSizeZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return d;
        }
        public double pointDist(IntPoint3D p, DoublePoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return d;
        }
        public double pointDist(DoublePoint3D p, IntPoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return d;
        }
        public double pointDist(DoublePoint3D p, DoublePoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return d;
        }

		/// <summary>
		/// For each voxel above thresh in the valid region, erases it and every voxel reachable
		/// from it along a strictly descending path of positive values. Erased voxels become 0, so
		/// later seeds in the scan and later descents skip them.
		/// </summary>
		public virtual void removeLargeDistancesDownHill (float thresh) 
		{
			ImageRWfloat im = this;

			// Negative valid extents are replaced by the full extents, and the new values stay
			// stored on this.
			if (im.NrOfVoxelsXValid<0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
			if (im.NrOfVoxelsYValid<0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
			if (im.NrOfVoxelsZValid<0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;

			int nrVoxX, nrVoxY, nrVoxZ;
			// These values become inclusive upper bounds, both for the scan and for clamping the
			// neighborhood.
			nrVoxX = im.NrOfVoxelsXValid - 1;
			nrVoxY = im.NrOfVoxelsYValid - 1;
			nrVoxZ = im.NrOfVoxelsZValid - 1;

			float curVal, nextVal;
			IntPoint3D curPnt, nextPnt;
            // histack is used as a stack whose List never shrinks: nOfHistackElements is the
            // logical top and currentNOfHistackElements the List's count, so popped slots are
            // overwritten instead of reallocated.
            System.Collections.Generic.List<IntPoint3D> histack;
			histack = new System.Collections.Generic.List<IntPoint3D> ();
            int nOfHistackElements = 0;
            int currentNOfHistackElements = 0;
			int z, y, x;

			int i;
			int countOfRemoved = 0;
			for (z = 0; z <= nrVoxZ; z++) {
				for (y = 0; y <= nrVoxY; y++) {
					for (x = 0; x <=  nrVoxX; x++) {
						if (im [z, y, x] > thresh) {
							curPnt = new IntPoint3D (x, y, z);
							if (nOfHistackElements >= currentNOfHistackElements) {
                                histack.Add(curPnt);
								currentNOfHistackElements++;
								nOfHistackElements++;
							} else {
								histack[nOfHistackElements] = curPnt;
								nOfHistackElements++;
							}

							// Depth-first flood. A voxel is not marked when pushed, so several
							// neighbors can push it; the first pop zeroes it, and any later pop
							// reads 0, pushes nothing, yet still adds to countOfRemoved.
							while (nOfHistackElements>0) {
								nOfHistackElements--;
								curPnt = histack[nOfHistackElements];
    							curVal = im [curPnt];
								im [curPnt] = 0.0f; // set to zero to avoid multiple visits;
								countOfRemoved ++;
								// The 3×3×3 neighborhood includes curPnt itself, which is already
								// 0 and fails the test.
								for (i = Math.Max (0, curPnt.z - 1); i <= Math.Min (curPnt.z + 1, nrVoxZ); i++) {
									for (int j = Math.Max (0, curPnt.y - 1); j <= Math.Min (curPnt.y + 1, nrVoxY); j++) {
										for (int k = Math.Max (0, curPnt.x - 1); k <= Math.Min (curPnt.x + 1, nrVoxX); k++) {
											nextVal = im [i, j, k];
											// Only strictly lower positive values are followed:
											// from 9, a neighbor of 7 is taken, while neighbors of
											// 9 or 0 are not.
											if (nextVal > 0.0f && nextVal < curVal) {
                                                nextPnt = new IntPoint3D(k, j, i);
												if (nOfHistackElements >= currentNOfHistackElements) {
                                                    histack.Add(nextPnt);
													currentNOfHistackElements++;
													nOfHistackElements++;
												} else {
													histack[nOfHistackElements] = nextPnt;
													nOfHistackElements++;
												}															
											}
										}
									}
								}
							}
						}
					}
				}
			}
			Console.WriteLine ("removed " + countOfRemoved);
		}
		/// <summary>
		/// Instead of erasing, lifts to thresh every voxel reachable from a voxel above thresh
		/// through non-increasing positive values below thresh; the seeds themselves are lowered to
		/// thresh. Example with thresh 10: from seed 15 along a chain 8, 8, 9, both 8s become 10,
		/// while the 9 is not reached because it exceeds the 8 before it.
		/// </summary>
		public virtual void smearOutLargeDistances (float thresh) 
		{
			ImageRWfloat im = this;

			if (im.NrOfVoxelsXValid<0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
			if (im.NrOfVoxelsYValid<0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
			if (im.NrOfVoxelsZValid<0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;

			int nrVoxX, nrVoxY, nrVoxZ;
			nrVoxX = im.NrOfVoxelsXValid - 1;
			nrVoxY = im.NrOfVoxelsYValid - 1;
			nrVoxZ = im.NrOfVoxelsZValid - 1;

			float curVal, nextVal;
			IntPoint3D curPnt, nextPnt;
            System.Collections.Generic.List<IntPoint3D> histack;
			histack = new System.Collections.Generic.List<IntPoint3D> ();
            int nOfHistackElements = 0;
            int currentNOfHistackElements = 0;
			int z, y, x;

			int i;
			int countOfRemoved = 0;
			for (z = 0; z <= nrVoxZ; z++) {
				for (y = 0; y <= nrVoxY; y++) {
					for (x = 0; x <=  nrVoxX; x++) {
						if (im [z, y, x] > thresh) {
							curPnt = new IntPoint3D (x, y, z);
							if (nOfHistackElements >= currentNOfHistackElements) {
                                histack.Add(curPnt);
								currentNOfHistackElements++;
								nOfHistackElements++;
							} else {
								histack[nOfHistackElements] = curPnt;
								nOfHistackElements++;
							}

							while (nOfHistackElements>0) {
								nOfHistackElements--;
								curPnt = histack[nOfHistackElements];
    							curVal = im [curPnt];
								// A visited voxel holds exactly thresh and pushed neighbors are
								// always below thresh, so a value equal to thresh here marks a
								// duplicate push.
								if (curVal == thresh) continue; // pushed twice and already visited
								im [curPnt] = thresh; // set to thresh to avoid multiple visits;
								countOfRemoved ++;
								for (i = Math.Max (0, curPnt.z - 1); i <= Math.Min (curPnt.z + 1, nrVoxZ); i++) {
									for (int j = Math.Max (0, curPnt.y - 1); j <= Math.Min (curPnt.y + 1, nrVoxY); j++) {
										for (int k = Math.Max (0, curPnt.x - 1); k <= Math.Min (curPnt.x + 1, nrVoxX); k++) {
											nextVal = im [i, j, k];
											// The ≤ lets plateaus spread; the < thresh test stops
											// at voxels already lifted and at other seeds, which
											// the outer scan handles separately.
											if (nextVal > 0.0f && nextVal <= curVal && nextVal < thresh) {
                                                nextPnt = new IntPoint3D(k, j, i);
												if (nOfHistackElements >= currentNOfHistackElements) {
                                                    histack.Add(nextPnt);
													currentNOfHistackElements++;
													nOfHistackElements++;
												} else {
													histack[nOfHistackElements] = nextPnt;
													nOfHistackElements++;
												}															
											}
										}
									}
								}
							}
						}
					}
				}
			}
			Console.WriteLine ("removed " + countOfRemoved);
		}
		/// <summary>
		/// Propagates labels from image down the landscape of this: for each voxel with a positive
		/// label in image, every voxel reached through strictly descending positive values of this
		/// takes that label, unless it already holds an equal or larger one. this is only read;
		/// image is written.
		/// </summary>
		public virtual void smearOutDownHill (ImageRWfloat image) 
		{
			ImageRWfloat im = this;
			if (im.NrOfVoxelsXValid<0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
			if (im.NrOfVoxelsYValid<0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
			if (im.NrOfVoxelsZValid<0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;

			int nrVoxX, nrVoxY, nrVoxZ;
			nrVoxX = im.NrOfVoxelsXValid - 1;
			nrVoxY = im.NrOfVoxelsYValid - 1;
			nrVoxZ = im.NrOfVoxelsZValid - 1;

			float curVal, imVal, nextVal;
			IntPoint3D curPnt, nextPnt;
            System.Collections.Generic.List<IntPoint3D> histack;
       		histack = new System.Collections.Generic.List<IntPoint3D> ();
            int nOfHistackElements = 0;
            int currentNOfHistackElements = 0;

            int z, y, x;
            
            int i;
            int countOfRemoved = 0;
            // Seeds are scanned from index 2 up to the valid maximum minus 2 on each axis, so
            // positive labels within two voxels of the valid faces never start a spread, though
            // spreads can still reach them.
            for (z = 2; z <= nrVoxZ-2; z++) {
                for (y = 2; y <= nrVoxY-2; y++) {
                    for (x = 2; x <= nrVoxX-2; x++) {
                        // The scan reads image after earlier spreads have written to it, so a
                        // voxel that received a label becomes a seed itself when the scan arrives
                        // there.
                        if ((imVal = image [z, y, x]) > 0) {
                            curPnt = new IntPoint3D (x, y, z);
                            if (nOfHistackElements >= currentNOfHistackElements) {
                                histack.Add(curPnt);
                                currentNOfHistackElements++;
                                nOfHistackElements++;
                            } else {
                                histack[nOfHistackElements] = curPnt;
                                nOfHistackElements++;
                            }

                            while (nOfHistackElements>0) {
                                nOfHistackElements--;
                                curPnt = histack[nOfHistackElements];
                                curVal = im [curPnt];
                                image [curPnt] = imVal;
                                countOfRemoved ++;
                                for (i = Math.Max (0, curPnt.z - 1); i <= Math.Min (curPnt.z + 1, nrVoxZ); i++) {
                                    for (int j = Math.Max (0, curPnt.y - 1); j <= Math.Min (curPnt.y + 1, nrVoxY); j++) {
                                        for (int k = Math.Max (0, curPnt.x - 1); k <= Math.Min (curPnt.x + 1, nrVoxX); k++) {
                                            nextVal = im [i, j, k];
                                            // Requiring image < imVal means every accepted push
                                            // raises a label, which bounds the work; curVal is the
                                            // value of this at the popped voxel, not at the seed.
                                            if (nextVal > 0.0f && nextVal < curVal && image[i,j,k] < imVal) {
                                                nextPnt = new IntPoint3D(k, j, i);
                                                if (nOfHistackElements >= currentNOfHistackElements) {
                                                    histack.Add(nextPnt);
                                                    currentNOfHistackElements++;
                                                    nOfHistackElements++;
                                                } else {
                                                    histack[nOfHistackElements] = nextPnt;
                                                    nOfHistackElements++;
                                                }															
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            Console.WriteLine ("spread " + countOfRemoved);
        }
        /// <summary>
        /// Returns an image whose value at each positive voxel of this is the number of voxels
        /// reachable from it along strictly descending positive values, itself included. this is
        /// zeroed during each search and restored afterwards, so each seed's count is independent
        /// of the others.
        /// </summary>
        public virtual ImageRWfloat trickleDownSteepest()
        {
            ImageRWfloat im = this;
            // The counts go into a separate ImageRWfloatSlices, so the landscape in this is never
            // overwritten by them.
            ImageRWfloat imNvv = new ImageRWfloatSlices(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);

            if (im.NrOfVoxelsXValid<0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
            if (im.NrOfVoxelsYValid<0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
            if (im.NrOfVoxelsZValid<0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;

            int nrVoxX, nrVoxY, nrVoxZ;
            nrVoxX = im.NrOfVoxelsXValid - 1;
            nrVoxY = im.NrOfVoxelsYValid - 1;
            nrVoxZ = im.NrOfVoxelsZValid - 1;

            float nextVal;
            IntPoint3D curPnt, nextPnt;

            // vhistack and ahistack record every visited point with its value before zeroing, for
            // the restore step; histack and weightStack form the working stack and are grown in
            // the same never-shrinking way as the stacks in the flood methods.
            System.Collections.Generic.List<IntPoint3D> vhistack = new System.Collections.Generic.List<IntPoint3D>();
			System.Collections.Generic.List<float> ahistack = new System.Collections.Generic.List<float>();
            System.Collections.Generic.List<IntPoint3D> histack = new System.Collections.Generic.List<IntPoint3D>();
			System.Collections.Generic.List<float> weightStack = new System.Collections.Generic.List<float>();

            int nhisstackInit = 0;
            int nhisstack = 0;

            // prefix h gehoert zu histack
            // prefix v gehoert zu vhistack
            // prefix a gehoert zu ahistack

            {
                int z, y, x;
                for (z = 0; z <= nrVoxZ; z++)
                {
                    for (y = 0; y <= nrVoxY; y++)
                    {
                        for (x = 0; x <= nrVoxX; x++)
                        {
                            if (im.GetVoxel(x, y, z) > 0)
                            {
                                ahistack.Clear();
                                vhistack.Clear();
                                curPnt = new IntPoint3D(x, y, z);
                                if (nhisstack >= nhisstackInit)
                                {
                                    histack.Add(curPnt);
									weightStack.Add(im[z,y,x]);
                                    nhisstackInit++;
                                    nhisstack++;
                                }
                                else
                                {
                                    histack[nhisstack] = curPnt;
									weightStack[nhisstack] = im[z,y,x];
                                    nhisstack++;
                                }
                                // The seed is recorded and zeroed before the search, so the
                                // neighborhood loop cannot push it again.
                                ahistack.Add(im[z,y,x]);

                                vhistack.Add(curPnt);

                                im.SetVoxel(x, y, z, 0.0f); // set to zero to avoid multiple visits;

                                while (nhisstack > 0)
                                {
                                    nhisstack--;
                                    curPnt = histack[nhisstack];
									// weightStack keeps the value a voxel had when it was pushed,
									// because the voxel itself is already 0 in im by the time it
									// is popped.
									float curWeight=weightStack[nhisstack];
                                    for (int i = Math.Max(0, curPnt.z - 1); i <= Math.Min(curPnt.z + 1, nrVoxZ); i++)
                                    {
                                        for (int j = Math.Max(0, curPnt.y - 1); j <= Math.Min(curPnt.y + 1, nrVoxY); j++)
                                        {
                                            for (int k = Math.Max(0, curPnt.x - 1); k <= Math.Min(curPnt.x + 1, nrVoxX); k++)
                                            {
                                                nextVal = im.GetVoxel(k, j, i);
                                                // Zeroing on push means each voxel enters the stack
                                                // at most once per seed, so the count has no
                                                // duplicates. Example: a line of values 5, 3, 1
                                                // gives 3 at the 5, 2 at the 3 and 1 at the 1.
                                                if (nextVal > 0.0 && nextVal < curWeight)
                                                {
                                                    nextPnt = new IntPoint3D(k, j, i);
                                                    if (nhisstack >= nhisstackInit)
                                                    {
                                                        histack.Add(nextPnt);
                    						    		weightStack.Add(nextVal);
                                                        nhisstackInit++;
                                                        nhisstack++;
                                                    }
                                                    else
                                                    {
                                                        histack[nhisstack] = nextPnt;
                        								weightStack[nhisstack] = nextVal;
                                                        nhisstack++;
                                                    }
                                                    ahistack.Add(nextVal);
								    				vhistack.Add(nextPnt);
                                                    im.SetVoxel(k, j, i, 0.0f);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Restores the recorded values, so the next seed in the scan sees
                                // the landscape unchanged.
                                for (int i = 0; i < vhistack.Count; i++)
                                {
                                    im[vhistack[i]] = ahistack[i];
                                }
                                // The count is stored at the seed; voxels of this that are not
                                // positive are never written in imNvv.
                                imNvv.SetVoxel(x, y, z, (float)vhistack.Count);
                            }
                        }
                    }
                }
            }
            return imNvv;
        }
    }
}
