// Stand-in for the game's chisel (Vintagestory.GameContent and VSSurvivalMod.Systems.ChiselModes): the chisel item and its
// modes, the chiseled block and its entity. Voxels are kept as packed cuboids (uint) of a 16x16x16 grid.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using VSSurvivalMod.Systems.ChiselModes;

namespace Vintagestory.GameContent
{
    public class CuboidWithMaterial
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public byte Material;
        public int SizeX => X2 - X1;
        public int SizeY => Y2 - Y1;
        public int SizeZ => Z2 - Z1;
        public int SizeXYZ => SizeX * SizeY * SizeZ;
    }

    public class BlockEntityMicroBlock : BlockEntity
    {
        public List<uint> VoxelCuboids = new();
        public string BlockName = "";
        public MeshData Mesh;
        public int[] BlockIds = new int[0];
        public int[] AvailMaterialQuantities;
        protected Cuboidf[] selectionBoxes;
        static readonly CuboidWithMaterial[] tmpCuboidsField = { new CuboidWithMaterial() };
        protected static CuboidWithMaterial[] tmpCuboids => tmpCuboidsField;

        /// <summary>Bits: x1 y1 z1 (4 each), x2-1 y2-1 z2-1 (4 each), material (8).</summary>
        public static uint ToUint(int minx, int miny, int minz, int maxx, int maxy, int maxz, int material) =>
            (uint)(minx | miny << 4 | minz << 8 | (maxx - 1) << 12 | (maxy - 1) << 16 | (maxz - 1) << 20 | material << 24);

        public static uint ToUint(int minx, int miny, int minz, int maxx, int maxy, int maxz) => ToUint(minx, miny, minz, maxx, maxy, maxz, 0);

        /// <summary>Adds the block as a material (no change when it is one already); dirty tells whether anything changed.</summary>
        public int AddMaterial(Block block, out bool dirty)
        {
            int index = Array.IndexOf(BlockIds ?? new int[0], block.BlockId);
            dirty = index < 0;
            if (!dirty) return index;
            BlockIds = (BlockIds ?? new int[0]).Append(block.BlockId).ToArray();
            AvailMaterialQuantities = (AvailMaterialQuantities ?? new int[0]).Append(16 * 16 * 16).ToArray();
            return BlockIds.Length - 1;
        }

        /// <summary>Merges the cuboids anew from the voxels they hold; the boxes are built again on demand.</summary>
        public void RebuildCuboidList()
        {
            ConvertToVoxels(out var voxels, out var materials);
            RebuildCuboidList(voxels, materials);
            selectionBoxes = null;
        }

        /// <summary>The mesh is made again on the next tesselation.</summary>
        public void MarkMeshDirty() => Mesh = null;

        public static void FromUint(uint val, CuboidWithMaterial tocuboid)
        {
            tocuboid.X1 = (int)(val & 15); tocuboid.Y1 = (int)(val >> 4 & 15); tocuboid.Z1 = (int)(val >> 8 & 15);
            tocuboid.X2 = (int)(val >> 12 & 15) + 1; tocuboid.Y2 = (int)(val >> 16 & 15) + 1; tocuboid.Z2 = (int)(val >> 20 & 15) + 1;
            tocuboid.Material = (byte)(val >> 24);
        }

        public void ConvertToVoxels(out bool[,,] voxels, out byte[,,] materials)
        {
            voxels = new bool[16, 16, 16];
            materials = new byte[16, 16, 16];
            var c = new CuboidWithMaterial();
            foreach (var v in VoxelCuboids)
            {
                FromUint(v, c);
                for (int x = c.X1; x < c.X2; x++)
                    for (int y = c.Y1; y < c.Y2; y++)
                        for (int z = c.Z1; z < c.Z2; z++) { voxels[x, y, z] = true; materials[x, y, z] = c.Material; }
            }
        }

        /// <summary>One cuboid for each run of equal voxels along X.</summary>
        public void RebuildCuboidList(bool[,,] Voxels, byte[,,] VoxelMaterial)
        {
            // Each cuboid here is a run along X that is one voxel high and one voxel deep. The
            // game merges voxels into larger boxes along all three axes.
            VoxelCuboids.Clear();
            for (int y = 0; y < 16; y++)
                for (int z = 0; z < 16; z++)
                    for (int x = 0; x < 16; x++)
                    {
                        if (!Voxels[x, y, z]) continue;
                        int x2 = x;
                        while (x2 + 1 < 16 && Voxels[x2 + 1, y, z] && VoxelMaterial[x2 + 1, y, z] == VoxelMaterial[x, y, z]) x2++;
                        VoxelCuboids.Add(ToUint(x, y, z, x2 + 1, y + 1, z + 1, VoxelMaterial[x, y, z]));
                        x = x2;
                    }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer forPlayer = null)
        {
            if (selectionBoxes == null) RegenSelectionBoxes(null, forPlayer);
            return selectionBoxes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void RegenSelectionBoxes(IWorldAccessor worldForResolve, IPlayer byPlayer)
        {
            var boxes = new Cuboidf[VoxelCuboids.Count];
            var c = tmpCuboids[0];
            for (int i = 0; i < boxes.Length; i++)
            {
                FromUint(VoxelCuboids[i], c);
                boxes[i] = new Cuboidf(c.X1 / 16f, c.Y1 / 16f, c.Z1 / 16f, c.X2 / 16f, c.Y2 / 16f, c.Z2 / 16f);
            }
            selectionBoxes = boxes;
        }

        /// <summary>The voxel cuboids as mesh: the corners of each.</summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // This stub stores only the corner positions of each cuboid, with no faces, textures
            // or indices. The game tesselates the voxels into a textured mesh.
            if (Mesh == null)
            {
                Mesh = new MeshData();
                var c = new CuboidWithMaterial();
                foreach (var v in VoxelCuboids)
                {
                    FromUint(v, c);
                    foreach (var x in new[] { c.X1, c.X2 }) foreach (var y in new[] { c.Y1, c.Y2 }) foreach (var z in new[] { c.Z1, c.Z2 })
                        Mesh.Xyz.AddRange(new[] { x / 16f, y / 16f, z / 16f });
                }
            }
            mesher.AddMeshData(Mesh);
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBytes("cuboids", VoxelCuboids.SelectMany(BitConverter.GetBytes).ToArray());
            tree.SetString("materials", string.Join(",", BlockIds ?? new int[0]));
            if (AvailMaterialQuantities != null) tree.SetString("availMaterialQuantities", string.Join(",", AvailMaterialQuantities));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            var bytes = tree.GetBytes("cuboids") ?? new byte[0];
            VoxelCuboids = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToUInt32(bytes, i * 4)).ToList();
            var mats = tree.GetString("materials");
            BlockIds = string.IsNullOrEmpty(mats) ? new int[0] : mats.Split(',').Select(int.Parse).ToArray();
            AvailMaterialQuantities = tree.GetString("availMaterialQuantities")?.Split(',').Select(int.Parse).ToArray();
            selectionBoxes = null;
        }
    }

    public class BlockEntityChisel : BlockEntityMicroBlock, IRotatable
    {
        /// <summary>Turns the voxels with the structure they are placed in, a quarter turn around Y at a time.</summary>
        public virtual void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
        {
            // flipAxis and both id mappings are ignored here, so the stored block ids stay as they
            // were. The game's version also remaps the materials through the old id mappings.
            for (int i = 0; i < GameMath.Mod(degreeRotation / 90, 4); i++) new RotateChiselMode().Apply(this, null, null, null, false, 0);
        }

        public static bool ConstrainToAvailableMaterialQuantity = true;
        public static bool ForceDetailingMode;
        int prevSize = -1;
        protected Cuboidf[] selectionBoxesVoxels;

        /// <summary>True on the client while its player holds a chisel.</summary>
        public bool DetailingMode => Api is ICoreClientAPI capi && capi.World.Player?.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemChisel;

        public ChiselMode GetChiselModeData(IPlayer player)
        {
            player ??= (Api as ICoreClientAPI)?.World.Player;
            var slot = player?.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack?.Collectible is not ItemChisel chisel) return null;
            return chisel.ToolModes[chisel.GetToolMode(slot, player, null)].Data as ChiselMode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetChiselSize(IPlayer player) => GetChiselModeData(player)?.ChiselSize ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer forPlayer = null)
        {
            if (Api?.Side == EnumAppSide.Client && DetailingMode)
            {
                int size = GetChiselSize(forPlayer);
                if (prevSize > 0 && prevSize != size) selectionBoxesVoxels = null;
                prevSize = size;
                return GetOrCreateVoxelSelectionBoxes(forPlayer);
            }
            return base.GetSelectionBoxes(world, pos, forPlayer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RegenSelectionBoxes(IWorldAccessor worldForResolve, IPlayer byPlayer)
        {
            base.RegenSelectionBoxes(worldForResolve, byPlayer);
            selectionBoxesVoxels = null;
        }

        Cuboidf[] GetOrCreateVoxelSelectionBoxes(IPlayer byPlayer)
        {
            if (selectionBoxesVoxels == null) GenerateSelectionVoxelBoxes(byPlayer);
            return selectionBoxesVoxels;
        }

        /// <summary>Grid cells of the chisel size that hold any voxel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void GenerateSelectionVoxelBoxes(IPlayer byPlayer)
        {
            int size = Math.Max(1, GetChiselSize(byPlayer));
            var boxes = new HashSet<Cuboidf>();
            var c = new CuboidWithMaterial();
            foreach (var v in VoxelCuboids)
            {
                FromUint(v, c);
                for (int x = c.X1 / size * size; x < c.X2; x += size)
                    for (int y = c.Y1 / size * size; y < c.Y2; y += size)
                        for (int z = c.Z1 / size * size; z < c.Z2; z += size)
                            boxes.Add(new Cuboidf(x / 16f, y / 16f, z / 16f, (x + size) / 16f, (y + size) / 16f, (z + size) / 16f));
            }
            selectionBoxesVoxels = boxes.ToArray();
        }

        /// <summary>Sets or clears a cube of voxels from voxelPos; true when anything changed.</summary>
        public bool SetVoxel(Vec3i voxelPos, bool add, byte materialId, int size)
        {
            ConvertToVoxels(out var voxels, out var materials);
            bool changed = false;
            for (int x = voxelPos.X; x < Math.Min(16, voxelPos.X + size); x++)
                for (int y = voxelPos.Y; y < Math.Min(16, voxelPos.Y + size); y++)
                    for (int z = voxelPos.Z; z < Math.Min(16, voxelPos.Z + size); z++)
                    {
                        if (x < 0 || y < 0 || z < 0) continue;
                        changed |= voxels[x, y, z] != add || add && materials[x, y, z] != materialId;
                        voxels[x, y, z] = add;
                        materials[x, y, z] = materialId;
                    }
            if (changed) RebuildCuboidList(voxels, materials);
            return changed;
        }

        /// <summary>A click with the chisel: the client takes the voxel from the aimed box and sends it to the server.</summary>
        public void OnBlockInteract(IPlayer byPlayer, BlockSelection blockSel, bool isBreak)
        {
            var boxes = GetSelectionBoxes(Api.World.BlockAccessor, Pos, byPlayer);
            if (blockSel.SelectionBoxIndex < 0 || blockSel.SelectionBoxIndex >= boxes.Length) return;
            var box = boxes[blockSel.SelectionBoxIndex];
            var voxelPos = new Vec3i((int)Math.Round(box.X1 * 16), (int)Math.Round(box.Y1 * 16), (int)Math.Round(box.Z1 * 16));
            if (!UpdateVoxel(byPlayer, voxelPos, blockSel.Face, isBreak)) return;
            var data = new[] { (byte)voxelPos.X, (byte)voxelPos.Y, (byte)voxelPos.Z, (byte)blockSel.Face.Index, (byte)(isBreak ? 1 : 0) };
            ((ICoreClientAPI)Api).Network.SendBlockEntityPacket(Pos, 1010, data);
        }

        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            if (packetid == 1010) UpdateVoxel(fromPlayer, new Vec3i(data[0], data[1], data[2]), BlockFacing.ALLFACES[data[3]], data[4] == 1);
        }

        bool UpdateVoxel(IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak)
        {
            var mode = GetChiselModeData(byPlayer);
            if (mode == null || !mode.Apply(this, byPlayer, voxelPos, facing, isBreak, 0)) return false;
            if (VoxelCuboids.Count == 0) { Api.World.BlockAccessor.SetBlock(0, Pos); return true; }
            MarkDirty(true);
            RegenSelectionBoxes(Api.World, byPlayer);
            return true;
        }
    }

    /// <summary>The chiseled block; its boxes come from its entity.</summary>
    public class BlockChisel : Block
    {
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
            blockAccessor.GetBlockEntity<BlockEntityChisel>(pos)?.GetSelectionBoxes(blockAccessor, pos, (api as ICoreClientAPI)?.World.Player) ?? base.GetSelectionBoxes(blockAccessor, pos);

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var stack = new ItemStack(this);
            var be = world.BlockAccessor.GetBlockEntity(pos);
            if (be != null) { var t = new TreeAttribute(); be.ToTreeAttributes(t); stack.Attributes = t; }
            return new[] { stack };
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => GetDrops(world, pos, null)[0];

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityChisel>(blockPos);
            if (be != null && byItemStack?.Attributes.HasAttribute("cuboids") == true)
            {
                be.FromTreeAttributes(byItemStack.Attributes, world);
                be.Pos = blockPos;
            }
        }
    }

    public class ItemChisel : Item
    {
        public SkillItem[] ToolModes;
        SkillItem addMatItem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            ToolModes = new[]
            {
                new SkillItem { Code = "1size", Name = "1x1x1", Data = new OneByChiselMode() },
                new SkillItem { Code = "2size", Name = "2x2x2", Data = new TwoByChiselMode() },
                new SkillItem { Code = "4size", Name = "4x4x4", Data = new FourByChiselMode() },
                new SkillItem { Code = "8size", Name = "8x8x8", Data = new EightByChiselModeData() },
                new SkillItem { Code = "rotate", Name = "Rotate", Data = new RotateChiselMode() },
                new SkillItem { Code = "flip", Name = "Flip", Data = new FlipChiselMode() },
                new SkillItem { Code = "rename", Name = "Set name", Data = new RenameChiselMode() },
            };
            addMatItem = new SkillItem { Code = "addmat", Name = "chisel-addmat", Enabled = false };
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => ToolModes;

        /// <summary>Left click: chisels the aimed chiseled block, or first turns a chiselable block into one.</summary>
        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
            => Use(byEntity, blockSel, true, ref handling);

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
            => Use(byEntity, blockSel, false, ref handling);

        void Use(EntityAgent byEntity, BlockSelection blockSel, bool isBreak, ref EnumHandHandling handling)
        {
            if (blockSel == null) return;
            var world = byEntity.World;
            var player = world.PlayerByUid((byEntity as EntityPlayer)?.PlayerUID);
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityChisel>(blockSel.Position);
            if (be != null)
            {
                handling = EnumHandHandling.PreventDefault;
                if (world.Side == EnumAppSide.Client) be.OnBlockInteract(player, blockSel, isBreak);
                return;
            }
            var block = world.BlockAccessor.GetBlock(blockSel.Position);
            if (block.BlockId == 0 || block.Attributes?["canChisel"].AsBool() != true && block.DrawType != EnumDrawType.Cube) return;
            handling = EnumHandHandling.PreventDefault;
            if (world.Side != EnumAppSide.Server) return;
            var chiseled = world.GetBlock(new AssetLocation("chiseledblock"));
            world.BlockAccessor.SetBlock(chiseled.BlockId, blockSel.Position);
            be = world.BlockAccessor.GetBlockEntity<BlockEntityChisel>(blockSel.Position);
            be.BlockIds = new[] { block.BlockId };
            be.AvailMaterialQuantities = new[] { 16 * 16 * 16 };
            be.VoxelCuboids.Add(BlockEntityMicroBlock.ToUint(0, 0, 0, 16, 16, 16, 0));
            be.MarkDirty(true);
        }
    }
}

