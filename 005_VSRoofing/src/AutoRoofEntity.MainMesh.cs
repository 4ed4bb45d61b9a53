/*
 * Builds the client-side meshes for an auto-roof block: the beam meshes and the main roof surface,
 * with standard, eave and ridge variants. GenerateMainMeshData picks the builder from RoofType.
 * Each builder tesselates one or more roof shapes and rotates each piece toward a horizontal
 * facing. It then shifts the piece by the variant's rotated shape offset and merges it into one
 * MeshData. Both surface builders return null when there are no materials or the material variant
 * has no slope support, so callers must handle a missing mesh.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.GameContent;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        /// <summary>
        /// Builds one beam from beam.Start to beam.End using the block's beam models, then nudges
        /// it by a tiny position-derived amount. Each axis shift is MurmurHash3Mod(..., 500) /
        /// 500000, so it lies between 0 and 499/500000 ≈ 0.001 of a block and is the same for the
        /// same position every time the mesh is rebuilt.
        /// </summary>
        private MeshData GenerateBeamMesh(ITesselatorAPI tesselator, string type, string beamType, Beam beam, int i, int snowCovered)
        {
            // The models are laid out shifted down an eighth of a block.
            float offset = -0.125f;
            MeshData[] models = (Block as RoofBlock).GetOrCreateBeamMesh(tesselator, type, beamType, this.Frame, snowCovered);
            MeshData head = generateMesh(beam.Start, beam.End, BlockFacing.ALLFACES[0], models, offset);

            // On ridges the beam index i feeds the hash, so several beams in one block get
            // different shifts. Other roof types use 0, so every beam of the block gets the same
            // shift.
            int ind = RoofType == AutoRoofType.Ridge ? i : 0;
            float xz = GameMath.MurmurHash3Mod(-Pos.X * 100, (Pos.Y + ind) * 100, Pos.Z * 100, 500) / 500000f;
            float y = GameMath.MurmurHash3Mod((Pos.Y - ind) * 100, -Pos.Y * 100, Pos.Z * 100, 500) / 500000f;
            float zx = GameMath.MurmurHash3Mod(Pos.X * 100, (Pos.Y + ind) * 100, -Pos.Z * 100, 500) / 500000f;
            head.Translate(xz, y, zx);

            return head;
        }

        /// <summary>
        /// Eave, Standard and any unlisted roof type all fall through to the standard builder. Only
        /// Ridge has its own path.
        /// </summary>
        private MeshData GenerateMainMeshData(ITesselatorAPI tesselator)
        {
            switch (RoofType)
            {
                case AutoRoofType.Ridge:
                    return GenerateRidgeMainMeshData(tesselator);
                case AutoRoofType.Standard:
                case AutoRoofType.Eave:
                default:
                    return GenerateStandardMainMeshData(tesselator);
            }
        }

        /// <summary>
        /// Tesselates the main slope facing the block's "side" variant, then adds corner pieces
        /// according to RoofCornerType. Returns null without materials or slope support.
        /// </summary>
        private MeshData GenerateStandardMainMeshData(ITesselatorAPI tesselator)
        {
            if (Materials.Count() > 0 && HasSlopeSupport(RoofBlock.RoofVariant(Materials)))
            {
                MeshData mesh;
                ICoreClientAPI capi = Api as ICoreClientAPI;
                AutoRoofVariant aRoofVariant = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)];
                // One texture source is shared by the main slope and every corner piece below.
                ITexPositionSource texSource = new MaterialsTextureSource(capi, Materials, aRoofVariant, Pos, false, SnowCovered);

                // The connection parts of the shape are only loaded when a corner or a side eave
                // will be drawn next to the slope.
                bool loadConnection = RoofCornerType != AutoSlopeCornerType.None || SideEaveVariant != EaveVariant.None;
                Shape shape = GetOrCreateRoofShape(capi, aRoofVariant, Info, loadConnection, SnowCovered);
                // The shape is rotated about Y by the base rotation of the side facing. Standard
                // roofs and eaves select different element sets from the same shape.
                tesselator.TesselateShape("vsroofing", shape, out mesh, texSource, new Vec3f(0, RoofBlock.GetBaseRotation(Block.Variant["side"]), 0), 0, 0, 0, null, RoofType == AutoRoofType.Standard ? GenerateStandardSelectiveElements() : GenerateEaveSelectiveElements());
                // A zero-length variant offset skips the translation. Otherwise the offset is
                // rotated the same way as the shape, so it points along the slope's facing.
                if (aRoofVariant.Shape.Offset.Length() != 0)
                {
                    Vec3f offset = aRoofVariant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(Block.Variant["side"]));
                    mesh.Translate(offset);
                }

                MeshData cornerMesh;
                // An inner corner gets its own shape built from the corner info. An outer corner
                // reuses the main slope shape, only turned toward corner.Direction and limited to
                // corner elements.
                if (RoofCornerType == AutoSlopeCornerType.Outer || RoofCornerType == AutoSlopeCornerType.Inner)
                {
                    // CornerInfo is only cast here, on the Outer and Inner paths, where it is
                    // expected to hold a value.
                    AutoSlopeCornerInfo corner = (AutoSlopeCornerInfo)CornerInfo;
                    Shape cornerShape = RoofCornerType == AutoSlopeCornerType.Inner ? GetOrCreateRoofShape(capi, aRoofVariant, corner, true, SnowCovered) : shape;
                    tesselator.TesselateShape("vsroofing", cornerShape, out cornerMesh, texSource, new Vec3f(0, RoofBlock.GetBaseRotation(corner.Direction), 0), 0, 0, 0, null, RoofType == AutoRoofType.Standard ? GenerateCornerSelectiveElements() : GenerateEaveCornerSelectiveElements());
                    if (aRoofVariant.Shape.Offset.Length() != 0)
                    {
                        Vec3f offset = aRoofVariant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(corner.Direction));
                        cornerMesh.Translate(offset);
                    }
                    mesh.AddMeshData(cornerMesh);
                }
                else if (RoofCornerType == AutoSlopeCornerType.InnerRidge)
                {
                    // An inner ridge corner has up to two halves. Item1 is drawn toward the
                    // clockwise neighbour of the side facing, Item2 toward the counter-clockwise
                    // one. A missing half is skipped.
                    for (int i = 0; i < 2; i++)
                    {
                        MeshData cornerRidgeMesh;
                        AutoSlopeCornerInfo? slope = i == 0 ? RidgeCornerInfo?.Item1 : RidgeCornerInfo?.Item2;
                        if (slope != null)
                        {
                            AutoSlopeCornerInfo corner = (AutoSlopeCornerInfo)slope;
                            Shape cornerShape = GetOrCreateRoofShape(capi, aRoofVariant, corner, true, SnowCovered);
                            BlockFacing face = BlockFacing.FromCode(Block.Variant["side"]);
                            string code = i == 0 ? face.GetCW().Code : face.GetCCW().Code;
                            tesselator.TesselateShape("vsroofing", cornerShape, out cornerRidgeMesh, texSource, new Vec3f(0, RoofBlock.GetBaseRotation(code), 0), 0, 0, 0, null, GenerateCornerInnerRidgeSelectiveElements(corner));
                            // GetShapeTranslation may return null for a facing, in which case no
                            // extra shift is applied.
                            Vec3f cornerOffset = RoofBlock.GetShapeTranslation(code);
                            if (cornerOffset != null)
                            {
                                cornerRidgeMesh.Translate(cornerOffset);
                            }
                            if (aRoofVariant.Shape.Offset.Length() != 0)
                            {
                                Vec3f offset = aRoofVariant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(code));
                                cornerRidgeMesh.Translate(offset);
                            }
                            mesh.AddMeshData(cornerRidgeMesh);
                        }
                    }
                }
                return mesh;
            }
            return null;
        }

        /// <summary>
        /// Tesselates a ridge as up to four slopes, one per horizontal facing, plus inner corner
        /// pieces on facings without a slope. The result starts null and the first mesh produced
        /// becomes it. A ridge that yields nothing returns null.
        /// </summary>
        private MeshData GenerateRidgeMainMeshData(ITesselatorAPI tesselator)
        {
            if (Materials.Count > 0 && HasSlopeSupport(RoofBlock.RoofVariant(Materials)))
            {
                MeshData result = null;
                AutoSlopeInfo?[] slopes;
                // A ridge with no recorded slopes is drawn as two slopes using this block's own
                // Info. They go on the facings clockwise and counter-clockwise of the side facing,
                // so for side north they go east and west.
                if (EmptyRidge()) {
                    slopes = new AutoSlopeInfo?[] { null, null, null, null };
                    slopes[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
                    slopes[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
                } 
                else
                {
                    slopes = RidgeInfo;
                }
                AutoRoofVariant roofVariant = RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)];
                // i walks the first four entries of BlockFacing.ALLFACES, and slopes,
                // RidgeRoofInfo and RidgeConnectInfo are all indexed by facing.
                for (int i = 0; i < 4; i++)
                {
                    AutoSlopeInfo? slope = slopes[BlockFacing.ALLFACES[i].Index];
                    if (slope != null)
                    {
                        AutoSlopeInfo info = (AutoSlopeInfo)slopes[BlockFacing.ALLFACES[i].Index];
                        // The neighbouring slopes on either side decide which joining elements of
                        // this slope are kept.
                        AutoSlopeInfo? ccw = slopes[BlockFacing.ALLFACES[i].GetCCW().Index];
                        AutoSlopeInfo? cw = slopes[BlockFacing.ALLFACES[i].GetCW().Index];
                        ICoreClientAPI capi = Api as ICoreClientAPI;
                        // Connections are loaded when a neighbouring slope exists or when
                        // RidgeRoofInfo for this facing is 1 or 2. A value of 0, or 3 and above,
                        // does not request them on its own.
                        bool loadConnections = (ccw != null || cw != null || ((int)RidgeRoofInfo[i] > 0 && (int)RidgeRoofInfo[i] < 3));
                        Shape shape = GetOrCreateRoofShape(capi, roofVariant, info, loadConnections, SnowCovered);
                        // Unlike the standard path, a new texture source is created for each slope
                        // and corner piece.
                        ITexPositionSource texSource = new MaterialsTextureSource(capi, Materials, roofVariant, Pos, false, SnowCovered);
                        // Each slope is rotated toward the facing opposite to i, and also shifted
                        // by that facing's shape translation when one exists.
                        tesselator.TesselateShape("vsroofing", shape, out MeshData slopeMesh, texSource, new Vec3f(0, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code), 0), 0, 0, 0, null, GenerateRidgeSelectiveElements(info, ccw, cw, RidgeRoofInfo[i]));
                        Vec3f offset = RoofBlock.GetShapeTranslation(BlockFacing.ALLFACES[i].Opposite.Code);
                        if (offset != null)
                        {
                            slopeMesh.Translate(offset);
                        }
                        if (roofVariant.Shape.Offset.Length() != 0)
                        {
                            Vec3f offsetVar = roofVariant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
                            slopeMesh.Translate(offsetVar);
                        }
                        if (result == null)
                        {
                            result = slopeMesh;
                        }
                        else
                        {
                            result.AddMeshData(slopeMesh);
                        }
                    }
                    else
                    {
                        (AutoSlopeCornerInfo? ccwCorner, AutoSlopeCornerInfo? cwCorner) = RidgeConnectInfo[i];
                        // The ccw corner is only drawn when its own direction has no slope either.
                        // Otherwise the slope drawn there already covers that side.
                        if (ccwCorner != null && slopes[BlockFacing.FromCode(ccwCorner?.Direction).Index] == null) 
                        {
                            ICoreClientAPI capi = Api as ICoreClientAPI;
                            // The partner corner is the cw entry stored at the corner's direction.
                            // It goes to the element selection together with false, marking this
                            // as the ccw side.
                            AutoSlopeCornerInfo? other = RidgeConnectInfo[BlockFacing.FromCode(ccwCorner?.Direction).Index].cwCorner;
                            Shape cornerRidgeMesh = GetOrCreateRoofShape(capi, roofVariant, (AutoSlopeCornerInfo)ccwCorner, true, SnowCovered);
                            ITexPositionSource texSource = new MaterialsTextureSource(capi, Materials, roofVariant, Pos, false, SnowCovered);
                            tesselator.TesselateShape("vsroofing", cornerRidgeMesh, out MeshData cornerMesh, texSource, new Vec3f(0, RoofBlock.GetBaseRotation(BlockFacing.FromCode(ccwCorner?.Direction).Opposite.Code), 0), 0, 0, 0, null, GenerateRidgeInnerSelectiveElements((AutoSlopeInfo)ccwCorner, other, false));
                            Vec3f cornerOffset = RoofBlock.GetShapeTranslation(BlockFacing.FromCode(ccwCorner?.Direction).Opposite.Code);
                            if (cornerOffset != null)
                            {
                                cornerMesh.Translate(cornerOffset);
                            }
                            if (roofVariant.Shape.Offset.Length() != 0)
                            {
                                Vec3f offset = roofVariant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(BlockFacing.FromCode(ccwCorner?.Direction).Opposite.Code));
                                cornerMesh.Translate(offset);
                            }
                            if (result == null)
                            {
                                result = cornerMesh;
                            }
                            else
                            {
                                result.AddMeshData(cornerMesh);
                            }
                        }
                        // Mirror of the ccw case: drawn only when its direction holds no slope,
                        // paired with the ccw entry stored at that direction and flagged true.
                        if (cwCorner != null && slopes[BlockFacing.FromCode(cwCorner?.Direction).Index] == null)
                        {
                            ICoreClientAPI capi = Api as ICoreClientAPI;
                            AutoSlopeCornerInfo? other = RidgeConnectInfo[BlockFacing.FromCode(cwCorner?.Direction).Index].ccwCorner;
                            Shape cornerRidgeMesh = GetOrCreateRoofShape(capi, roofVariant, (AutoSlopeCornerInfo)cwCorner, true, SnowCovered);
                            ITexPositionSource texSource = new MaterialsTextureSource(capi, Materials, roofVariant, Pos, false, SnowCovered);
                            tesselator.TesselateShape("vsroofing", cornerRidgeMesh, out MeshData cornerMesh, texSource, new Vec3f(0, RoofBlock.GetBaseRotation(BlockFacing.FromCode(cwCorner?.Direction).Opposite.Code), 0), 0, 0, 0, null, GenerateRidgeInnerSelectiveElements((AutoSlopeInfo)cwCorner, other, true));
                            Vec3f cornerOffset = RoofBlock.GetShapeTranslation(BlockFacing.FromCode(cwCorner?.Direction).Opposite.Code);
                            if (cornerOffset != null)
                            {
                                cornerMesh.Translate(cornerOffset);
                            }
                            if (roofVariant.Shape.Offset.Length() != 0)
                            {
                                Vec3f offset = roofVariant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(BlockFacing.FromCode(cwCorner?.Direction).Opposite.Code));
                                cornerMesh.Translate(offset);
                            }
                            if (result == null)
                            {
                                result = cornerMesh;
                            }
                            else
                            {
                                result.AddMeshData(cornerMesh);
                            }
                        } 
                    }
                }
                // Null when no slope or corner piece was produced for any of the four facings.
                return result;
            }
            return null;
        }
    }
}
