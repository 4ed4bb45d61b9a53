/*
 * Vector helpers: in-place division of a Vec3d and conversion of a Vec3i into a new Vec3d.
 */
using Vintagestory.API.MathTools;

namespace BetterChisel.Util
{
    public static class Vec3dExtensions
    {
        /// <summary>
        /// Changes and returns the same instance rather than a copy.
        /// </summary>
        public static Vec3d Div(this Vec3d vec, double val)
        {
            vec.X /= val;
            vec.Y /= val;
            vec.Z /= val;
            return vec;
        }

        public static Vec3d ToVec3d(this Vec3i vec)
        {
            return new Vec3d(vec.X, vec.Y, vec.Z);
        }
    }
}
