using System;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    public static class Utils
    {
        /// <summary>v turned by deg degrees around the Y axis through the block centre, as boxes and meshes are turned.</summary>
        public static Vec3f RotateAboutCenter(Vec3f v, float deg)
        {
            Vec3f turned = new Vec3f(v.X - 0.5f, v.Y, v.Z - 0.5f).RotatedCopy(deg * GameMath.DEG2RAD);
            return new Vec3f(turned.X + 0.5f, turned.Y, turned.Z + 0.5f);
        }

        // The height of a slope's plane over its run, in the local frame where it rises along +X
        private static (float rise, float baseY, float frontX) Plane(AutoSlopeInfo info)
        {
            float left = 1.0f / Math.Max(4 - info.Slope, 1);
            float right = 1.0f / Math.Max(info.Slope - 2, 1);
            float botOff = info.Slope < 3 ? (info.Slope == 1 ? 1 : 0.5f) * (int)info.Placement : 0;
            float frontOff = info.Slope > 3 ? (info.Slope == 5 ? 1 : 0.5f) * (int)info.Placement : 0;
            return (left / right, botOff * left, frontOff * right);
        }

        /// <summary>
        /// The valley line where the own slope (rising along +X) meets the pair's slope, which rises across Z toward -Z
        /// when clockwise and toward +Z otherwise, clipped to bounds; (null, null) when they do not meet inside them.
        /// </summary>
        public static (Vec3f, Vec3f) CreateInnerCornerBeam(AutoSlopeInfo own, AutoSlopeInfo pair, bool clockwise, Cuboidf bounds = null)
        {
            bounds ??= new Cuboidf(0, 0, 0, 1, 1, 1);
            (float k1, float y1, float x1) = Plane(own);
            (float k2, float y2, float z2) = Plane(pair);

            // own: y = y1 + k1 (x - x1); pair: y = y2 + k2 d with d = (1 - z2) - z (clockwise) or z - z2
            Vec3f At(float x)
            {
                float y = y1 + k1 * (x - x1);
                float d = (y - y2) / k2;
                return new Vec3f(x, y, clockwise ? 1 - z2 - d : z2 + d);
            }

            Vec3f a = At(bounds.X1), b = At(bounds.X2);
            float t0 = 0, t1 = 1;
            foreach (var (from, to, min, max) in new[] { (a.Y, b.Y, bounds.Y1, bounds.Y2), (a.Z, b.Z, bounds.Z1, bounds.Z2) })
            {
                float delta = to - from;
                if (Math.Abs(delta) < 1e-6f)
                {
                    if (from < min || from > max) return (null, null);
                    continue;
                }
                float ta = (min - from) / delta, tb = (max - from) / delta;
                t0 = Math.Max(t0, Math.Min(ta, tb));
                t1 = Math.Min(t1, Math.Max(ta, tb));
            }
            if (t0 >= t1) return (null, null);

            return (Lerp(a, b, t0), Lerp(a, b, t1));
        }

        private static Vec3f Lerp(Vec3f a, Vec3f b, float t)
        {
            return new Vec3f(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }

        public static Vec3f SolveVectorAtZValue(Vec3f a, Vec3f b, float z)
        {
            return Math.Abs(b.Z - a.Z) < 1e-6f ? new Vec3f(a.X, a.Y, z) : Lerp(a, b, (z - a.Z) / (b.Z - a.Z));
        }

        public static Vec3f SolveVectorAtXValue(Vec3f a, Vec3f b, float x)
        {
            return Math.Abs(b.X - a.X) < 1e-6f ? new Vec3f(x, a.Y, a.Z) : Lerp(a, b, (x - a.X) / (b.X - a.X));
        }

        // Values a turn left a hair off 0 or 1 are put back on them
        public static float Snap01(float value)
        {
            if (Math.Abs(value) < 1e-4f) return 0f;
            if (Math.Abs(value - 1f) < 1e-4f) return 1f;
            return value;
        }

        public static float ZeroClamp(float value)
        {
            return Math.Max(0f, value);
        }
    }
}
