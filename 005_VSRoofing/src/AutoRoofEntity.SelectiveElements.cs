using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing;

public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
{
    #region Roof part

    /// <summary>
    /// Patterns for this block's own roof part. Corner types without a case here leave the list
    /// empty, so an empty array is returned.
    /// </summary>
    private string[] GenerateStandardSelectiveElements()
    {
        var variants = new List<string>();
        switch (RoofCornerType)
        {
            case AutoSlopeCornerType.None:
                if (SideEaveVariant == EaveVariant.None)
                {
                    // A single wildcard per placement keeps every element under it, so no grid
                    // lookup is needed when there is no side eave.
                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/*");
                }
                else
                {
                    // Rows is indexed by slope minus one, so Info.Slope must be at least 1 and no
                    // larger than the Rows length.
                    int slopes = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
                    int columns = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;

                    var middle = columns / 2;
                    // Left keeps columns [0, middle) and any other variant keeps [middle,
                    // columns). With 5 columns middle is 2, so Left gets columns 0 and 1 and Right
                    // gets 2 to 4; the odd middle column goes to the right half.
                    var begin = SideEaveVariant == EaveVariant.Left ? 0 : middle;
                    var end = SideEaveVariant == EaveVariant.Left ? middle : columns;
                    for (int currSlope = 0; currSlope < slopes; currSlope++)
                    {
                        for (int currCol = begin; currCol < end; currCol++)
                        {
                            variants.Add($"main/{Info.Placement.ToString().ToLower()}/{currSlope}/{currCol}/*");
                        }
                    }
                }
                break;
            case AutoSlopeCornerType.Outer:
                {
                    var slopes = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
                    var cols = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
                    // reverse is true when the corner's direction turned clockwise equals this
                    // block's side. Reverse rows then fill from column 0 rightward; otherwise they
                    // fill from the last column leftward.
                    var reverse = BlockFacing.FromCode(CornerInfo?.Direction).GetCW() == BlockFacing.FromCode(Block.Variant["side"]);
                    if (Info.Slope <= 3)
                    {
                        // For slope 3 and below, each row keeps about (row + 1) * cols / slopes
                        // columns plus one. With 8 columns and 4 rows, factor is 2, so row 0 gives
                        // currentSlope 2: reverse keeps columns 0 to 2, otherwise columns 5 to 7.
                        // Math.Round rounds halves to the nearest even number, so 2.5 becomes 2.
                        var factor = (float)cols / slopes;
                        for (int row = 0; row < slopes; row++)
                        {
                            var currentSlope = (int)Math.Round((row + 1) * factor);
                            if (reverse)
                            {
                                // The bound is inclusive, so currentSlope + 1 columns are kept.
                                for (int col = 0; col <= currentSlope; col++)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                            else
                            {
                                // Math.Max keeps the start at 0 when currentSlope reaches the
                                // column count.
                                for (int col = Math.Max(cols - currentSlope - 1, 0); col < cols; col++)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Slopes 4 and 5 divide the per-row width by Slope - 2, so steeper roofs
                        // widen more slowly, and then add a shift set by placement and slope; the
                        // shift is zero when (int)Info.Placement is 2. With 8 columns, 4 rows and
                        // slope 4, modifier is 1.
                        var modifier = cols / ((float)slopes * (Info.Slope - 2));
                        for (int row = 0; row < slopes; row++)
                        {
                            var currentSlope = (int)Math.Round((row + 1) * modifier + (2 - (int)Info.Placement) * cols / (8 - Info.Slope));
                            if (reverse)
                            {
                                for (int col = 0; col <= currentSlope; col++)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                            else
                            {
                                for (int col = Math.Max(cols - currentSlope - 1, 0); col < cols; col++)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                        }
                    }
                    break;
                }
            case AutoSlopeCornerType.Inner:
                {
                    // The Inner case requires CornerInfo to be set; reading Value on an empty
                    // nullable throws InvalidOperationException.
                    var corner = CornerInfo!.Value;
                    var blockSlope = Info.Slope;
                    var cornerSlope = corner.Slope;
                    var cornerRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
                    var cornerCols = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
                    var reverse = BlockFacing.FromCode(corner.Direction).GetCW() == BlockFacing.FromCode(Block.Variant["side"]);
                    // baseFactor is the row count times 3, 2 or 1 for slopes 1, 2, and 3 or more.
                    // blockFactor converts it into columns using the corner's slope. Example with
                    // 4 rows, 8 columns and both slopes 3: baseFactor 4, blockFactor 8 * 1 / 4 =
                    // 2, and both shifts below are 0.
                    var baseFactor = cornerRows * Math.Max(4.0f - blockSlope, 1.0f);
                    var blockFactor = (cornerSlope > 3 ? cornerCols / (float)(cornerSlope - 2) : cornerCols * (4.0f - cornerSlope)) / baseFactor;
                    var cornerFactor = 0.0f;
                    // For slopes 1 and 2, cornerFactor subtracts whole multiples of cornerRows,
                    // picked by placement, from baseFactor. Slope 2 Upper subtracts none and other
                    // slope 2 placements subtract one block of rows; other slopes subtract
                    // nothing.
                    if (Info.Slope == 1)
                    {
                        cornerFactor = cornerRows * (2 - (int)Info.Placement);
                    }
                    else if (Info.Slope == 2)
                    {
                        cornerFactor = Info.Placement == AutoSlopePlacement.Upper ? 0 : cornerRows;
                    }
                    // The corner's own slope and placement shift the column threshold. Slope 2
                    // gives 0 for Lower and cornerCols otherwise, slope 4 gives 0 for Lower and
                    // minus half the columns otherwise, and slope 3 or an unlisted slope gives 0.
                    var blockVerticalFactor = corner.Slope switch
                    {
                        1 => (int)corner.Placement * cornerCols,
                        2 => corner.Placement == AutoSlopePlacement.Lower ? 0 : cornerCols,
                        4 => corner.Placement == AutoSlopePlacement.Lower ? 0 : -cornerCols / 2.0f,
                        5 => -(int)corner.Placement * cornerCols / 3.0f,
                        _ => 0.0f
                    };
                    for (int row = 0; row < cornerRows; row++)
                    {
                        // calculated stays a float here, so the comparisons below use a fractional
                        // threshold. In the example above, row 0 gives 2 * (4 - 0) - 0 = 8,
                        // keeping all 8 columns, and row 3 gives 2, keeping columns 0 and 1.
                        var calculated = blockFactor * (baseFactor - row - cornerFactor) - blockVerticalFactor;
                        if (reverse)
                        {
                            for (int col = 0; col < cornerCols; col++)
                            {
                                // Reverse keeps the rightmost columns: with calculated 6 and 8
                                // columns, that is columns 2 to 7.
                                if (col >= cornerCols - calculated)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                        }
                        else
                        {
                            for (int col = 0; col < cornerCols; col++)
                            {
                                if (col < calculated)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                        }
                    }
                    break;
                }
            case AutoSlopeCornerType.InnerRidge:
                {
                    // Runs once per ridge corner. The first corner fills from the left edge and
                    // the second, with reverse forced by i, fills from the right. A missing corner
                    // is skipped, so a ridge with one corner yields only one side.
                    for (int i = 0; i < 2; i++)
                    {
                        var originalCorner = (i == 0) ? RidgeCornerInfo?.Item1 : RidgeCornerInfo?.Item2;
                        if (originalCorner == null)
                        {
                            continue;
                        }

                        var corner = originalCorner.Value;
                        var blockSlope = Info.Slope;
                        var cornerSlope = corner.Slope;
                        var cornerRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
                        var cornerCols = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
                        var reverse = i == 1;
                        var baseFactor = cornerRows * Math.Max(4.0f - blockSlope, 1.0f);
                        var blockFactor = (cornerSlope > 3 ? cornerCols / (float)(cornerSlope - 2) : cornerCols * (4.0f - cornerSlope)) / baseFactor;
                        var cornerFactor = 0.0f;
                        if (Info.Slope == 1)
                        {
                            cornerFactor = cornerRows * (2 - (int)Info.Placement);
                        }
                        else if (Info.Slope == 2)
                        {
                            cornerFactor = Info.Placement == AutoSlopePlacement.Upper ? 0 : cornerRows;
                        }
                        var blockVerticalFactor = corner.Slope switch
                        {
                            1 => (int)corner.Placement * cornerCols,
                            2 => corner.Placement == AutoSlopePlacement.Lower ? 0 : cornerCols,
                            4 => corner.Placement == AutoSlopePlacement.Lower ? 0 : -cornerCols / 2.0f,
                            5 => -(int)corner.Placement * cornerCols / 3.0f,
                            _ => 0.0f
                        };
                        for (int row = 0; row < cornerRows; row++)
                        {
                            // Unlike the Inner case, the threshold is rounded to an integer before
                            // use; a value of zero or less adds no columns on either side.
                            var calculated = (int)Math.Round(blockFactor * (baseFactor - row - cornerFactor) - blockVerticalFactor, 0);
                            if (reverse)
                            {
                                for (int col = cornerCols - calculated; col < cornerCols; col++)
                                {
                                    string rev = $"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*";
                                    // The two corners can select the same cell, so duplicates are
                                    // skipped with a linear Contains check.
                                    if (variants.Contains(rev)) { continue; }
                                    variants.Add(rev);
                                }
                            }
                            else
                            {
                                for (int col = 0; col < calculated; col++)
                                {
                                    string item = $"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*";
                                    if (variants.Contains(item)) { continue; }
                                    variants.Add(item);
                                }
                            }
                        }
                    }
                    break;
                }
        }
        return variants.ToArray();
    }
    #endregion

    /// <summary>
    /// Patterns for an eave part. Only the first halfRows rows are produced, and there is no
    /// InnerRidge case, so that corner type returns an empty array.
    /// </summary>
    private string[] GenerateEaveSelectiveElements()
    {
        var variants = new List<string>();

        int rows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
        int cols = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
        // Six or more rows get one extra row: 4 rows give 2, 5 give 2, 6 give 4 and 7 give 4.
        int halfRows = rows > 5 ? rows / 2 + 1 : rows / 2;

        // Adds one pattern per column in the half-open range [beginCol, endCol) to the captured
        // variants list; an empty or reversed range adds nothing.
        void appendVariantsForRange(int rowIndex, int beginCol, int endCol)
        {
            for (int col = beginCol; col < endCol; col++)
            {
                variants.Add($"main/{Info.Placement.ToString().ToLower()}/{rowIndex}/{col}/*");
            }
        }

        switch (RoofCornerType)
        {
            case AutoSlopeCornerType.None:
                for (int row = 0; row < halfRows; row++)
                {
                    if (SideEaveVariant == EaveVariant.None)
                    {
                        // A row wildcard keeps every column of that row.
                        variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/*");
                    }
                    else
                    {
                        // Same split as the standard part: Left takes the columns below cols / 2,
                        // and any other variant takes the rest.
                        int halfCols = cols / 2;
                        int min = SideEaveVariant == EaveVariant.Left ? 0 : halfCols;
                        int max = SideEaveVariant == EaveVariant.Left ? halfCols : cols;
                        appendVariantsForRange(row, min, max);
                    }
                }
                break;
            case AutoSlopeCornerType.Outer:
                {
                    var reverse = BlockFacing.FromCode(CornerInfo?.Direction).GetCW() == BlockFacing.FromCode(Block.Variant["side"]);
                    if (Info.Slope <= 3)
                    {
                        // The per-row width is half of (row + 1) * cols / halfRows. With 8 columns
                        // and 2 half rows, modifier is 4, so with reverse set, row 0 keeps columns
                        // 0 to 2 and row 1 keeps columns 0 to 4.
                        float modifier = (float)cols / halfRows;
                        for (int row = 0; row < halfRows; row++)
                        {
                            int currentSlope = (int)Math.Round((row + 1) * modifier / 2);
                            if (reverse)
                            {
                                // currentSlope + 1 as the exclusive end matches the inclusive
                                // loops of the standard part.
                                appendVariantsForRange(row, 0, currentSlope + 1);
                            }
                            else
                            {
                                appendVariantsForRange(row, Math.Max(cols - currentSlope - 1, 0), cols);
                            }
                        }
                    }
                    else
                    {
                        // Slope - 2 divides in both modifier and currentSlope, so the width falls
                        // with its square, and no placement shift is added. With 8 columns, 2 half
                        // rows and slope 4, modifier is 2 and row 0 gives round(1) = 1.
                        var modifier = cols / ((float)halfRows * (Info.Slope - 2));
                        for (int row = 0; row < halfRows; row++)
                        {
                            int currentSlope = (int)Math.Round((row + 1) * modifier / (Info.Slope - 2));
                            if (reverse)
                            {
                                appendVariantsForRange(row, 0, currentSlope + 1);
                            }
                            else
                            {
                                appendVariantsForRange(row, Math.Max(cols - currentSlope - 1, 0), cols);
                            }
                        }
                    }
                }
                break;
            case AutoSlopeCornerType.Inner:
                {
                    var inner = CornerInfo!.Value;
                    bool reverse = BlockFacing.FromCode(inner.Direction).GetCW() == BlockFacing.FromCode(Block.Variant["side"]);
                    // Same threshold model as the standard Inner case with renamed terms:
                    // blockVerticalFactor plays cornerFactor's role and blockHorizontalOffset
                    // plays blockVerticalFactor's. baseFactor still uses the full row count, so
                    // only the first halfRows rows of that full line are emitted.
                    float baseFactor = rows * Math.Max(4.0f - Info.Slope, 1.0f);
                    float blockHorizontalFactor = (inner.Slope > 3 ? cols / (float)(inner.Slope - 2) : cols * (4.0f - inner.Slope)) / baseFactor;
                    float blockVerticalFactor = 0.0f;
                    if (Info.Slope == 1)
                    {
                        blockVerticalFactor = rows * (2 - (int)Info.Placement);
                    }
                    else if (Info.Slope == 2)
                    {
                        blockVerticalFactor = Info.Placement == AutoSlopePlacement.Upper ? 0 : rows;
                    }
                    float blockHorizontalOffset = inner.Slope switch
                    {
                        1 => (int)inner.Placement * cols,
                        2 => inner.Placement == AutoSlopePlacement.Lower ? 0 : cols,
                        4 => inner.Placement == AutoSlopePlacement.Lower ? 0 : -cols / 2.0f,
                        5 => -(int)inner.Placement * cols / 3.0f,
                        _ => 0f
                    };

                    int middleStart = cols / 2;
                    // SideEaveVariant limits the scanned columns to one half; None and unlisted
                    // values scan them all.
                    var (begin, end) = SideEaveVariant switch
                    {
                        EaveVariant.None => (0, cols),
                        EaveVariant.Left => (0, middleStart),
                        EaveVariant.Right => (middleStart, cols),
                        _ => (0, cols)
                    };
                    for (int row = 0; row < halfRows; row++)
                    {
                        float offsetHorizontalModifier = blockHorizontalFactor * (baseFactor - row - blockVerticalFactor);
                        for (int col = begin; col < end; col++)
                        {
                            if (reverse)
                            {
                                // cols - modifier + offset equals cols - (modifier - offset), so
                                // reverse keeps the mirror of the non-reverse columns. With
                                // modifier 6, offset 0 and 8 columns, reverse keeps columns 2 to 7
                                // and non-reverse keeps 0 to 5, each then limited to [begin, end).
                                if (col >= cols - offsetHorizontalModifier + blockHorizontalOffset)
                                {
                                    variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                }
                            }
                            else if (col < offsetHorizontalModifier - blockHorizontalOffset)
                            {
                                variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                            }
                        }
                    }
                    break;
                }
        }

        return variants.ToArray();
    }

    /// <summary>
    /// Ridges get no corner patterns. Standard and any unlisted type use the standard corner
    /// generator, and Eave uses its own.
    /// </summary>
    private string[] GenerateCornerSelectiveElements()
    {
        return RoofType switch
        {
            AutoRoofType.Standard => GenerateStandardCornerSelectiveElements(),
            AutoRoofType.Eave => GenerateEaveCornerSelectiveElements(),
            AutoRoofType.Ridge => [],
            _ => GenerateStandardCornerSelectiveElements(),
        };
    }

    #region Standard roof version

    /// <summary>
    /// Patterns for the neighbouring corner piece rather than this block's part. The Outer case
    /// repeats the roof-part formula. The Inner case swaps roles: rows, baseFactor and the vertical
    /// shift come from the corner's slope and placement, while blockFactor and the column shift
    /// come from this block's.
    /// </summary>
    private string[] GenerateStandardCornerSelectiveElements()
    {
        var variants = new List<string>();
        if (RoofCornerType == AutoSlopeCornerType.Outer)
        {
            int rows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
            int cols = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
            // The reverse test is written the other way round from the roof-part generators, with
            // the side turned clockwise compared against the corner direction, so whenever their
            // test is true this one is false.
            bool reverse = BlockFacing.FromCode(Block.Variant["side"]).GetCW() == BlockFacing.FromCode(CornerInfo?.Direction);
            if (Info.Slope <= 3)
            {
                var factor = (float)cols / rows;
                for (int row = 0; row < rows; row++)
                {
                    int currentSlope = (int)Math.Round((row + 1) * factor);
                    if (reverse)
                    {
                        for (int col = 0; col <= currentSlope; col++)
                        {
                            variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                        }
                    }
                    else
                    {
                        for (int col = Math.Max(cols - currentSlope - 1, 0); col < cols; col++)
                        {
                            variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                        }
                    }
                }
            }
            else
            {
                var modifier = (float)cols / (rows * (Info.Slope - 2));
                for (int row = 0; row < rows; row++)
                {
                    int currentSlope = (int)Math.Round((row + 1) * modifier + (2 - (int)Info.Placement) * cols / (8 - Info.Slope));
                    if (reverse)
                    {
                        for (int col = 0; col <= currentSlope; col++)
                        {
                            variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                        }
                    }
                    else
                    {
                        for (int col = Math.Max(cols - currentSlope - 1, 0); col < cols; col++)
                        {
                            variants.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                        }
                    }
                }
            }
        }
        else if (RoofCornerType == AutoSlopeCornerType.Inner)
        {
            var corner = CornerInfo!.Value;
            var blockSlope = Info.Slope;
            var cornerSlope = corner.Slope;
            // Rows come from the corner's slope, so the row indices belong to the corner's shape.
            var cornerRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[cornerSlope - 1];
            var cornerCols = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
            bool reverse = BlockFacing.FromCode(Block.Variant["side"]).GetCW() == BlockFacing.FromCode(corner.Direction);
            var baseFactor = cornerRows * Math.Max(4.0f - cornerSlope, 1.0f);
            var blockFactor = (blockSlope > 3 ? cornerCols / (float)(blockSlope - 2) : cornerCols * (4.0f - blockSlope)) / baseFactor;
            float blockVerticalFactor = 0.0f;
            if (corner.Slope == 1)
            {
                blockVerticalFactor = cornerRows * (2 - (int)corner.Placement);
            }
            else if (corner.Slope == 2)
            {
                blockVerticalFactor = corner.Placement == AutoSlopePlacement.Upper ? 0 : cornerRows;
            }

            var cornerFactor = Info.Slope switch
            {
                1 => (int)Info.Placement * cornerCols,
                2 => Info.Placement == AutoSlopePlacement.Lower ? 0 : cornerCols,
                4 => Info.Placement == AutoSlopePlacement.Lower ? 0 : -cornerCols / 2.0f,
                5 => -(int)Info.Placement * cornerCols / 3.0f,
                _ => 0f
            };
            for (int row = 0; row < cornerRows; row++)
            {
                var cornerConstFloat = blockFactor * (baseFactor - row - blockVerticalFactor) - cornerFactor;
                // Rounded like the InnerRidge case; a threshold of zero or less adds no columns.
                var cornerConstant = (int)Math.Round(cornerConstFloat, 0);
                if (reverse)
                {
                    for (int col = cornerCols - cornerConstant; col < cornerCols; col++)
                    {
                        // Paths use the corner's placement rather than Info.Placement, matching
                        // the rows taken from the corner's slope.
                        variants.Add($"main/{corner.Placement.ToString().ToLower()}/{row}/{col}/*");
                    }
                }
                else
                {
                    for (int col = 0; col < cornerConstant; col++)
                    {
                        variants.Add($"main/{corner.Placement.ToString().ToLower()}/{row}/{col}/*");
                    }
                }
            }
        }
        return variants.ToArray();
    }
    #endregion
}
