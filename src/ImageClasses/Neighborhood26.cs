using System;
using System.Collections;
using Geometry;
using Interfaces;

namespace ImageClasses
{
	/// <summary>
	/// An enumerable data structure for the neighborhood of 26.
	/// </summary>
	public class Neighborhood26 : IEnumerable
	{
		private IImageVolume image;
		/// <summary>
		/// Physical distances for offsets -1..1 on each axis, indexed [dx+1, dy+1, dz+1]. The
		/// centre entry is 0. Example: with voxel size 1, 1, 2, entry [2,2,2] = sqrt(1 + 1 + 4) ≈
		/// 2.45.
		/// </summary>
		private double[,,] distMatrix = new double[3,3,3];
		IntPoint3D pOrigin = new IntPoint3D();
		int xmin, ymin, zmin;
		int xmax, ymax, zmax;
		/// <summary>
		/// Distance from the origin to the point last returned by MoveNext. It is shared by every
		/// enumerator of this instance.
		/// </summary>
		public double dist;

		/// <summary>
		/// A handle on the image that the neighborhood is constructed on.
		/// </summary>
		/// <param name="im"></param>
		public Neighborhood26(IImageVolume im)
		{
			image = im;
			for(int k = -1 ; k <= 1 ; k++)
			{
				for(int j = -1 ; j <= 1 ; j++)
				{
					for(int i = -1 ; i <= 1 ; i++)
					{
						double dx = i*image.VoxelSizeX; 
						double dy = j*image.VoxelSizeY; 
						double dz = k*image.VoxelSizeZ; 
						distMatrix[i+1,j+1,k+1] = Math.Sqrt(dx*dx + dy*dy + dz*dz);
					}
				}
			}
			dist = 0;
		}

		/// <summary>
		/// The origin point of the neighborhood.
		/// </summary>
		/// <param name="p"></param>
		public void origin(IntPoint3D p)
		{
			// The bounding box is computed in Reset, so a new origin only takes effect for an
			// enumerator created or reset afterwards.
			pOrigin = p;
		}

		/// <summary>
		/// Method for system use
		/// </summary>
		/// <returns></returns>
		public MyEnumerator GetEnumerator()
		{
			return new MyEnumerator(this);
		}

		/// <summary>
		/// Method for system use
		/// </summary>
		/// <returns></returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return (IEnumerator) GetEnumerator();
		}
		#region MyEnumerator
		/// <summary>
		/// The enumerator for Neighborhood26. The enumerator goes through the voxels immediately around a point p is a 3 by 3 by 3
		/// cube including p itself. Thus 26 voxels are enumerated. When the latest image is set the boundaries of the image are taken
		/// into account when enumerating.
		/// </summary>
		public class MyEnumerator : IEnumerator
		{
			Neighborhood26 neighborhood;
			IntPoint3D p = new IntPoint3D();

			/// <summary>
			/// Enumerator set to the neighborhood.
			/// </summary>
			/// <param name="neighborhood"></param>
			public MyEnumerator(Neighborhood26 neighborhood)
			{
				this.neighborhood = neighborhood;
				Reset();
			}
			/// <summary>
			/// Resets the enumerator to origin.
			/// </summary>
			public void Reset()
			{
				// The box is clamped to the volume, so an origin on a face yields fewer points. At
				// a corner only 7 remain.
				neighborhood.xmin = Math.Max(0, neighborhood.pOrigin.x-1);
				neighborhood.ymin = Math.Max(0, neighborhood.pOrigin.y-1);
				neighborhood.zmin = Math.Max(0, neighborhood.pOrigin.z-1);
				neighborhood.xmax = Math.Min(neighborhood.image.NrOfVoxelsX - 1, neighborhood.pOrigin.x+1);
				neighborhood.ymax = Math.Min(neighborhood.image.NrOfVoxelsY - 1, neighborhood.pOrigin.y+1);
				neighborhood.zmax = Math.Min(neighborhood.image.NrOfVoxelsZ - 1, neighborhood.pOrigin.z+1);
				// The walk starts one step before xmin so that the first MoveNext lands on (xmin,
				// ymin, zmin).
				p.x = neighborhood.xmin-1; p.y = neighborhood.ymin; p.z = neighborhood.zmin;
			}
			/// <summary>
			/// Iterates to the next point in the neighborhood
			/// </summary>
			/// <returns> Returns false of the last point in the neighborhood have been reached, else true. </returns>
			public bool MoveNext()
			{
				p.x++;
				if(p.x > neighborhood.xmax)
				{
					p.x=neighborhood.xmin;
					p.y++;
					if(p.y>neighborhood.ymax)
					{
						p.y=neighborhood.ymin;
						p.z++;
						if(p.z>neighborhood.zmax) return false;
					}
				}
				// The origin is skipped. The recursion goes at most one level, because the
				// following step is a different point.
				if((p.x == neighborhood.pOrigin.x)
					&&(p.y == neighborhood.pOrigin.y)
					&&(p.z == neighborhood.pOrigin.z)) return MoveNext();
				neighborhood.dist = neighborhood.distMatrix[p.x - neighborhood.pOrigin.x + 1, p.y - neighborhood.pOrigin.y + 1, p.z - neighborhood.pOrigin.z + 1];
				return true;
			}
			/// <summary>
			/// The current point in the enumeration.
			/// </summary>
			public IntPoint3D Current
			{
				// The same point object is returned and changed on every step. Copy its fields if
				// they must outlive the next MoveNext.
				get{return p;}
			}

			/// <summary>
			/// Method for system use
			/// </summary>
			object IEnumerator.Current
			{
				get	{return (object) Current;}
			}
		}
		#endregion


	}
}
