using System;
using System.Collections.Generic;
using Geometry;
using Interfaces;

namespace ImageClasses
{
	/// <summary>
	///  An enumeration of neighborhoods for a spherical shell with radius <c>dist</c>. The neighborhood iterator goes 
    /// through the bounding box of the sphere around origin. It is legal to change dist from class user.
	/// </summary>
	public class NeighborhoodIteratorSphere : NeighborhoodIterator
	{
		// geometric constants
		private double xdist, ydist, zdist;
		private double radius1;
		private double radius2;
		// variables
		private int xmin,xmax; // limits for neighborhood bounding box
		private int ymin,ymax;
		private int zmin,zmax;
		private IntPoint3D p;
		private double shell;// shell size

		/// <summary>
		/// Constructor. 
        /// </summary>
		/// <param name="im"></param>
		public NeighborhoodIteratorSphere(IImageVolume im)
		{
			image = im;
			xdist = Math.Abs(image.VoxelSizeX); ydist = Math.Abs(image.VoxelSizeY); zdist = Math.Abs(image.VoxelSizeZ);
			iter = 0; dist = 3;
			shell = 1;  // shell with a voxel dimension
		}
		/// <summary>
        /// Resets the iterator around the point <c>origin</c>. <c>dist</c> can be changed between successive
        /// calls, this will be operative by default at second iteration
		/// </summary>
		/// <param name="pp"></param>
		public void Reset(IntPoint3D pp)
		{
			xdist = image.VoxelSizeX; ydist = image.VoxelSizeY; zdist = image.VoxelSizeZ;
			shell = Math.Sqrt(xdist*xdist+ydist*ydist+zdist*zdist);
			radius2 = dist*dist;
			radius1 = (dist-shell)*(dist-shell);

			pOrigin.x = pp.x; pOrigin.y = pp.y; pOrigin.z = pp.z;
			// search limits for search space
			int lengthX = (int)Math.Ceiling(Math.Abs(dist/image.VoxelSizeX));
			int lengthY = (int)Math.Ceiling(Math.Abs(dist/image.VoxelSizeY));
			int lengthZ = (int)Math.Ceiling(Math.Abs(dist/image.VoxelSizeZ));
			xmin = Math.Max(0,pOrigin.x - lengthX); ymin = Math.Max(0,pOrigin.y - lengthY); zmin = Math.Max(0,pOrigin.z - lengthZ);
			xmax = Math.Min(image.NrOfVoxelsX-1,pOrigin.x + lengthX); ymax = Math.Min(image.NrOfVoxelsY-1,pOrigin.y + lengthY); zmax = Math.Min(image.NrOfVoxelsZ-1,pOrigin.z + lengthZ);
			p.x = xmin -1; p.y = ymin; p.z = zmin;
			
			nNeighborhood = (xmax-xmin+1)*(ymax-ymin+1)*(zmax-zmin+1);
			iter = 0;
		}
		/// <summary>
		/// Resets the iterator, and sets the first neighbor of the neighborhood around the point <c>origin</c>. <c>dist</c> can be changed between successice
        /// calls, this will be operative by default at second iteration
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public override IntPoint3D first(IntPoint3D pp)
		{
			Reset(pp);
			return next();
		}
		/// <summary>
		/// Sets the first neighbor of the neighborhood around the point <c>origin</c>, <c>dist</c> can be changed on each iteration.
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public override IntPoint3D first(GrowPoint pp)
		{
			Reset(new IntPoint3D(pp.x,pp.y,pp.z));
			return next();
		}
		/// <summary>
		/// Iterates throug the points in the spherical neighborhood around origin.
		/// </summary>
		/// <returns></returns>
		public override IntPoint3D next()
        {
            do
            {
                p = tryNext();
            }
            while(!isValid && iter < nNeighborhood);

			return p;
		}
		private IntPoint3D tryNext()
        {
            p.x++; iter++;
            if ((p.x == pOrigin.x) && (p.y == pOrigin.y) && (p.z == pOrigin.z))
            {
                p.x++; iter++;
            }
            if (p.x > xmax)
            {
                p.x = xmin;
                p.y++;
                if (p.y > ymax)
                {
                    p.y = ymin;
                    p.z++;
                    if (p.z > zmax)
                    {
                        isValid = false;
                        return p;
                    }
                }
            }
            // calculate distance currently varied point from neighborhood center
            DoublePoint3D dp = new DoublePoint3D((p.x - pOrigin.x) * xdist, (p.y - pOrigin.y) * ydist, (p.z - pOrigin.z) * zdist);
            double d = dp.x * dp.x + dp.y * dp.y + dp.z * dp.z;
            // distance check for validity
            if (d > radius2)
            {
                isValid = false;
                return p;
            }
            // point is inside the inner radius of the shell
            if (d < radius1)
            {
                isValid = false;
                return p;
            }
            isValid = true;
            return p;
		}
		/// <summary>
		/// Fills the voxels positioned within radius around point p with the value of label, and returns a list of these points. Use this for generating a 
		/// seed search region. (the radius is in mm of course)
		/// </summary>
		/// <param name="labelIm"></param>
		/// <param name="p"></param>
		/// <param name="radius"></param>
		/// <param name="label"></param>
		public List<IntPoint3D> fillSphere(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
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


	}
}
