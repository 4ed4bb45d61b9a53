using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        // Steps by which Lower, Middle and Upper lift a shallow slope or push a steep one forward; row 0 holds slopes
        // 1 and 5, row 1 slopes 2 and 4
        private static readonly float[,] HEIGHT_DEPTH_OFFSET = { { 0f, 1f, 2f }, { 0f, 0.5f, 1f } };

        // The same offsets in blocks for each slope and placement: (X for slopes over 3, Y for slopes up to 3)
        private static readonly (float, float)[,] COL_DEPTH_HEIGHT_OFFSET =
        {
            { (0f, 0f), (0f, 1f / 3f), (0f, 2f / 3f) },
            { (0f, 0f), (0f, 0.25f), (0f, 0.5f) },
            { (0f, 0f), (0f, 0f), (0f, 0f) },
            { (0f, 0f), (0.25f, 0f), (0.5f, 0f) },
            { (0f, 0f), (1f / 3f, 0f), (2f / 3f, 0f) }
        };

        // The orientation values a wrench cycles fill blocks through
        private static readonly string[] OrientationStates = { "ud", "ns", "we" };

        private readonly object _lock = new object();

        public AutoSlopeInfo Info = new AutoSlopeInfo { Slope = 3, Placement = AutoSlopePlacement.Middle };

        public AutoSlopeInfo?[] RidgeInfo = new AutoSlopeInfo?[4];

        public (AutoSlopeCornerInfo? ccwCorner, AutoSlopeCornerInfo? cwCorner)[] RidgeConnectInfo = new (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[4];

        public AutoRoofInfo RoofInfo;

        public int LightAbsorption;

        public bool[] sideAlmostSolid = new bool[6];

        public AutoRoofEntity()
        {
            Materials = new List<AutoRoofMaterialCollection>();
            RidgeRoofInfo = new EaveVariant[4];
        }

        private AutoRoofVariant CurrentVariant => Materials.Count > 0 ? RoofBlock.AutoRoofVariants[RoofBlock.RoofVariant(Materials)] : null;

        private AutoRoofFrame CurrentFrame => Frame != null ? RoofBlock.Frames[RoofBlock.FrameVariant(Frame)] : null;

        // A bare frame lets light through; roof material or fill stops it
        public void UpdateLightAbsorption()
        {
            LightAbsorption = Materials.Count > 0 || VoxelCuboids.Count > 0 ? 99 : 0;
        }

        public int GetRetention(BlockFacing facing, EnumRetentionType type)
        {
            return CurrentVariant?.Retention ?? 0;
        }

        public EnumBlockMaterial GetBlockMaterial()
        {
            return CurrentVariant?.BlockMaterial ?? CurrentFrame?.BlockMaterial ?? EnumBlockMaterial.Wood;
        }

        public BlockSounds GetRoofSounds()
        {
            return CurrentVariant?.Sounds ?? CurrentFrame?.Sounds;
        }

        private Cuboidf[] FillBoxes()
        {
            var cuboid = new CuboidWithMaterial();
            return VoxelCuboids.Select(voxel =>
            {
                FromUint(voxel, cuboid);
                return new Cuboidf(cuboid.X1 / 16f, cuboid.Y1 / 16f, cuboid.Z1 / 16f, cuboid.X2 / 16f, cuboid.Y2 / 16f, cuboid.Z2 / 16f);
            }).ToArray();
        }

        public Cuboidf[] GetCollisionBoxesAutoRoof(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return (CollisionBoxes ?? CreateCollisionBoxesFromInfo()).Concat(FillBoxes()).ToArray();
        }

        // The client's boxes are built on Initialize; the server works them out from the info. While a player builds
        // bare frames with the config set, the whole block is one box.
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer forPlayer = null)
        {
            if (Api?.Side == EnumAppSide.Client && DetailingMode && VoxelCuboids.Count > 0)
            {
                return base.GetSelectionBoxes(world, pos, forPlayer);
            }
            if (Api?.Side == EnumAppSide.Client && VSRoofingModSystem.Config.SimpleSelectionBoxesWhileBuilding && Materials.Count == 0 && BuildingMode)
            {
                return new[] { Cuboidf.Default() };
            }
            return (SelectionBoxes ?? CreateSelectionBoxesFromInfo()).Concat(FillBoxes()).ToArray();
        }

        public ITexPositionSource GenerateBlockTextureSource()
        {
            if (Api is not ICoreClientAPI capi || Frame == null) return null;
            return BlockColorTextureSource ??= new MaterialsTextureSource(capi, Materials, CurrentVariant, Pos, false, SnowCovered)
            {
                ColorTextureCode = CurrentVariant?.ColorTextureCode ?? CurrentFrame.ColorTextureCode
            };
        }

        // After a layer is removed on the client the roof mesh is made anew
        public void GenerateClientSide()
        {
            RoofMesh = null;
            BlockColorTextureSource = null;
            MarkMeshDirty();
        }

        // The frame's own textures go into the block atlas, where the beam meshes look them up
        public void CollectByTypeTextures(ICoreClientAPI capi)
        {
            foreach (CompositeTexture texture in CurrentFrame?.Textures.Values ?? Enumerable.Empty<CompositeTexture>())
            {
                capi.BlockTextureAtlas.GetOrInsertTexture(texture, out _, out _);
            }
        }

        /// <summary>The variant's roof shape for a slope, loaded once into RoofBlock.RoofShapes.</summary>
        public Shape GetOrCreateRoofShape(ICoreClientAPI capi, AutoRoofVariant variant, AutoSlopeInfo info, bool loadConnection, int snowCovered)
        {
            AssetLocation path = new AssetLocation(variant.Shape.Base.Domain, variant.Shape.Base.Path.Replace("{slope}", info.Slope.ToString()));
            if (!RoofBlock.RoofShapes.TryGetValue(path, out Shape shape))
            {
                RoofBlock.RoofShapes[path] = shape = Shape.TryGet(capi, path);
            }
            return shape;
        }

        /// <summary>
        /// The beam pieces, which run one block along +X, stretched from start to end: centred on the line by offset,
        /// scaled to its length, turned to its direction and moved to start.
        /// </summary>
        public MeshData generateMesh(Vec3f start, Vec3f end, BlockFacing reference, MeshData[] models, float offset)
        {
            MeshData mesh = new MeshData();
            foreach (MeshData model in models.Where(model => model != null))
            {
                mesh.AddMeshData(model.Clone());
            }

            float dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            float length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            mesh.Translate(0, offset, offset);
            mesh.Scale(new Vec3f(0, 0, 0), length, 1, 1);
            mesh.Rotate(new Vec3f(0, 0, 0), 0, 0, MathF.Atan2(dy, MathF.Sqrt(dx * dx + dz * dz)));
            mesh.Rotate(new Vec3f(0, 0, 0), 0, MathF.Atan2(-dz, dx), 0);
            mesh.Translate(start);
            return mesh;
        }

        // Sides are solid only where the fill covers the whole face
        public bool SideIsSolid(int faceIndex)
        {
            if (VoxelCuboids.Count == 0) return false;
            ConvertToVoxels(out bool[,,] voxels, out _);
            Vec3i normal = BlockFacing.ALLFACES[faceIndex].Normali;
            for (int a = 0; a < 16; a++)
            {
                for (int b = 0; b < 16; b++)
                {
                    int x = normal.X != 0 ? (normal.X > 0 ? 15 : 0) : a;
                    int y = normal.Y != 0 ? (normal.Y > 0 ? 15 : 0) : normal.X != 0 ? a : b;
                    int z = normal.Z != 0 ? (normal.Z > 0 ? 15 : 0) : b;
                    if (!voxels[x, y, z]) return false;
                }
            }
            return true;
        }

        public bool DisplacesLiquid()
        {
            return Enumerable.Range(0, 6).All(SideIsSolid);
        }

        public bool CanAttachBlockAt(BlockFacing blockFace, Cuboidi attachmentArea)
        {
            return SideIsSolid(blockFace.Index);
        }

        public bool DoEmitSideAo(int facing)
        {
            return SideIsSolid(facing);
        }

        public bool DoEmitSideAoByFlag(int flags)
        {
            return false;
        }

        // The roof and its fill as one mesh
        public MeshData GenMesh()
        {
            MeshData mesh = RoofMesh?.Clone() ?? new MeshData();
            mesh.AddMeshData(Mesh);
            return mesh;
        }

        public MeshData CreateDecalMesh(ITexPositionSource decalTexSource)
        {
            return GenMesh();
        }
    }
}
