/*
 * Checks the neighbourhood iterators on a 7×7×7 volume whose voxel size differs on each axis. Each
 * iterator must yield exactly the offsets its stencil defines, clipped at the volume border, with
 * a distance equal to the Euclidean length in millimetres. The protocol is first(origin), then
 * next() while isValid, with dist read for the current point. Further tests cover the shell
 * iterators 42 and Sphere, the enumerable Neighborhood26, sphere filling into label volumes, and
 * the PointDistance overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using ImageClasses;
using Interfaces;
using Xunit;

namespace ImageClasses.Tests
{
    public class NeighborhoodTests
    {
        /// <summary>
        /// Reads dist for the current point before advancing, so each distance is paired with the
        /// point it belongs to.
        /// </summary>
        static List<Tuple<IntPoint3D, double>> neighbours(NeighborhoodIterator it, IntPoint3D o)
        {
            var found = new List<Tuple<IntPoint3D, double>>();
            for (IntPoint3D p = it.first(o); it.isValid; p = it.next())
            {
                found.Add(Tuple.Create(p, it.dist));
            }
            return found;
        }

        /// <summary>
        /// Builds the expected set by scanning every voxel of the volume and keeping those whose
        /// offset from o passes the predicate, so points outside the border are excluded. Comparing
        /// the counts as well as the sets makes duplicates fail. Each distance is checked to 9
        /// decimals against the offset scaled by the voxel sizes.
        /// </summary>
        static void assertNeighbours(List<Tuple<IntPoint3D, double>> found, IImageVolume im, IntPoint3D o, Func<int, int, int, bool> isNeighbour)
        {
            var expected = new HashSet<IntPoint3D>();
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                        if (isNeighbour(x - o.x, y - o.y, z - o.z))
                            expected.Add(new IntPoint3D(x, y, z));
            Assert.Equal(expected.Count, found.Count);
            Assert.Equal(expected, new HashSet<IntPoint3D>(found.Select(f => f.Item1)));
            foreach (var f in found)
            {
                double dx = (f.Item1.x - o.x) * im.VoxelSizeX, dy = (f.Item1.y - o.y) * im.VoxelSizeY, dz = (f.Item1.z - o.z) * im.VoxelSizeZ;
                Assert.Equal(Math.Sqrt(dx * dx + dy * dy + dz * dz), f.Item2, 9);
            }
        }

        /// <summary>
        /// Voxel sizes 0.5, 0.75 and 2 are all different, so a mixed-up axis would show up in the
        /// distances.
        /// </summary>
        static readonly IImageVolume volume = new ImageRWslices8(7, 7, 7, 0.5, 0.75, 2);
        /// <summary>
        /// The centre, the low corner, a point on the low x face, and the high corner, so clipping
        /// is tested on both sides.
        /// </summary>
        static readonly IntPoint3D[] origins = { new IntPoint3D(3, 3, 3), new IntPoint3D(0, 0, 0), new IntPoint3D(0, 1, 1), new IntPoint3D(6, 6, 6) };

        [Fact]
        public void Iterators_YieldTheirNeighboursWithDistances()
        {
            foreach (var o in origins)
            {
                // 4 stays in the slice (z offset 0), 6 and 6inv use the six face neighbours, 6_2
                // steps two voxels along one axis, and 26 uses every offset with a largest
                // component of 1.
                assertNeighbours(neighbours(new NeighborhoodIterator4(volume), o), volume, o, (x, y, z) => z == 0 && Math.Abs(x) + Math.Abs(y) == 1);
                assertNeighbours(neighbours(new NeighborhoodIterator6(volume), o), volume, o, (x, y, z) => Math.Abs(x) + Math.Abs(y) + Math.Abs(z) == 1);
                assertNeighbours(neighbours(new NeighborhoodIterator6inv(volume), o), volume, o, (x, y, z) => Math.Abs(x) + Math.Abs(y) + Math.Abs(z) == 1);
                assertNeighbours(neighbours(new NeighborhoodIterator6_2(volume), o), volume, o,
                    (x, y, z) => (Math.Abs(x) == 2 && y == 0 && z == 0) || (x == 0 && Math.Abs(y) == 2 && z == 0) || (x == 0 && y == 0 && Math.Abs(z) == 2));
                assertNeighbours(neighbours(new NeighborhoodIterator26(volume), o), volume, o,
                    (x, y, z) => Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))) == 1);
            }
            // order: 6 goes x-, x+, ..., 6inv x+, x-, ...
            Assert.Equal(new IntPoint3D(2, 3, 3), new NeighborhoodIterator6(volume).first(origins[0]));
            Assert.Equal(new IntPoint3D(4, 3, 3), new NeighborhoodIterator6inv(volume).first(origins[0]));
            // first also accepts a GrowPoint. 6_2 starts two voxels down in x, and 26 starts at
            // the offset (-1, -1, -1).
            var grow = new GrowPoint { x = 3, y = 3, z = 3 };
            Assert.Equal(new IntPoint3D(1, 3, 3), new NeighborhoodIterator6_2(volume).first(grow));
            var it26 = new NeighborhoodIterator26(volume);
            Assert.Equal(new IntPoint3D(2, 2, 2), it26.first(grow));
        }

        [Fact]
        public void Iterator26_AtTheLowBorder()
        {
            var cube = new ImageRWslices8(3, 3, 3, 1, 1, 1);
            var found = neighbours(new NeighborhoodIterator26(cube), new IntPoint3D(0, 1, 1));
            // At x = 0 the whole x-1 layer is outside, which leaves 2·3·3 − 1 = 17 of the 26
            // neighbours.
            Assert.Equal(17, found.Count);
            Assert.DoesNotContain(new IntPoint3D(0, 1, 1), found.Select(f => f.Item1));
        }

        [Fact]
        public void Iterator42_AndSphere_ShellsAroundThePoint()
        {
            var iso = new ImageRWslices8(9, 9, 9, 1, 1, 1);
            // Isotropic unit voxels, so each of the 42 ray ends lies exactly 3 mm from the centre,
            // and all 42 are distinct voxels. From the corner only 9 of them fall inside the
            // volume.
            var inner = neighbours(new NeighborhoodIterator42(iso), new IntPoint3D(4, 4, 4));
            Assert.Equal(42, inner.Count);
            Assert.Contains(new IntPoint3D(4, 7, 6), inner.Select(f => f.Item1));   // the first ray (0, .85, .53) * 3
            Assert.Equal(42, inner.Select(f => f.Item1).Distinct().Count());
            Assert.All(inner, f => Assert.Equal(3, f.Item2));
            Assert.Equal(9, neighbours(new NeighborhoodIterator42(iso), new IntPoint3D(0, 0, 0)).Count);

            // sphere of radius 3 (dist) and a shell one voxel diagonal thick: 1.608 <= d^2 <= 9
            Func<int, int, int, bool> shell = (x, y, z) => x * x + y * y + z * z >= 2 && x * x + y * y + z * z <= 9;
            // Every sphere point has an integer squared offset between 2 and 9. There are 116
            // points around the centre and 25 from the corner.
            var sphere = neighbours(new NeighborhoodIteratorSphere(iso), new IntPoint3D(4, 4, 4)).Select(f => f.Item1).ToList();
            Assert.Equal(116, sphere.Count);
            Assert.All(sphere, p => Assert.True(shell(p.x - 4, p.y - 4, p.z - 4)));
            Assert.Equal(25, neighbours(new NeighborhoodIteratorSphere(iso), new IntPoint3D(0, 0, 0)).Count);
        }

        [Fact]
        public void Neighborhood26_Enumerates()
        {
            // One Neighborhood26 is reused: origin() sets the new centre before each foreach, and
            // dist is read during the enumeration.
            var n = new Neighborhood26(volume);
            foreach (var o in origins)
            {
                n.origin(o);
                var found = new List<Tuple<IntPoint3D, double>>();
                foreach (IntPoint3D p in n)
                    found.Add(Tuple.Create(p, n.dist));
                assertNeighbours(found, volume, o, (x, y, z) => Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))) == 1);
            }
        }

        [Fact]
        public void FillSpheres()
        {
            var labels = new ImageRWslices8(7, 7, 7, 1, 1, 1);
            // With unit voxels and radius 1.5, the squared distance is at most 2.25, so offsets
            // with squared length 0, 1 and 2 are filled: 1 + 6 + 12.
            new NeighborhoodIterator42(labels).fillSphere(labels, new IntPoint3D(3, 3, 3), 1.5, 4);
            int count = 0;
            for (int z = 0; z < 7; z++)
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                        if (labels[z, y, x] == 4)
                            count++;
            Assert.Equal(19, count);   // centre, 6 faces and 12 edges within 1.5 mm

            var aniso = new ImageRWslices8(7, 7, 7, 1, 1, 2);
            // The z voxel size is 2 mm. In the slice, x² + y² ≤ 4 gives 1 + 4 + 4 + 4 = 13 voxels,
            // and across slices only (0, 0, ±1) at 2 mm qualify.
            List<IntPoint3D> list = new NeighborhoodIterator42(aniso).fillSphereGiveList(aniso, new IntPoint3D(3, 3, 3), 2, 5);
            Assert.Equal(15, list.Count);   // 13 in the slice, one above and one below
            Assert.All(list, p => Assert.Equal(5, aniso[p.z, p.y, p.x]));
            Assert.Contains(new IntPoint3D(3, 3, 4), list);

            var shellIm = new ImageRWslices8(7, 7, 7, 1, 1, 1);
            // The shell list also includes the centre voxel, which is labelled 6.
            List<IntPoint3D> shell = new NeighborhoodIterator42(shellIm).fillSphereGiveShellList(shellIm, new IntPoint3D(3, 3, 3), 1.5, 6);
            Assert.Equal(19, shell.Count);   // the centre too: the radius is less than a voxel diagonal
            Assert.Equal(6, shellIm[3, 3, 3]);

            var sphereIm = new ImageRWslices8(4, 4, 4, 1, 1, 1);
            // From the corner only offsets of 0 or 1 per axis exist. Those with a squared length
            // of at most 2.25 give 1 + 3 + 3 = 7, while (1, 1, 1), with a squared length of 3,
            // stays 0.
            List<IntPoint3D> corner = new NeighborhoodIteratorSphere(sphereIm).fillSphere(sphereIm, new IntPoint3D(0, 0, 0), 1.5, 7);
            Assert.Equal(7, corner.Count);   // the octant of the 19
            Assert.Equal(7, sphereIm[1, 1, 0]);
            Assert.Equal(0, sphereIm[1, 1, 1]);
        }

        [Fact]
        public void PointDistances_InMM()
        {
            var im = new ImageRWslices8(4, 4, 4, 0.5, 1, 2);
            var p = new IntPoint3D(3, 2, 2);
            double expected = Math.Sqrt(1 + 4 + 16);    // (2 * 0.5, 2 * 1, 2 * 2)
            Assert.Equal(expected, PointDistance.pointDist(im, p, new IntPoint3D(1, 0, 0)), 9);
            Assert.Equal(expected, PointDistance.pointDist(im, p, 1, 0, 0), 9);
            Assert.Equal(expected, PointDistance.pointDist(im, p, new DoublePoint3D(1, 0, 0)), 9);
            Assert.Equal(expected, PointDistance.pointDist(im, new DoublePoint3D(3, 2, 2), new IntPoint3D(1, 0, 0)), 9);
            Assert.Equal(expected, PointDistance.pointDist(im, new DoublePoint3D(3, 2, 2), new DoublePoint3D(1, 0, 0)), 9);
            var c = new ColorPoint { x = 3, y = 2, z = 2 };
            var c0 = new ColorPoint();
            Assert.Equal(expected, PointDistance.pointDist(im, c, new IntPoint3D(1, 0, 0)), 9);
            Assert.Equal(expected, PointDistance.pointDist(im, c, new DoublePoint3D(1, 0, 0)), 9);
            // c0 is the default ColorPoint at the origin, so the offset (3, 2, 2) scales to (1.5,
            // 2, 4) mm.
            Assert.Equal(Math.Sqrt(2.25 + 4 + 16), PointDistance.pointDist(im, c, c0), 9);

            var f = new ImageRWfloatSlices(4, 4, 4, 0.5, 1, 2);
            // The float volume's own pointDist gives the same values as the static helper.
            Assert.Equal(expected, f.pointDist(p, new IntPoint3D(1, 0, 0)), 9);
            Assert.Equal(Math.Sqrt(2.25 + 4 + 16), f.pointDist(c, c0), 9);
        }
    }
}