namespace VSSurvivalMod.Systems.ChiselModes
{
    using Vintagestory.GameContent;

    public abstract class ChiselMode
    {
        public virtual int ChiselSize => 1;
        public virtual DrawSkillIconDelegate DrawAction(ICoreClientAPI capi) => (cr, x, y, w, h, rgba) => { };

        public virtual bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            if (!isBreak) voxelPos = voxelPos + new Vec3i(facing.Normali.X * ChiselSize, facing.Normali.Y * ChiselSize, facing.Normali.Z * ChiselSize);
            if (voxelPos.X is < 0 or > 15 || voxelPos.Y is < 0 or > 15 || voxelPos.Z is < 0 or > 15) return false;
            return chiselEntity.SetVoxel(voxelPos, !isBreak, currentMaterialIndex, ChiselSize);
        }
    }

    public class OneByChiselMode : ChiselMode { }
    public class TwoByChiselMode : ChiselMode { public override int ChiselSize => 2; }
    public class FourByChiselMode : ChiselMode { public override int ChiselSize => 4; }
    public class EightByChiselModeData : ChiselMode { public override int ChiselSize => 8; }

    /// <summary>Turns the whole model a quarter around Y.</summary>
    public class RotateChiselMode : ChiselMode
    {
        public override bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            chiselEntity.ConvertToVoxels(out var v, out var m);
            var nv = new bool[16, 16, 16]; var nm = new byte[16, 16, 16];
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++) { nv[15 - z, y, x] = v[x, y, z]; nm[15 - z, y, x] = m[x, y, z]; }
            chiselEntity.RebuildCuboidList(nv, nm);
            return true;
        }
    }

    /// <summary>Mirrors the model along the clicked face's axis.</summary>
    public class FlipChiselMode : ChiselMode
    {
        public override bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            chiselEntity.ConvertToVoxels(out var v, out var m);
            var nv = new bool[16, 16, 16]; var nm = new byte[16, 16, 16];
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++)
            {
                int fx = facing.Axis == EnumAxis.X ? 15 - x : x, fy = facing.Axis == EnumAxis.Y ? 15 - y : y, fz = facing.Axis == EnumAxis.Z ? 15 - z : z;
                nv[fx, fy, fz] = v[x, y, z]; nm[fx, fy, fz] = m[x, y, z];
            }
            chiselEntity.RebuildCuboidList(nv, nm);
            return true;
        }
    }

    public class RenameChiselMode : ChiselMode
    {
        /// <summary>
        /// In this stub the rename mode does nothing and returns false. In the game, this mode
        /// opens a dialog on the client for naming the block.
        /// </summary>
        public override bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex) => false;
    }
}
