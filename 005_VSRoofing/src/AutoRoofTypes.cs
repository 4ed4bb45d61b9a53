/*
 * Enumerations for roof kinds, slope corners, slope placements, eave variants, corner-match flags
 * and tool-mode pages. Several members are aliases that share a value, and the tool behaviour
 * stores these values as ints in item attributes.
 */
using System;

namespace VSRoofing
{
    /// <summary>
    /// Slope is another name for Standard, so both equal 1.
    /// </summary>
    public enum AutoRoofType
    {
        None = 0,
        Standard = 1,
        Slope = Standard,
        Eave = 2,
        Ridge = 3
    }

    public enum AutoSlopeCornerType
    {
        None = 0,
        Standard = None,
        Outer = 1,
        Convex = Outer,
        Inner = 2,
        Concave = Inner,
        InnerRidge = 3
    }

    public enum AutoSlopePlacement
    {
        Lower = 0,
        Middle = 1,
        Upper = 2
    }

    public enum EaveVariant
    {
        None = 0,
        Normal = None,
        Left = 1,
        Right = 2
    }

    /// <summary>
    /// Values are distinct bits so they combine; All is 1|2|4 = 7.
    /// </summary>
    [Flags]
    public enum CornerMatch
    {
        Outer = 1,
        Inner = 2,
        InnerRidge = 4,
        All = Outer | Inner | InnerRidge
    }

    public enum ToolModePage
    {
        Standard = 0,
        AdvancedFull = 1,
        AdvancedSlopes = 2
    }
}
