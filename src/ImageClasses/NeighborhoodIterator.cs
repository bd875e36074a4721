using Geometry;
using Interfaces;


namespace ImageClasses
{
	/// <summary>
	///  An abstract class providing an enumeration of neighborhoods. Derived methods should specify
	///  the actual neighborhood around a point (origin). Implemented by e.g. NeighborhoodIterator6.
	/// </summary>
	public abstract class NeighborhoodIterator
	{
		/// <summary>
		/// the points on the concrete neighborhood
		/// </summary>
		public IntPoint3D pOrigin;
		/// <summary>
		/// iteration in concrete neighborhood
		/// </summary>
		public int iter=0;
		/// <summary>
		/// number of voxels in the neighborhood
		/// </summary>
		public int nNeighborhood;
		/// <summary>
		/// true if iteration is valid
		/// </summary>
		public bool isValid = true;
		/// <summary>
		/// The image the neighborhood iterator are given a origin on.
		/// </summary>
		public IImageVolume image;
		/// <summary>
		/// Euclidean distance between neighbors
		/// Note that different neighborhoods have different distances for the elements, 
        /// even if the first neighbor seems to have the same position in more than one of the neighborhoods
		/// </summary>
		public double dist;
		/// <summary>
		/// A look-up table for efficient iteration
		/// </summary>
		public double[,,] distMatrix = new double[3,3,3];

		/// <summary>
		/// Abstract method Sets the first neighbor
		/// </summary>
		/// <param name="origin"></param>
		/// <returns></returns>
		public	abstract IntPoint3D first(IntPoint3D origin);
		/// <summary>
		/// Abstract method Sets the first neighbor
		/// </summary>
		/// <param name="origin"></param>
		/// <returns></returns>
		public	abstract IntPoint3D first(GrowPoint origin);
		/// <summary>
		/// Abstract method that iterates to the next neighbor
		/// </summary>
		/// <returns></returns>
	    public	abstract IntPoint3D next();
	}
}
