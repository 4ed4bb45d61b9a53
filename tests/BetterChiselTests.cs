/*
 * Tests the Resizable chisel mode. Chiseled turns a granite block at Pos into a chiseled block,
 * with the chisel holding a chosen selection size in mode 4. Voxels counts the filled voxels on
 * one side, and AimAtVoxel aims at the client selection box that starts at a given voxel. The
 * tests cover the tool mode list, carving and adding selection-sized boxes, the limits from
 * material and from survival mode, and how selection boxes follow the size and grid snapping.
 */
using BetterChisel.Patch;
using BetterChisel.Util;
using GameStandIn;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class BetterChiselTests
{
    static readonly BlockPos Pos = new(0, 1, 0);

    /// <summary>A rock block turned into a chiseled block by the chisel, which then holds the Resizable mode and the given selection.</summary>
    internal static StandInHost Chiseled(EnumGameMode mode, int sx, int sy, int sz, bool placeRock = false)
    {
        var host = new StandInHost();
        host.Start("002_BetterChisel");
        host.SetGameMode(mode);
        host.SetBlock("soil", Pos.DownCopy());
        host.MovePlayer(0.5, 1, -1.5);
        // A rock placed by a right click from the inventory counts as player-placed, which C5
        // needs. Otherwise the rock is set straight into the world.
        if (placeRock)
        {
            host.GiveStack(1, "rock-granite", 2);
            host.SelectSlot(1);
            host.AimAt(Pos.DownCopy(), BlockFacing.UP);
            host.RightClick();
            host.SelectSlot(0);
        }
        else host.SetBlock("rock-granite", Pos);
        // The selection size is written into the chisel before the first left click chisels the
        // rock.
        host.GiveStack(0, "chisel-copper", 1, (s, w) =>
        {
            s.Attributes.SetInt("betterchisel:sizeX", sx);
            s.Attributes.SetInt("betterchisel:sizeY", sy);
            s.Attributes.SetInt("betterchisel:sizeZ", sz);
        });
        host.AimAt(Pos, BlockFacing.UP);
        host.LeftClick();
        // Index 4 is the Resizable mode, as C1 checks.
        host.PickToolMode(4);
        return host;
    }

    internal static int Voxels(StandInHost host, GameWorld world = null)
    {
        // Reads the server's block entity unless another world is passed.
        var be = (world ?? host.ServerWorld).GetBlockEntity<BlockEntityChisel>(Pos);
        var c = new CuboidWithMaterial();
        // FromUint decodes each packed cuboid into the one reused CuboidWithMaterial, and SizeXYZ
        // gives its voxel count. A full block sums to 16 * 16 * 16 = 4096.
        return be.VoxelCuboids.Sum(v => { BlockEntityMicroBlock.FromUint(v, c); return c.SizeXYZ; });
    }

    static Cuboidf[] Boxes(StandInHost host) => host.ClientWorld.GetBlock(Pos).GetSelectionBoxes(host.ClientWorld, Pos);

    static void AimAtVoxel(StandInHost host, int x, int y, int z, BlockFacing face)
    {
        // A box is matched by its lowest corner, in blocks. For example, voxel (4, 4, 4) needs a
        // box with X1 = Y1 = Z1 = 0.25.
        int i = Array.FindIndex(Boxes(host), b => b.X1 == x / 16f && b.Y1 == y / 16f && b.Z1 == z / 16f);
        Assert.True(i >= 0, $"no box at {x},{y},{z}");
        // The box's index in the client's selection boxes picks which box the aim hits.
        host.AimAt(Pos, face, null, i);
    }

    [Fact]
    public void C1_ChiselToolModesHoldResizableAtIndex4()
    {
        using var host = new StandInHost();
        host.Start("002_BetterChisel");
        // The chisel carries the same tool modes in both worlds.
        foreach (GameWorld world in new GameWorld[] { host.ServerWorld, host.ClientWorld })
        {
            var chisel = (ItemChisel)world.GetItem(new AssetLocation("chisel-copper"));
            Assert.Equal(new[] { "1x1x1", "2x2x2", "4x4x4", "8x8x8", "Resizable", "Rotate", "Flip", "Set name" }, chisel.ToolModes.Select(m => m.Name));
            Assert.IsType<ResizableChiselMode>(chisel.ToolModes[4].Data);
        }
        // Both sides start in one process: the chisel is patched once.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemChisel), "OnLoaded")).Prefixes);
    }

    [Fact]
    public void C4_ResizableModeRemovesAndAddsSelectionSizedBoxes()
    {
        using var host = Chiseled(EnumGameMode.Creative, 4, 4, 4);
        Assert.Equal(4096, Voxels(host));

        // Removing the 4x4x4 box at (4, 4, 4) takes 64 voxels, on the server and the client alike.
        AimAtVoxel(host, 4, 4, 4, BlockFacing.UP);
        host.LeftClick();
        Assert.Equal(4096 - 64, Voxels(host));
        Assert.Equal(4096 - 64, Voxels(host, host.ClientWorld));

        // The box above (4, 0, 4) is the hole just carved, so adding on its top face refills it to
        // 4096.
        AimAtVoxel(host, 4, 0, 4, BlockFacing.UP);
        host.RightClick();
        Assert.Equal(4096, Voxels(host));

        // Above the box at (4, 12, 4) lies the block's edge (12 + 4 = 16), so adding there changes
        // nothing.
        AimAtVoxel(host, 4, 12, 4, BlockFacing.UP);
        host.RightClick();
        Assert.Equal(4096, Voxels(host));

        AimAtVoxel(host, 0, 0, 0, BlockFacing.UP);
        host.LeftClick();
        // Sets the material available to both sides' block entities to 4000. The following add,
        // into the box carved at (0, 0, 0), then fails: the count stays at 4032 and the client
        // shows an outofmaterial error.
        foreach (GameWorld w in new GameWorld[] { host.ServerWorld, host.ClientWorld }) w.GetBlockEntity<BlockEntityChisel>(Pos).AvailMaterialQuantities[0] = 4000;
        AimAtVoxel(host, 0, 4, 0, BlockFacing.DOWN);
        host.RightClick();
        Assert.Equal(4096 - 64, Voxels(host));
        Assert.Contains(host.Client.IngameErrors, e => e.StartsWith("outofmaterial"));
    }

    [Fact]
    public void C5_LargeSelectionNeedsAPlayerPlacedBlockOutsideCreative()
    {
        using (var host = Chiseled(EnumGameMode.Survival, 16, 16, 4))
        {
            // In survival, a 16x16x4 selection (1024 voxels) on a rock set into the world carves
            // nothing. The error text names chisellimit and 512.
            AimAtVoxel(host, 0, 0, 0, BlockFacing.UP);
            host.LeftClick();
            Assert.Equal(4096, Voxels(host));
            Assert.Contains(host.Client.IngameErrors, e => e.StartsWith("betterchisel:chisellimit") && e.Contains("512"));
        }

        using (var host = Chiseled(EnumGameMode.Survival, 16, 16, 4, placeRock: true))
        {
            Assert.True(BlockSource.IsPlayerPlaced(host.ServerWorld, Pos));
            AimAtVoxel(host, 0, 0, 0, BlockFacing.UP);
            host.LeftClick();
            // On a player-placed rock the same click carves the full 1024 voxels: 4096 - 1024 =
            // 3072.
            Assert.Equal(4096 - 1024, Voxels(host));
            Assert.Empty(host.Client.IngameErrors);

            // Slot 2 was never given a stack. A left click with it breaks the block, and the
            // player-placed mark goes with the block.
            host.SelectSlot(2);
            host.LeftClick();
            Assert.Equal(0, host.ServerWorld.GetBlockId(Pos));
            Assert.False(BlockSource.IsPlayerPlaced(host.ServerWorld, Pos));
        }
    }

    [Fact]
    public void C6_DetailingBoxesFollowTheSelection()
    {
        using var host = Chiseled(EnumGameMode.Creative, 4, 4, 4);
        var be = host.ClientWorld.GetBlockEntity<BlockEntityChisel>(Pos);
        // GetChiselSize reads the size from the player's chisel: 4 * 4 * 4 = 64.
        Assert.Equal(64, be.GetChiselSize(host.ClientPlayer));
        var boxes = Boxes(host);
        // Snapped to a grid of 4, each axis has 16 / 4 = 4 box starts, so there are 4 * 4 * 4 = 64
        // boxes, each starting on a multiple of 4 voxels.
        Assert.Equal(64, boxes.Length);
        Assert.All(boxes, b => Assert.Equal(0.25f, b.X2 - b.X1));
        Assert.All(boxes, b => Assert.Equal(0f, b.X1 * 16 % 4));

        host.ClientPlayer.Inventories.Hotbar[0].Itemstack.Attributes.SetBool("betterchisel:snapToGrid", false);
        boxes = Boxes(host);
        // Unsnapped, a 4-voxel box can start at any of 16 - 4 + 1 = 13 places per axis, for
        // example at x 1 and y 3.
        Assert.Equal(13 * 13 * 13, boxes.Length);
        Assert.All(boxes, b => Assert.Equal(0.25f, b.Y2 - b.Y1));
        Assert.Contains(boxes, b => b.X1 == 1 / 16f && b.Y1 == 3 / 16f);

        host.ClientPlayer.Inventories.Hotbar[0].Itemstack.Attributes.SetInt("betterchisel:sizeX", 8);
        // Changing only the client's attribute already changes the size and boxes read on the
        // client: 8 * 4 * 4 = 128.
        Assert.Equal(8 * 4 * 4, be.GetChiselSize(host.ClientPlayer));
        Assert.Contains(Boxes(host), b => b.X1 == 1 / 16f && b.X2 == 9 / 16f);

        // Carved down to a slab of voxels off the grid: every voxel stays in a box and goes with left clicks.
        foreach (var (from, to, snap, boxStarts) in new[] { (3, 8, true, new[] { 0f, 0.25f, 0.5f }), (14, 15, false, new[] { 0.75f }) })
        {
            using var carved = Chiseled(EnumGameMode.Creative, 1, 16, 16);
            // With a 1x16x16 selection, each click removes one x slice. This keeps slices 3 to 8
            // in the first case and 14 to 15 in the second.
            foreach (var x in Enumerable.Range(0, 16).Where(x => x < from || x > to))
            {
                AimAtVoxel(carved, x, 0, 0, BlockFacing.UP);
                carved.LeftClick();
            }
            foreach (var p in new[] { carved.ServerPlayer, carved.ClientPlayer })
            {
                p.Inventories.Hotbar[0].Itemstack.Attributes.SetInt("betterchisel:sizeX", 4);
                p.Inventories.Hotbar[0].Itemstack.Attributes.SetBool("betterchisel:snapToGrid", snap);
            }
            // Snapped, slices 3 to 8 fall in grid cells starting at 0, 4 and 8, which gives starts
            // 0, 0.25 and 0.5. Unsnapped, the only box start is 12 / 16 = 0.75, the 4-wide box
            // that ends at the block's edge.
            Assert.Equal(boxStarts, Boxes(carved).Select(b => b.X1).Distinct().Order());
            foreach (var _ in boxStarts)
            {
                // One left click on box 0 for each start removes a whole box each time. After that
                // the block is gone, with id 0.
                carved.AimAt(Pos, BlockFacing.UP, null, 0);
                carved.LeftClick();
            }
            Assert.Equal(0, carved.ServerWorld.GetBlockId(Pos));
        }
    }
}
