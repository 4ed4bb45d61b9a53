/*
 * Decides which frame beams a roof block shows and builds its render mesh. CalculateRoofInfo
 * probes cells beside, in front of, above, below and behind the block, relative to its "side"
 * variant, and turns which of them hold matching roof blocks into beam flags.
 * CalculateRidgeRoofInfo collects the eave variant of roof neighbours on four sides.
 * GenerateRoofMesh builds the beam frame first and then appends the translated main roof mesh, so
 * the frame mesh ends up holding the combined geometry.
 */
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel
    {
        protected AutoRoofInfo CalculateRoofInfo()
        {
            AutoRoofInfo info = new()
            {
                LeftBeam = true,
                RightBeam = false,
                TopBeam = false,
                CornerRightBeam = false,
                LeftEdge = false,
                RightEdge = false
            };

            // Left is the counter-clockwise turn of the facing and right is the clockwise turn, so
            // for side "north" the left probe is west and the right probe is east.
            BlockPos leftSensorPos = this.Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCCW());
            BlockPos rightSensorPos = this.Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).GetCW());
            BlockPos frontSensorPos = this.Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]));
            // This is the cell one step toward the facing and one step up.
            BlockPos frontSensorTopPos = this.Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])).AddCopy(BlockFacing.UP);
            BlockPos frontUpSensorPos = this.Pos.AddCopy(BlockFacing.UP);
            AutoSlopeInfo? neighbourLeft = GetMatchingAutoSlopeInfo(leftSensorPos, CornerMatch.All, true);
            AutoSlopeInfo? neighbourRight = GetMatchingAutoSlopeInfo(rightSensorPos, CornerMatch.All, true);
            AutoSlopeInfo? neighbourFront = GetMatchingAutoSlopeInfo(frontSensorTopPos, CornerMatch.All, false);
            AutoSlopeInfo? neighbourFrontSide = GetMatchingAutoSlopeInfo(frontSensorPos, CornerMatch.All, true);
            AutoSlopeInfo? neighbourFrontUp = GetMatchingAutoSlopeInfo(frontUpSensorPos, CornerMatch.All, true);
            // It probes the same cell as frontSensorPos, but through the overload that takes the
            // opposite side code.
            AutoSlopeInfo? neighbourFrontOutSide = GetMatchingAutoSlopeInfo(
                    Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"])),
                    BlockFacing.FromCode(Block.Variant["side"]).Opposite.Code,
                    CornerMatch.All,
                    false);
            AutoSlopeInfo? neighbourFrontOutSideUp = GetMatchingAutoSlopeInfo(
                this.Pos.AddCopy(BlockFacing.FromCode(Block.Variant["side"]).Opposite),
                CornerMatch.All, true);
            AutoSlopeInfo? neighbourBelow = GetMatchingAutoSlopeInfo(
                this.Pos.AddCopy(BlockFacing.DOWN),
                CornerMatch.All, true);
            if (SideEaveVariant == EaveVariant.Right) info.LeftBeam = false;
            if (neighbourLeft?.Slope != Info.Slope || neighbourLeft?.Placement != Info.Placement) info.LeftBeam = this.SideEaveVariant != EaveVariant.Right;
            if (neighbourRight?.Slope != Info.Slope || neighbourRight?.Placement != Info.Placement) info.RightBeam = this.SideEaveVariant != EaveVariant.Left;
            // A top beam appears only when all four front probes find nothing.
            if (neighbourFrontUp == null && neighbourFront == null && neighbourFrontOutSide == null && neighbourFrontSide == null) info.TopBeam = true;

            if (neighbourFrontOutSide != null && neighbourFront == null && neighbourFrontUp == null)
            {
                // Of the four facings, only north and east add a top beam when only the
                // outward-facing front neighbour exists.
                if (Block.Variant["side"] == "north" || Block.Variant["side"] == "east") info.TopBeam = true;
            }

            // A bottom beam is shown only when neither the cell below nor the cell behind holds a
            // matching roof.
            if (neighbourBelow == null && neighbourFrontOutSideUp == null) info.BottomBeam = true;
            else info.BottomBeam = false;
            info.LeftEdge = neighbourLeft == null;
            info.RightEdge = neighbourRight == null;
            // CornerRightBeam stays false unless the block is an outer corner.
            if (this.RoofCornerType == AutoSlopeCornerType.Outer) info.CornerRightBeam = neighbourRight == null;


            return info;
        }
        protected EaveVariant[] CalculateRidgeRoofInfo()
        {
            // A side with no roof neighbour keeps the default EaveVariant value.
            EaveVariant[] infos = new EaveVariant[4];
            // These are the first four entries of BlockFacing.ALLFACES, which are the horizontal
            // faces.
            for (int i = 0; i < 4; i++)
            {
                AutoSlopeInfo? neighbourSide = GetMatchingAutoSlopeInfo(
                        Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);

                AutoSlopeInfo? neighbourDown = GetMatchingAutoSlopeInfo(
                        Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN),
                        BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);
                // A level neighbour takes precedence over one diagonally below on the same side.
                if (neighbourSide != null)
                {
                    AutoRoofEntity? e = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.ALLFACES[i]));
                    infos[i] = e.SideEaveVariant;
                }else if(neighbourDown != null)
                {
                    AutoRoofEntity? e = Api?.World.BlockAccessor.GetBlockEntity<AutoRoofEntity>(Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN));
                    infos[i] = e.SideEaveVariant;

                }
            }
            return infos;
        }

        /// <summary>
        /// This is the default upper bound. Derived entities can override it.
        /// </summary>
        protected virtual int GetMaxSlope()
        {
            return 5;
        }

        private MeshData GenerateRoofMesh(ITesselatorAPI tesselator)
        {
            MeshData frameMesh = GenerateFrameMeshData(tesselator);
            MeshData mainMesh = GenerateMainMeshData(tesselator);
            // If there is no main mesh, the frame mesh is returned alone, and it can be null.
            if (mainMesh != null)
            {
                Vec3f translation = RoofBlock.GetShapeTranslation(Block.Variant["side"]);
                if (translation != null) mainMesh.Translate(translation);
                if (frameMesh != null)
                {
                    frameMesh.AddMeshData(mainMesh);
                    // mainMesh is disposed once its geometry has been appended to the frame.
                    mainMesh.Dispose();
                }
                else frameMesh = mainMesh;
            }
            return frameMesh;
        }
        /// <summary>
        /// Creates a mesh using individual mesh datas for each beam.
        /// </summary>
        private MeshData GenerateFrameMeshData(ITesselatorAPI tesselator)
        {
            MeshData mesh = null;
            // Beams is rebuilt on every mesh generation and kept in the shared field. SnowCovered
            // is read once so every beam uses the same snow value.
            Beams = GenerateBeams();
            int snow = SnowCovered;
            foreach ((string key, Beam[] beams) in Beams)
            {
                for (int i = 0; i < beams.Length; i++)
                {
                    MeshData newMesh = GenerateBeamMesh(tesselator, RoofBlock.FrameVariant(Frame), key, beams[i], i, snow);
                    // The first beam mesh becomes the accumulator. With no beams at all, the
                    // method returns null.
                    if (mesh == null) mesh = newMesh;
                    else mesh.AddMeshData(newMesh);
                }
            }
            return mesh;
        }
    }

}
