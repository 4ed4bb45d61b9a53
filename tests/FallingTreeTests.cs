using FallingTree;
using GameStandIn;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class FallingTreeTests
{
    static readonly BlockPos Cut = new(0, 2, 0);

    /// <summary>A trunk on soil with leaf layers (one branchy) around its top and a leaf on it; the player faces east holding an axe.</summary>
    static StandInHost Tree(int trunk = 5, int radius = 1, int layers = 2, bool fallingBlocks = true, int durability = 100)
    {
        var host = new StandInHost();
        host.Start("004_FallingTree");
        host.SetWorldConfig("allowFallingBlocks", fallingBlocks);
        for (int x = -3; x <= 14; x++) for (int z = -4; z <= 4; z++) host.ServerWorld.SetBlock(host.ServerWorld.GetBlock(new AssetLocation("soil")).BlockId, new BlockPos(x, 0, z));
        for (int y = 1; y <= trunk; y++) host.SetBlock("log-oak", new BlockPos(0, y, 0));
        for (int y = trunk - layers + 1; y <= trunk; y++)
            for (int x = -radius; x <= radius; x++)
                for (int z = -radius; z <= radius; z++)
                    if (x != 0 || z != 0) host.SetBlock(x == 1 && z == 0 && y == trunk ? "leavesbranchy-oak" : "leaves-oak", new BlockPos(x, y, z));
        host.SetBlock("leaves-oak", new BlockPos(0, trunk + 1, 0));
        host.MovePlayer(-1.5, 1, 0.5, GameMath.PIHALF);
        host.GiveStack(0, "axe-copper", 1, (s, w) => s.Attributes.SetInt("durability", durability));
        host.AimAt(Cut, BlockFacing.WEST);
        return host;
    }

    static List<EntityBlockFalling> Falling(StandInHost host) => host.ServerWorld.Entities.Values.OfType<EntityBlockFalling>().ToList();
    static List<EntityItem> Drops(StandInHost host) => host.ServerWorld.Entities.Values.OfType<EntityItem>().ToList();
    static string Code(StandInHost host, BlockPos pos) => host.ServerWorld.GetBlock(pos).Code.Path;

    static int TreeBlocksAbove(StandInHost host, int y0) =>
        Enumerable.Range(-3, 18).Sum(x => Enumerable.Range(y0, 10).Sum(y => Enumerable.Range(-4, 9).Count(z => host.ServerWorld.GetBlockId(new BlockPos(x, y, z)) != 0)));

    [Fact]
    public void F1_FelledTreeBlocksFallSidewaysInTheFacingDirection()
    {
        using var host = Tree();
        host.LeftClick();
        Assert.Equal("log-oak", Code(host, new BlockPos(0, 1, 0)));
        Assert.Equal(0, TreeBlocksAbove(host, 2));
        var falling = Falling(host);
        Assert.Equal(4 + 16 + 1, falling.Count);
        Assert.Contains(falling, f => f.Block.Code.Path == "leavesbranchy-oak");
        Assert.All(falling, f => Assert.Equal(1f, f.WatchedAttributes.GetFloat("fallingtree:dirX"), 0.0001f));
        Assert.All(falling, f => Assert.Equal(0f, f.WatchedAttributes.GetFloat("fallingtree:dirZ"), 0.0001f));
        var byHeight = falling.OrderBy(f => f.initialPos.Y).Select(f => f.WatchedAttributes.GetFloat("fallingtree:hspeed")).ToList();
        Assert.Equal(byHeight.OrderBy(s => s), byHeight);
        Assert.True(byHeight[0] < byHeight[^1]);

        host.Tick(100);
        Assert.All(Falling(host), f => Assert.True(f.Pos.X > f.initialPos.X + 0.5 && f.Pos.Y < f.initialPos.Y));
    }

    [Fact]
    public void F2_FallenBlocksEndAsDropsOrPlacedBlocks()
    {
        using (var host = Tree())
        {
            host.LeftClick();
            host.Tick(3000);
            Assert.Empty(Falling(host));
            Assert.Equal(0, TreeBlocksAbove(host, 2));
            var drops = Drops(host);
            Assert.Equal(4, drops.Where(d => d.Itemstack.Collectible.Code.Path == "log-oak").Sum(d => d.Itemstack.StackSize));
            Assert.Contains(drops, d => d.Itemstack.Collectible.Code.Path == "leavesbranchy-oak");
            Assert.All(drops, d => Assert.True(d.Pos.X >= 0.5));
            Assert.Equal(drops.Count - 1, drops.Count(d => d.Pos.X > 1));
        }

        FallingEntityPatch.PlaceOnImpact = true;
        try
        {
            using var host = Tree();
            host.LeftClick();
            host.Tick(3000);
            Assert.Empty(Falling(host));
            var logs = Enumerable.Range(1, 12).SelectMany(x => Enumerable.Range(1, 4).Select(y => new BlockPos(x, y, 0))).Where(p => Code(host, p) == "log-oak").ToList();
            Assert.Equal(3, logs.Count);
            Assert.Equal("log-oak", Code(host, Cut));
            Assert.All(logs, p => Assert.NotEqual(0, host.ServerWorld.GetBlockId(p.DownCopy())));
        }
        finally { FallingEntityPatch.PlaceOnImpact = false; }
    }

    [Fact]
    public void F3_AxeWearsPerLogAndBreaksTheRestInPlace()
    {
        using (var host = Tree())
        {
            host.LeftClick();
            Assert.Equal(96, host.ServerPlayer.Inventories.Hotbar[0].Itemstack.Attributes.GetInt("durability"));
            Assert.DoesNotContain(host.ServerWorld.Sounds, s => s.Location.Path == "sounds/effect/treefell");
        }

        using (var host = Tree(durability: 2))
        {
            host.LeftClick();
            Assert.True(host.ServerPlayer.Inventories.Hotbar[0].Empty);
            Assert.Equal(2, Falling(host).Count(f => f.Block.Code.Path == "log-oak"));
            Assert.Equal(2, Drops(host).Count(d => d.Itemstack.Collectible.Code.Path == "log-oak"));
            Assert.Equal(0, TreeBlocksAbove(host, 2));
        }

        FallingEntityPatch.PlaceOnImpact = true;
        try
        {
            using var host = Tree(trunk: 7, radius: 2, layers: 3);
            host.LeftClick();
            Assert.Equal(99, host.ServerPlayer.Inventories.Hotbar[0].Itemstack.Attributes.GetInt("durability"));
            Assert.Contains(host.ServerWorld.Sounds, s => s.Location.Path == "sounds/effect/treefell");
        }
        finally { FallingEntityPatch.PlaceOnImpact = false; }
    }

    [Fact]
    public void F4_GameAxeBehaviourWhenNotFelling()
    {
        using (var host = Tree(fallingBlocks: false))
        {
            host.LeftClick();
            Assert.Empty(Falling(host));
            Assert.Equal(0, host.ServerWorld.GetBlockId(Cut));
            Assert.Equal("log-oak", Code(host, Cut.UpCopy()));
            Assert.Equal("log-oak", Drops(host).Single().Itemstack.Collectible.Code.Path);
            Assert.Equal(99, host.ServerPlayer.Inventories.Hotbar[0].Itemstack.Attributes.GetInt("durability"));
        }

        using (var host = Tree())
        {
            host.AimAt(new BlockPos(5, 0, 0), BlockFacing.UP);
            host.LeftClick();
            Assert.Empty(Falling(host));
            Assert.Equal("soil", Drops(host).Single().Itemstack.Collectible.Code.Path);
        }
    }
}
