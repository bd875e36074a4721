/*
 * Computes the Euclidean distance between two voxel positions in physical units. Each coordinate
 * difference is multiplied by the image's voxel size on that axis before squaring and summing. The
 * eight overloads differ only in the point types they accept: integer, double or ColorPoint
 * coordinates, plus a form taking separate x, y, z integers. The image supplies only the spacing,
 * so the points are not checked against its bounds.
 */
using System;
using Geometry;
using Interfaces;

namespace ImageClasses
{
    public static class PointDistance
    {
        /// <summary>
        /// Example: spacing (0.5, 0.5, 2) and points (3,1,4) and (1,1,3) give dx = 1, dy = 0, dz =
        /// 2, so the result is sqrt(5) ≈ 2.236. Swapping the points gives the same value, because
        /// each difference is squared.
        /// </summary>
        public static double pointDist(IImageVolume image, IntPoint3D p, IntPoint3D pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same computation, with the second point given as separate integer coordinates.
        /// </summary>
        public static double pointDist(IImageVolume image, IntPoint3D p, int x, int y, int z)
        {
            double dx = (p.x - x) * image.VoxelSizeX;
            double dy = (p.y - y) * image.VoxelSizeY;
            double dz = (p.z - z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Mixed integer and double overloads keep fractional positions, since the difference is
        /// taken before scaling.
        /// </summary>
        public static double pointDist(IImageVolume image, IntPoint3D p, DoublePoint3D pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static double pointDist(IImageVolume image, DoublePoint3D p, IntPoint3D pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static double pointDist(IImageVolume image, DoublePoint3D p, DoublePoint3D pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// ColorPoint takes part only through its x, y, z fields; nothing else of the point affects
        /// the distance.
        /// </summary>
        public static double pointDist(IImageVolume image, ColorPoint p, DoublePoint3D pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static double pointDist(IImageVolume image, ColorPoint p, IntPoint3D pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static double pointDist(IImageVolume image, ColorPoint p, ColorPoint pp)
        {
            double dx = (p.x - pp.x) * image.VoxelSizeX;
            double dy = (p.y - pp.y) * image.VoxelSizeY;
            double dz = (p.z - pp.z) * image.VoxelSizeZ;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }


    }
}
