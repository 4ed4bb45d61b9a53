/*
 * Drives a simulated game host through placing a two-block extended workbench, loading it with a
 * chiseled block, a chisel and raw material, and checking the server and client state that
 * results. Bench builds the shared starting world, and Load opens the bench by its right half and
 * fills bench slots 0 to 2; every test calls Bench first and most then call Load. The helper
 * accessors read the block entity and inventory stored at the left half, which both halves share,
 * and read dynamic text from the top open dialog.
 */
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using workbenchexpansion.src.blockentity;
using Xunit;

public class WorkbenchExpansionTests
{
    /// <summary>
    /// The bench's two halves: placing on the soil at the origin puts the left half one block up,
    /// and with the player facing as set in Bench the right half lands east of it.
    /// </summary>
    static readonly BlockPos Left = new(0, 1, 0), Right = new(1, 1, 0);

    /// <summary>A bench placed facing north (its right half to the east), a chiseled granite block made with the chisel and
    /// picked into hotbar slot 2, the chisel in slot 0 and one granite block in slot 3.</summary>
    static StandInHost Bench()
    {
        var host = new StandInHost();
        host.Start("007_workbenchexpansionsrcblockentity");
        // A soil row under x 0 to 3 gives both bench halves and the granite at x 3 something to
        // stand on.
        for (int x = 0; x < 4; x++) host.SetBlock("soil", new BlockPos(x, 0, 0));
        host.MovePlayer(1, 1, 2.5, GameMath.PI);
        host.GiveStack(0, "workbenchexpansion:workbenchextended-left-north");
        host.AimAt(new BlockPos(0, 0, 0), BlockFacing.UP);
        host.RightClick();

        var rock = new BlockPos(3, 1, 0);
        host.SetBlock("rock-granite", rock);
        host.GiveStack(0, "chisel-copper");
        host.AimAt(rock, BlockFacing.UP);
        host.LeftClick();
        host.LeftClick();
        host.SelectSlot(2);
        // Picking the aimed-at chiseled block fills the selected slot 2, so the hotbar holds
        // chisel, chiseled block and granite in slots 0, 2 and 3.
        host.PickBlock();
        host.SelectSlot(0);
        host.GiveStack(3, "rock-granite");
        return host;
    }

    /// <summary>Opens the bench by its right half and moves the chiseled block, the chisel and the granite into slots 0, 1, 2
    /// (the chiseled block first, or last).</summary>
    static void Load(StandInHost host, bool blockLast = false)
    {
        host.AimAt(Right, BlockFacing.SOUTH);
        host.RightClick();
        // Each pair is a hotbar slot then a bench slot: chisel to 1, granite to 2, chiseled block
        // to 0; blockLast inserts the chiseled block after the tools, so arming is checked on the
        // final insert.
        foreach (var (from, to) in blockLast ? new[] { (0, 1), (3, 2), (2, 0) } : new[] { (2, 0), (0, 1), (3, 2) })
        {
            host.ClickSlot(from, hotbar: true);
            host.ClickSlot(to);
        }
    }

    static BeWorkbenchExtended ServerBench(StandInHost host) => host.ServerWorld.GetBlockEntity<BeWorkbenchExtended>(Left);
    /// <summary>
    /// Reads the inventory through the left half's position in either world, so server and client
    /// copies can be compared.
    /// </summary>
    static IInventory Inventory(StandInHost host, GameWorld world) => ((BlockEntityContainer)world.GetBlockEntity(Left)).Inventory;
    static string DialogText(StandInHost host, string key) => host.TopDialog.SingleComposer.GetDynamicText(key).Text;

    [Fact]
    public void W1_EitherHalfOpensTheLeftHalfsInventory()
    {
        using var host = Bench();
        Assert.Equal("workbenchextended-left-north", host.ServerWorld.GetBlock(Left).Code.Path);
        Assert.Equal("workbenchextended-right-north", host.ServerWorld.GetBlock(Right).Code.Path);
        host.AimAt(Right, BlockFacing.SOUTH);
        host.RightClick();
        Assert.Equal("Extended Workbench", host.TopDialog.SingleComposer.Elements.OfType<GuiElementDialogTitleBar>().Single().Text);
        var grid = host.TopDialog.SingleComposer.Elements.OfType<GuiElementItemSlotGrid>().Single();
        // The dialog grid must be bound to the client's left-half inventory even though the right
        // half was clicked.
        Assert.Same(Inventory(host, host.ClientWorld), grid.Inventory);
        Assert.Contains(grid.Inventory.InventoryID, host.ServerPlayer.Inventories.Opened.Keys);
    }

