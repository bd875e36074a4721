using System;
using Geometry;
using Interfaces;

namespace ImageClasses
{
	/// <summary>
	/// Implements an enumerator for neighborhood 26
	/// </summary>
	public class NeighborhoodIterator26 : NeighborhoodIterator
	{
		IntPoint3D pc =new IntPoint3D();
		int xmin, ymin, zmin;
		int xmax, ymax, zmax;
		
		/// <summary>
		/// The constructor sets up the 26-neighborhood and needs the image volume as parameter to take properties of the volume into account
		/// </summary>
		/// <param name="image"></param>
		public NeighborhoodIterator26(IImageVolume image)
		{
			nNeighborhood = 26;
			this.image = image;
			for(int k = -1 ; k <= 1 ; k++)
			{
				for(int j = -1 ; j <= 1 ; j++)
				{
					for(int i = -1 ; i <= 1 ; i++)
					{
						double dx = i*this.image.VoxelSizeX; 
						double dy = j*this.image.VoxelSizeY; 
						double dz = k*this.image.VoxelSizeZ; 
						// Indexed [dx+1, dy+1, dz+1] in physical units. Example: with voxel size
						// 0.5 on every axis, the corner offset gives sqrt(3 * 0.25) ≈ 0.87.
						distMatrix[i+1,j+1,k+1] = Math.Sqrt(dx*dx + dy*dy + dz*dz);
					}
				}
			}
		}
		/// <summary>
		/// Sets the first neighbor of the neighborhood around the point origin.
		/// </summary>
		/// <param name="origin"></param>
		/// <returns></returns>
		public override IntPoint3D first(IntPoint3D origin)
		{
			pOrigin.x = origin.x; pOrigin.y = origin.y; pOrigin.z = origin.z;
			isValid = true;
			// The box is clamped to the volume, so a corner origin yields 7 neighbours and an
			// origin in the middle of a face yields 17.
			xmin = Math.Max(0, origin.x-1);
			ymin = Math.Max(0, origin.y-1);
			zmin = Math.Max(0, origin.z-1);
			xmax = Math.Min(image.NrOfVoxelsX - 1, origin.x+1);
			ymax = Math.Min(image.NrOfVoxelsY - 1, origin.y+1);
			zmax = Math.Min(image.NrOfVoxelsZ - 1, origin.z+1);
			// The walk starts one step before xmin so that next() returns the first box voxel.
			pc.x = xmin-1; pc.y = ymin; pc.z = zmin;
			return next();
		}
		/// <summary>
		/// Sets the first neighbor of the neighborhood around the point origin.
		/// </summary>
		/// <param name="origin"></param>
		/// <returns></returns>
		public override IntPoint3D first(GrowPoint origin)
		{
			IntPoint3D o = new IntPoint3D();
			o.x = origin.x;	o.y = origin.y;	o.z = origin.z;
			return first(o);
		}
		/// <summary>
		/// Iterates throug the points in the neighborhood around origin.
		/// </summary>
		/// <returns></returns>
		public override IntPoint3D next()
		{
			pc.x++;
			if(pc.x > xmax)
			{
				pc.x=xmin;
				pc.y++;
				if(pc.y>ymax)
				{
					pc.y=ymin;
					pc.z++;
					if(pc.z>zmax)
					{
						// The end is reported only through isValid = false. The returned point
						// then lies past the box and must not be used as a voxel.
						isValid = false;
						return pc;
					}
				}
			}
			if( (pc.x == pOrigin.x)
				&&(pc.y == pOrigin.y)
				&&(pc.z == pOrigin.z)) return next();
			// dist is updated for each returned neighbour from the precomputed physical distances.
			this.dist = distMatrix[pc.x-pOrigin.x+1, pc.y-pOrigin.y+1, pc.z-pOrigin.z+1];
			return pc;
		}

	}
}
