using System;
using Geometry;
using Interfaces;

namespace ImageClasses
{
	/// <summary>
	/// Implements an enumerator for neighborhood 6
	/// </summary>
	public class NeighborhoodIterator6inv : NeighborhoodIterator
	{
		private double xdist,ydist,zdist;

		/// <summary>
		/// The constructor sets up the 6-neighborhood and needs the image volume as parameter to take properties of the volume into account
		/// </summary>
		public NeighborhoodIterator6inv(IImageVolume image)
		{
			nNeighborhood = 6;
			this.image = image;
			xdist = Math.Abs(image.VoxelSizeX);
			ydist = Math.Abs(image.VoxelSizeY);
			zdist = Math.Abs(image.VoxelSizeZ);
		}

		/// <summary>
		/// Sets the first neighbor of the neighborhood around the point origin.
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public override IntPoint3D first(IntPoint3D pp)
		{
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
			IntPoint3D p = new IntPoint3D();
			p.x = pp.x; p.y = pp.y; p.z = pp.z;
			return first(p);
		}

		/// <summary>
		/// Iterates throug the points in the neighborhood around origin.
		/// </summary>
		/// <returns></returns>
		public override IntPoint3D next()
		{
			IntPoint3D p;
			do
			{
				p = tryNext();
			}
			while(!isValid && iter<nNeighborhood);

			return p;
		}

		private IntPoint3D tryNext()
		{
			IntPoint3D pt = pOrigin;
			isValid = true;
			switch(iter)
			{
				case 0: pt.x++;
					if(pt.x>=image.NrOfVoxelsX)
					{
						isValid = false;
					}
					iter++;
					dist = xdist;
					return pt;
				case 1: pt.x--;
					if(pt.x<0)
					{
						isValid = false;
					}
					iter++;
					dist = xdist;
					return pt;
				case 2:
					pt.y++;
					if(pt.y>=image.NrOfVoxelsY)
					{
						isValid = false;
					}
					iter++;
					dist = ydist;
					return pt;
				case 3:
					pt.y--;
					if(pt.y<0)
					{
						isValid = false;
					}
					iter++;
					dist = ydist;
					return pt;
				case 4:
					pt.z++;
					if(pt.z>=image.NrOfVoxelsZ)
					{
						isValid = false;
					}
					iter++;
					dist = zdist;
					return pt;
				case 5:
					pt.z--;
					if(pt.z<0)
					{
						isValid = false;
					}
					iter++;
					dist = zdist;
					return pt;
				default:
					isValid = false;
					return pt;
			}
		}
	}
}
