/*
 * Axis helpers: the two axes perpendicular to an axis, swapping the horizontal axes, and short and
 * dimension codes for each axis.
 */
using Vintagestory.API.MathTools;

namespace BetterChisel.Util
{
    public static class EnumAxisExtensions
    {
        public static EnumAxis[] Axes => [EnumAxis.X, EnumAxis.Y, EnumAxis.Z];

        /// <summary>
        /// Values outside X, Y and Z throw SwitchExpressionException; for rotation only the pair
        /// matters, not its order.
        /// </summary>
        public static EnumAxis[] GetIntersectingAxes(this EnumAxis axis)
        {
            return axis switch
            {
                EnumAxis.X => [EnumAxis.Y, EnumAxis.Z],
                EnumAxis.Y => [EnumAxis.X, EnumAxis.Z],
                EnumAxis.Z => [EnumAxis.Y, EnumAxis.X]
            };
        }

        /// <summary>
        /// Y has no horizontal opposite and is returned unchanged.
        /// </summary>
        public static EnumAxis OppositeHorizontalAxis(this EnumAxis axis)
        {
            return axis switch
            {
                EnumAxis.X => EnumAxis.Z,
                EnumAxis.Z => EnumAxis.X,
                _ => axis
            };
        }

        public static string GetCode(this EnumAxis axis)
        {
            return axis switch
            {
                EnumAxis.X => "x",
                EnumAxis.Y => "y",
                EnumAxis.Z => "z"
            };
        }

        /// <summary>
        /// Maps X, Y and Z to width, height and depth.
        /// </summary>
        public static string GetDimensionCode(this EnumAxis axis)
        {
            return axis switch
            {
                EnumAxis.X => "width",
                EnumAxis.Y => "height",
                EnumAxis.Z => "depth"
            };
        }
    }
}
