using Geometry;

namespace MathUtil
{
    /// <summary>
    /// eigen decomposition of a symmetric 3x3 matrix with its eigenvectors
    /// </summary>
    public class CovarianceMatrix3x3 : CovarianceMatrix
    {
        public CovarianceMatrix3x3(double[,] m) : base(m)
        {
        }

        public DoubleVector3D[] GetEigenVectors()
        {
            DoubleVector3D[] vecs = new DoubleVector3D[3];
            for (int i = 0; i < 3; i++)
            {
                vecs[i] = new DoubleVector3D(eigenvecs[0, i], eigenvecs[1, i], eigenvecs[2, i]);
            }
            return vecs;
        }
    }
}