    [Fact]
    public void W2_ChiseledBlockChiselAndMaterialsArmTheCopy()
    {
        using var host = Bench();
        Load(host, blockLast: true);
        Assert.True(ServerBench(host).copyChiseledBlock);
        Assert.Equal("Copy needs: 1x rock-granite", DialogText(host, "outputText"));

        // Moving the granite from bench slot 2 back to hotbar slot 3 leaves the copy without
        // material, which both disarms the bench and adds the missing count to the text.
        host.ClickSlot(2);
        host.ClickSlot(3, hotbar: true);
        Assert.False(ServerBench(host).copyChiseledBlock);
        Assert.Equal("Copy needs: 1x rock-granite (1 missing)", DialogText(host, "outputText"));

        // Armed again, then the chiseled block swapped for a chiseled planks block with no planks present.
        host.ClickSlot(3, hotbar: true);
        host.ClickSlot(2);
        Assert.True(ServerBench(host).copyChiseledBlock);
        var planks = new BlockPos(3, 1, 1);
        host.SetBlock("planks-oak-ud", planks);
        host.GiveStack(5, "chisel-copper");
        host.SelectSlot(5);
        host.AimAt(planks, BlockFacing.UP);
        host.LeftClick();
        host.LeftClick();
        host.SelectSlot(4);
        host.PickBlock();
        // The chiseled planks block picked into hotbar slot 4 replaces the granite one in bench
        // slot 0, so the granite in slot 2 no longer matches and the copy disarms.
        host.ClickSlot(4, hotbar: true);
        host.ClickSlot(0);
        Assert.Equal("Copy needs: 1x planks-oak-ud (1 missing)", DialogText(host, "outputText"));
        Assert.False(ServerBench(host).copyChiseledBlock);
    }

    [Fact]
    public void W3_WorkingTheBenchFor4SecondsMakesACopy()
    {
        using var host = Bench();
        Load(host);
        host.AimAt(Left, BlockFacing.SOUTH);
        // 4200 ms is just over the 4-second working time the test name gives.
        host.HoldRightClick(4200);
        var inv = Inventory(host, host.ServerWorld);
        Assert.True(inv[6].Itemstack.Equals(host.ServerWorld, inv[0].Itemstack));
        Assert.Equal(1, inv[6].StackSize);
        Assert.True(inv[2].Empty);
        // The chisel's durability must read 230, that is 20 below 250.
        Assert.Equal(250 - 20, inv[1].Itemstack.Attributes.GetInt("durability"));
        // The chisel sound must have started and then stopped once the copy finished.
        var sound = host.ClientWorld.LoadedSounds.Single(s => s.Params.Location.Path == "sounds/chiselsound.ogg" && s.Starts > 0);
        Assert.False(sound.IsPlaying);
        Assert.True(sound.Stops > 0);
    }

    [Fact]
    public void W4_CloseSaveLoadAndBreak()
    {
        using var host = Bench();
        Load(host);
        host.AimAt(Left, BlockFacing.SOUTH);
        host.HoldRightClick(1500);
        float progress = ServerBench(host).inputCraftTime;
        // After 1.5 s of holding, progress must lie between 1 and 2.
        Assert.InRange(progress, 1f, 2f);
        host.CloseByTitleBar();
        Assert.Empty(host.ServerPlayer.Inventories.Opened);
        Assert.Empty(host.ClientPlayer.Inventories.Opened);

        host.SaveAndReload();
        Assert.Equal(progress, ServerBench(host).inputCraftTime);
        // Only slots 0 to 2 remain filled after reload, so the partial craft neither produced
        // output nor consumed material.
        Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 7).Where(i => !Inventory(host, host.ServerWorld)[i].Empty));

        // Hotbar slot 5 is empty in this test, so the bench is broken by hand.
        host.SelectSlot(5);
        host.AimAt(Right, BlockFacing.SOUTH);
        host.LeftClick();
        Assert.Equal(0, host.ServerWorld.GetBlockId(Left));
        var drops = host.ServerWorld.Entities.Values.OfType<Vintagestory.API.Common.Entities.EntityItem>().Select(e => e.Itemstack.Collectible.Code.Path).ToList();
        // Breaking the right half removes the left half too, dropping the three bench contents
        // plus one left-half bench item.
        Assert.Equal(new[] { "chisel-copper", "chiseledblock", "rock-granite", "workbenchextended-left-north" }, drops.OrderBy(d => d));
    }
}
