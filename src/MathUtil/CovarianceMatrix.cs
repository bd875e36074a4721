/*
 * The constructor symmetrizes its input and then runs cyclic Jacobi sweeps over the pairs (0,1),
 * (0,2) and (1,2). Each rotation zeroes one off-diagonal entry and is also applied to eigenvecs.
 * This leaves the eigenvalues on the diagonal of a and the matching eigenvectors in the columns of
 * eigenvecs. Both are then reordered together.
 */
using System;

namespace MathUtil
{
    /// <summary>
    /// eigen decomposition of a symmetric 3x3 matrix (Jacobi rotations);
    /// eigenvalues ordered by absolute value, largest first, eigenvectors in the same order
    /// </summary>
    public class CovarianceMatrix
    {
        protected double[] eigenvals = new double[3];
        protected double[,] eigenvecs = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }; // columns are the vectors

        public CovarianceMatrix(double[,] m)
        {
            // The input is averaged with its transpose, so slight asymmetry is tolerated and m
            // itself is never written.
            double[,] a = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    a[i, j] = 0.5 * (m[i, j] + m[j, i]);

            // Sweeps are capped at 50; if that cap is reached, the current diagonal is taken as
            // the eigenvalues.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                // The test is relative to the diagonal size. The off == 0 case covers the zero
                // matrix, where the right-hand side is 0 and the strict comparison would never be
                // true.
                if (off < 1e-15 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2])) || off == 0)
                    break;
                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0)
                            continue;
                        // This angle makes the rotated a[p,q] zero. For example, [[2,1],[1,2]]
                        // gives theta = pi/4 and diagonal 1 and 3.
                        double theta = 0.5 * Math.Atan2(2 * a[p, q], a[q, q] - a[p, p]);
                        double c = Math.Cos(theta);
                        double s = Math.Sin(theta);
                        // Applying a = a*J here and then J^T*a below forms J^T a J. The
                        // eigenvectors accumulate as V*J in the same loop.
                        for (int k = 0; k < 3; k++) // a = a * J
                        {
                            double akp = a[k, p];
                            double akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                            double vkp = eigenvecs[k, p];
                            double vkq = eigenvecs[k, q];
                            eigenvecs[k, p] = c * vkp - s * vkq;
                            eigenvecs[k, q] = s * vkp + c * vkq;
                        }
                        for (int k = 0; k < 3; k++) // a = J^T * a
                        {
                            double apk = a[p, k];
                            double aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                    }
                }
            }

            int[] order = { 0, 1, 2 };
            // The indices are sorted by descending absolute diagonal value, keeping the sign. For
            // example, a diagonal of (1,-5,3) gives order (1,2,0) and eigenvals (-5,3,1).
            Array.Sort(order, (i, j) => Math.Abs(a[j, j]).CompareTo(Math.Abs(a[i, i])));
            // The copy is needed because columns are overwritten in place and would otherwise be
            // read after they had changed.
            double[,] v = (double[,])eigenvecs.Clone();
            for (int i = 0; i < 3; i++)
            {
                eigenvals[i] = a[order[i], order[i]];
                for (int k = 0; k < 3; k++)
                    eigenvecs[k, i] = v[k, order[i]];
            }
        }

        public double[] GetEigenvals()
        {
            return eigenvals;
        }
    }
}
