using FallingTree;
using GameStandIn;
using SharedLibrary;
using Vintagestory.API.MathTools;
using VSRoofing;
using Xunit;

/// <summary>Rules the jobs rest on, in the mods' own code that the first commit lacked.</summary>
public class RuleTests
{
    [Fact]
    public void TreeSearch_NeedsWoodAndLeavesAndCountsBelowAndAboveTheCut()
    {
        using var host = new StandInHost();
        host.Start("004_FallingTree");
        for (int y = 1; y <= 3; y++) host.SetBlock("log-oak", new BlockPos(0, y, 0));
        var world = host.ServerWorld;
        Assert.Empty(FallingEntityPatch.FindTreeLikeAxe(world, new BlockPos(0, 2, 0), out _, out _));
        host.SetBlock("leaves-oak", new BlockPos(0, 4, 0));
        host.SetBlock("leaves-oak", new BlockPos(9, 4, 0));
        for (int x = 1; x < 9; x++) host.SetBlock("leaves-oak", new BlockPos(x, 4, 0));
        var tree = FallingEntityPatch.FindTreeLikeAxe(world, new BlockPos(0, 2, 0), out int below, out int above);
        Assert.Equal((1, 11), (below, above));
        Assert.DoesNotContain(new BlockPos(9, 4, 0), tree);
        Assert.Empty(FallingEntityPatch.FindTreeLikeAxe(world, new BlockPos(0, 4, 0), out _, out _));
    }

    [Fact]
    public void BenchHalves_TheRightHalfLiesToTheRightOfEveryFacing()
    {
        var origin = new BlockPos(0, 0, 0);
        Assert.Equal(new BlockPos(1, 0, 0), BlockPosCalculator.GetLeftToRightPositionHorizontal(1, 0, BlockFacing.NORTH, origin));
        Assert.Equal(new BlockPos(0, 0, 1), BlockPosCalculator.GetLeftToRightPositionHorizontal(1, 0, BlockFacing.EAST, origin));
        Assert.Equal(new BlockPos(-1, 0, 0), BlockPosCalculator.GetLeftToRightPositionHorizontal(1, 0, BlockFacing.SOUTH, origin));
        Assert.Equal(new BlockPos(0, 0, -1), BlockPosCalculator.GetLeftToRightPositionHorizontal(1, 0, BlockFacing.WEST, origin));
        Assert.Equal(new BlockPos(-1, 0, -2), BlockPosCalculator.GetLeftToRightPositionHorizontal(-1, 2, BlockFacing.NORTH, origin));
    }

    [Fact]
    public void InnerCornerBeam_LiesOnBothSlopesOrIsNone()
    {
        var own = new AutoSlopeInfo { Slope = 3, Placement = AutoSlopePlacement.Middle };
        var (start, end) = Utils.CreateInnerCornerBeam(own, own, true);
        Assert.NotNull(start);
        foreach (var p in new[] { start, end })
        {
            Assert.Equal(p.X, p.Y, 0.001f);
            Assert.Equal(1 - p.Z, p.Y, 0.001f);
        }
        Assert.Equal((null, null), Utils.CreateInnerCornerBeam(own, own, false, new Cuboidf(0, 0, 0.8f, 0.2f, 1, 1)));
        var turned = Utils.RotateAboutCenter(new Vec3f(1, 0.5f, 0), 90);
        Assert.Equal((0f, 0.5f, 0f), ((float)Math.Round(turned.X, 4), turned.Y, (float)Math.Round(turned.Z, 4)));
    }
}
