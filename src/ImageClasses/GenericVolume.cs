/*
 * Holds a 3D grid of T values as one flat array per z slice, with voxel (x, y, z) stored at
 * data[z][y * xdim + x], plus the physical voxel spacing along each axis. The three constructors
 * build the same layout and differ only in where the dimensions and spacing come from, and the
 * indexers and Clear all rely on that layout.
 */
using System;
using Interfaces;
using System.Threading.Tasks;

namespace ImageClasses
{
    public class GenericVolume<T>
    {
        /// <summary>
        /// Each slice is its own array of xdim * ydim elements, so for xdim = 512 the voxel (x=5,
        /// y=2, z=3) sits at data[3][1029].
        /// </summary>
        public T[][] data;
        /// <summary>
        /// Number of voxels in x direction
        /// </summary>
        public int xdim;
        /// <summary>
        /// Number of voxels in y direction
        /// </summary>
        public int ydim;
        /// <summary>
        /// Number of voxels in z direction
        /// </summary>
        public int zdim;
        /// <summary>
        /// Spacing stays 0 when the three-argument constructor is used.
        /// </summary>
        public double xdist;
        public double ydist;
        public double zdist;

        public GenericVolume(int xdim, int ydim, int zdim)
        {
            this.xdim = xdim;
            this.ydim = ydim;
            this.zdim = zdim;
            data = new T[zdim][];
            for (int i = 0; i < zdim; i++)
            {
                data[i] = new T[ydim * xdim];
            }
        }
        public GenericVolume(int xdim, int ydim, int zdim, double xdist, double ydist, double zdist)
        {
            this.xdim = xdim;
            this.ydim = ydim;
            this.zdim = zdim;
            this.xdist = xdist;
            this.ydist = ydist;
            this.zdist = zdist;
            data = new T[zdim][];
            for (int i = 0; i < zdim; i++)
            {
                data[i] = new T[ydim * xdim];
            }
        }
        /// <summary>
        /// Copies only the size and spacing from im, so every voxel starts at default(T).
        /// </summary>
        public GenericVolume(IImageVolume im)
        {
            xdim = im.NrOfVoxelsX;
            ydim = im.NrOfVoxelsY;
            zdim = im.NrOfVoxelsZ;
            xdist = im.VoxelSizeX;
            ydist = im.VoxelSizeY;
            zdist = im.VoxelSizeZ;
            data = new T[zdim][];
            for (int i = 0; i < zdim; i++)
            {
                data[i] = new T[ydim * xdim];
            }
        }

        public T this[Geometry.IntPoint3D p]
        {
            get { return data[p.z][p.y * xdim + p.x]; }
            set { data[p.z][p.y * xdim + p.x] = value; }
        }
        public T this[int z, int y, int x]
        {
            get { return data[z][y * xdim + x]; }
            set { data[z][y * xdim + x] = value; }
        }

        /// <summary>
        /// Resets every voxel to default(T), with one parallel task per slice.
        /// </summary>
        public void Clear()
        {
            Parallel.For(0, zdim, delegate(int z) 
            {
                Array.Clear(data[z], 0, xdim * ydim);
            });
        }
    }
}
