using System;

namespace ImageClasses
{
    /// <summary>
    /// separable interpolation of a cube of samples sample[x][y][z] with a 1D kernel through its points
    /// </summary>
    static class Separable
    {
        /// <summary>
        /// Collapses the cube one axis at a time: each x-row to a value at dx, those values along y
        /// at dy, then along z at dz. sample must be n×n×n, with n the point count the kernel
        /// reads. row, ry and rz are reused buffers, so the kernel must not keep the array it is
        /// given.
        /// </summary>
        public static double getValue(double[][][] sample, Func<double[], double, double> kernel, double dx, double dy, double dz)
        {
            int n = sample.Length;
            double[] row = new double[n];
            double[] ry = new double[n];
            double[] rz = new double[n];
            for (int z = 0; z < n; z++)
            {
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        row[x] = sample[x][y][z];
                    }
                    ry[y] = kernel(row, dx);
                }
                rz[z] = kernel(ry, dy);
            }
            return kernel(rz, dz);
        }
    }

    /// <summary>
    /// tricubic interpolation: sample[x][y][z] holds 4x4x4 voxels around floor(p), index 1 is floor(p);
    /// the offsets dx, dy, dz are 0..1. Separable cubic through 4 points in x, y and z.
    /// </summary>
    public class TricubicInterpolator
    {
        /// <summary>
        /// Cubic through p0..p3 at d = -1, 0, 1, 2, written as differences from p1. For example, p
        /// = (0,1,2,3) gives DX = 1 and DXX = DXXX = 0, so the result is p1 + d.
        /// </summary>
        static double cubic(double[] p, double d)
        {
            double p0 = p[0], p1 = p[1], p2 = p[2], p3 = p[3];
            double c1 = p0 - p1;
            double c2 = p2 - p1;
            double c3 = p3 - p1;
            double DX = -1.0 / 3 * c1 + c2 - 1.0 / 6 * c3;
            double DXX = 1.0 / 2 * c1 + 1.0 / 2 * c2;
            double DXXX = -1.0 / 6 * c1 - 1.0 / 2 * c2 + 1.0 / 6 * c3;
            return p1 + DX * d + DXX * d * d + DXXX * d * d * d;
        }

        public double getValue(double[][][] sample, double dx, double dy, double dz)
        {
            return Separable.getValue(sample, cubic, dx, dy, dz);
        }
    }

    /// <summary>
    /// tricubic Catmull-Rom spline interpolation: sample[x][y][z] holds 4x4x4 voxels around floor(p),
    /// index 1 is floor(p); the offsets dx, dy, dz are 0..1.
    /// </summary>
    public class TriCatmullRomInterpolator
    {
        /// <summary>
        /// Hits p1 at d = 0 and p2 at d = 1, with slope (p2 - p0)/2 at d = 0. Unlike cubic, it does
        /// not pass through p0 or p3.
        /// </summary>
        static double catmullRom(double[] p, double d)
        {
            double p0 = p[0], p1 = p[1], p2 = p[2], p3 = p[3];
            double a = -0.5 * p0 + 1.5 * p1 - 1.5 * p2 + 0.5 * p3;
            double b = p0 - 2.5 * p1 + 2 * p2 - 0.5 * p3;
            double c = -0.5 * p0 + 0.5 * p2;
            return a * d * d * d + b * d * d + c * d + p1;
        }

        public double getValue(double[][][] sample, double dx, double dy, double dz)
        {
            return Separable.getValue(sample, catmullRom, dx, dy, dz);
        }
    }

    /// <summary>
    /// triquadratic interpolation: sample[x][y][z] holds 3x3x3 voxels around round(p), index 1 is the centre;
    /// the offsets dx, dy, dz are -0.5..0.5. Separable quadratic through 3 points.
    /// </summary>
    public class TriQuadraticInterpolator
    {
        /// <summary>
        /// Parabola through p0, p1, p2 at d = -1, 0, 1. For example, p = (0,1,4) gives 1 + 2d +
        /// d*d, which is 2.25 at d = 0.5.
        /// </summary>
        static double quadratic(double[] p, double d)
        {
            double p0 = p[0], p1 = p[1], p2 = p[2];
            return p1 + 0.5 * (p2 - p0) * d + 0.5 * (p0 - 2 * p1 + p2) * d * d;
        }

        public double getValue(double[][][] sample, double dx, double dy, double dz)
        {
            return Separable.getValue(sample, quadratic, dx, dy, dz);
        }
    }

    /// <summary>
    /// Franz quadratic-cubic interpolation: sample[x][y][z] holds 3x3x3 voxels around round(p), index 1 is the
    /// centre; the offsets dx, dy, dz are -0.5..0.5. The 3-point kernel takes the central slope and weights the
    /// second difference with the cubic d*d*(3-4|d|)/2, which meets the quadratic's d*d/2 at |d| = 0.5.
    /// </summary>
    public class TriFranzQuadraticCubicInterpolator
    {
        static double quadraticCubic(double[] p, double d)
        {
            double p0 = p[0], p1 = p[1], p2 = p[2];
            // Using |d| keeps the weight of the second difference the same on both sides. With p =
            // (0,1,4) and d = 0.25 it gives 1.625, against 1.5625 for the quadratic.
            double ad = d < 0 ? -d : d;
            return p1 + 0.5 * (p2 - p0) * d + 0.5 * (p0 - 2 * p1 + p2) * d * d * (3 - 4 * ad);
        }

        public double getValue(double[][][] sample, double dx, double dy, double dz)
        {
            return Separable.getValue(sample, quadraticCubic, dx, dy, dz);
        }
    }
}
