/*
 * Statistical checks on a seeded generator, so the sample and both assertions repeat on every run.
 * The first test estimates the mean and the standard deviation (from the mean of v² minus the mean
 * squared) over 20000 Gaussian draws. The second keeps 1000 uniform draws within their bounds.
 */
using System;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class RandomGaussianTests
    {
        [Fact]
        public void NextGaussian_HasZeroMeanAndUnitDeviation()
        {
            var rnd = new RandomGaussian(42);
            int n = 20000;
            double sum = 0, sum2 = 0;
            for (int i = 0; i < n; i++)
            {
                double v = rnd.NextGaussian();
                sum += v;
                sum2 += v * v;
            }
            double mean = sum / n;
            double sd = Math.Sqrt(sum2 / n - mean * mean);
            Assert.InRange(mean, -0.03, 0.03);
            Assert.InRange(sd, 0.97, 1.03);
        }

        [Fact]
        public void UniformDeviate_StaysInRange()
        {
            var rnd = new RandomGaussian(1);
            for (int i = 0; i < 1000; i++)
            {
                Assert.InRange(rnd.UniformDeviate(-3, 5), -3, 5);
            }
        }
    }
}
