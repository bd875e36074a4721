/*
 * Serializable struct pairing integer x, y, z coordinates with value, label and distance.
 */
using System;
using Geometry;
using Interfaces;

namespace ImageClasses
{
    [Serializable]
    public struct GrowPoint
    {
        public int x, y, z;

        public int val;

        public int label;

        public double remaingDist;
    };
}
