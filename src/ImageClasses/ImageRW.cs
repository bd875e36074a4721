/*
 * Defines an abstract 3-D volume of integer voxels whose storage comes from subclasses through
 * GetVoxel, SetVoxel and HasVoxelData; every other member reaches this volume's voxels only
 * through those two methods. On top of them it offers voxel-to-millimetre conversion, dimension
 * checks, and indexers that sample fractional positions by trilinear, tricubic, Catmull-Rom,
 * quadratic or nearest-neighbour interpolation as chosen by interpolationMode. It also computes
 * finite-difference gradients and Laplacians, runs an in-place two-pass distance transform, writes
 * ICS header and IDS data file pairs in several slice orientations, renders slices to GDI and WPF
 * bitmaps with level and window, and runs a mean-shift value filter. The cubic and quadratic
 * sampling paths keep a small neighbourhood cache in instance fields between calls. Many of the
 * public fields are metadata that no method here reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using Geometry;

namespace ImageClasses
{
    /// <summary>
    /// GetVoxel and SetVoxel take x, y, z, while the int and double indexers take z first; mixing
    /// the two orders silently transposes axes.
    /// </summary>
    public abstract class ImageRW : Interfaces.IImageVolume
    {
        /// <summary>
        /// A negative value marks the valid extent as unset. distanceTransform replaces it with the
        /// full size and processes only the block inside these extents, so voxels beyond it keep
        /// their values.
        /// </summary>
        public int NrOfVoxelsXValid = -1;
        public int NrOfVoxelsYValid = -1;
        public int NrOfVoxelsZValid = -1;
        public int maxValidHU = 4000; // exclude output volume
        public int maxValidValue = 5000; // include carina points, etc.
        
        public const int nonDefVal = 0;
        public double sliceThickness;
        public double origSliceThickness;
        public ImageType imageType;
        public BoundaryType boundaryMode = BoundaryType.reflected;
        /// <summary>
        /// Selects the path taken by the float and double indexers. The float indexer knows only
        /// trilinear and falls back to nearest neighbour for anything else, while the double
        /// indexer also handles tricubic, Catmull-Rom, Franz quadratic-cubic and triquadratic.
        /// gradient(DoublePoint3D), gradientMag, GetGradVectorSimple(DoublePoint3D),
        /// meanShiftFilter26 and the sagittal bitmap all sample through these indexers, so changing
        /// this changes their results.
        /// </summary>
        public InterpolationType interpolationMode = InterpolationType.trilinear;
        public string description;
        public string fileName;
        public string fullFileName;
        public DoublePoint3D originMM;
        public DoublePoint3D originTopMM;
        public IntPoint3D origin;
        public double GaussSupport = 2.0;
        public IntPoint3D boundingBoxMax;
        public IntPoint3D boundingBoxMin;
        public IntPoint3D boundingBoxScale;
        public ImageRW parentImage = null;
        public int smoothXYiter;
        public int anisoFilterIter = 0;
        public ImageRW subIm = null;
        public List<ImageRW> scalePyr = null;
        public List<double> scalePyrSigma = null;
        public SubsamplingMode subsamplingMode;
        public List<ImageRW> scaleSpace = null;
        public List<double> scaleSpaceSigma = null;
        public ImageEncoding encoding = ImageEncoding.LittleEndian;
        public string Contrast_Type = "-"; // CT, T1, T2, 

        public double[] windowWidthSliceWise = null;
        public double[] windowCenterSliceWise = null;

        public const int HUoffset = 1000;
        public const int DefaultHUoffset = HUoffset;

        public bool IsDiffusionWeighted = false;
        public double Diffusion_B_Factor = 0;
        public string Diffusion_Anisotropy_Type = "-"; // ISOTROPIC, ANISOTROPIC, "-"
        public double DynamicScanTime;

        /// <summary>
        /// Written with three decimals into the .ics header by every 16-bit writer, unchanged even
        /// when a writer reorders the axes.
        /// </summary>
        public Geometry.DoublePoint3D ImagePositionPatient = new DoublePoint3D(); // right, anterior, superior
        public const double DistScale = 100.0; // the distances are in 1/DistScale mm
        public const int HighDistVal = 32000;
        /// <summary>
        /// Used for every floating-point value written to .ics headers so the decimal separator is
        /// a point whatever the current thread culture is.
        /// </summary>
        public static CultureInfo culture_en_US = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Cache of the 4x4x4 neighbourhood for the tricubic and Catmull-Rom paths of the double
        /// indexer, indexed [x][y][z] and allocated on first use.
        /// </summary>
        private double[][][] sample4;
        /// <summary>
        /// Cache of the 3x3x3 neighbourhood for the two quadratic paths, laid out like sample4.
        /// </summary>
        private double[][][] sample3;

        /// <summary>
        /// One interpolator instance per mode, reused by every lookup on this volume.
        /// </summary>
        private TricubicInterpolator tricubicInterpolator = new TricubicInterpolator();
        private TriCatmullRomInterpolator triCatmullRomInterpolator = new TriCatmullRomInterpolator();
        private TriFranzQuadraticCubicInterpolator triFranzQuadraticCubicInterpolator = new TriFranzQuadraticCubicInterpolator();
        private TriQuadraticInterpolator triQuadraticInterpolator = new TriQuadraticInterpolator();
        /// <summary>
        /// Base voxel of the neighbourhood currently held in sample4. Starting at (-1, -1, -1),
        /// which no in-range floor index can equal, forces the first lookup to fill the cache.
        /// </summary>
        private IntPoint3D samplePoint4 = new IntPoint3D(-1, -1, -1);
        /// <summary>
        /// Rounded centre of the neighbourhood held in sample3, with the same initial value.
        /// </summary>
        private IntPoint3D samplePoint3 = new IntPoint3D(-1, -1, -1);

        /// <summary>
        /// Storage primitive of the subclass; no caller in this class checks the bool it returns.
        /// </summary>
        public abstract bool SetVoxel(int x, int y, int z, int val);

        /// <summary>
        /// Coordinates are in x, y, z order; every sampling, gradient, export and rendering method
        /// here reads voxels through this method.
        /// </summary>
        public abstract int GetVoxel(int x, int y, int z);

        public abstract bool HasVoxelData { get; }

        /// <summary>
        /// The extents are plain stored values that nothing here checks against the subclass's
        /// storage, so they must be set to match it before any sampling or export.
        /// </summary>
        protected int nrOfVoxelsX = 0;
        public int NrOfVoxelsX
        {
            get { return nrOfVoxelsX; }
            set { nrOfVoxelsX = value; }
        }
        protected int nrOfVoxelsY = 0;
        public int NrOfVoxelsY
        {
            get { return nrOfVoxelsY; }
            set { nrOfVoxelsY = value; }
        }
        protected int nrOfVoxelsZ = 0;
        public int NrOfVoxelsZ
        {
            get { return nrOfVoxelsZ; }
            set { nrOfVoxelsZ = value; }
        }
        /// <summary>
        /// Voxel sizes divide gradients, set step lengths in distanceTransform, go into the .ics
        /// scale line and set the aspect of the scaled bitmaps. At the default of 0, double
        /// division in convertPointToVoxel or gradient gives infinity or NaN, not an exception.
        /// </summary>
        protected double voxelSizeX = 0;
        public double VoxelSizeX
        {
            get { return voxelSizeX; }
            set { voxelSizeX = value; }
        }
        protected double voxelSizeY = 0;
        public double VoxelSizeY
        {
            get { return voxelSizeY; }
            set { voxelSizeY = value; }
        }
        protected double voxelSizeZ = 0;
        public double VoxelSizeZ
        {
            get { return voxelSizeZ; }
            set { voxelSizeZ = value; }
        }
        /// <summary>
        /// Scales each index by its voxel size without adding any origin, so the result is relative
        /// to voxel (0, 0, 0). For example (10, 20, 5) with sizes 0.5, 0.5, 2.0 becomes (5, 10,
        /// 10).
        /// </summary>
        public DoublePoint3D convertPointToMM(IntPoint3D p)
        {
            return new DoublePoint3D(p.x * voxelSizeX,
                p.y * voxelSizeY,
                p.z * voxelSizeZ);
        }
        /// <summary>
        /// Divides by the voxel sizes; how the double quotients become integers depends on the
        /// IntPoint3D constructor.
        /// </summary>
        public IntPoint3D convertPointToVoxel(DoublePoint3D pMM)
        {
            return new IntPoint3D(pMM.x / voxelSizeX,
                pMM.y / voxelSizeY,
                pMM.z / voxelSizeZ);
        }


        /// <summary>
        /// Compares voxel counts only; voxel sizes may differ.
        /// </summary>
        public bool HasEqualDimensionsTo(Interfaces.IImageVolume imageVolume)
        {
            return (imageVolume.NrOfVoxelsX == this.NrOfVoxelsX) && (imageVolume.NrOfVoxelsY == this.NrOfVoxelsY) && (imageVolume.NrOfVoxelsZ == this.NrOfVoxelsZ);
        }

        /// <summary>
        /// Also compares voxel sizes per axis with a 0.01 mm tolerance, so 0.500 and 0.508 count as
        /// equal while 0.50 and 0.52 do not.
        /// </summary>
        public bool HasEqualDimensionsAndResolutionTo(Interfaces.IImageVolume imageVolume)
        {
            double epsMm = 0.01;

            return
                (imageVolume.NrOfVoxelsX == this.NrOfVoxelsX) && (imageVolume.NrOfVoxelsY == this.NrOfVoxelsY) && (imageVolume.NrOfVoxelsZ == this.NrOfVoxelsZ) //
                &&
                (Math.Abs(imageVolume.VoxelSizeX - this.VoxelSizeX) < epsMm) && (Math.Abs(imageVolume.VoxelSizeY-this.VoxelSizeY)<epsMm) && (Math.Abs(imageVolume.VoxelSizeZ-this.VoxelSizeZ)<epsMm)
                ;
        }

        protected bool signed;
        public bool Signed
        {
            get { return signed; }
            set { signed = value; }
        }
        /// <summary>
        /// Of the rescale fields, only Intercept is carried over by Copy; no method here applies
        /// slope or intercept to voxel values.
        /// </summary>
        protected double intercept;
        public double Intercept
        {
            get { return intercept; }
            set { intercept = value; }
        }
        protected double slope;
        public double Slope
        {
            get { return slope; }
            set { slope = value; }
        }
        public int NrBitsStored { get; set; }
        public int HighBitPosition { get; set; }

        private int[] instanceNumber;
        private double[] sliceLocation;

        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
        }

        public double[] SliceLocation
        {
            get { return sliceLocation; }
            set { sliceLocation = value; }
        }

        /// <summary>
        /// Takes z first, then y, then x, and passes them straight to GetVoxel and SetVoxel in x,
        /// y, z order. There is no bounds check here, so an out-of-range index gets whatever the
        /// subclass does.
        /// </summary>
        public int this[int z, int y, int x]
        {
            get
            {
                return this.GetVoxel(x, y, z);
            }
            set
            {
                this.SetVoxel(x, y, z, value);
            }
        }

        /// <summary>
        /// Same test as HasEqualDimensionsTo; voxel sizes are not compared.
        /// </summary>
        public bool equalDimsTo(Interfaces.IImageVolume otherIm)
        {
            return HasEqualDimensionsTo(otherIm);
        }

        /// <summary>
        /// Test if p of the ir_lib image.
        /// </summary>
        public bool IsInImage(IntPoint3D p)
        {
            // Bounds are half-open on each axis: 0 is inside and NrOfVoxels is outside.
            if (p.x >= 0 && p.x < NrOfVoxelsX &&
                p.y >= 0 && p.y < NrOfVoxelsY &&
                p.z >= 0 && p.z < NrOfVoxelsZ)
                return true;
            return false;
        }
        /// <summary>
        /// Narrows by a cast. In the default unchecked context, values outside 0..65535 wrap, so
        /// 70000 becomes 4464.
        /// </summary>
        public virtual ushort GetVoxel16(int x, int y, int z)
        {
            return (ushort)this.GetVoxel(x, y, z);
        }
        /// <summary>
        /// Same narrowing to a byte, so 300 becomes 44 and -1 becomes 255.
        /// </summary>
        public virtual byte GetVoxel8(int x, int y, int z)
        {
            return (byte)this.GetVoxel(x, y, z);
        }
        /// <summary>
        /// Point form of the integer indexer; reads and writes go straight to GetVoxel and
        /// SetVoxel.
        /// </summary>
        public virtual int this[IntPoint3D p]
        {
            get
            {
                return this.GetVoxel(p.x, p.y, p.z);
            }
            set
            {
                this.SetVoxel(p.x, p.y, p.z, value);
            }
        }

        /// <summary>
        /// Forwards to the double indexer, so the result follows interpolationMode and a point
        /// outside the volume yields 0 there.
        /// </summary>
        public virtual int this[DoublePoint3D p]
        {
            get
            {
                return this[p.z, p.y, p.x];
            }
        }

        /// <summary>
        /// Float sampling has only the trilinear branch. Every other interpolationMode, including
        /// the cubic and quadratic ones, falls through to nearest neighbour here, unlike the double
        /// indexer.
        /// </summary>
        public virtual int this[float z, float y, float x]
        {
            get
            {
                int x1, x2, y1, y2, z1, z2;
                float dx, dx_, dy, dy_, dz, dz_;
                float val;

                if (interpolationMode == InterpolationType.trilinear)
                {
                    // For optimized time performance, the calculation is programmed inline with one very long line
                    x1 = (int)x;
                    // The upper neighbour is clamped to the last index, so at the far edge both
                    // corners are the same voxel and the weights still sum to one.
                    x2 = Math.Min(x1 + 1, NrOfVoxelsX - 1);
                    y1 = (int)y;
                    y2 = Math.Min(y1 + 1, NrOfVoxelsY - 1);
                    z1 = (int)z;
                    z2 = Math.Min(z1 + 1, NrOfVoxelsZ - 1);
                    // Fractions come from truncation. x = 2.25 gives x1 = 2, dx = 0.25 and dx_ =
                    // 0.75, so voxel values 100 and 200 along x blend to 125.
                    dx = x - x1;
                    dx_ = 1.0f - dx;
                    dy = y - y1;
                    dy_ = 1.0f - dy;
                    dz = z - z1;
                    dz_ = 1.0f - dz;

                    // Only the lower corner is range-checked because the upper one is already
                    // clamped; a lower corner outside the volume makes the sample 0.
                    if (x1 >= 0 && x1 < NrOfVoxelsX && y1 >= 0 && y1 < NrOfVoxelsY && z1 >= 0 && z1 < NrOfVoxelsZ)
                    {
                        val = ((dx_ * this.GetVoxel(x1, y1, z1) + dx * this.GetVoxel(x2, y1, z1)) * dy_ +
                            (dx_ * this.GetVoxel(x1, y2, z1) + dx * this.GetVoxel(x2, y2, z1)) * dy) * dz_ +
                            ((dx_ * this.GetVoxel(x1, y1, z2) + dx * this.GetVoxel(x2, y1, z2)) * dy_ +
                            (dx_ * this.GetVoxel(x1, y2, z2) + dx * this.GetVoxel(x2, y2, z2)) * dy) * dz;
                    }
                    else
                        val = 0f;

                    // The cast truncates toward zero. Unlike the double indexer, a negative result
                    // is passed through unchanged.
                    return (int)(val);
                }
                // nearest neighbour interpolation
                int ix = (int)Math.Round(x);
                int iy = (int)Math.Round(y);
                int iz = (int)Math.Round(z);
                // Math.Round rounds halves to even by default, so 2.5 picks voxel 2 and 3.5 picks
                // voxel 4; a rounded index outside the volume gives 0.
                if (ix >= 0 && ix < NrOfVoxelsX && iy >= 0 && iy < NrOfVoxelsY && iz >= 0 && iz < NrOfVoxelsZ)
                    return this[iz, iy, ix];
                return 0;
            }
        }

        /// <summary>
        /// Main sampling indexer. It converts the coordinates to float first, so they keep only
        /// about seven significant digits, then dispatches on interpolationMode. Every path returns
        /// 0 outside the volume, and only the nearest-neighbour path can return a negative value,
        /// since it returns the raw voxel.
        /// </summary>
        public virtual int this[double zd, double yd, double xd]
        {
            get
            {
                float x = (float)xd;
                float y = (float)yd;
                float z = (float)zd;
                int xInt1, xInt2, yInt1, yInt2, zInt1, zInt2;
                float dx, dx_, dy, dy_, dz, dz_;
                float val;

                if (interpolationMode == InterpolationType.trilinear)
                {
                    // For optimized time performance, the calculation is programmed inline with one very long line
                    xInt1 = (int)x;
                    // A lower index at or past the last voxel returns 0 at once. The upper index
                    // is then clamped, so sampling at exactly NrOfVoxelsX - 1 still returns that
                    // voxel.
                    if (xInt1 >= this.NrOfVoxelsX)
                        return 0;
                    xInt2 = xInt1 + 1;
                    if (xInt2 >= this.NrOfVoxelsX)
                        xInt2 = this.NrOfVoxelsX - 1;
                    yInt1 = (int)y;
                    if (yInt1 >= this.NrOfVoxelsY)
                        return 0;
                    yInt2 = yInt1 + 1;
                    if (yInt2 >= this.NrOfVoxelsY)
                        yInt2 = this.NrOfVoxelsY - 1;
                    zInt1 = (int)z;
                    if (zInt1 >= this.NrOfVoxelsZ)
                        return 0;
                    zInt2 = zInt1 + 1;
                    if (zInt2 >= this.NrOfVoxelsZ)
                        zInt2 = this.NrOfVoxelsZ - 1;

                    dx = x - xInt1;
                    dx_ = 1.0f - dx;
                    dy = y - yInt1;
                    dy_ = 1.0f - dy;
                    dz = z - zInt1;
                    dz_ = 1.0f - dz;

                    // The upper corners are already clamped, so in practice this test rejects only
                    // negative lower corners.
                    if (xInt1 >= 0 && xInt2 < NrOfVoxelsX && yInt1 >= 0 && yInt2 < NrOfVoxelsY && zInt1 >= 0 && zInt2 < NrOfVoxelsZ)
                    {
                        val = ((dx_ * this.GetVoxel(xInt1, yInt1, zInt1) + dx * this.GetVoxel(xInt2, yInt1, zInt1)) * dy_ +
                            (dx_ * this.GetVoxel(xInt1, yInt2, zInt1) + dx * this.GetVoxel(xInt2, yInt2, zInt1)) * dy) * dz_ +
                            ((dx_ * this.GetVoxel(xInt1, yInt1, zInt2) + dx * this.GetVoxel(xInt2, yInt1, zInt2)) * dy_ +
                            (dx_ * this.GetVoxel(xInt1, yInt2, zInt2) + dx * this.GetVoxel(xInt2, yInt2, zInt2)) * dy) * dz;
                    }
                    else
                        val = 0f;

                    // A negative interpolated value becomes 0 before truncation: -3.7 gives 0 and
                    // 125.9 gives 125.
                    return (int)(Math.Max(0.0f, val));
                }

                int xIntR, yIntR;
                if (interpolationMode == InterpolationType.tricubic ||
                    interpolationMode == InterpolationType.Catmull_Rom)
                {
                    // Allocated once per instance and reused for every later cubic lookup.
                    if (sample4 == null)
                    {
                        sample4 = new double[4][][];
                        for (xIntR = 0; xIntR < 4; xIntR++)
                        {
                            sample4[xIntR] = new double[4][];
                            for (yIntR = 0; yIntR < 4; yIntR++)
                                sample4[xIntR][yIntR] = new double[4];
                        }
                    }

                    // These checks use the original double values, so a point below 0 or at
                    // NrOfVoxels on any axis returns 0 before the cache is touched.
                    if (xd < 0f || xd >= this.nrOfVoxelsX) return 0;
                    if (yd < 0f || yd >= this.nrOfVoxelsY) return 0;
                    if (zd < 0f || zd >= this.nrOfVoxelsZ) return 0;

                    // The base cell is the floor of each coordinate, and the 4x4x4 neighbourhood
                    // spans base - 1 to base + 2 on each axis.
                    IntPoint3D newPoint4 = new IntPoint3D((int)(Math.Floor(xd)), (int)(Math.Floor(yd)), (int)(Math.Floor(zd)));
                    // The neighbourhood is re-read only when the base cell changes, so consecutive
                    // samples inside one cell cost no GetVoxel calls.
                    if (newPoint4.x != samplePoint4.x || newPoint4.y != samplePoint4.y || newPoint4.z != samplePoint4.z)
                    {
                        samplePoint4 = newPoint4;
                        for (int iz = 0; iz < 4; iz++)
                        {
                            // Neighbours outside the volume are clamped to the nearest edge index.
                            // At base 0, the sample at offset -1 therefore repeats voxel 0, and
                            // near the far edge the last voxel is repeated.
                            int izg = Math.Min(Math.Max(0, newPoint4.z - 1 + iz), nrOfVoxelsZ - 1);
                            for (int iy = 0; iy < 4; iy++)
                            {
                                int iyg = Math.Min(Math.Max(0, newPoint4.y - 1 + iy), nrOfVoxelsY - 1);
                                for (int ix = 0; ix < 4; ix++)
                                {
                                    int ixg = Math.Min(Math.Max(0, newPoint4.x - 1 + ix), nrOfVoxelsX - 1);
                                    sample4[ix][iy][iz] = this.GetVoxel(ixg, iyg, izg);
                                }
                            }
                        }
                    }
                    double val4;
                    // Offsets passed to the interpolator lie in [0, 1) relative to the base cell.
                    // For xd = 3.4 the base is 3, the samples cover x = 2..5 and the x offset is
                    // 0.4.
                    if (interpolationMode == InterpolationType.tricubic)
                        val4 = tricubicInterpolator.getValue(sample4, xd - newPoint4.x, yd - newPoint4.y, zd - newPoint4.z);
                    else
                        val4 = triCatmullRomInterpolator.getValue(sample4, xd - newPoint4.x, yd - newPoint4.y, zd - newPoint4.z);
                    // The result is rounded to the nearest integer, and a negative result becomes
                    // 0.
                    val4 = Math.Max(0, Math.Round(val4));
                    return (int)val4;
                }

                if (interpolationMode == InterpolationType.Franz_quadratic_cubic ||
                    interpolationMode == InterpolationType.triquadratic)
                {
                    // Allocated once per instance like sample4.
                    if (sample3 == null)
                    {
                        sample3 = new double[3][][];
                        for (xIntR = 0; xIntR < 3; xIntR++)
                        {
                            sample3[xIntR] = new double[3][];
                            for (yIntR = 0; yIntR < 3; yIntR++)
                                sample3[xIntR][yIntR] = new double[3];
                        }
                    }
                    if (xd < 0f || xd >= this.nrOfVoxelsX) return 0;
                    if (yd < 0f || yd >= this.nrOfVoxelsY) return 0;
                    if (zd < 0f || zd >= this.nrOfVoxelsZ) return 0;

                    // The quadratic paths centre their 3x3x3 neighbourhood on the rounded
                    // coordinate, spanning centre - 1 to centre + 1, so offsets lie in [-0.5,
                    // 0.5]. For xd = 3.6 the centre is 4, the samples cover x = 3..5 and the x
                    // offset is -0.4.
                    IntPoint3D newPoint3 = new IntPoint3D((int)(Math.Round(xd)), (int)(Math.Round(yd)), (int)(Math.Round(zd)));
                    // As with sample4, the cache is refilled only when the rounded centre changes,
                    // and out-of-range neighbours are clamped to the edge.
                    if (newPoint3.x != samplePoint3.x || newPoint3.y != samplePoint3.y || newPoint3.z != samplePoint3.z)
                    {
                        samplePoint3 = newPoint3;
                        for (int iz = 0; iz < 3; iz++)
                        {
                            int izg = Math.Min(Math.Max(0, newPoint3.z - 1 + iz), nrOfVoxelsZ - 1);
                            for (int iy = 0; iy < 3; iy++)
                            {
                                int iyg = Math.Min(Math.Max(0, newPoint3.y - 1 + iy), nrOfVoxelsY - 1);
                                for (int ix = 0; ix < 3; ix++)
                                {
                                    int ixg = Math.Min(Math.Max(0, newPoint3.x - 1 + ix), nrOfVoxelsX - 1);
                                    sample3[ix][iy][iz] = this.GetVoxel(ixg, iyg, izg);
                                }
                            }
                        }
                    }
                    double val3;
                    if (interpolationMode == InterpolationType.Franz_quadratic_cubic)
                        val3 = triFranzQuadraticCubicInterpolator.getValue(sample3, xd - newPoint3.x, yd - newPoint3.y, zd - newPoint3.z);
                    else
                    {
                        val3 = triQuadraticInterpolator.getValue(sample3, xd - newPoint3.x, yd - newPoint3.y, zd - newPoint3.z);
                    }
                    // Rounded and clamped at 0 like the cubic paths.
                    val3 = Math.Max(0, Math.Round(val3));
                    return (int)val3;
                }

                // Any mode not handled above falls back to nearest neighbour on the
                // float-converted coordinates, with the same half-to-even rounding and 0 outside
                // the volume.
                int ix2 = (int)Math.Round(x);
                int iy2 = (int)Math.Round(y);
                int iz2 = (int)Math.Round(z);
                if (ix2 >= 0 && ix2 < NrOfVoxelsX && iy2 >= 0 && iy2 < NrOfVoxelsY && iz2 >= 0 && iz2 < NrOfVoxelsZ)
                    return this[iz2, iy2, ix2];
                return 0;
            }
        }

        /// <summary>
        /// Each component is the difference of the two neighbours along that axis divided by a
        /// single voxel size, not by the two-voxel spacing. Neighbours 100 and 140 along x with
        /// VoxelSizeX 0.5 give 80. A component is 0 when the voxel lies on the first or last plane
        /// of that axis; the others are still computed.
        /// </summary>
        public virtual DoublePoint3D gradient(IntPoint3D p)
        {
            DoublePoint3D result = new DoublePoint3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                result.x = (GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z)) / this.VoxelSizeX;
            else
                result.x = 0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                result.y = (GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z)) / this.VoxelSizeY;
            else
                result.y = 0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                result.z = (GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1)) / this.VoxelSizeZ;
            else
                result.z = 0;
            return result;
        }

        /// <summary>
        /// Same scheme at fractional positions, reading neighbours through the double indexer so
        /// they follow interpolationMode. Only the centre is tested against the bounds, so a ±1
        /// sample may fall outside the volume and take that indexer's out-of-range result.
        /// </summary>
        public virtual DoublePoint3D gradient(DoublePoint3D pp)
        {
            DoublePoint3D result = new DoublePoint3D();
            if (pp.x > 0.0 && pp.x < NrOfVoxelsX - 1)
                result.x = (this[pp.z, pp.y, pp.x + 1] - this[pp.z, pp.y, pp.x - 1]) / this.VoxelSizeX;
            else
                result.x = 0.0;
            if (pp.y > 0.0 && pp.y < NrOfVoxelsY - 1)
                result.y = (this[pp.z, pp.y + 1, pp.x] - this[pp.z, pp.y - 1, pp.x]) / this.VoxelSizeY;
            else
                result.y = 0.0;
            if (pp.z > 0.0 && pp.z < NrOfVoxelsZ - 1)
                result.z = (this[pp.z + 1, pp.y, pp.x] - this[pp.z - 1, pp.y, pp.x]) / this.VoxelSizeZ;
            else
                result.z = 0.0;
            return result;
        }

        /// <summary>
        /// Bilinear sampling within the integer slice z, used by toBitmapSourceScaled. It ignores
        /// interpolationMode, clamps negative results to 0 and returns 0 when z or a lower index is
        /// out of range.
        /// </summary>
        public virtual int this[int z, double yd, double xd]
        {
            get
            {
                float x = (float)xd;
                float y = (float)yd;
                int xInt1, xInt2, yInt1, yInt2;
                float dx, dx_, dy, dy_;
                float val;

                xInt1 = (int)x;
                // A lower index past the end returns 0 at once; the upper index is then clamped to
                // the last column, and likewise for rows below.
                if (xInt1 >= this.NrOfVoxelsX)
                    return 0;
                xInt2 = xInt1 + 1;
                if (xInt2 >= this.NrOfVoxelsX)
                    xInt2 = this.NrOfVoxelsX - 1;

                yInt1 = (int)y;
                if (yInt1 >= this.NrOfVoxelsY)
                    return 0;
                yInt2 = yInt1 + 1;
                if (yInt2 >= this.NrOfVoxelsY)
                    yInt2 = this.NrOfVoxelsY - 1;

                dx = x - xInt1;
                dx_ = 1.0f - dx;
                dy = y - yInt1;
                dy_ = 1.0f - dy;

                // Example: x = 10.5 and y = 4.0 blend voxels 10 and 11 of row 4 equally, because
                // dy = 0 removes the contribution of row 5.
                if (xInt1 >= 0 && xInt2 < NrOfVoxelsX && yInt1 >= 0 && yInt2 < NrOfVoxelsY && z >= 0 && z < NrOfVoxelsZ)
                    val = (dx_ * this.GetVoxel(xInt1, yInt1, z) + dx * this.GetVoxel(xInt2, yInt1, z)) * dy_ +
                       (dx_ * this.GetVoxel(xInt1, yInt2, z) + dx * this.GetVoxel(xInt2, yInt2, z)) * dy;

                else
                    val = 0f;

                return (int)(Math.Max(0.0f, val));
            }
        }
        /// <summary>
        /// Samples through the float indexer, so only trilinear or nearest neighbour applies
        /// whatever interpolationMode says. Each component uses the same single-voxel-size divisor
        /// as gradient, and an axis at the border contributes 0. Components 30, 40 and 0 give a
        /// magnitude of 50.
        /// </summary>
        public virtual double gradientMag(DoublePoint3D pp)
        {
            FloatPoint3D p = new FloatPoint3D((float)pp.x, (float)pp.y, (float)pp.z);
            DoublePoint3D result = new DoublePoint3D();
            if (p.x > 0.0 && p.x < this.NrOfVoxelsX - 1)
                result.x = (this[p.z, p.y, p.x + 1.0f] - this[p.z, p.y, p.x - 1.0f]) / this.VoxelSizeX;
            else
                result.x = 0.0;
            if (p.y > 0.0 && p.y < this.NrOfVoxelsY - 1)
                result.y = (this[p.z, p.y + 1.0f, p.x] - this[p.z, p.y - 1.0f, p.x]) / this.VoxelSizeY;
            else
                result.y = 0.0;
            if (p.z > 0.0 && p.z < this.NrOfVoxelsZ - 1)
                result.z = (this[p.z + 1.0f, p.y, p.x] - this[p.z - 1.0f, p.y, p.x]) / this.VoxelSizeZ;
            else
                result.z = 0.0;
            double magn = Math.Sqrt(result.x * result.x + result.y * result.y + result.z * result.z);

            return magn;
        }
        /// <summary>
        /// Raw neighbour differences with no division by voxel size, sampled through the double
        /// indexer. If any coordinate is on or outside a border plane, the whole vector is zero,
        /// whereas gradient zeroes only that component.
        /// </summary>
        public virtual Geometry.DoubleVector3D GetGradVectorSimple(DoublePoint3D p)
        {
            DoubleVector3D result = new DoubleVector3D();
            if (p.x <= 0 || p.x >= nrOfVoxelsX - 1 ||
                p.y <= 0 || p.y >= nrOfVoxelsY - 1 ||
                p.z <= 0 || p.z >= nrOfVoxelsZ - 1)
                return result;
            result.x = this[p.z, p.y, p.x + 1] - this[p.z, p.y, p.x - 1];
            result.y = this[p.z, p.y + 1, p.x] - this[p.z, p.y - 1, p.x];
            result.z = this[p.z + 1, p.y, p.x] - this[p.z - 1, p.y, p.x];
            return result;
        }
        /// <summary>
        /// Integer-grid version that reads voxels directly, so interpolationMode plays no part; the
        /// border rule is the same.
        /// </summary>
        public virtual Geometry.DoubleVector3D GetGradVectorSimple(int x, int y, int z)
        {
            DoubleVector3D result = new DoubleVector3D();
            if (x <= 0 || x >= nrOfVoxelsX - 1 ||
                y <= 0 || y >= nrOfVoxelsY - 1 ||
                z <= 0 || z >= nrOfVoxelsZ - 1)
                return result;
            result.x = this.GetVoxel(x + 1, y, z) - this.GetVoxel(x - 1, y, z);
            result.y = this.GetVoxel(x, y + 1, z) - this.GetVoxel(x, y - 1, z);
            result.z = this.GetVoxel(x, y, z + 1) - this.GetVoxel(x, y, z - 1);
            return result;
        }
        /// <summary>
        /// Point form of the integer Laplacian below.
        /// </summary>
        public virtual int GetLaplaceSimple(IntPoint3D p)
        {
            return GetLaplaceSimple(p.x, p.y, p.z);
        }
        /// <summary>
        /// Mean of the six face neighbours minus the centre, with integer division applied to the
        /// sum first. Neighbours summing to 605 and a centre of 90 give 605 / 6 = 100, then 100 -
        /// 90 = 10. A voxel on any border plane returns 0.
        /// </summary>
        public virtual int GetLaplaceSimple(int x, int y, int z)
        {
            if (x <= 0 || x >= nrOfVoxelsX - 1 ||
                y <= 0 || y >= nrOfVoxelsY - 1 ||
                z <= 0 || z >= nrOfVoxelsZ - 1)
                return 0;
            int result = (this.GetVoxel(x - 1, y, z) + this.GetVoxel(x + 1, y, z) +
                this.GetVoxel(x, y - 1, z) + this.GetVoxel(x, y + 1, z) +
                this.GetVoxel(x, y, z - 1) + this.GetVoxel(x, y, z + 1)) / 6 - this.GetVoxel(x, y, z);
            return result;
        }

        /// <summary>
        /// Computes one second difference per axis and returns the one with the middle absolute
        /// value; a voxel on any border plane returns 0.
        /// </summary>
        public virtual int GetLaplaceSimple2(int x, int y, int z)
        {
            if (x <= 0 || x >= nrOfVoxelsX - 1 ||
                y <= 0 || y >= nrOfVoxelsY - 1 ||
                z <= 0 || z >= nrOfVoxelsZ - 1)
                return 0;
            int
                lap0 = this.GetVoxel(x - 1, y, z) + this.GetVoxel(x + 1, y, z) - 2 * this.GetVoxel(x, y, z),
                lap1 = this.GetVoxel(x, y - 1, z) + this.GetVoxel(x, y + 1, z) - 2 * this.GetVoxel(x, y, z),
                lap2 = this.GetVoxel(x, y, z - 1) + this.GetVoxel(x, y, z + 1) - 2 * this.GetVoxel(x, y, z);
            // Three compare-and-swap steps order the values by decreasing magnitude. For lap0 = 5,
            // lap1 = -20, lap2 = 10: the first swap gives lap0 = -20 and lap1 = 5, the second
            // gives lap1 = 10 and lap2 = 5, and the third leaves them because |10| is not above
            // |-20|. The result is 10.
            if (Math.Abs(lap1) > Math.Abs(lap0))
            {
                int lap01 = lap0;
                lap0 = lap1;
                lap1 = lap01;
            }
            if (Math.Abs(lap2) > Math.Abs(lap1))
            {
                int lap12 = lap1;
                lap1 = lap2;
                lap2 = lap12;
            }
            if (Math.Abs(lap1) > Math.Abs(lap0))
            {
                int lap01 = lap0;
                lap0 = lap1;
                lap1 = lap01;
            }
            return lap1;
        }

        /// <summary>
        /// In-place distance transform. Voxels that are 0 or below keep their value, and each
        /// positive voxel becomes the minimum over its 3x3x3 neighbourhood of the neighbour's value
        /// plus the Euclidean step length, in 1/DistScale mm. Positive voxels can only decrease, so
        /// they must start at least as large as any distance to be measured.
        /// </summary>
        public virtual void distanceTransform()
        {
            // distances in 1/100 mm (within int)
            ImageRW im = this;
            // Step lengths for the 26 neighbours plus 0 at the centre, indexed [dx + 1, dy + 1, dz
            // + 1]. With voxel sizes 0.5, 0.5 and 2.0, an x or y step is 50, an in-plane diagonal
            // is (int)(100 * 0.7071) = 70 and a z step is 200.
            int[, ,] dists = new int[3, 3, 3];
            for (int k = -1; k <= 1; k++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    for (int i = -1; i <= 1; i++)
                    {
                        double x = i * im.VoxelSizeX,
                            y = j * im.VoxelSizeY,
                            z = k * im.VoxelSizeZ;
                        dists[i + 1, j + 1, k + 1] = (int)(DistScale * (Math.Sqrt(x * x + y * y + z * z)));
                    }
                }
            }
            // Unset valid extents default to the full size and remain stored in the fields after
            // this call.
            if (im.NrOfVoxelsXValid < 0)
                im.NrOfVoxelsXValid = im.NrOfVoxelsX;
            if (im.NrOfVoxelsYValid < 0)
                im.NrOfVoxelsYValid = im.NrOfVoxelsY;
            if (im.NrOfVoxelsZValid < 0)
                im.NrOfVoxelsZValid = im.NrOfVoxelsZ;
            int ie = im.NrOfVoxelsXValid - 1,
                je = im.NrOfVoxelsYValid - 1,
                ke = im.NrOfVoxelsZValid - 1;
            Console.WriteLine("distanceTransform dim   {0} {1} {2}",
                im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            Console.WriteLine("distanceTransform valid {0} {1} {2}",
                im.NrOfVoxelsXValid, im.NrOfVoxelsYValid, im.NrOfVoxelsZValid);

            // Forward raster pass. Because each update is written back at once, a later voxel
            // already sees its updated predecessors, so a distance can spread along a whole row,
            // column or slice in the increasing directions within one sweep.
            for (int k = 0; k <= ke; k++)
            {
                for (int j = 0; j <= je; j++)
                {
                    for (int i = 0; i <= ie; i++)
                    {
                        int v0 = im.GetVoxel(i, j, k);
                        if (v0 > 0)
                        {
                            // Neighbour ranges are clipped to the valid block. The offsets l1, m1
                            // and n1 start at 0 when the clipped range begins one voxel before the
                            // centre and at 1 when it begins at the centre, so they always address
                            // the matching entry of dists. The centre term adds 0 to the voxel's
                            // own value.
                            for (int l = Math.Max(0, k - 1), l1 = l - k + 1; l <= Math.Min(k + 1, ke); l++, l1++)
                                for (int m = Math.Max(0, j - 1), m1 = m - j + 1; m <= Math.Min(j + 1, je); m++, m1++)
                                    for (int n = Math.Max(0, i - 1), n1 = n - i + 1; n <= Math.Min(i + 1, ie); n++, n1++)
                                        v0 = Math.Min(v0, dists[n1, m1, l1] + im.GetVoxel(n, m, l));
                            im.SetVoxel(i, j, k, v0);
                        }
                    }
                }
            }
            // Backward pass in reverse raster order, which spreads distances in the decreasing
            // directions; no further passes follow.
            for (int k = ke; k >= 0; k--)
            {
                for (int j = je; j >= 0; j--)
                {
                    for (int i = ie; i >= 0; i--)
                    {
                        int v0 = im.GetVoxel(i, j, k);
                        if (v0 > 0)
                        {
                            for (int l = Math.Max(0, k - 1), l1 = l - k + 1; l <= Math.Min(k + 1, ke); l++, l1++)
                                for (int m = Math.Max(0, j - 1), m1 = m - j + 1; m <= Math.Min(j + 1, je); m++, m1++)
                                    for (int n = Math.Max(0, i - 1), n1 = n - i + 1; n <= Math.Min(i + 1, ie); n++, n1++)
                                        v0 = Math.Min(v0, dists[n1, m1, l1] + im.GetVoxel(n, m, l));
                            im.SetVoxel(i, j, k, v0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes an .ids file of raw 16-bit voxels, x fastest, then y, then z, plus a
        /// tab-separated .ics text header. The low byte goes before the high byte, matching the
        /// byte_order 1 2 line; the split holds for values 0..65535, so 1300 is written as bytes 20
        /// and 5.
        /// </summary>
        public virtual void WriteIdsImage(string fileName)
        {
            FileInfo icsFile = new FileInfo(fileName + ".ids");
            // Any existing file is deleted first because FileInfo.OpenWrite opens without
            // truncating, so a shorter new file would otherwise keep the old file's tail.
            if (icsFile.Exists)
                icsFile.Delete();

            BinaryWriter dataWriter;
            dataWriter = new BinaryWriter(icsFile.OpenWrite());

            ImageRW im = this;
            if (im == null)
                return;

            int sizeX = im.NrOfVoxelsX,
                sizeY = im.NrOfVoxelsY,
                sizeZ = im.NrOfVoxelsZ;
            double resX = im.VoxelSizeX,
                resY = im.VoxelSizeY,
                resZ = im.VoxelSizeZ;

            // One buffer holds a whole z slice at two bytes per voxel and is reused, since each
            // slice overwrites all of it.
            byte[] sliceData = new byte[sizeX * sizeY * 2];
            for (int z = 0; z < sizeZ; z++)
            {
                int iByte = 0;
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        int iValue = im.GetVoxel(x, y, z);
                        sliceData[iByte] = (byte)(iValue % 256);
                        sliceData[iByte + 1] = (byte)(iValue / 256);
                        iByte += 2;
                    }
                }
                dataWriter.Write(sliceData);
            }

            dataWriter.Close();

            icsFile = new FileInfo(fileName + ".ics");
            if (icsFile.Exists)
                icsFile.Delete();
            StreamWriter textWriter = new StreamWriter(icsFile.OpenWrite());
            // The header opens with a line holding a single tab; sizes and scales follow in the
            // same x, y, z order as the data.
            textWriter.WriteLine("\t");
            textWriter.WriteLine("ics_version\t1.0");
            textWriter.WriteLine("filename\tunknown");
            textWriter.WriteLine("layout\tparameters\t4");
            textWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            textWriter.WriteLine("layout\tsizes\t16\t"
                + sizeX.ToString() + "\t"
                + sizeY.ToString() + "\t"
                + sizeZ.ToString());
            textWriter.WriteLine("layout\tcoordinates\tvideo");
            // These lines always declare 12 significant bits, unsigned integers and no
            // compression, whatever the actual voxel values are.
            textWriter.WriteLine("layout\tsignificant_bits\t12");
            textWriter.WriteLine("representation\tformat\tinteger");
            textWriter.WriteLine("representation\tsign\tunsigned");
            textWriter.WriteLine("representation\tcompression\tuncompressed");
            textWriter.WriteLine("representation\tbyte_order\t1\t2");
            textWriter.WriteLine("representation\tSCIL_TYPE\tg3d");
            // Voxel sizes are formatted with the en-US culture so the decimal separator is a
            // point.
            textWriter.WriteLine("parameter\tscale\t1\t"
                + resX.ToString(culture_en_US) + "\t"
                + resY.ToString(culture_en_US) + "\t"
                + resZ.ToString(culture_en_US));
            textWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            Geometry.DoublePoint3D pip = ImagePositionPatient;
            textWriter.WriteLine("parameter\tImagePositionPatient\t1\t"
                + pip.x.ToString("0.000", culture_en_US) + "\t"
                + pip.y.ToString("0.000", culture_en_US) + "\t"
                + pip.z.ToString("0.000", culture_en_US));
            textWriter.Close();
        }

        /// <summary>
        /// Same layout as WriteIdsImage except that rows within each slice run from the last y to
        /// the first. This flips y in the file, while the header sizes and scales stay in x, y, z
        /// order.
        /// </summary>
        public virtual void WriteIdsImageInvertedY(string fileName)
        {
            FileInfo icsFile = new FileInfo(fileName + ".ids");
            if (icsFile.Exists)
                icsFile.Delete();

            BinaryWriter dataWriter;
            dataWriter = new BinaryWriter(icsFile.OpenWrite());

            ImageRW im = this;
            if (im == null)
                return;

            int sizeX = im.NrOfVoxelsX,
                sizeY = im.NrOfVoxelsY,
                sizeZ = im.NrOfVoxelsZ;
            double resX = im.VoxelSizeX,
                resY = im.VoxelSizeY,
                resZ = im.VoxelSizeZ;

            byte[] sliceData = new byte[sizeX * sizeY * 2];
            for (int z = 0; z < sizeZ; z++)
            {
                int iByte = 0;
                // Reversed row order; columns within a row keep increasing x.
                for (int y = sizeY - 1; y >= 0; y--)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        int iValue = im.GetVoxel(x, y, z);
                        sliceData[iByte] = (byte)(iValue % 256);
                        sliceData[iByte + 1] = (byte)(iValue / 256);
                        iByte += 2;
                    }
                }
                dataWriter.Write(sliceData);
            }

            dataWriter.Close();

            icsFile = new FileInfo(fileName + ".ics");
            if (icsFile.Exists)
                icsFile.Delete();
            StreamWriter textWriter = new StreamWriter(icsFile.OpenWrite());
            textWriter.WriteLine("\t");
            textWriter.WriteLine("ics_version\t1.0");
            textWriter.WriteLine("filename\tunknown");
            textWriter.WriteLine("layout\tparameters\t4");
            textWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            textWriter.WriteLine("layout\tsizes\t16\t"
                + sizeX.ToString() + "\t"
                + sizeY.ToString() + "\t"
                + sizeZ.ToString());
            textWriter.WriteLine("layout\tcoordinates\tvideo");
            textWriter.WriteLine("layout\tsignificant_bits\t12");
            textWriter.WriteLine("representation\tformat\tinteger");
            textWriter.WriteLine("representation\tsign\tunsigned");
            textWriter.WriteLine("representation\tcompression\tuncompressed");
            textWriter.WriteLine("representation\tbyte_order\t1\t2");
            textWriter.WriteLine("representation\tSCIL_TYPE\tg3d");
            textWriter.WriteLine("parameter\tscale\t1\t"
                + resX.ToString(culture_en_US) + "\t"
                + resY.ToString(culture_en_US) + "\t"
                + resZ.ToString(culture_en_US));
            textWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            Geometry.DoublePoint3D pip = ImagePositionPatient;
            textWriter.WriteLine("parameter\tImagePositionPatient\t1\t"
                + pip.x.ToString("0.000", culture_en_US) + "\t"
                + pip.y.ToString("0.000", culture_en_US) + "\t"
                + pip.z.ToString("0.000", culture_en_US));
            textWriter.Close();
        }

        /// <summary>
        /// Reorders the volume into coronal slices, one per y. Each slice holds rows of x for z
        /// running from the last plane to the first. The header lists sizes and scales as x, z, y
        /// to match, while ImagePositionPatient is written unchanged.
        /// </summary>
        public virtual void WriteIdsImageCoronalInvertedZ(string fileName)
        {
            FileInfo icsFile = new FileInfo(fileName + ".ids");
            if (icsFile.Exists)
                icsFile.Delete();

            BinaryWriter dataWriter;
            dataWriter = new BinaryWriter(icsFile.OpenWrite());

            ImageRW im = this;
            if (im == null)
                return;

            int sizeX = im.NrOfVoxelsX,
                sizeY = im.NrOfVoxelsY,
                sizeZ = im.NrOfVoxelsZ;
            double resX = im.VoxelSizeX,
                resY = im.VoxelSizeY,
                resZ = im.VoxelSizeZ;

            // One coronal slice is x by z voxels at two bytes each.
            byte[] sliceData = new byte[sizeX * sizeZ * 2];
            for (int y = 0; y < sizeY; y++)
            {
                int iByte = 0;
                for (int z = 0; z < sizeZ; z++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        // sizeZ - 1 - z reverses z inside each slice: with 40 planes, file row 0
                        // holds plane 39.
                        int iValue = im.GetVoxel(x, y, sizeZ - 1 - z);
                        sliceData[iByte] = (byte)(iValue % 256);
                        sliceData[iByte + 1] = (byte)(iValue / 256);
                        iByte += 2;
                    }
                }
                dataWriter.Write(sliceData);
            }

            dataWriter.Close();

            icsFile = new FileInfo(fileName + ".ics");
            if (icsFile.Exists)
                icsFile.Delete();
            StreamWriter textWriter = new StreamWriter(icsFile.OpenWrite());
            textWriter.WriteLine("\t");
            textWriter.WriteLine("ics_version\t1.0");
            textWriter.WriteLine("filename\tunknown");
            textWriter.WriteLine("layout\tparameters\t4");
            textWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            // Sizes are listed as x, z, y, the order in which the data now varies.
            textWriter.WriteLine("layout\tsizes\t16\t"
                + sizeX.ToString() + "\t"
                + sizeZ.ToString() + "\t"
                + sizeY.ToString());
            textWriter.WriteLine("layout\tcoordinates\tvideo");
            textWriter.WriteLine("layout\tsignificant_bits\t12");
            textWriter.WriteLine("representation\tformat\tinteger");
            textWriter.WriteLine("representation\tsign\tunsigned");
            textWriter.WriteLine("representation\tcompression\tuncompressed");
            textWriter.WriteLine("representation\tbyte_order\t1\t2");
            textWriter.WriteLine("representation\tSCIL_TYPE\tg3d");
            textWriter.WriteLine("parameter\tscale\t1\t"
                + resX.ToString(culture_en_US) + "\t"
                + resZ.ToString(culture_en_US) + "\t"
                + resY.ToString(culture_en_US));
            textWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            Geometry.DoublePoint3D pip = ImagePositionPatient;
            textWriter.WriteLine("parameter\tImagePositionPatient\t1\t"
                + pip.x.ToString("0.000", culture_en_US) + "\t"
                + pip.y.ToString("0.000", culture_en_US) + "\t"
                + pip.z.ToString("0.000", culture_en_US));
            textWriter.Close();
        }

        /// <summary>
        /// Sagittal slices, one per x, each holding z rows of y voxels with y fastest. The header
        /// lists sizes and scales as y, z, x, and the slice buffer is y by z voxels.
        /// </summary>
        public virtual void WriteIdsImageSagittal(string fileName)
        {
            FileInfo icsFile = new FileInfo(fileName + ".ids");
            if (icsFile.Exists)
                icsFile.Delete();

            BinaryWriter dataWriter;
            dataWriter = new BinaryWriter(icsFile.OpenWrite());

            ImageRW im = this;
            if (im == null)
                return;

            int sizeX = im.NrOfVoxelsX,
                sizeY = im.NrOfVoxelsY,
                sizeZ = im.NrOfVoxelsZ;
            double resX = im.VoxelSizeX,
                resY = im.VoxelSizeY,
                resZ = im.VoxelSizeZ;

            byte[] sliceData = new byte[sizeY * sizeZ * 2];
            for (int x = 0; x < sizeX; x++)
            {
                int iByte = 0;
                for (int z = 0; z < sizeZ; z++)
                {
                    for (int y = 0; y < sizeY; y++)
                    {
                        int iValue = im.GetVoxel(x, y, z);
                        sliceData[iByte] = (byte)(iValue % 256);
                        sliceData[iByte + 1] = (byte)(iValue / 256);
                        iByte += 2;
                    }
                }
                dataWriter.Write(sliceData);
            }

            dataWriter.Close();

            icsFile = new FileInfo(fileName + ".ics");
            if (icsFile.Exists)
                icsFile.Delete();
            StreamWriter textWriter = new StreamWriter(icsFile.OpenWrite());
            textWriter.WriteLine("\t");
            textWriter.WriteLine("ics_version\t1.0");
            textWriter.WriteLine("filename\tunknown");
            textWriter.WriteLine("layout\tparameters\t4");
            textWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            textWriter.WriteLine("layout\tsizes\t16\t"
                + sizeY.ToString() + "\t"
                + sizeZ.ToString() + "\t"
                + sizeX.ToString());
            textWriter.WriteLine("layout\tcoordinates\tvideo");
            textWriter.WriteLine("layout\tsignificant_bits\t12");
            textWriter.WriteLine("representation\tformat\tinteger");
            textWriter.WriteLine("representation\tsign\tunsigned");
            textWriter.WriteLine("representation\tcompression\tuncompressed");
            textWriter.WriteLine("representation\tbyte_order\t1\t2");
            textWriter.WriteLine("representation\tSCIL_TYPE\tg3d");
            textWriter.WriteLine("parameter\tscale\t1\t"
                + resY.ToString(culture_en_US) + "\t"
                + resZ.ToString(culture_en_US) + "\t"
                + resX.ToString(culture_en_US));
            textWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            Geometry.DoublePoint3D pip = ImagePositionPatient;
            textWriter.WriteLine("parameter\tImagePositionPatient\t1\t"
                + pip.x.ToString("0.000", culture_en_US) + "\t"
                + pip.y.ToString("0.000", culture_en_US) + "\t"
                + pip.z.ToString("0.000", culture_en_US));
            textWriter.Close();
        }

        /// <summary>
        /// Same sagittal layout with z reversed inside each slice, so file row 0 of every slice
        /// holds the last z plane.
        /// </summary>
        public virtual void WriteIdsImageSagittalInvertedZ(string fileName)
        {
            FileInfo icsFile = new FileInfo(fileName + ".ids");
            if (icsFile.Exists)
                icsFile.Delete();

            BinaryWriter dataWriter;
            dataWriter = new BinaryWriter(icsFile.OpenWrite());

            ImageRW im = this;
            if (im == null)
                return;

            int sizeX = im.NrOfVoxelsX,
                sizeY = im.NrOfVoxelsY,
                sizeZ = im.NrOfVoxelsZ;
            double resX = im.VoxelSizeX,
                resY = im.VoxelSizeY,
                resZ = im.VoxelSizeZ;

            byte[] sliceData = new byte[sizeY * sizeZ * 2];
            for (int x = 0; x < sizeX; x++)
            {
                int iByte = 0;
                for (int z = 0; z < sizeZ; z++)
                {
                    for (int y = 0; y < sizeY; y++)
                    {
                        int iValue = im.GetVoxel(x, y, sizeZ - 1 - z);
                        sliceData[iByte] = (byte)(iValue % 256);
                        sliceData[iByte + 1] = (byte)(iValue / 256);
                        iByte += 2;
                    }
                }
                dataWriter.Write(sliceData);
            }

            dataWriter.Close();

            icsFile = new FileInfo(fileName + ".ics");
            if (icsFile.Exists)
                icsFile.Delete();
            StreamWriter textWriter = new StreamWriter(icsFile.OpenWrite());
            textWriter.WriteLine("\t");
            textWriter.WriteLine("ics_version\t1.0");
            textWriter.WriteLine("filename\tunknown");
            textWriter.WriteLine("layout\tparameters\t4");
            textWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            textWriter.WriteLine("layout\tsizes\t16\t"
                + sizeY.ToString() + "\t"
                + sizeZ.ToString() + "\t"
                + sizeX.ToString());
            textWriter.WriteLine("layout\tcoordinates\tvideo");
            textWriter.WriteLine("layout\tsignificant_bits\t12");
            textWriter.WriteLine("representation\tformat\tinteger");
            textWriter.WriteLine("representation\tsign\tunsigned");
            textWriter.WriteLine("representation\tcompression\tuncompressed");
            textWriter.WriteLine("representation\tbyte_order\t1\t2");
            textWriter.WriteLine("representation\tSCIL_TYPE\tg3d");
            textWriter.WriteLine("parameter\tscale\t1\t"
                + resY.ToString(culture_en_US) + "\t"
                + resZ.ToString(culture_en_US) + "\t"
                + resX.ToString(culture_en_US));
            textWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            Geometry.DoublePoint3D pip = ImagePositionPatient;
            textWriter.WriteLine("parameter\tImagePositionPatient\t1\t"
                + pip.x.ToString("0.000", culture_en_US) + "\t"
                + pip.y.ToString("0.000", culture_en_US) + "\t"
                + pip.z.ToString("0.000", culture_en_US));
            textWriter.Close();
        }

        /// <summary>
        /// 8-bit variant with one byte per voxel and values above 255 clipped to 255. Its header
        /// declares 8 bits and has no significant_bits, byte_order or ImagePositionPatient line.
        /// </summary>
        public virtual void WriteIdsImage8bit(string fileName)
        {
            FileInfo icsFile = new FileInfo(fileName + ".ids");
            if (icsFile.Exists)
                icsFile.Delete();

            BinaryWriter dataWriter;
            dataWriter = new BinaryWriter(icsFile.OpenWrite());

            ImageRW im = this;
            if (im == null)
                return;

            int sizeX = NrOfVoxelsX,
                sizeY = NrOfVoxelsY,
                sizeZ = NrOfVoxelsZ;
            double resX = VoxelSizeX,
                resY = VoxelSizeY,
                resZ = VoxelSizeZ;

            // One z slice at one byte per voxel, reused for every slice.
            byte[] sliceData = new byte[NrOfVoxelsX * NrOfVoxelsY];
            for (int z = 0; z < sizeZ; z++)
            {
                int iByte = 0;
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        int iValue = im.GetVoxel(x, y, z);
                        sliceData[iByte] = (byte)Math.Min(255, iValue);
                        iByte++;
                    }
                }
                dataWriter.Write(sliceData);
            }

            dataWriter.Close();

            icsFile = new FileInfo(fileName + ".ics");
            if (icsFile.Exists)
                icsFile.Delete();
            StreamWriter textWriter = new StreamWriter(icsFile.OpenWrite());
            textWriter.WriteLine("\t");
            textWriter.WriteLine("ics_version\t1.0");
            textWriter.WriteLine("filename\tunknown");
            textWriter.WriteLine("layout\tparameters\t4");
            textWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            textWriter.WriteLine("layout\tsizes\t8\t"
                + sizeX.ToString() + "\t"
                + sizeY.ToString() + "\t"
                + sizeZ.ToString());
            textWriter.WriteLine("layout\tcoordinates\tvideo");
            textWriter.WriteLine("representation\tformat\tinteger");
            textWriter.WriteLine("representation\tsign\tunsigned");
            textWriter.WriteLine("representation\tcompression\tuncompressed");
            textWriter.WriteLine("representation\tSCIL_TYPE\tl3d");
            textWriter.WriteLine("parameter\tscale\t1\t"
                + resX.ToString(culture_en_US) + "\t"
                + resY.ToString(culture_en_US) + "\t"
                + resZ.ToString(culture_en_US));
            textWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            textWriter.Close();
        }

        /// <summary>
        /// Sets every voxel to 0 through one SetVoxel call per voxel; the valid extents and
        /// metadata are untouched.
        /// </summary>
        public virtual void Clear()
        {
            for (int i = 0; i < NrOfVoxelsZ; i++)
                for (int j = 0; j < NrOfVoxelsY; j++)
                    for (int k = 0; k < NrOfVoxelsX; k++)
                        this.SetVoxel(k, j, i, 0);

        }

        /// <summary>
        /// Creates a 16-bit slice volume through ImageVolumeUtilities.newImageSlices16LikeThis and
        /// copies every voxel through the z, y, x indexers. Of the metadata, only Intercept is
        /// assigned here; any other field depends on that helper.
        /// </summary>
        public virtual Interfaces.IImageVolume16bitSlices Copy()
        {
            Interfaces.IImageVolume16bitSlices result = ImageVolumeUtilities.newImageSlices16LikeThis(this);
            for (int z = 0; z < NrOfVoxelsZ; ++z)
                for (int y = 0; y < NrOfVoxelsY; ++y)
                    for (int x = 0; x < NrOfVoxelsX; ++x)
                        result[z, y, x] = this[z, y, x];
            result.Intercept = this.Intercept;
            return result;
        }

        /// <summary>
        /// Renders z slice sliceNr as a 24-bit grey bitmap, writing one byte to all three channels
        /// through a locked pixel pointer. Each value maps to 128 + 127 * (v - level) / (window /
        /// 2), clamped to 0..255, in integer arithmetic. With level 40 and window 400, 40 gives
        /// 128, 240 gives 255 and -160 gives 1.
        /// </summary>
        public unsafe System.Drawing.Bitmap toBitmap(int sliceNr, int level, int window)
        {
            ImageRW im = this;

            System.Drawing.Bitmap bm = new System.Drawing.Bitmap(im.NrOfVoxelsX, im.NrOfVoxelsY);
            System.Drawing.Imaging.BitmapData bd = bm.LockBits(new System.Drawing.Rectangle(0, 0, bm.Width, bm.Height),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            byte* pixel = (byte*)(void*)bd.Scan0;
            for (int iy = 0; iy < bd.Height; ++iy)
            {
                for (int ix = 0; ix < bd.Width; ++ix, pixel += 3)
                {
                    int j = 128 + (127 * (im[sliceNr, iy, ix] - level)) / (window / 2);
                    if (j < 0) j = 0; else if (j > 255) j = 255;
                    *pixel = (byte)j;
                    *(pixel + 1) = (byte)j;
                    *(pixel + 2) = (byte)j;
                }
                // Bitmap rows are padded to the stride, so after each row the pointer skips Stride
                // - Width * 3 padding bytes to reach the next row.
                pixel += bd.Stride - bd.Width * 3;
            }//for iy
            // The locked bits must be released before the bitmap is returned and drawn.
            bm.UnlockBits(bd);
            return bm;
        }//toBitmap

        /// <summary>
        /// WPF version with Bgr32 pixels. The ramp starts at level - window / 2 (integer division),
        /// mapped to 0, and rises linearly over window to 255, with clamping at both ends. With
        /// level 40 and window 400 the ramp starts at -160, so 40 gives 0.5 * 255, truncated to
        /// 127, and 240 gives 255.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource toBitmapSource(int sliceNr, int level, int window)
        {
            ImageRW im = this;

            System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Bgr32;
            int w = im.NrOfVoxelsX,
                h = im.NrOfVoxelsY;
            // Width is padded up to a multiple of four pixels, so 510 becomes 512; the padded
            // columns take the value 0 and are then windowed like any other.
            if (w % 4 != 0) w += 4 - (w % 4);
            // Stride rounds bits up to whole bytes; with 32 bits per pixel, bytesPerValue comes
            // out as 4.
            int stride = (w * format.BitsPerPixel + 7) / 8;
            int bytesPerValue = stride / w;
            byte[] pixels = new byte[stride * h];
            double dlevel = level - window / 2, dwindow = 1.0 / window;
            for (int j = 0; j < h; ++j)
            {
                for (int i = 0; i < w; ++i)
                {
                    double value = 0.0;
                    if (i < im.nrOfVoxelsX)
                        value = im[sliceNr, j, i];
                    value = dwindow * (value - dlevel);
                    if (value < 0.0) value = 0.0; else if (value > 1.0) value = 1.0;
                    value *= 255.0;
                    int index = i * bytesPerValue + j * stride;
                    byte bvalue = (byte)value;
                    pixels[index] = bvalue;
                    ++index; pixels[index] = bvalue;
                    ++index; pixels[index] = bvalue;
                    // Blue, green and red get the same grey, and the fourth byte of each pixel is
                    // set to 255.
                    ++index; pixels[index] = 255;
                }
            }//for j
            System.Windows.Media.Imaging.BitmapSource source =
                System.Windows.Media.Imaging.BitmapSource.Create(
                    w, h, 96, 96, // dpiX, dpiY,
                    format,
                    null, pixels, stride);
            return source;
        }//toBitmapSource

        /// <summary>
        /// Renders z slice sliceNr with square display pixels. dpiXY holds VoxelSizeX, so the width
        /// stays NrOfVoxelsX and the height becomes NrOfVoxelsY scaled by VoxelSizeY / VoxelSizeX:
        /// 100 rows of 1.0 mm with 0.5 mm columns give 200 display rows. Values come from the
        /// bilinear int-z indexer, and windowing is the same as in toBitmapSource.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource toBitmapSourceScaled(int sliceNr, int level, int window)
        {
            ImageRW im = this;

            double dpiXY = im.VoxelSizeX;
            System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Bgr32;
            int w = (int)System.Math.Round((double)im.NrOfVoxelsX * im.VoxelSizeX / dpiXY),
                h = (int)System.Math.Round((double)im.NrOfVoxelsY * im.VoxelSizeY / dpiXY);
            int stride = (w * format.BitsPerPixel + 7) / 8;
            int bytesPerValue = stride / w;
            byte[] pixels = new byte[stride * h];
            double dlevel = level - window / 2, dwindow = 1.0 / window;
            for (int idstY = 0; idstY < h; ++idstY)
            {
                // Display rows map linearly onto 0..NrOfVoxelsY - 1 and are then mirrored, so the
                // top row shows the last y. With h = 200 and 100 rows, row 0 samples y = 99 and
                // row 199 samples y = 0.
                double ysrc = (double)idstY / (double)(h - 1) * (double)(im.NrOfVoxelsY - 1);
                ysrc = (double)(im.NrOfVoxelsY - 1) - ysrc;

                for (int idstX = 0; idstX < w; ++idstX)
                {
                    // Columns map linearly so the first and last display columns hit x = 0 and x =
                    // NrOfVoxelsX - 1 exactly.
                    double xsrc = (double)idstX / (double)(w - 1) * (double)(im.NrOfVoxelsX - 1);
                    double value = im[sliceNr, ysrc, xsrc];
                    value = dwindow * (value - dlevel);
                    if (value < 0.0) value = 0.0; else if (value > 1.0) value = 1.0;
                    value *= 255.0;
                    int index = idstX * bytesPerValue + idstY * stride;
                    byte bvalue = (byte)value;
                    pixels[index] = bvalue;
                    ++index; pixels[index] = bvalue;
                    ++index; pixels[index] = bvalue;
                    ++index; pixels[index] = 255;
                }
            }//for j
            System.Windows.Media.Imaging.BitmapSource source =
                System.Windows.Media.Imaging.BitmapSource.Create(
                    w, h, 96, 96, // dpiX, dpiY,
                    format,
                    null, pixels, stride);
            return source;
        }//toBitmapSource

        /// <summary>
        /// Sagittal view of plane x = xSliceNr. Columns run over y and rows over z, with the height
        /// scaled by VoxelSizeZ / VoxelSizeY. Samples go through the double indexer, so unlike the
        /// axial version they follow interpolationMode.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource toBitmapSourceScaledSagittal(int xSliceNr, int level, int window)
        {
            ImageRW im = this;

            double dpiXY = im.VoxelSizeY;
            System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Bgr32;
            int w = (int)System.Math.Round((double)im.NrOfVoxelsY * im.VoxelSizeY / dpiXY),
                h = (int)System.Math.Round((double)im.NrOfVoxelsZ * im.VoxelSizeZ / dpiXY);
            int stride = (w * format.BitsPerPixel + 7) / 8;
            int bytesPerValue = stride / w;
            byte[] pixels = new byte[stride * h];
            double dlevel = level - window / 2, dwindow = 1.0 / window;
            for (int idstZ = 0; idstZ < h; ++idstZ)
            {
                double zsrc = (double)idstZ / (double)(h - 1) * (double)(im.NrOfVoxelsZ - 1);
                // Mirrored so the top display row shows the highest z plane.
                zsrc = (double)(im.NrOfVoxelsZ - 1) - zsrc;

                for (int idstY = 0; idstY < w; ++idstY)
                {
                    double ysrc = (double)idstY / (double)(w - 1) * (double)(im.NrOfVoxelsY - 1);
                    double value = im[zsrc, ysrc, (double)xSliceNr];
                    value = dwindow * (value - dlevel);
                    if (value < 0.0) value = 0.0; else if (value > 1.0) value = 1.0;
                    value *= 255.0;
                    int index = idstY * bytesPerValue + idstZ * stride;
                    byte bvalue = (byte)value;
                    pixels[index] = bvalue;
                    ++index; pixels[index] = bvalue;
                    ++index; pixels[index] = bvalue;
                    ++index; pixels[index] = 255;
                }
            }//for j
            System.Windows.Media.Imaging.BitmapSource source =
                System.Windows.Media.Imaging.BitmapSource.Create(
                    w, h, 96, 96, // dpiX, dpiY,
                    format,
                    null, pixels, stride);
            return source;
        }//toBitmapSource

        /// <summary>
        /// Mean-shift over a 3x3x3 window. Starting at p with its own value, each iteration
        /// averages position and value over the neighbours whose value differs from the current
        /// mean by less than wDynamic / 2, then moves to the rounded mean position. It returns the
        /// last mean value when the centre and mean stop changing, when no neighbour qualifies, or
        /// after maxIter iterations; maxIter 0 returns the voxel at p.
        /// </summary>
        public int meanShiftFilter26(IntPoint3D p, double wDynamic, int maxIter)
        {
            double w = wDynamic / 2.0;
            IntPoint3D pLast = p;
            int valLast = this[p];
            for (int iter = 0; iter < maxIter; iter++)
            {
                DoublePoint3D newCentre = new DoublePoint3D();
                double val = 0;
                double newW = 0;
                // The loop variables are doubles, so neighbours are read through the double
                // indexer and follow interpolationMode; the window is clipped at the volume faces.
                for (double z = Math.Max(0, pLast.z - 1); z <= Math.Min(NrOfVoxelsZ - 1, pLast.z + 1); z++)
                {
                    for (double y = Math.Max(0, pLast.y - 1); y <= Math.Min(NrOfVoxelsY - 1, pLast.y + 1); y++)
                    {
                        for (double x = Math.Max(0, pLast.x - 1); x <= Math.Min(NrOfVoxelsX - 1, pLast.x + 1); x++)
                        {
                            int v = this[z, y, x];
                            // With wDynamic 40 the threshold is 20, so around a mean of 100 the
                            // values 81..119 count and 120 does not.
                            if (Math.Abs(v - valLast) < w)
                            {
                                newW++;
                                newCentre.x += x;
                                newCentre.y += y;
                                newCentre.z += z;
                                val += v;
                            }
                        }
                    }
                }
                // Happens at once when wDynamic is not positive, or later once the mean value has
                // drifted away from every neighbour; the last mean is returned.
                if (!(newW > 0))
                    break;
                // pNext and valNext hold the position and value from before this update, so the
                // test below stops once both the rounded centre and the rounded mean repeat.
                IntPoint3D pNext = pLast;
                int valNext = valLast;
                // Values 100, 101 and 103 average to 101.33, which becomes 101; positions are
                // rounded the same way to pick the next centre voxel.
                valLast = (int)Math.Round(val / newW);
                pLast.x = (int)Math.Round(newCentre.x / newW);
                pLast.y = (int)Math.Round(newCentre.y / newW);
                pLast.z = (int)Math.Round(newCentre.z / newW);
                if (valLast == valNext && pLast.x == pNext.x && pLast.y == pNext.y && pLast.z == pNext.z)
                    break;
            }
            return valLast;
        }
    }
}
