/*
 * Multiplies a Vec3i component by component in place and returns that same vector.
 */
using Vintagestory.API.MathTools;

namespace BetterChisel.Util
{
    public static class Vec3iExtensions
    {
        public static Vec3i Mul(this Vec3i vec, Vec3i val)
        {
            vec.X *= val.X;
            vec.Y *= val.Y;
            vec.Z *= val.Z;
            return vec;
        }
    }
}
