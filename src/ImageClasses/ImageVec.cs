/*
 * Holds a 3D field of DoubleVector3D values, one [y, x] array per z slice. It is built either
 * empty at a given size or from three scalar float images that hold the x, y and z components.
 * getGrads maps the field to a new one whose vector at each voxel holds the eigenvalues of the 3x3
 * matrix of central differences there. Border voxels of that new field are left unwritten.
 */
using System;
using Interfaces;
using Geometry;
using MathUtil;

namespace ImageClasses
{
    public class ImageVec
    {
        /// <summary>
        /// Indexed [z][y, x]; both constructors allocate every slice.
        /// </summary>
        DoubleVector3D[][,] sliceData;
        
        public Int32 NrOfVoxelsX;
        public Int32 NrOfVoxelsY;
        public Int32 NrOfVoxelsZ;
        
        public double VoxelSizeX;
        public double VoxelSizeY;
        public double VoxelSizeZ;

        public ImageVec(string fileName)
        {
            // The three component images share the base name, with .x.ics, .y.ics and .z.ics
            // appended.
            ImageRWfloat img1 = new ImageRWfloatSlices(fileName + ".x.ics");
            ImageRWfloat img2 = new ImageRWfloatSlices(fileName + ".y.ics");
            ImageRWfloat img3 = new ImageRWfloatSlices(fileName + ".z.ics");

            // Size and voxel spacing come from the x image alone. The y and z images are read at
            // the same indexes, so they need at least the same size.
            NrOfVoxelsX = img1.NrOfVoxelsX;
            NrOfVoxelsY = img1.NrOfVoxelsY;
            NrOfVoxelsZ = img1.NrOfVoxelsZ;

            VoxelSizeX = img1.VoxelSizeX;
            VoxelSizeY = img1.VoxelSizeY;
            VoxelSizeZ = img1.VoxelSizeZ;

            int i;
            // Allocate slice
            sliceData = new DoubleVector3D[NrOfVoxelsZ][,];
            for (i = 0; i < NrOfVoxelsZ; i++)
                sliceData[i] = new DoubleVector3D[NrOfVoxelsY, NrOfVoxelsX];
            for (int z = 0; z < NrOfVoxelsZ; ++z)
                for (int y = 0; y < NrOfVoxelsY; ++y)
                    for (int x = 0; x < NrOfVoxelsX; ++x)
                        sliceData[z][y, x] = new DoubleVector3D(img1[z, y, x],
                                                                img2[z, y, x],
                                                                img3[z, y, x]);
        }

        public ImageVec (int NrOfVoxelsX,   int NrOfVoxelsY,   int NrOfVoxelsZ,
                         double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;

            int i;
            // Allocate slice
            sliceData = new DoubleVector3D[NrOfVoxelsZ][,];
            for (i = 0; i < NrOfVoxelsZ; i++)
                sliceData[i] = new DoubleVector3D[NrOfVoxelsY, NrOfVoxelsX];
        }

        public void SetVoxel(Int32 x, Int32 y, Int32 z, DoubleVector3D val)
        {
            sliceData[z][y, x] = val;
        }

        public DoubleVector3D GetVoxel(Int32 x, Int32 y, Int32 z)
        {
            return sliceData[z][y, x];
        }

        /// <summary>
        /// Argument order is z, y, x, the reverse of GetVoxel and SetVoxel.
        /// </summary>
        public DoubleVector3D this[Int32 z, Int32 y, Int32 x]
        {
            get
            {
                return GetVoxel(x, y, z);
            }
            set
            {
                SetVoxel(x, y, z, value);
            }
        }

        public DoubleVector3D this[IntPoint3D p]
        {
            get
            {
                return GetVoxel(p.x, p.y, p.z);
            }
            set
            {
                SetVoxel(p.x, p.y, p.z, value);
            }
        }

        /// <summary>
        /// Differences span two voxels and are not divided by two or by voxel size.
        /// </summary>
        public ImageVec getGrads()
        {
            ImageVec res = new ImageVec(this.NrOfVoxelsX, this.NrOfVoxelsY, this.NrOfVoxelsZ, this.VoxelSizeX, this.VoxelSizeY, this.VoxelSizeZ);
            // The loops skip the first and last index on each axis, so those border voxels of the
            // result are never written. Example: a 4 x 4 x 4 field computes only indexes 1 and 2
            // on each axis.
            for (int z=1; z< this.NrOfVoxelsZ-1;z++){
                for (int y = 1; y < this.NrOfVoxelsY-1; y++) {
                    for (int x = 1; x < this.NrOfVoxelsX-1; x++) {
                        DoubleVector3D vgradx = this[z, y, x + 1] - this[z, y, x - 1];
                        DoubleVector3D vgrady = this[z, y+1, x ] - this[z, y-1, x];
                        DoubleVector3D vgradz = this[z+1, y, x] - this[z-1, y, x];

                        // Row i holds the change of all three components along axis i: row 0 for
                        // x, row 1 for y, row 2 for z.
                        double[,] grads=new double[3,3];
                        grads[0,0]=vgradx.x;
                        grads[0,1]=vgradx.y;
                        grads[0,2]=vgradx.z;
                        grads[1,0]=vgrady.x;
                        grads[1,1]=vgrady.y;
                        grads[1,2]=vgrady.z;
                        grads[2,0]=vgradz.x;
                        grads[2,1]=vgradz.y;
                        grads[2,2]=vgradz.z;

                        CovarianceMatrix mat = new CovarianceMatrix(grads);
                        double[] eigenvals = mat.GetEigenvals();
                        // Stores the three eigenvalues as one vector, in the order GetEigenvals
                        // returns them.
                        res[z, y, x] = new DoubleVector3D(eigenvals[0], eigenvals[1], eigenvals[2]);
                    }
                }
            }
            return res;
        }


    }

}
