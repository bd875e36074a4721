/*
 * Single-precision vector components with no operations defined.
 */
using System;

namespace Geometry
{
    [Serializable]
    public struct FloatVector3D
    {
        public float x, y, z;
    }
}
