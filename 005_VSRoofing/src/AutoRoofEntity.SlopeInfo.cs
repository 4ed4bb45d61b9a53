/*
 * Decides how an automatic roof block should be shaped by reading the roof block entities around
 * it. CalculateEaveSlopeInfo and CalculateRidgeSlopeInfo are the entry points. They probe fixed
 * neighbour offsets, taken either from this block's "side" variant or from the four horizontal
 * faces. The Get* helpers turn each neighbour into slope info, corner info or null. Every helper
 * but GetAutoSlopeInnerCornerInfo returns null when no matching AutoRoofEntity is found, and the
 * callers read null as no neighbour to follow. The results go back as tuples and arrays; nothing
 * is stored on the entity here.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static System.Net.Mime.MediaTypeNames;


namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        /// <summary>
        /// Shapes an eave from three kinds of neighbour: the roof one up and one toward this
        /// block's side (back), a same-level Eave one toward the side whose own side is a quarter
        /// turn away (hip), and the roofs one up and one to either rotated side (diagonals). A back
        /// match wins and gives an inner corner if a diagonal also matches. Otherwise a hip gives
        /// an outer corner; with neither, the default stays with no corner.
        /// </summary>
        protected (AutoSlopeInfo slopeInfo, AutoSlopeCornerType cornerType, AutoSlopeCornerInfo? cornerInfo) CalculateEaveSlopeInfo()
        {
            // Default when nothing matches: slope 3 with Middle placement and no corner.
            AutoSlopeInfo slopeResult = new AutoSlopeInfo { Slope = 3, Placement = AutoSlopePlacement.Middle };
            AutoSlopeCornerInfo? cornerResult = null;
            AutoSlopeCornerType cornerType = AutoSlopeCornerType.None;

            // This overload compares against this block's own side, so it accepts only a Standard
            // roof, or a ridge's face opposite that side.
            AutoSlopeInfo? backResult = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"])));
            (AutoSlopeInfo? slopeInfo, string direction) hipResult = GetPerpendicularAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])), AutoRoofType.Eave);
            // The diagonal lookups pass the rotated direction itself. The roof above must face
            // that way, or have a corner facing that way, and both Standard and Eave roofs
            // qualify.
            AutoSlopeInfo? rightDiagonalResult = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW()), BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code, CornerMatch.All, true);
            AutoSlopeInfo? leftDiagonalResult = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW()), BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code, CornerMatch.All, true);

            if (backResult != null) //inner
            {
                

                slopeResult.Slope = backResult?.Slope ?? 3;
                // Middle is kept from the back neighbour, but Upper and Lower both become Upper; a
                // back block at slope 2 Lower gives this eave slope 2 Upper.
                slopeResult.Placement = backResult?.Placement == AutoSlopePlacement.Middle ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper;
                // The clockwise diagonal is checked first, so when both diagonals match the inner
                // corner follows the clockwise one.
                if (rightDiagonalResult != null)
                {
                    AutoSlopeInfo rightResult = (AutoSlopeInfo)rightDiagonalResult;
                    cornerType = AutoSlopeCornerType.Inner;
                    // A non-null diagonal result can only come from an existing AutoRoofEntity, so
                    // fetching that entity again for its SideEaveVariant finds it.
                    cornerResult = new AutoSlopeCornerInfo
                    {
                        Slope = rightResult.Slope,
                        Placement = rightResult.Placement == AutoSlopePlacement.Middle ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper,
                        Direction = BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code,
                        SideEaveVariant = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW())).SideEaveVariant
                    };
                }
                else if (leftDiagonalResult != null)
                {
                    AutoSlopeInfo leftResult = (AutoSlopeInfo)leftDiagonalResult;
                    cornerType = AutoSlopeCornerType.Inner;
                    cornerResult = new AutoSlopeCornerInfo
                    {
                        Slope = leftResult.Slope,
                        Placement = leftResult.Placement == AutoSlopePlacement.Middle ? AutoSlopePlacement.Middle : AutoSlopePlacement.Upper,
                        Direction = BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code,
                        SideEaveVariant = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.UP).AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW())).SideEaveVariant
                    };
                }
            }
            else if (hipResult.slopeInfo != null) // outer
            {
                // The eave adopts the hip neighbour's slope and placement wholesale. The outer
                // corner repeats them, with the hip's side as its direction.
                slopeResult = (AutoSlopeInfo)hipResult.slopeInfo;
                cornerType = AutoSlopeCornerType.Outer;
                cornerResult = new AutoSlopeCornerInfo
                {
                    Slope = slopeResult.Slope,
                    Placement = slopeResult.Placement,
                    Direction = hipResult.direction
                };
            }

            return (slopeResult, cornerType, cornerResult);
        }
        /// <summary>
        /// Fills two arrays with one slot per horizontal face, indexed like BlockFacing.ALLFACES.
        /// slopeResults holds a slope for that face, and cornerResults holds a pair of corner infos
        /// read from a neighbouring ridge. For any face at most one of the two is set, because
        /// corners are looked up only when neither slope lookup matched.
        /// </summary>
        protected (AutoSlopeInfo?[] slopeResults, (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[] cornerResults) CalculateRidgeSlopeInfo()
        {
            // Slots stay null for faces with no matching neighbour, and the corner array starts as
            // four null pairs.
            AutoSlopeInfo?[] slopeResults = new AutoSlopeInfo?[4];
            (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[] cornerResults = new (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[]
            {
                (null, null), (null, null), (null, null), (null, null)
            };

            var core = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.DOWN));
            // A ridge directly below makes this a stacked peak, and only the lower ridge's faces
            // with slope 5 are carried up.
            if (core?.RoofType == AutoRoofType.Ridge)
            {
                bool hasPeaks = false;
                for (int i = 0; i < slopeResults.Length; i++)
                {
                    if (core.RidgeInfo[i] is { Slope: 5 })
                    {
                        AutoSlopeInfo peakInfo = (AutoSlopeInfo)core.RidgeInfo[i];
                        hasPeaks = true;
                        // peakInfo is a copy of the struct, so forcing Middle here leaves the
                        // ridge below unchanged.
                        peakInfo.Placement = AutoSlopePlacement.Middle;

                        slopeResults[i] = peakInfo;
                    }
                }

                // When any peak face was found, the neighbour scan is skipped: faces without a
                // slope-5 peak stay null and no corners are reported. With no peaks, the scan
                // below runs as if there were no ridge underneath.
                if (hasPeaks)
                {
                    return (slopeResults, cornerResults);
                }
            }

            for (int i = 0; i < 4; i++)
            {


                // Both lookups accept only Standard or Eave roofs (matchRidge is false) whose
                // side, or corner direction, is the opposite of face i and so points back at this
                // block.
                AutoSlopeInfo? faceResult = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);
                AutoSlopeInfo? diagonalResult = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);

                if (faceResult != null)
                {
                    AutoSlopeInfo result = (AutoSlopeInfo)faceResult;
                    // A neighbour level with the ridge gives slope 1 if it is Middle and slope 2
                    // otherwise, always with Upper placement; a Lower neighbour gives slope 2
                    // Upper.
                    slopeResults[i] = new AutoSlopeInfo { Slope = result.Placement == AutoSlopePlacement.Middle ? 1 : 2, Placement = AutoSlopePlacement.Upper };
                }
                else if (diagonalResult != null)
                {
                    AutoSlopeInfo result = (AutoSlopeInfo)diagonalResult;
                    // A neighbour one block lower keeps its slope. Slope 3 becomes Middle and any
                    // other slope becomes Lower, so slope 2 below gives 2 Lower.
                    slopeResults[i] = new AutoSlopeInfo { Slope = result.Slope, Placement = result.Slope == 3 ? AutoSlopePlacement.Middle : AutoSlopePlacement.Lower };
                }
                else
                {
                    // The neighbour is tried as a ridge only when neither slope matched; face i's
                    // own code tells the helper which way the neighbour lies.
                    var tuple = GetMatchingRidgeAutoSlopeInfo(Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Code);
                    cornerResults[i] = (tuple.Item1, tuple.Item2);
                }
            }

            return (slopeResults, cornerResults);
        }
        /// <summary>Gets a matching autoslope according to the current roof's face.</summary>
        /// <param name="pos">The position to retrieve the block entity to match.</param>
        /// <param name="cornerMatch">Determines how a corner should match.</param>
        /// <returns>An object containing the resulting slope's parameters. Returns null if the autoslope type does not match the context.</returns>
        protected AutoSlopeInfo? GetMatchingAutoSlopeInfo(BlockPos pos, CornerMatch cornerMatch = CornerMatch.All, bool matchRidge = true, bool excludeWeakCorner = false)
        {
            // A missing entity or a null Api leaves core null, both roof type tests then fail, and
            // the method returns null.
            var core = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            // Only Standard roofs match in this overload; Eave neighbours are ignored, unlike in
            // the direction overload below.
            if (core?.RoofType == AutoRoofType.Standard)
            {
                // Just straight up match, straight with cornering or straight with corner match
                if (core?.Block.Variant["side"] == Block.Variant["side"] || core?.CornerInfo?.Direction == Block.Variant["side"])
                { //This is used to check select ridges and determine if its eligible to match with the current corner type
                }
                else
                    goto continue_matching;

                // Past the gate above, the neighbour either faces the same side, and its main Info
                // is returned, or one of its corners points that way.
                if (core?.Block.Variant["side"] == Block.Variant["side"])
                { // This should match a corner if available, but majority probably not
                    return core.Info;

                }
                else if (core?.CornerInfo?.Direction == Block.Variant["side"]) //All good? Return CornerInfo
                {
                    // A weak corner is corner info left on a neighbour that is no corner any more
                    if (excludeWeakCorner && core.RoofCornerType == AutoSlopeCornerType.None) goto continue_matching;
                    // CornerMatch.All accepts any corner type. Other values are tested as bit
                    // flags against the neighbour's corner type, and a rejected corner falls
                    // through to return null; Outer | Inner, for example, rejects an InnerRidge
                    // corner.
                    if (cornerMatch == CornerMatch.All)
                    {
                        // The corner is reduced to its slope and placement, and its direction is
                        // dropped.
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                    else if ((cornerMatch & CornerMatch.Outer) == CornerMatch.Outer && core.RoofCornerType == AutoSlopeCornerType.Outer)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                    else if ((cornerMatch & CornerMatch.Inner) == CornerMatch.Inner && core.RoofCornerType == AutoSlopeCornerType.Inner)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                    else if ((cornerMatch & CornerMatch.InnerRidge) == CornerMatch.InnerRidge && core.RoofCornerType == AutoSlopeCornerType.InnerRidge)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                }

            }
            else if (matchRidge && core?.RoofType == AutoRoofType.Ridge)
            {
                // A ridge answers with its entry for the face opposite this block's side. For a
                // block whose side is north, that is the ridge's south entry, which may itself be
                // null.
                return core.RidgeInfo[BlockFacing.FromCode(Block.Variant["side"]).Opposite.Index];
            }

        continue_matching:
            return null;

        }
        /// <summary>
        /// Matches like the overload above, but against a direction the caller gives rather than
        /// this block's side, and Eave roofs count as well as Standard ones.
        /// </summary>
        protected AutoSlopeInfo? GetMatchingAutoSlopeInfo(BlockPos pos, string direction, CornerMatch cornerMatch = CornerMatch.All, bool matchRidge = true)
        {
            var core = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            if (core?.RoofType == AutoRoofType.Standard || core?.RoofType == AutoRoofType.Eave)
            {
                // Just straight up match, straight with cornering or straight with corner match
                if (core?.Block.Variant["side"] == direction || core?.CornerInfo?.Direction == direction)
                { //This is used to check select ridges and determine if its eligible to match with the current corner type
                }
                else
                    goto continue_matching;

                if (core?.Block.Variant["side"] == direction)
                { // This should match a corner if available, but majority probably not
                    return core.Info;

                }
                else if (core?.CornerInfo?.Direction == direction) //All good? Return CornerInfo
                {
                    if (cornerMatch == CornerMatch.All)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                    else if ((cornerMatch & CornerMatch.Outer) == CornerMatch.Outer && core.RoofCornerType == AutoSlopeCornerType.Outer)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                    else if ((cornerMatch & CornerMatch.Inner) == CornerMatch.Inner && core.RoofCornerType == AutoSlopeCornerType.Inner)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                    else if ((cornerMatch & CornerMatch.InnerRidge) == CornerMatch.InnerRidge && core.RoofCornerType == AutoSlopeCornerType.InnerRidge)
                    {
                        var cornerInfo = (AutoSlopeCornerInfo)core.CornerInfo;
                        return new AutoSlopeInfo { Slope = cornerInfo.Slope, Placement = cornerInfo.Placement };
                    }
                }

            }
            else if (matchRidge && core?.RoofType == AutoRoofType.Ridge)
            {
                // The ridge slot is again the opposite of the compared direction.
                return core.RidgeInfo[BlockFacing.FromCode(direction).Opposite.Index];
            }

        continue_matching:
            return null;

        }
        /// <summary>
        /// Returns a neighbour's Info and side when its side is a quarter turn either way from this
        /// block's side, without checking roof type. A missing entity gives (null, null), because a
        /// null side never equals a face code.
        /// </summary>
        protected (AutoSlopeInfo?, string) GetPerpendicularAutoSlopeInfo(BlockPos pos)
        {
            var core = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            if (core?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code || core?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code)
            {
                return (core?.Info, core?.Block.Variant["side"]);
            }

            return (null, null);
        }
        /// <summary>Gets a matching autoslope according to a desired roof type.</summary>
        /// <param name="pos">The position to retrieve the block entity to match.</param>
        /// <param name="type">The desired Auto Roof Type that should match.</param>
        /// <returns>An object containing the resulting slope's parameters. Returns null if the autoslope type does not match the context.</returns>
        protected (AutoSlopeInfo?, string) GetPerpendicularAutoSlopeInfo(BlockPos pos, AutoRoofType type)
        {
            // The roof type test runs first; a missing entity yields a null RoofType that never
            // equals type, so it also returns (null, null).
            var core = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            if (core?.RoofType != type)
            {
                return (null, null);
            }

            if (core?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Code || core?.Block.Variant["side"] == BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code)
            {
                return (core?.Info, core?.Block.Variant["side"]);
            }

            return (null, null);
        }
        /// <summary>
        /// Reports the corner shape stored on the entity at pos. Outer and Inner return their
        /// single CornerInfo in the first slot, InnerRidge returns both ridge corners, and any
        /// other type returns nulls.
        /// </summary>
        protected (AutoSlopeCornerType, (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)) GetAutoSlopeInnerCornerInfo(BlockPos pos)
        {
            if (Api == null)
            {
                return (AutoSlopeCornerType.None, (null, null));
            }

            // The lookup result is used directly, so pos must hold an AutoRoofEntity whenever Api
            // is set.
            AutoSlopeCornerType cornerType = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos).RoofCornerType;
            switch (cornerType)
            {
                case AutoSlopeCornerType.Outer:
                case AutoSlopeCornerType.Inner:
                    AutoSlopeCornerInfo? cornerInfo = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos).CornerInfo;
                    return (cornerType, (cornerInfo, null));
                case AutoSlopeCornerType.InnerRidge:
                    var ridgeCorners = Api.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos).RidgeCornerInfo;
                    return (cornerType, ((AutoSlopeCornerInfo?, AutoSlopeCornerInfo?))ridgeCorners);
                default:
                    return (cornerType, (null, null));
            }
        }
        /// <summary>
        /// Turns a ridge neighbour's two side faces into corner infos, where direction points from
        /// this block toward the ridge. The faces read, dir.GetCW().Opposite and
        /// dir.GetCCW().Opposite, are the same faces as dir.GetCCW() and dir.GetCW(), so each
        /// corner's Direction names the ridge face its slope came from.
        /// </summary>
        protected (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?) GetMatchingRidgeAutoSlopeInfo(BlockPos pos, string direction)
        {
            var tested = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            
            // Any non-ridge or missing entity gives (null, null).
            if (tested?.RoofType == AutoRoofType.Ridge)
            {
                BlockFacing dir = BlockFacing.FromCode(direction);
                AutoSlopeInfo? cwInfo = tested.RidgeInfo[dir.GetCW().Opposite.Index];
                AutoSlopeInfo? ccwInfo = tested.RidgeInfo[dir.GetCCW().Opposite.Index];

                AutoSlopeCornerInfo? cw = null;
                AutoSlopeCornerInfo? ccw = null;

                // Each side is filled on its own, so one corner can be present while the other
                // stays null because that ridge face has no slope.
                if (cwInfo != null)
                {
                    cw = new AutoSlopeCornerInfo
                    {
                        Slope = cwInfo.Value.Slope,
                        Placement = cwInfo.Value.Placement,
                        Direction = dir.GetCCW().Code
                    };
                }
                if(ccwInfo != null)
                {
                    ccw = new AutoSlopeCornerInfo
                    {
                        Slope = ccwInfo.Value.Slope,
                        Placement = ccwInfo.Value.Placement,
                        Direction = dir.GetCW().Code
                    };
                }

                // The first item comes from the ridge face anticlockwise of dir and the second
                // from the clockwise face.
                return (cw, ccw);

            }
            
            return (null, null);
        }
    }
}
