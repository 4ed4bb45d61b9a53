using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        /// <summary>
        /// Outer corners keep a triangle of columns that widens with each row from the corner edge.
        /// Inner corners keep the columns that lie past a slanted line worked out from this block's
        /// slope and the neighbouring slope in CornerInfo. Any other corner type returns an empty
        /// array.
        /// </summary>
        private string[] GenerateEaveCornerSelectiveElements()
        {
            List<string> selectionResult = [];
            if (RoofCornerType == AutoSlopeCornerType.Outer)
            {
                // We start at the corner, so offsets only need to go up, not down
                int slopeRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[Info.Slope - 1];
                int slopeColumns = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
                // Only about half the rows are walked, with one extra when there are more than
                // five. For example, 8 rows gives 5, 6 gives 4 and 5 gives 2.
                int mRows = slopeRows > 5 ? (slopeRows / 2) + 1 : (slopeRows / 2);
                // The corner is on the left when turning this block's side clockwise gives the
                // corner's direction; this picks which end of the row the kept columns start from.
                bool cornerIsLeft = BlockFacing.FromCode(Block.Variant["side"]).GetCW() == BlockFacing.FromCode(CornerInfo?.Direction);
                if (Info.Slope <= 3)
                {
                    // Slope 1 - 9px up, Slope 2 - 12px up, Slope 3 - 12px up
                    float sM = (float)slopeColumns / mRows;

                    for (int i = 0; i < mRows; i++)
                    {
                        // The columns kept grow with the row. For example, with 16 columns and 4
                        // walked rows, sM is 4, row 0 keeps round(4/2) = 2, so columns 0 to 2, and
                        // row 3 keeps round(16/2) = 8. Math.Round rounds halves to the even
                        // number.
                        int xIndices = (int)Math.Round(((i + 1) * sM) / 2);
                        if (cornerIsLeft)
                        {
                            for (int j = 0; j <= xIndices; j++)
                            {
                                selectionResult.Add($"main/{Info.Placement.ToString().ToLower()}/{i}/{j}/*");
                            }
                        }
                        else
                        {
                            // The right-hand corner mirrors the left one from the last column,
                            // clamped at 0. With 16 columns and xIndices 2 it keeps columns 13 to
                            // 15.
                            for (int j = Math.Max(slopeColumns - xIndices - 1, 0); j < slopeColumns; j++)
                            {
                                selectionResult.Add($"main/{Info.Placement.ToString().ToLower()}/{i}/{j}/*");
                            }
                        }
                    }
                }
                else
                {
                    // Slope: 4, 5, 6
                    float sM = slopeColumns / ((float)mRows * (Info.Slope - 2));

                    for (int i = 0; i < mRows; i++)
                    {
                        // The slope term divides twice, once in sM and once here, so steeper
                        // slopes narrow faster. Slope 4 with 16 columns and 4 walked rows gives sM
                        // 2, so row 0 keeps up to round(2/2) = 1 and row 3 keeps up to round(8/2)
                        // = 4.
                        int xIndices = (int)Math.Round(((i + 1) * sM) / (Info.Slope - 2));
                        if (cornerIsLeft)
                        {
                            for (int j = 0; j <= xIndices; j++)
                            {
                                selectionResult.Add($"main/{Info.Placement.ToString().ToLower()}/{i}/{j}/*");
                            }
                        }
                        else
                        {
                            for (int j = Math.Max(slopeColumns - xIndices - 1, 0); j < slopeColumns; j++)
                            {
                                selectionResult.Add($"main/{Info.Placement.ToString().ToLower()}/{i}/{j}/*");
                            }
                        }
                    }
                }
            }
            else if (RoofCornerType == AutoSlopeCornerType.Inner)
            {
                // For inner corners the rows, direction and placement in the paths all come from
                // the neighbouring slope, not from Info.
                AutoSlopeCornerInfo externalSlope = (AutoSlopeCornerInfo)CornerInfo;
                float slopeRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[externalSlope.Slope - 1];
                int mRows = (int)slopeRows > 5 ? (int)slopeRows / 2 + 1 : (int)slopeRows / 2;
                float slopeColumns = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
                bool cornerIsLeft = BlockFacing.FromCode(Block.Variant["side"]).GetCW() == BlockFacing.FromCode(externalSlope.Direction);
                // The total number of row units is the row count scaled by how shallow the
                // neighbouring slope is, with a minimum factor of 1. For example, 8 rows at slope
                // 1 give 24, and slope 3 or steeper gives 8.
                float rT = slopeRows * Math.Max(4 - externalSlope.Slope, 1);
                // This is the number of columns the slanted line moves per row unit, taken from
                // this block's slope. With 16 columns, this slope 3 and rT 8, it gives 16/8 = 2.
                float sM = (Info.Slope > 3 ? slopeColumns / (Info.Slope - 2) : slopeColumns * (4 - Info.Slope)) / rT;
                float xZ = 0f;
                // This vector offset depends of the placement of the external slope
                switch (externalSlope.Slope)
                {
                    case 1:
                        {
                            // A neighbouring slope of 1 shifts the line by whole row sets, using 2
                            // minus the numeric value of the placement.
                            xZ = slopeRows * (2 - (int)externalSlope.Placement);
                            break;
                        }
                    case 2:
                        {
                            // A neighbouring slope of 2 shifts by one row set unless it is placed
                            // Upper. Other slopes leave xZ at 0.
                            xZ = externalSlope.Placement == AutoSlopePlacement.Upper ? 0 : (slopeRows / 1);
                            break;
                        }
                }
                // The line is also shifted in columns by this block's own placement. Slopes 1 and
                // 2 shift it one way and slopes 4 and 5 the other. Slope 3 leaves xM at 0.
                float xM = 0f;
                switch (Info.Slope)
                {
                    case 1:
                        xM = (int)Info.Placement * slopeColumns;
                        break;
                    case 2:
                        xM = Info.Placement == AutoSlopePlacement.Lower ? 0 : slopeColumns;
                        break;
                    case 4:
                        xM = Info.Placement == AutoSlopePlacement.Lower ? 0 : -slopeColumns / 2;
                        break;
                    case 5:
                        xM = -(int)Info.Placement * slopeColumns / 3;
                        break;
                }
                int slopeColumnsHalf = (int)slopeColumns / 2;
                int colStart;
                int colEnd;
                // A Left or Right side eave on the neighbouring slope limits the columns to that
                // half. Any other value scans every column.
                switch (externalSlope.SideEaveVariant)
                {
                    case EaveVariant.Left:
                        colStart = 0;
                        colEnd = slopeColumnsHalf;
                        break;
                    case EaveVariant.Right:
                        colStart = slopeColumnsHalf;
                        colEnd = (int)slopeColumns;
                        break;
                    default:
                        colStart = 0;
                        colEnd = (int)slopeColumns;
                        break;
                }
                for (int i = 0; i < mRows; i++)
                {
                    // xS is where the slanted line meets row i; it falls by sM for each row. For
                    // example, with sM 2, rT 8 and no shifts, row 0 gives 16 and row 1 gives 14.
                    float xS = sM * (rT - i - xZ) - xM;
                    for (int j = colStart; j < colEnd; j++)
                    {
                        if (cornerIsLeft)
                        {
                            // On the left the columns from slopeColumns - xS onward are kept, so
                            // xS 14 with 16 columns keeps column 2 and up. On the right, columns
                            // up to xS are kept.
                            if (j >= (int)(slopeColumns - xS))
                            {
                                selectionResult.Add($"main/{externalSlope.Placement.ToString().ToLower()}/{i}/{j}/*");
                            }
                        }
                        else
                        {
                            if (j <= (int)xS)
                            {
                                selectionResult.Add($"main/{externalSlope.Placement.ToString().ToLower()}/{i}/{j}/*");
                            }
                        }
                    }
                }
            }
            return [.. selectionResult];
        }

        /// <summary>
        /// Ridge rows are kept either whole or as a band around the middle column that widens by
        /// one shift step each row toward any side that has a neighbouring slope.
        /// </summary>
        private string[] GenerateRidgeSelectiveElements(AutoSlopeInfo info, AutoSlopeInfo? cw, AutoSlopeInfo? ccw, EaveVariant sideVariant)
        {
            List<string> selectionResult = [];

            float slopeRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[info.Slope - 1];
            float slopeColumns = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
            // Slopes over 3 widen half as fast per row as shallower ones.
            float horizontalShiftValue = info.Slope > 3 ? slopeColumns / (slopeRows * 2) : slopeColumns / slopeRows;
            // Slopes up to 3 use only the upper half of the rows.
            int rowStart = info.Slope > 3 ? 0 : (int)(slopeRows / 2);
            if (info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle) //Special long Ridge, doesn't look good otherwise
            {
                rowStart = (int)(slopeRows / 2);
            }


            for (int i = rowStart; i < slopeRows; i++)
            {
                // With no neighbour on either side and no side eave, each row is kept whole with a
                // column wildcard.
                if (!(cw != null || ccw != null || sideVariant != default))
                {
                    selectionResult.Add($"main/{info.Placement.ToString().ToLower()}/{i}/*");
                }
                else
                {
                    // Check if we have a block "above" and/or a block "right", this will change the X "starting" and "ending" point of the element we want to check
                    for (int j = 0; j < slopeColumns; j++)
                    {
                        int adjustedI = i - rowStart;
                        float TA = 0;
                        float TB = slopeColumns;
                        if (sideVariant == EaveVariant.Left)
                        {
                            // A Left eave limits the band to the first half. (slopeColumns - 1) /
                            // 2 with 16 columns is 7.5, so columns 0 to 7 pass the inclusive
                            // check; a Right eave starts at the middle column.
                            TB = (slopeColumns - 1) / 2;
                        }
                        else if (sideVariant == EaveVariant.Right)
                        {
                            TA = slopeColumns / 2;
                        }
                        // A neighbour on a side overrides the eave limit for that side with a
                        // bound that moves out from the middle by one step more each row. For
                        // example, 16 columns and 8 rows at slope 3 give a step of 2, so the first
                        // kept row spans columns 6 to 10.
                        float taX = ccw == null ? TA : (slopeColumns / 2 - (horizontalShiftValue + (adjustedI * horizontalShiftValue)));
                        float tbX = cw == null ? TB : (slopeColumns / 2 + (horizontalShiftValue + (adjustedI * horizontalShiftValue)));
                        if (j >= (int)taX && j <= (int)tbX)
                        {
                            selectionResult.Add($"main/{info.Placement.ToString().ToLower()}/{i}/{j}/*");
                        }
                    }
                }
            }
            return [.. selectionResult];
        }

        /// <summary>
        /// Keeps one half of the ridge rows: the right half when alternate is set, otherwise the
        /// left half. That half is narrowed from the middle as the rows rise.
        /// </summary>
        private string[] GenerateRidgeInnerSelectiveElements(AutoSlopeInfo info, AutoSlopeInfo? secondary, bool alternate)
        {
            List<string> selectionResult = [];
            float slopeRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[info.Slope - 1];
            float slopeColumns = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
            float slopeColumnsHalf = slopeColumns / 2;
            float horizontalShiftValue = info.Slope > 3 ? slopeColumnsHalf / (slopeRows * 2) : slopeColumnsHalf / slopeRows;
            int rowStart = info.Slope > 3 ? 0 : (int)(slopeRows / 2);
            int columnStart = alternate ? (int)slopeColumnsHalf : 0;
            int columnEnd = alternate ? (int)slopeColumns : (int)slopeColumnsHalf;
            if (info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle) //Special long Ridge, doesn't look good otherwise
            {
                rowStart = (int)(slopeRows / 2);
            }
            for (int i = rowStart; i < slopeRows; i++)
            {
                int adjustedI = i - rowStart;
                if (alternate)
                {
                    // The narrowing adds up across rows, since each row moves the edge by
                    // round(shift × adjustedI). For example, 16 columns and 8 rows at slope 3 give
                    // a shift of 1, so the left half ends at columns 8, 7, 5 and 2 over the four
                    // kept rows. Once the edges cross, a row adds nothing.
                    columnStart += (int)Math.Round(horizontalShiftValue * adjustedI);
                }
                else
                {
                    columnEnd -= (int)Math.Round(horizontalShiftValue * adjustedI);
                }
                for (int j = columnStart; j < columnEnd; j++)
                {
                    selectionResult.Add($"main/{info.Placement.ToString().ToLower()}/{i}/{j}/*");
                }
            }
            return [.. selectionResult];
        }

        /// <summary>
        /// This uses the same slanted line as inner eave corners, with the neighbouring slope taken
        /// from the argument. It starts at the ridge's first row, uses no eave-half limit and
        /// rounds the line to the nearest column.
        /// </summary>
        private string[] GenerateCornerInnerRidgeSelectiveElements(AutoSlopeCornerInfo cornerInfo)
        {
            List<string> selectionResult = [];

            // Values needed to do all kind of highlights all valid types of corner inner ridges that may exist
            int slopeRows = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Rows[cornerInfo.Slope - 1];
            int slopeColumns = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)].Shape.Columns;
            int rowStart = cornerInfo.Slope > 3 ? 0 : (slopeRows / 2);
            // The kept columns sit at the high end of the row when the side's counter-clockwise
            // turn gives the corner direction, and at the low end otherwise.
            bool isCornerDirectionRight = BlockFacing.FromCode(Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(cornerInfo.Direction);
            float rT = slopeRows * Math.Max(4 - cornerInfo.Slope, 1);
            float sM = (Info.Slope > 3 ? (float)slopeColumns / (Info.Slope - 2) : slopeColumns * (4 - Info.Slope)) / rT;
            float xZ = 0f;
            // This vector offset depends of the placement of the external slope
            switch (cornerInfo.Slope)
            {
                case 1:
                    {
                        xZ = slopeRows * (2 - (int)cornerInfo.Placement);
                        break;
                    }
                case 2:
                    {
                        xZ = cornerInfo.Placement == AutoSlopePlacement.Upper ? 0 : (slopeRows / 1);
                        break;
                    }
            }
            float xM = 0f;
            switch (Info.Slope)
            {
                case 1:
                    xM = (int)Info.Placement * slopeColumns;
                    break;
                case 2:
                    xM = Info.Placement == AutoSlopePlacement.Lower ? 0 : slopeColumns;
                    break;
                case 4:
                    xM = Info.Placement == AutoSlopePlacement.Lower ? 0 : -slopeColumns / 2f;
                    break;
                case 5:
                    xM = -(int)Info.Placement * slopeColumns / 3f;
                    break;
            }
            for (int i = rowStart; i < slopeRows; i++)
            {
                // The kept width falls with each row by sM, after the same row and column shifts
                // as the inner eave corner.
                int columnEnd = (int)Math.Round((sM * (rT - i - xZ)) - xM);
                if (isCornerDirectionRight)
                {
                    for (int j = slopeColumns - columnEnd; j < slopeColumns; j++)
                    {
                        string opLocation = $"main/{cornerInfo.Placement.ToString().ToLower()}/{i}/{j}/*";
                        if (!selectionResult.Contains(opLocation))
                        {
                            selectionResult.Add(opLocation);
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < columnEnd; j++)
                    {
                        string opLocation = $"main/{cornerInfo.Placement.ToString().ToLower()}/{i}/{j}/*";
                        if (!selectionResult.Contains(opLocation))
                        {
                            selectionResult.Add(opLocation);
                        }
                    }
                }
            }
            return [.. selectionResult];
        }

        /// <summary>
        /// Builds the chisel boxes as a staircase of 1/16-block steps in the block's own frame.
        /// Each box is turned by the block's side about the centre and clamped to the unit cube. If
        /// no ridge box is made, one whole block is used instead.
        /// </summary>
        private Cuboidf[] GenerateChiselBoxes()
        {
            List<Cuboidf> result = [];
            switch (RoofType)
            {
                case AutoRoofType.Slope:
                case AutoRoofType.Eave:
                    {
                        // Inner corners use steps of 3 pixels and everything else uses 2, so there
                        // are 16/cornerVal = 5 or 8 steps.
                        int cornerVal = RoofCornerType == AutoSlopeCornerType.Inner ? 3 : 2;
                        // Each step moves max(4 - slope, 1) × cornerVal pixels forward and
                        // max(slope - 2, 1) × cornerVal pixels up. The walk advances by |slope -
                        // 3| + 1, so slopes further from 3 produce fewer boxes.
                        int sliceOffset = Math.Max(4 - Info.Slope, 1) * cornerVal;
                        int columnOffset = Math.Max(Info.Slope - 2, 1) * cornerVal;
                        int offsetMultiplier = Math.Abs(Info.Slope - 3) + 1;
                        // The placement offsets from COL_DEPTH_HEIGHT_OFFSET are changed to
                        // pixels. Slopes over 3 get a forward offset and slopes up to 3 get a
                        // height offset.
                        float sliceDepthOffset = COL_DEPTH_HEIGHT_OFFSET[Info.Slope - 1, (int)Info.Placement].Item1 * 16;
                        float columnDepthOffset = COL_DEPTH_HEIGHT_OFFSET[Info.Slope - 1, (int)Info.Placement].Item2 * 16;

                        BlockFacing cornerFacing = BlockFacing.FromCode(Block.Variant["side"]).GetCCW();
                        bool isCornerLeftVariant = cornerFacing == BlockFacing.FromCode(CornerInfo?.Direction);
                        // Eaves skip the lower half of the steps. For example, slope 3 with
                        // cornerVal 2 starts at step 4 and builds boxes 4 to 7.
                        int iStart = RoofType == AutoRoofType.Eave ? 16 / cornerVal / 2 : 0;
                        int j = RoofType == AutoRoofType.Eave ? 16 / cornerVal / 2 / offsetMultiplier : 0;
                        while (iStart < 16 / cornerVal)
                        {
                            // For slopes up to 3 each box runs from its step to the back edge. For
                            // slope 3 at j = 3 that is x from 6/16 to 1 and y from 6/16 to 8/16.
                            // Steeper slopes stand on the floor and span one step forward, and the
                            // last step reaches 1. For slope 5, (8 - 1)/3 = 2, so j = 2 is the
                            // last.
                            float x1 = Info.Slope <= 3 ? (j * sliceOffset / 16f) : ((j * sliceOffset) + sliceDepthOffset) / 16;
                            float x2 = Info.Slope <= 3 ? 1 : j == (16 / cornerVal - 1) / offsetMultiplier ? 1 : ((j * sliceOffset) + sliceOffset + sliceDepthOffset) / 16;
                            float y1 = Info.Slope <= 3 ? ((j * columnOffset) + (j == 0 ? 0 : columnDepthOffset)) / 16 : 0;
                            float y2 = Info.Slope <= 3 ? ((j * columnOffset) + columnOffset + columnDepthOffset) / 16 : ((j * columnOffset) + columnOffset) / 16f;

                            // Double counted pieces on the eave corners, we must verify if we're dealing with a corner variant to re-determine pieces
                            float z1 = 0;
                            float z2 = 1;
                            // On outer corners the box is cut diagonally by its own start depth,
                            // which turns the staircase into a triangle toward the corner side.
                            if (RoofCornerType == AutoSlopeCornerType.Outer)
                            {
                                if (Info.Slope > 3)
                                {
                                    x2 = 1;
                                }
                                if (isCornerLeftVariant)
                                {
                                    z2 = Info.Slope <= 3 ? 1 - x1 : 1 - x1;
                                }
                                else
                                {
                                    z1 = Info.Slope <= 3 ? x1 : x1;
                                }
                            }
                            else if (SideEaveVariant == EaveVariant.Left)
                            {
                                z2 = 0.5f;
                            }
                            else if (SideEaveVariant == EaveVariant.Right)
                            {
                                z1 = 0.5f;
                            }

                            Cuboidf resultingBox = new(x1, y1, z1, x2, y2, z2);
                            result.Add(resultingBox.RotatedCopy(0, RoofBlock.GetBaseRotation(Block.Variant["side"]), 0, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new(0, 0, 0), new(1, 1, 1)));
                            iStart += offsetMultiplier;
                            j++;
                        }
                        // Inner corners also get full-width boxes along the corner's own slope
                        if (RoofCornerType == AutoSlopeCornerType.Inner)
                        {
                            // Same as above, for the corner's slope
                            var CornerChiselBox = new
                            {
                                cornerInfo = (AutoSlopeInfo)CornerInfo,
                                cornerValue = RoofCornerType == AutoSlopeCornerType.Inner ? 3 : 2,
                                rowOffset = Math.Max(4 - ((AutoSlopeInfo)CornerInfo).Slope, 1) * (RoofCornerType == AutoSlopeCornerType.Inner ? 3 : 2),
                                colOffset = Math.Max(((AutoSlopeInfo)CornerInfo).Slope - 2, 1) * (RoofCornerType == AutoSlopeCornerType.Inner ? 3 : 2),
                                offsetMultiplier = Math.Abs(((AutoSlopeInfo)CornerInfo).Slope - 3) + 1,
                                sliceDepthOffset = COL_DEPTH_HEIGHT_OFFSET[((AutoSlopeInfo)CornerInfo).Slope - 1, (int)((AutoSlopeInfo)CornerInfo).Placement].Item1 * 16,
                                columnDepthOffset = COL_DEPTH_HEIGHT_OFFSET[((AutoSlopeInfo)CornerInfo).Slope - 1, (int)((AutoSlopeInfo)CornerInfo).Placement].Item2 * 16
                            };
                            int iStart2 = RoofType == AutoRoofType.Eave ? 16 / CornerChiselBox.cornerValue / 2 : 0;
                            int l = RoofType == AutoRoofType.Eave ? 16 / CornerChiselBox.cornerValue / 2 / CornerChiselBox.offsetMultiplier : 0;
                            while (iStart2 < 16 / CornerChiselBox.cornerValue)
                            {
                                float x1 = CornerChiselBox.cornerInfo.Slope <= 3 ? (l * CornerChiselBox.rowOffset / 16f) : ((l * CornerChiselBox.rowOffset) + CornerChiselBox.sliceDepthOffset) / 16;
                                float x2 = CornerChiselBox.cornerInfo.Slope <= 3 ? 1 : l == (16 / CornerChiselBox.cornerValue - 1) / CornerChiselBox.offsetMultiplier ? 1 : ((l * CornerChiselBox.rowOffset) + CornerChiselBox.rowOffset + CornerChiselBox.sliceDepthOffset) / 16;
                                float y1 = CornerChiselBox.cornerInfo.Slope <= 3 ? ((l * CornerChiselBox.colOffset) + (l == 0 ? 0 : CornerChiselBox.columnDepthOffset)) / 16 : 0;
                                float y2 = CornerChiselBox.cornerInfo.Slope <= 3 ? ((l * CornerChiselBox.colOffset) + CornerChiselBox.colOffset + CornerChiselBox.columnDepthOffset) / 16 : ((l * CornerChiselBox.colOffset) + CornerChiselBox.colOffset) / 16f;
                                float z1 = 0;
                                float z2 = 1;

                                Cuboidf resultingBox2 = new(x1, y1, z1, x2, y2, z2);
                                result.Add(resultingBox2.RotatedCopy(0, RoofBlock.GetBaseRotation(CornerInfo?.Direction), 0, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new(0, 0, 0), new(1, 1, 1)));
                                iStart2 += CornerChiselBox.offsetMultiplier;
                                l++;
                            }
                        }
                    }
                    break;
                case AutoRoofType.Ridge:
                    {
                        // Each ridge side uses 2-pixel steps and stops at the block's middle, x =
                        // 0.5, so opposite sides meet at the centre.
                        int cornerVal = 2;
                        // Without ridge info, both sloped sides use this block's own slope
                        AutoSlopeInfo?[] ridgeSlopes = new AutoSlopeInfo?[4];
                        ridgeSlopes[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
                        ridgeSlopes[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
                        // Once any ridge info is set, it replaces the default pair of sides
                        // entirely.
                        if (!EmptyRidge())
                        {
                            ridgeSlopes = RidgeInfo;
                        }
                        for (int b = 0; b < 4; b++)
                        {
                            if (ridgeSlopes[b] != null)
                            {
                                var ChiselBox = new
                                {
                                    sideInfo = (AutoSlopeInfo)ridgeSlopes[b],
                                    ccwOblique = ridgeSlopes[BlockFacing.ALLFACES[b].GetCCW().Index],
                                    cwOblique = ridgeSlopes[BlockFacing.ALLFACES[b].GetCW().Index],
                                    sliceOffset = Math.Max(4 - ((AutoSlopeInfo)ridgeSlopes[b]).Slope, 1) * cornerVal,
                                    columnOffset = Math.Max(((AutoSlopeInfo)ridgeSlopes[b]).Slope - 2, 1) * cornerVal,
                                    offsetMultiplier = Math.Abs(((AutoSlopeInfo)ridgeSlopes[b]).Slope - 3) + 1,
                                    sliceDepthOffset = COL_DEPTH_HEIGHT_OFFSET[((AutoSlopeInfo)ridgeSlopes[b]).Slope - 1, (int)((AutoSlopeInfo)ridgeSlopes[b]).Placement].Item1 * 16,
                                    columnDepthOffset = COL_DEPTH_HEIGHT_OFFSET[((AutoSlopeInfo)ridgeSlopes[b]).Slope - 1, (int)((AutoSlopeInfo)ridgeSlopes[b]).Placement].Item2 * 16
                                };
                                int iStart = 0;
                                int j = 0;
                                while (iStart < 16 / cornerVal)
                                {
                                    float x1 = ChiselBox.sideInfo.Slope <= 3 ? (j * ChiselBox.sliceOffset / 16f) : ((j * ChiselBox.sliceOffset) + ChiselBox.sliceDepthOffset) / 16;
                                    float x2 = ChiselBox.sideInfo.Slope <= 3 ? 0.5f : j == (16 / cornerVal - 1) / ChiselBox.offsetMultiplier ? 0.5f : ((j * ChiselBox.sliceOffset) + ChiselBox.sliceOffset + ChiselBox.sliceDepthOffset) / 16;
                                    float y1 = ChiselBox.sideInfo.Slope <= 3 ? ((j * ChiselBox.columnOffset) + (j == 0 ? 0 : ChiselBox.columnDepthOffset)) / 16 : 0;
                                    float y2 = ChiselBox.sideInfo.Slope <= 3 ? ((j * ChiselBox.columnOffset) + ChiselBox.columnOffset + ChiselBox.columnDepthOffset) / 16 : ((j * ChiselBox.columnOffset) + ChiselBox.columnOffset) / 16f;

                                    // Double counted pieces on the ridge corners
                                    float z1 = 0;
                                    float z2 = 1;
                                    // A slope on the counter-clockwise or clockwise neighbouring
                                    // side cuts that edge diagonally, so the two sides meet in a
                                    // mitre.
                                    if (ChiselBox.ccwOblique != null)
                                    {
                                        z2 = 1 - x1;
                                    }
                                    if (ChiselBox.cwOblique != null)
                                    {
                                        z1 = x1;
                                    }
                                    // A side eave recorded for this face replaces the mitre cut
                                    // with a half-width limit.
                                    if (RidgeRoofInfo[b] == EaveVariant.Left)
                                    {
                                        z2 = 0.5f;
                                    }
                                    else if (RidgeRoofInfo[b] == EaveVariant.Right)
                                    {
                                        z1 = 0.5f;
                                    }

                                    Cuboidf resultingBox = new(x1, y1, z1, x2, y2, z2);
                                    // Boxes are built facing one way, then turned by the opposite
                                    // face of side b.
                                    result.Add(resultingBox.RotatedCopy(0, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[b].Opposite.Code), 0, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new(0, 0, 0), new(1, 1, 1)));
                                    // The stop point is 4/(4 - slope) using integer division.
                                    // Slope 3 stops after the box at step 4, giving 5 boxes. Slope
                                    // 2 gives 2 boxes at steps 0 and 2, and slope 1 gives 2 boxes
                                    // at steps 0 and 3.
                                    if (ChiselBox.sideInfo.Slope < 4 && iStart >= 16 / cornerVal / 2 / (4 - ChiselBox.sideInfo.Slope))// Only slopes 1, 2, 3 stop halfway; full ridges (slope 4 and up) don't.
                                    {
                                        break;
                                    }
                                    iStart += ChiselBox.offsetMultiplier;
                                    j++;
                                }
                            }
                        }
                        if (result.Count == 0)
                        {
                            result.Add(Cuboidf.Default());
                        }
                    }
                    break;
            }
            foreach (Cuboidf box in result)
            {
                box.X1 = Utils.ZeroClamp(Utils.Snap01(box.X1));
                box.X2 = Utils.ZeroClamp(Utils.Snap01(box.X2));
                box.Y1 = Utils.ZeroClamp(Utils.Snap01(box.Y1));
                box.Y2 = Utils.ZeroClamp(Utils.Snap01(box.Y2));
                box.Z1 = Utils.ZeroClamp(Utils.Snap01(box.Z1));
                box.Z2 = Utils.ZeroClamp(Utils.Snap01(box.Z2));
            }
            return [.. result];
        }

        /// <summary>
        /// Returning true means the engine's default block mesh is not added. That includes the
        /// early exit when there is no frame or the block is not a RoofBlock.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            if (Frame == null || Block is not RoofBlock)
            {
                return true;
            }
            // The chiselled fill is drawn by the base class only when fill block ids are present.
            if (BlockIds != null && BlockIds.Length != 0)
            {
                base.OnTesselation(mesher, tessThreadTesselator);
            }
            // RoofMesh is kept between calls and rebuilt only after it is cleared, for example by
            // GenerateClientSide.
            if (RoofMesh == null)
            {
                // The same lock as RemoveMaterial, so the material list is not shortened while the
                // mesh is built from it.
                lock (_lock)
                {
                    RoofMesh = GenerateRoofMesh((Api as ICoreClientAPI).Tesselator);
                }
            }
            ColorMapData? clrMapData = (Api?.World as IClientWorldAccessor)?.GetColorMapData(Block, Pos.X, Pos.Y, Pos.Z);
            // The roof is tinted with the world's colour map at this position when one is given.
            if (clrMapData != null)
            {
                mesher.AddMeshData(RoofMesh, (ColorMapData)clrMapData, 1);
            }
            else
            {
                mesher.AddMeshData(RoofMesh, 1);
            }
            return true;
        }

        // Finds the first roof variant matching the current materials with the given collectible added
        private string CollectibleRecipeIdentifier(CollectibleObject collectible)
        {
            // A one-item stack of the collectible is tried as a new top layer on a copy of the
            // list; Materials itself is left unchanged.
            AutoRoofMaterialCollection collectionEnd = new()
            {
                Primary = new ItemStack(collectible, 1)
            };
            List<AutoRoofMaterialCollection> materialCache = [.. Materials, collectionEnd];
            foreach ((string identifier, AutoRoofVariant variant) in RoofBlock.AutoRoofVariants)
            {
                // A variant must accept the current layers as its base and the trial list as a
                // whole. The first match in dictionary order wins, and "none" is returned when
                // nothing matches.
                if (variant.MatchesMaterialsCollectionBase(Materials) && variant.MatchesMaterialsCollection(materialCache))
                {
                    return identifier;
                }
            }
            return "none";
        }

        public bool OnAddFillInteraction(IPlayer? byPlayer, Block block)
        {
            // Without any fill, a valid block starts the chisel fill. In survival mode one item is
            // taken from the active hotbar slot. An invalid block returns false.
            if (VoxelCuboids.Count == 0)
            {
                if (IsValidFillMaterial(block))
                {
                    EnableChisel(block);
                    if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                    {
                        byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
                        byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                    }
                    MarkDirty(true, byPlayer);
                    return true;
                }
            }
            else
            {
                // With fill present, the block goes to AddMaterial. When it reports no dirty flag,
                // an item is taken in survival mode and true is returned. Otherwise the entity is
                // marked dirty and false is returned.
                AddMaterial(block, out bool dirty);
                if (!dirty)
                {
                    if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                    {
                        byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
                        byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                    }
                    return true;
                }
                MarkDirty();
            }
            return false;
        }
        /// <summary>
        /// Drops the top layer under the mesh lock. The list must not be empty, since RemoveAt(-1)
        /// throws.
        /// </summary>
        public void RemoveMaterial()
        {
            lock (_lock)
            {
                Materials.RemoveAt(Materials.Count - 1);
            }
        }
    }
}
