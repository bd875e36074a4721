using System;
using System.Collections.Generic;
using Geometry;
using Interfaces;


namespace ImageClasses
{
	/// <summary>
	///  An enumeration of neighborhoods for the neighborhood with 42 neighbors. This is an approximation of a digital sphere.
    ///  As the digital volume is generally not isotropic, the points on the sphere are calculated using the voxel dimensions. 
    ///  Calculations are done in the number system of the volume. 
	///  The rays array is a serie of x,y,z coordinates. These are supposed to be cartesian coordinates with the sphere 
    ///  origin out at the surface of a  unit sphere. This means that any point <c>(x,y,z)</c> shold fullfil <c>x^2+y^2+z^2=1</c>
    ///  The dist field is supposed to give the radius of the sphere.
	/// </summary>
	public class NeighborhoodIterator42 : NeighborhoodIterator
	{

        double VoxelSizeX, VoxelSizeY, VoxelSizeZ;

		/// <summary>
		/// Rows are x, y, z direction vectors, and there must be exactly nNeighborhood (42) rows.
		/// The constructor rescales the table in place, so after construction it holds voxel units
		/// per unit of physical length.
		/// </summary>
		double [,] rays = new double[,]{{0,   0.850651, 0.525711}, 
									   {0,    0.850651, -0.525711},
									   {0.850651, 0.525711, 0}, 
									   {0.850651, -0.525711,  0},
									   {0,    -0.850651, -0.525711},
									   {0,    -0.850651, 0.525711},
									   {0.525711, 0,     0.850651}, 
									   {-0.525711, 0,    0.850651},
									   {0.525711, 0,    -0.850651},
									   {-0.525711, 0,     -0.850651},
									   {-0.850651, 0.525711,     0}, 
									   {-0.850651, -0.525711,  0},
									   {0.309009, 0.500007, 0.809016}, 
									   {0.500007, 0.809016, 0.309009}, 
									   {0.809016, 0.309009, 0.500007}, 
									   {0.809016, (-0.309009),  0.500007},
									   {1, 0,   0},
									   {0.500007,    -0.809016, 0.309009},
									   {0.309009, (-0.500007), 0.809016},
									   {(-0.309009), (-0.500007), 0.809016},
									   {0, 0,     1}, 
									   {-0.309009,  0.500007, 0.809016},
									   {0.809016,   0.309009,  (-0.500007)}, 
									   {0.809016,   (-0.309009), (-0.500007)},
									   {0.500007, 0.809016  , (-0.309009)}, 
									   {0.309009,    0.500007, (-0.809016)}, 
									   {0,  1,     0},
									   {(-0.500007), 0.809016,    0.309009},
									   {(-0.500007), 0.809016,  (-0.309009)},
									   {(-0.309009), 0.500007,  (-0.809016)}, 
									   {(-0.809016), 0.309009, (-0.500007)}, 
									   {0,  0,     -1},
									   {0.309009,    (-0.500007), (-0.809016)},
									   {0.500007, (-0.809016),  (-0.309009)},
									   {0, (-1),     0},
									   {(-0.500007), (-0.809016),  0.309009},
									   {(-0.500007), (-0.809016),  (-0.309009)}, 
									   {(-0.809016), (-0.309009), 0.500007},
									   {(-0.809016), 0.309009,    0.500007},
									   {(-1), 0,     0},
			 						   {(-0.809016), (-0.309009), (-0.500007)}, 
									   {(-0.309009), (-0.500007), (-0.809016)}
									   };
		/// <summary>
		/// Constructor sets the image and gets the voxel size. Also sets dist = 3, so the distance from the origin to the 
        /// first neighbor is 3, pluss an appropriate number so that it corresponds approximately to an actual 
        /// euclidean distance. Calculate the actual euclidean distance by multiplying with the voxel dimensions 
        /// instead of dist. 
        /// E.g. dist = 0.9, VoxelSizeX = voxel size along the first coordinate = 0.3, then the euclidean distance in 
        /// the first coordinate direction is 0.3*0.9 = 0.27
		/// </summary>
		/// <param name="im"></param>
		public NeighborhoodIterator42(IImageVolume im)
		{
			image = im;
            VoxelSizeX = Math.Abs(image.VoxelSizeX);
            VoxelSizeY = Math.Abs(image.VoxelSizeY);
            VoxelSizeZ = Math.Abs(image.VoxelSizeZ);
			// dist is the physical radius. Dividing each ray by the voxel size converts it to
			// voxel offsets. Example: ray (1, 0, 0) with VoxelSizeX 0.5 and dist 3 gives an x
			// offset of 6 voxels.
			iter = 0; nNeighborhood = 42; dist = 3;
			for(int i=0;i<nNeighborhood;i++)
			{
				// The signed voxel size is used here, so a negative size mirrors the ray on that
				// axis.
				rays[i,0] = rays[i,0]/image.VoxelSizeX;
				rays[i,1] = rays[i,1]/image.VoxelSizeY;
				rays[i,2] = rays[i,2]/image.VoxelSizeZ;
			}

		}

