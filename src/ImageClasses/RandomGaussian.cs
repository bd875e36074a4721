using System;

namespace ImageClasses
{
    /// <summary>
    /// Normal distributed random values
    /// </summary>
    public class RandomGaussian
    {
        private readonly Random _random;
        /// <summary>
        /// Each accepted point yields two deviates, and the second is held here for the next call.
        /// </summary>
        private bool _hasAnotherDeviate;
        private double _otherGaussianDeviate;

        public RandomGaussian()
            : this(new Random())
        {
        }

        public RandomGaussian(int seed)
            : this(new Random(seed))
        {
        }

        /// <summary>
        /// Passing in a shared Random lets callers control seeding and reproduce sequences.
        /// </summary>
        public RandomGaussian(Random random)
        {
            _random = random;
        }

        /// <summary>
        /// Compute Gaussian random numbers.
        /// Method uses Polar form of the Box-Muller transformation.
        /// </summary>
        public double NextGaussian()
        {
            /* Two independent Gaussians -- generate a pair of normal-dist rn's */
            if (_hasAnotherDeviate)
            {
                _hasAnotherDeviate = false;
                return _otherGaussianDeviate;
            }
            else
            {
                //	Choose V1 and V2 as the coordinates of a point randomly and 
                //	uniformly chosen from within the unit circle.
                double r2, v1, v2;
                // This rejects points outside the unit circle and the origin, where Log(r2) and
                // the division would fail. About 21% of pairs are rejected.
                do
                {
                    // choose x,y in uniform square (-1,-1) to (+1,+1)
                    v1 = UniformDeviate(-1, 1);
                    v2 = UniformDeviate(-1, 1);

                    // see if it is in the unit circle
                    r2 = v1 * v1 + v2 * v2;
                } while ((r2 >= 1.0) || (r2 == 0));

                // Fac = sqrt ( -2.ln(r) / r )
                double fac = Math.Sqrt(-2 * Math.Log(r2) / r2);
                // The next call returns this one without drawing new uniform values.
                _otherGaussianDeviate = v1 * fac;
                _hasAnotherDeviate = true;
                return v2 * fac;
            }
        }

        /// <summary>
        /// returns uniform distributed random numbers in the range from min to max
        /// </summary>
        public double UniformDeviate(double min, double max)
        {
            // NextDouble lies in [0, 1), so max itself is never returned. For example, min -1 and
            // max 1 give [-1, 1).
            return (max - min) * _random.NextDouble() + min;
        }

        public double NextDouble()
        {
            return _random.NextDouble();
        }


    }
}
