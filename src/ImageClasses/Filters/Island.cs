/*
 * Holds one labelled region: its voxels, seed, bounding box, centre, neighbour indices with
 * distances, and the edges and triangles it takes part in.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace ImageClasses.Filters
{
    public class Island
    {
        public int label = 0, index = 0;
        public int startSize, distalVoxels = 0, proximalVoxels = 0;
        public List<int> neighborIndexList = new List<int>();
        public List<double> neighborDistList = new List<double>();
        public List<IntPoint3D> voxelList = new List<IntPoint3D>();
        public IntPoint3D seed;
        public bool touchesBoundary = false;
        public int mergers = 0;
        public List<int> triangles = new List<int>(), edges = new List<int>();
        public IntPoint3D lastPoint;
        public DoublePoint3D cenMM;
        public IntPoint3D bbMin, bbMax;
        /// <summary>
        /// Adds the edge only if it is absent, so edges stays ascending with no duplicates. Each
        /// call costs a linear search plus a full sort.
        /// </summary>
        public void addEdge(int iEdge)
        {
            if (!edges.Contains(iEdge))
            {
                edges.Add(iEdge);
                edges.Sort(); // sorting it turns out makes the code simpler
            }
        }
        /// <summary>
        /// Same rule as addEdge: triangles stays ascending and free of duplicates.
        /// </summary>
        public void addTriangle(int iTriangle)
        {
            if (!triangles.Contains(iTriangle))
            {
                triangles.Add(iTriangle);
                triangles.Sort(); // sorting it turns out makes the code simpler
            }
        }
    }
}