		/// <summary>
		/// Sets the first neighbor of the neighborhood around the point origin.
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public override IntPoint3D first(IntPoint3D pp)
		{
			// iter is reset so each enumeration starts again from ray 0.
			iter = 0; 
			pOrigin.x = pp.x; pOrigin.y = pp.y; pOrigin.z = pp.z;
			return next();	// the first neighbor
		}
		/// <summary>
		/// Sets the first neighbor of the neighborhood around the point origin.
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public override IntPoint3D first(GrowPoint pp)
		{
			iter=0; 
			pOrigin.x = pp.x; pOrigin.y = pp.y; pOrigin.z = pp.z;
			return next();	// the first neighbor
		}
		/// <summary>
		/// Iterates throug the points in the neighborhood around origin.
		/// </summary>
		/// <returns></returns>
		public override IntPoint3D next()
		{
			// Rays that land outside the volume are skipped. When every ray is used up, pOrigin is
			// returned with isValid false.
			IntPoint3D p;
			do{
				p = tryNext();
			}while(!isValid && iter < nNeighborhood);
			return p;
		}
		/// <summary>
		/// Tries the next neighbor point.
		/// </summary>
		/// <returns></returns>
		private IntPoint3D tryNext()
		{
			IntPoint3D p = pOrigin;
			if(iter >= nNeighborhood)
			{
				isValid = false;
				return pOrigin;
			}
			// Offsets are rounded to the nearest voxel with Math.Round, which rounds halves to
			// even (0.5 to 0, 1.5 to 2). For a small dist, several rays can land on the same
			// voxel, so duplicates are possible.
			p.x += (int)Math.Round(rays[iter,0]*dist);
			p.y += (int)Math.Round(rays[iter,1]*dist);
			p.z += (int)Math.Round(rays[iter,2]*dist);
			iter++;

            // The whole point must lie inside the volume. Otherwise the ray counts as used but
            // invalid.
            if(p.x < 0 ||p.y < 0 ||p.z < 0 ||p.x >= image.NrOfVoxelsX ||p.y >= image.NrOfVoxelsY ||p.z >= image.NrOfVoxelsZ)
			{
				isValid = false;
				return pOrigin;
			}
			else
			{
				isValid = true;
				return p;
			}
		}
	
