/*
 * A serializable 3D point of floats. DistanceSquared compares distances in double without a square
 * root, and Finite rejects NaN or infinite components.
 */
using System;

namespace VariantWeaver.Core
{
    [Serializable]
    public struct Vec
    {
        public float x, y, z;
        public Vec(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public double DistanceSquared(Vec b) { double dx = x - b.x, dy = y - b.y, dz = z - b.z; return dx * dx + dy * dy + dz * dz; }
        public bool Finite { get { return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z) && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsInfinity(z); } }
    }
}
