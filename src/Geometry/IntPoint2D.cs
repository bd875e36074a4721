/*
 * A serializable pair of integer 2D coordinates, set by its constructor.
 */
using System;

namespace Geometry
{
    [Serializable]
    public struct IntPoint2D
    {
        public int x, y;

        public IntPoint2D(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