		/// <summary>
		/// Fills the voxels positioned within radius around point p with the value of label. Use this for generating a 
		/// seed search region. (the radius is in mm of course)
		/// </summary>
		/// <param name="labelIm"></param>
		/// <param name="p"></param>
		/// <param name="radius"></param>
		/// <param name="label"></param>
		public void fillSphere(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
			// radius is in the same units as the voxel sizes. The half-widths of the search box
			// are in voxels, rounded up. Example: radius 5 with VoxelSizeX 2 gives lengthX 3, so x
			// runs from p.x-3 to p.x+3, clamped to the volume.
			int lengthX = (int)Math.Ceiling(Math.Abs(radius/ labelIm.VoxelSizeX));
            int lengthY = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeY));
            int lengthZ = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeZ));
			double radius2 = radius*radius;
			for(int z=Math.Max(0,p.z - lengthZ);z<=Math.Min(labelIm.NrOfVoxelsZ-1,p.z + lengthZ);z++)
			{
                double dz = (z - p.z) * labelIm.VoxelSizeZ; dz *= dz;
				for(int y=Math.Max(0,p.y - lengthY);y<=Math.Min(labelIm.NrOfVoxelsY-1,p.y + lengthY);y++)
				{
                    double dy = (y - p.y) * labelIm.VoxelSizeY; dy *= dy;
					for(int x=Math.Max(0,p.x - lengthX);x<=Math.Min(labelIm.NrOfVoxelsX-1,p.x + lengthX);x++)
					{
						double dx = (x -p.x)*labelIm.VoxelSizeX; dx *= dx;
						double d =   dx+dy+dz;
						// Squared distances are compared to avoid a square root. A voxel exactly
						// at radius is included.
						if(d<=radius2)
                        {
                            // Any existing label inside the sphere is overwritten.
                            labelIm[z, y, x] = label;
                        }
					}
				}
			}
		}

		/// <summary>
		/// Fills the voxels positioned within radius around point p with the value of label, and returns a list of these points. 
		/// Use this for generating a seed search region. (the radius is in mm of course)
		/// </summary>
		/// <param name="labelIm"></param>
		/// <param name="p"></param>
		/// <param name="radius"></param>
		/// <param name="label"></param>
		public List<IntPoint3D> fillSphereGiveList(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
			// Same ball as fillSphere. The list holds only voxels inside the volume, ordered by z,
			// then y, then x ascending.
			int lengthX = (int)Math.Ceiling(Math.Abs(radius/labelIm.VoxelSizeX));
			int lengthY = (int)Math.Ceiling(Math.Abs(radius/labelIm.VoxelSizeY));
			int lengthZ = (int)Math.Ceiling(Math.Abs(radius/labelIm.VoxelSizeZ));
			List<IntPoint3D> lst = new List<IntPoint3D>();
			double radius2 = radius*radius;
			for(int z=Math.Max(0,p.z - lengthZ);z<=Math.Min(labelIm.NrOfVoxelsZ-1,p.z + lengthZ);z++)
			{
				double dz = (z - p.z)*labelIm.VoxelSizeZ; dz *= dz;
				for(int y=Math.Max(0,p.y - lengthY);y<=Math.Min(labelIm.NrOfVoxelsY-1,p.y + lengthY);y++)
				{
					double dy = (y - p.y)*labelIm.VoxelSizeY; dy *= dy;
					for(int x=Math.Max(0,p.x - lengthX);x<=Math.Min(labelIm.NrOfVoxelsX-1,p.x + lengthX);x++)
					{
						double dx = (x -p.x)*labelIm.VoxelSizeX; dx *= dx;
						double d =   dx+dy+dz;
						if(d<=radius2)
						{
							labelIm[z,y,x] = label;
							lst.Add(new IntPoint3D(x,y,z));
						}
					}
				}
			}
			return lst;
		}


		/// <summary>
		/// Fills the voxels positioned within radius around point p with the value of label, and returns a list of the points in the shell of the radius. 
		/// Use this for generating a seed search region. (the radius is in mm of course)
		/// </summary>
		/// <param name="labelIm"></param>
		/// <param name="p"></param>
		/// <param name="radius"></param>
		/// <param name="label"></param>
		public List<IntPoint3D> fillSphereGiveShellList(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
			int lengthX = (int)Math.Ceiling(Math.Abs(radius/labelIm.VoxelSizeX));
			int lengthY = (int)Math.Ceiling(Math.Abs(radius/labelIm.VoxelSizeY));
			int lengthZ = (int)Math.Ceiling(Math.Abs(radius/labelIm.VoxelSizeZ));
			List<IntPoint3D> lst = new List<IntPoint3D>();
			// The shell thickness is one voxel diagonal, which keeps the shell free of gaps on
			// every axis.
			double shell = Math.Sqrt(
				labelIm.VoxelSizeX*labelIm.VoxelSizeX +
				labelIm.VoxelSizeY*labelIm.VoxelSizeY +
				labelIm.VoxelSizeZ*labelIm.VoxelSizeZ
				);
			double radius2 = radius*radius;
			// innerRadius holds a squared value. Example: for voxel size 1, 1, 1, shell ≈ 1.732.
			// With radius 5, innerRadius ≈ (3.268)^2 ≈ 10.68, so voxels with squared distance
			// 10.68 to 25 are listed. If radius ≤ shell, it is 0 and the whole ball is listed.
			double innerRadius = radius > shell ? (radius-shell)*(radius-shell) : 0;
			for(int z=Math.Max(0,p.z - lengthZ);z<=Math.Min(labelIm.NrOfVoxelsZ-1,p.z + lengthZ);z++)
			{
				double dz = (z - p.z)*labelIm.VoxelSizeZ; dz *= dz;
				for(int y=Math.Max(0,p.y - lengthY);y<=Math.Min(labelIm.NrOfVoxelsY-1,p.y + lengthY);y++)
				{
					double dy = (y - p.y)*labelIm.VoxelSizeY; dy *= dy;
					for(int x=Math.Max(0,p.x - lengthX);x<=Math.Min(labelIm.NrOfVoxelsX-1,p.x + lengthX);x++)
					{
						double dx = (x -p.x)*labelIm.VoxelSizeX; dx *= dx;
						double d =   dx+dy+dz;
						if(d<= radius2)
						{
							labelIm[z,y,x] = label;
							if(d >= innerRadius)
								lst.Add(new IntPoint3D(x,y,z));
						}
					}
				}
			}
			return lst;
		}


	}
}
