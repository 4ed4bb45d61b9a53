/*
 * Recomputes the shape of an automatic roof block from the roof blocks around it and, when that
 * shape changes, passes the change to nearby roof entities and rebuilds what depends on it.
 * ReconfigureEntity is the entry point. It picks a calculation by RoofType, stores the results in
 * the entity's slope and corner fields, and restores the old main slope when Locked. It then
 * compares old and new values to decide whether anything changed. A change triggers
 * UpdateNeighbourEntities, which calls ReconfigureEntity on each affected neighbour, so changes
 * ripple outward until a neighbour finds its own shape unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        // if reconfigureChisel is false, then the caller is responsible for calling ReconfigureChisel() if this entity has connections
        public bool ReconfigureEntity(bool initialise=false, bool reconfigureChisel=true)
        {
            // The C# lock is re-entrant on the same thread, so when the neighbour cascade calls
            // back into this entity it re-enters instead of blocking.
            lock (_lock)
            {
                // Only roof blocks with a side variant can be shaped, because every calculation
                // orients itself by that variant; a hard-locked block is left as it is and reports
                // no change.
                if (!(base.Block is RoofBlock) || !base.Block.Variant.ContainsKey("side") || HardLocked) return false;

                bool slopeChanged = false;
                // These copies of the current shape are compared after recalculation to decide
                // whether collision, mesh and neighbours need updating; Locked also restores the
                // main slope from this copy.
                AutoSlopeInfo oldInfo = Info;
                AutoSlopeCornerType oldRoofCornerType = RoofCornerType;
                AutoSlopeCornerInfo? oldCornerInfo = CornerInfo;
                (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)? oldRidgeCornerInfo = RidgeCornerInfo;
                AutoSlopeInfo?[] oldRidgeInfo = RidgeInfo;
                (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[] oldRidgeConnectInfo = RidgeConnectInfo;

                // Recalculate slopes
                switch (RoofType)
                {
                    case AutoRoofType.Standard:
                        (Info, RoofCornerType, (AutoSlopeCornerInfo? cornerInfo, AutoSlopeCornerInfo? ridgeCornerInfo)) = CalculateStandardSlopeInfo();
                        // The standard calculation returns two optional corner infos. Outer and
                        // Inner keep only the first, InnerRidge keeps both as a pair, and any
                        // other corner type clears both fields.
                        switch (RoofCornerType)
                        {
                            case AutoSlopeCornerType.Outer:
                            case AutoSlopeCornerType.Inner:
                                CornerInfo = cornerInfo;
                                break;
                            case AutoSlopeCornerType.InnerRidge:
                                RidgeCornerInfo = (cornerInfo, ridgeCornerInfo);
                                break;
                            default:
                                CornerInfo = null;
                                RidgeCornerInfo = null;
                                break;
                        }
                        break;
                    case AutoRoofType.Eave:
                        (Info, RoofCornerType, CornerInfo) = CalculateEaveSlopeInfo();
                        break;
                    case AutoRoofType.Ridge:
                        (RidgeInfo, RidgeConnectInfo) = CalculateRidgeSlopeInfo();
                        break;
                }

                // Lock shape if enabled
                if (Locked)
                {
                    // Eave and main slopes are locked to the first main slope seen and it's placement (includes support slopes)
                    Info = oldInfo;

                    // Ridge slopes follow the locked main slope
                    for (int direction = 0; direction < 4; direction++)
                    {
                        // Each existing ridge side is rebuilt from the locked main slope: slope 3
                        // gives Middle placement and any other slope gives Lower, so a locked
                        // slope of 2 yields slope 2, Lower. Directions without a ridge stay null.
                        if (RidgeInfo[direction] != null)
                        {
                            RidgeInfo[direction] = new AutoSlopeInfo()
                            {
                                Slope = Info.Slope,
                                Placement = Info.Slope == 3 ? AutoSlopePlacement.Middle : AutoSlopePlacement.Lower,
                            };
                        }
                    }
                    for (int direction = 0; direction < 4; direction++)
                    {
                        // Connection corners keep their direction and side eave variant and take
                        // only slope and placement from the locked main slope.
                        if (RidgeConnectInfo[direction].Item1 != null)
                        {
                            RidgeConnectInfo[direction].Item1 = new AutoSlopeCornerInfo()
                            {
                                Slope = Info.Slope,
                                Placement = Info.Slope == 3 ? AutoSlopePlacement.Middle : AutoSlopePlacement.Lower,
                                Direction = RidgeConnectInfo[direction].Item1?.Direction,
                                SideEaveVariant = RidgeConnectInfo[direction].Item1 == null ? 0 : RidgeConnectInfo[direction].Item1.Value.SideEaveVariant
                            };
                        }
                        if (RidgeConnectInfo[direction].Item2 != null)
                        {
                            RidgeConnectInfo[direction].Item2 = new AutoSlopeCornerInfo()
                            {
                                Slope = Info.Slope,
                                Placement = Info.Slope == 3 ? AutoSlopePlacement.Middle : AutoSlopePlacement.Lower,
                                Direction = RidgeConnectInfo[direction].Item2?.Direction,
                                SideEaveVariant = RidgeConnectInfo[direction].Item2 == null ? 0 : RidgeConnectInfo[direction].Item2.Value.SideEaveVariant
                            };
                        }
                    }
                }

                // Determine if the collision needs to be re-calculated
                slopeChanged = RoofCornerType != oldRoofCornerType
                || ((RoofCornerType == AutoSlopeCornerType.Outer || RoofCornerType == AutoSlopeCornerType.Inner) && ((CornerInfo == null && oldCornerInfo != null) || (CornerInfo != null && oldCornerInfo == null) || !CornerInfo.Equals(oldCornerInfo)))
                || (RoofCornerType == AutoSlopeCornerType.InnerRidge && !Nullable.Equals(RidgeCornerInfo?.Item1, oldRidgeCornerInfo?.Item1))
                || (RoofCornerType == AutoSlopeCornerType.InnerRidge && !Nullable.Equals(RidgeCornerInfo?.Item2, oldRidgeCornerInfo?.Item2));

                // At this point slopeChanged covers only corner-form changes: a different corner
                // type, or different corner info for the type now in use. Ridge arrays are
                // compared per direction below, stopping at the first difference.
                bool ridgeSlopeChanged = false;
                if (RoofType == AutoRoofType.Ridge)
                {
                    // Check if ridge changed
                    for (int direction = 0; direction < 4; direction++)
                    {
                        // A direction differs if it gained or lost a ridge side, if its value
                        // changed, or if its connection corners changed.
                        if ((RidgeInfo[direction] == null && oldRidgeInfo[direction] != null) || (RidgeInfo[direction] != null && oldRidgeInfo[direction] == null) || !RidgeInfo[direction].Equals(oldRidgeInfo[direction])
                            || !RidgeConnectInfo[direction].Equals(oldRidgeConnectInfo[direction]))
                        {
                            ridgeSlopeChanged = true;
                            break;
                        }
                    }
                }


                // Recalculate roof info if needed
                if (initialise || !oldInfo.Equals(Info) || slopeChanged || ridgeSlopeChanged)
                {
                    // Neighbours are reconfigured before this block's chisel shape is rebuilt.
                    // Each neighbour reconfigures its own neighbours only if its own shape
                    // changes, and that is what ends the cascade.
                    UpdateNeighbourEntities();
                    // Any first-stage change, or initialisation, forces the rebuild step below
                    // even if the later checks find nothing new.
                    slopeChanged = true;

                    // Create block shape
                    if (reconfigureChisel && VoxelCuboids.Count > 0)
                    {
                        // This is skipped when the caller rebuilds the chisel shape itself, or
                        // when the block has no voxel cuboids to reshape.
                        ReconfigureChisel();
                    }
                }
                var oldRoofInfo = RoofInfo;
                // RoofInfo, and RidgeRoofInfo for ridges, are recomputed on every call, not only
                // after a slope change, and a difference in either also counts as a change.
                RoofInfo = CalculateRoofInfo();
                if (RoofType == AutoRoofType.Ridge)
                {
                    var oldRidgeRoofInfo = RidgeRoofInfo;
                    RidgeRoofInfo = CalculateRidgeRoofInfo();
                    if (!oldRidgeRoofInfo.Equals(RidgeRoofInfo))
                    {
                        slopeChanged = true;
                    }
                }

                slopeChanged |= !oldRoofInfo.Equals(RoofInfo);

                // CheckSlopeSupport's result is OR-ed in, so it runs on every call and can force
                // the rebuild on its own.
                slopeChanged |= CheckSlopeSupport();

                // Collision boxes and light absorption are rebuilt on both sides. Selection boxes
                // and the cached roof mesh are handled only on the client, where clearing RoofMesh
                // lets the mesh be generated again.
                if (slopeChanged)
                {
                    // Re-generated collision boxes and light absorption every time
                    GenerateCollisionBoxes();
                    UpdateLightAbsorption();

                    if (Api?.Side == EnumAppSide.Client)
                    {
                        // Re-generate selection box on the client
                        GenerateSelectionBoxes();
                        // Invalidate roof mesh, so it can be re-generated
                        RoofMesh = null;
                    }

                    // Mark dirty to force chunk re-mesh
                    MarkDirty(true);
                }

                // True when any stage found a change or when initialising, so callers know the
                // block was rebuilt.
                return slopeChanged;
            }
        }

        /// <summary>
        /// Asks every roof entity whose shape can depend on this one to reconfigure, choosing the
        /// positions by roof type. Each call goes back through ReconfigureEntity, so the cascade
        /// continues only where a neighbour's shape changes.
        /// </summary>
        private void UpdateNeighbourEntities()
        {
            switch (RoofType)
            {
                // Standard slopes check all six faces, including directly above and below.
                case AutoRoofType.Standard:
                    // All neighbour block entities need to be updated
                    for (var direction = 0; direction < 6; direction++)
                    {
                        BlockPos neighbourPos = Pos.AddCopy(BlockFacing.ALLFACES[direction]);
                        Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(neighbourPos)?.ReconfigureEntity(reconfigureChisel: true);
                    }

                    // Slopes that attach here need to be updated
                    var attachedPos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite).AddCopy(BlockFacing.DOWN);
                    // The slope attached here sits one block away against the side direction and
                    // one block down.
                    AutoRoofEntity? attachedBlockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(attachedPos);
                    attachedBlockEntity?.ReconfigureEntity(reconfigureChisel: true);

                    // if this slope has an outer corner (not sideways) then inner corner needs to be updated
                    if (RoofCornerType == AutoSlopeCornerType.Outer)
                    {
                        // The inner corner lies one step against the outer corner's direction and
                        // one block down.
                        var innerCornerPos = Pos.AddCopy(BlockFacing.FromCode(CornerInfo != null ? CornerInfo.Value.Direction : null).Opposite).AddCopy(BlockFacing.DOWN);
                        AutoRoofEntity? innerCornerBlockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(innerCornerPos);
                        innerCornerBlockEntity?.ReconfigureEntity(reconfigureChisel: true);
                    }

                    // Slopes that this slope attaches to above need to be updated
                    var attachedAbovePos = Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])).AddCopy(BlockFacing.UP);
                    // The slope this one attaches to is one step along the side direction and one
                    // block up.
                    AutoRoofEntity? attachedAboveBlockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(attachedAbovePos);
                    attachedAboveBlockEntity?.ReconfigureEntity(reconfigureChisel: true);
                    break;
                // Ridges check only the first four faces, which are the horizontal ones. They also
                // check the block one lower in each of those directions, where slopes meeting the
                // ridge sit.
                case AutoRoofType.Ridge:
                    // All neighbour block entities need to be updated
                    for (var direction = 0; direction < 4; direction++)
                    {
                        BlockPos neighbourPos = Pos.AddCopy(BlockFacing.ALLFACES[direction]);
                        AutoRoofEntity? neighbourBlockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(neighbourPos);
                        neighbourBlockEntity?.ReconfigureEntity(reconfigureChisel: true);

                        // Slopes that attach under need to be updated
                        var attachedUnderPos = Pos.AddCopy(BlockFacing.ALLFACES[direction]).AddCopy(BlockFacing.DOWN);
                        AutoRoofEntity? attachedUnderBlockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(attachedUnderPos);
                        attachedUnderBlockEntity?.ReconfigureEntity(reconfigureChisel: true);
                    }
                    break;
                // Eaves update only their horizontal neighbours.
                case AutoRoofType.Eave:
                    // All neighbour block entities need to be updated
                    for (var direction = 0; direction < 4; direction++)
                    {
                        BlockPos neighbourPos = Pos.AddCopy(BlockFacing.ALLFACES[direction]);
                        AutoRoofEntity? neighbourBlockEntity = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(neighbourPos);
                        neighbourBlockEntity?.ReconfigureEntity(reconfigureChisel: true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the main slope, corner form and up to two corner infos for a standard slope.
        /// Starting from slope 3, Middle, it tests in order: roofs on both the side and the
        /// opposite side, a roof on the side only, a perpendicular roof on the side, and a roof on
        /// the opposite side only; the first that applies returns at once. Otherwise the slope may
        /// steepen according to GetMaxSlope and whether roofs attach above or under, and an inner
        /// or ridge corner below is added last.
        /// </summary>
        protected (AutoSlopeInfo info, AutoSlopeCornerType cornerType, (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)) CalculateStandardSlopeInfo()
        {
            // Default slope
            AutoSlopeInfo info = new AutoSlopeInfo()
            {
                Slope = 3,
                Placement = AutoSlopePlacement.Middle
            };
            var cornerType = AutoSlopeCornerType.None;
            AutoSlopeCornerInfo? cornerInfo = null;
            AutoSlopeCornerInfo? extraCornerInfo = null;

            // Side roof check
            var attachedInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])), CornerMatch.Outer, excludeWeakCorner: true);
            // A perpendicular roof at the side position is a candidate for an outer corner; its
            // direction is returned with it.
            var (attachedCO, attachedCODirection) = GetPerpendicularAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])));

            // Side roof below check
            var attachedBelowInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite), CornerMatch.Inner, excludeWeakCorner: true);
            // A perpendicular standard roof, or a ridge, on the opposite side marks an inner
            // corner; these results are used again after the steepening step.
            var (attachedBelowCO, attachedBelowCODirection) = GetPerpendicularAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite), AutoRoofType.Standard);

            // Side Ridge below check
            var (attachedBelowCO_Ridge1, attachedBelowCO_Ridge2) = GetMatchingRidgeAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite), Block.Variant["side"]);

            var attachedAboveInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.UP), CornerMatch.All, excludeWeakCorner: true);
            var attachedUnderInfo = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.DOWN), CornerMatch.All, excludeWeakCorner: true);

            // Neighbour checks
            var neighbourCW = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW()), CornerMatch.Outer, excludeWeakCorner: true);
            // Roofs on either rotation of the side are used only to check that an outer corner's
            // open side is free.
            var neighbourCCW = GetMatchingAutoSlopeInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW()), CornerMatch.Outer, excludeWeakCorner: true);

            // With roofs on both sides, this becomes support slope 1, Middle, and any inner corner
            // is taken from the opposite-side position.
            if (attachedInfo != null && attachedBelowInfo != null)
            {
                // Support Slope Ridge/Middle
                info.Slope = 1;
                info.Placement = AutoSlopePlacement.Middle;
                (cornerType, (cornerInfo, extraCornerInfo)) = GetAutoSlopeInnerCornerInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite));
                return (info, cornerType, (cornerInfo, extraCornerInfo));
            }
            else if (attachedInfo != null)
            {
                // Support Slope Ridge/Lower
                info.Slope = attachedInfo != null && attachedInfo.Value.Placement == AutoSlopePlacement.Middle ? 1 : 2;
                // With a roof on the side only, the slope is 1 if that roof's placement is Middle
                // and 2 otherwise, placed Lower. For example, a side neighbour at Upper gives
                // slope 2, Lower.
                info.Placement = AutoSlopePlacement.Lower;

                // An inner corner from a perpendicular roof wins over a ridge corner; a ridge
                // fills both corner slots.
                if (attachedBelowCO != null)
                {
                    cornerType = AutoSlopeCornerType.Inner;
                    cornerInfo = new AutoSlopeCornerInfo()
                    {
                        Slope = attachedBelowCO?.Slope ?? 3,
                        Placement = attachedBelowCO?.Placement ?? AutoSlopePlacement.Middle,
                        Direction = attachedBelowCODirection
                    };
                }
                else if (attachedBelowCO_Ridge1 != null || attachedBelowCO_Ridge2 != null)
                {
                    cornerType = AutoSlopeCornerType.InnerRidge;
                    cornerInfo = attachedBelowCO_Ridge1;
                    extraCornerInfo = attachedBelowCO_Ridge2;
                }
                return (info, cornerType, (cornerInfo, extraCornerInfo));
            }
            else if (attachedCO != null)
            {
                // If the perpendicular roof points to the clockwise side, the counter-clockwise
                // neighbour must be empty, and the other way round. Otherwise no corner forms and
                // the code falls through to the steepening checks.
                if ((attachedCODirection == BlockFacing.FromCode(Block.Variant["side"]).GetCW().Code ? neighbourCCW : neighbourCW) == null)
                {
                    // Turned outer corner attachment
                    info = attachedCO.Value;
                    cornerType = AutoSlopeCornerType.Outer;
                    cornerInfo = new AutoSlopeCornerInfo()
                    {
                        Slope = attachedCO?.Slope ?? 3,
                        Placement = attachedCO?.Placement ?? AutoSlopePlacement.Middle,
                        Direction = attachedCODirection
                    };
                    return (info, cornerType, (cornerInfo, extraCornerInfo));
                }
            }
            else if (attachedBelowInfo != null)
            {
                // Support Slope Lower/Upper
                info.Slope = attachedBelowInfo != null && attachedBelowInfo.Value.Placement == AutoSlopePlacement.Middle ? 1 : 2;
                // With a roof on the opposite side only, the slope is 1 if that roof is Middle and
                // 2 otherwise, placed Upper.
                info.Placement = AutoSlopePlacement.Upper;
                (cornerType, (cornerInfo, extraCornerInfo)) = GetAutoSlopeInnerCornerInfo(Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite));
                return (info, cornerType, (cornerInfo, extraCornerInfo));
            }

            // This is reached with the default slope 3, Middle. When GetMaxSlope allows more than
            // 4, roofs both above and under give 5, Middle. A single roof gives 5 if its placement
            // is Middle and 4 otherwise, placed Lower when it is above and Upper when it is under.
            // With no roof above or under, the default stays.
            if (GetMaxSlope() > 4)
            {
                // Can't support 2 unit high drop, so overhangs
                if (attachedAboveInfo != null && attachedUnderInfo != null)
                {
                    info.Slope = 5;
                    info.Placement = AutoSlopePlacement.Middle;
                }
                else if (attachedAboveInfo != null)
                {
                    info.Slope = attachedAboveInfo != null && attachedAboveInfo.Value.Placement == AutoSlopePlacement.Middle ? 5 : 4;
                    info.Placement = AutoSlopePlacement.Lower;
                }
                else if (attachedUnderInfo != null)
                {
                    info.Slope = attachedUnderInfo != null && attachedUnderInfo.Value.Placement == AutoSlopePlacement.Middle ? 5 : 4;
                    info.Placement = AutoSlopePlacement.Upper;
                }
            }
            else if (GetMaxSlope() > 3)
            {
                // Can't support 2 unit high drop, so steepens
                if (attachedAboveInfo != null)
                {
                    // With a maximum of 4, a roof either above or under gives slope 4; above takes
                    // priority when both exist.
                    info.Slope = 4;
                    info.Placement = AutoSlopePlacement.Lower;
                }
                else if (attachedUnderInfo != null)
                {
                    info.Slope = 4;
                    info.Placement = AutoSlopePlacement.Upper;
                }
            }

            // Check if this slope attaches to an inner corner
            if (attachedBelowCO != null)
            {
                // Corner forms are added after steepening, so a steepened slope can still join an
                // inner or ridge corner below.
                cornerType = AutoSlopeCornerType.Inner;
                cornerInfo = new AutoSlopeCornerInfo()
                {
                    Slope = attachedBelowCO?.Slope ?? 3,
                    Placement = attachedBelowCO?.Placement ?? AutoSlopePlacement.Middle,
                    Direction = attachedBelowCODirection
                };
            }
            else if (attachedBelowCO_Ridge1 != null || attachedBelowCO_Ridge2 != null)
            {
                cornerType = AutoSlopeCornerType.InnerRidge;
                cornerInfo = attachedBelowCO_Ridge1;
                extraCornerInfo = attachedBelowCO_Ridge2;
            }

            return (info, cornerType, (cornerInfo, extraCornerInfo));
        }
    }
}
