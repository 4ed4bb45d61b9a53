/*
 * Checks that a bag lying in a ground storage can be used where it lies. Scene builds a world with
 * soil, a ground storage on it, a player beside it and a linen bag of sticks placed into the
 * storage by a right click. Each test opens the bag, either with the B key or by holding Q while
 * right-clicking, and moves items through the dialog's slots. It then checks that the bag's stored
 * attributes change on the server and the client, and that the dialog and the server player's list
 * of opened inventories open and close together.
 */
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class BackpackGroundAccessTests
{
    /// <summary>
    /// One block above the soil that Scene sets at the origin, so the storage stands on the ground.
    /// </summary>
    static readonly BlockPos Storage = new(0, 1, 0);

    /// <summary>A player at the storage's side who laid a bag holding 5 sticks (slot 0) and 2 sticks (slot 1) into cell 1.</summary>
    static StandInHost Scene()
    {
        var host = new StandInHost();
        host.Start("001_BackpackGroundAccess");
        host.SetBlock("soil", new BlockPos(0, 0, 0));
        host.SetBlock("groundstorage", Storage);
        // The storage's centre is at x 0.5, so x 1.5 puts the player one block beside it, within
        // reach.
        host.MovePlayer(1.5, 1, 0.5);
        // The callback writes the bag's contents as item stacks under backpack, then slots, keyed
        // slot-0 and slot-1. Every later assert reads the bag back through this same layout.
        host.GiveStack(0, "linenbag", 1, (bag, world) =>
        {
            var slots = bag.Attributes.GetOrAddTreeAttribute("backpack").GetOrAddTreeAttribute("slots");
            slots.SetItemstack("slot-0", new ItemStack(world.GetItem(new AssetLocation("stick")), 5));
            slots.SetItemstack("slot-1", new ItemStack(world.GetItem(new AssetLocation("stick")), 2));
        });
        // The trailing 1 aims at the storage's second cell. ServerBag reads that cell as
        // Inventory[1].
        host.AimAt(Storage, BlockFacing.UP, null, 1);
        host.RightClick();
        return host;
    }

    /// <summary>
    /// Reads the bag from the server's block entity, so asserts see what was stored there and not
    /// the client's copy.
    /// </summary>
    static ItemStack ServerBag(StandInHost host) => host.ServerWorld.GetBlockEntity<BlockEntityGroundStorage>(Storage).Inventory[1].Itemstack;

    /// <summary>
    /// Null when no dialog is open. Single throws if the top dialog has no title bar or more than
    /// one.
    /// </summary>
    static string Title(StandInHost host) => host.TopDialog?.SingleComposer.Elements.OfType<GuiElementDialogTitleBar>().Single().Text;

    static IInventory DialogInventory(StandInHost host) => host.TopDialog.SingleComposer.Elements.OfType<GuiElementItemSlotGrid>().Single().Inventory;

    [Fact]
    public void G1_HotkeyOpensTheBagInTheAimedCell()
    {
        using var host = Scene();
        Assert.Equal("linenbag", ServerBag(host).Collectible.Code.Path);

        host.PressKey(GlKeys.B);
        host.Tick(0);
        Assert.Equal("Linen bag", Title(host));
        var inv = DialogInventory(host);
        // The grid shows 4 slots although only two hold sticks; slot 0 holds the 5 sticks written
        // in Scene.
        Assert.Equal(4, inv.Count);
        Assert.Equal(5, inv[0].StackSize);
        // The dialog's inventory id being among the server player's opened inventories shows the
        // server opened the bag too.
        Assert.Contains(inv.InventoryID, host.ServerPlayer.Inventories.Opened.Keys);
        // B again closes the dialog it opened.
        host.PressKey(GlKeys.B);

        // Cell 0 holds no bag and the soil is no storage. After B over each of them, no dialog is
        // open and the server lists no opened inventory.
        host.AimAt(Storage, BlockFacing.UP, null, 0);
        host.PressKey(GlKeys.B);
        host.AimAt(new BlockPos(0, 0, 0), BlockFacing.UP);
        host.PressKey(GlKeys.B);
        host.Tick(0);
        Assert.Null(host.TopDialog);
        Assert.Empty(host.ServerPlayer.Inventories.Opened);
    }

    [Fact]
    public void G2_PickBlockAndRightClickOpensTheBag()
    {
        using var host = Scene();
        void PickBlockRightClick() { host.KeyDown(GlKeys.Q); host.RightClick(); host.KeyUp(GlKeys.Q); }
        PickBlockRightClick();
        Assert.Equal("Linen bag", Title(host));
        Assert.NotNull(ServerBag(host));
        // The right click opened the bag without taking it: the storage still holds it and the
        // hand stays empty.
        Assert.True(host.ServerPlayer.InventoryManager.ActiveHotbarSlot.Empty);
        host.ClickSlot(0);
        // Clicking slot 0 lifts all 5 sticks onto the mouse.
        Assert.Equal(5, host.ServerPlayer.InventoryManager.MouseItemSlot.StackSize);

        // Opened again over the dialog that B opened: the bag stays open on both sides.
        host.PressKey(GlKeys.B);
        host.PressKey(GlKeys.B);
        host.Tick(0);
        PickBlockRightClick();
        Assert.Contains(DialogInventory(host).InventoryID, host.ServerPlayer.Inventories.Opened.Keys);
        // The mouse still holds the 5 sticks lifted at the first ClickSlot(0). This click puts
        // them back, so slot-0 of the stored bag reads 5 again.
        host.ClickSlot(0);
        Assert.Equal(5, ServerBag(host).Attributes.GetTreeAttribute("backpack").GetTreeAttribute("slots").GetItemstack("slot-0").StackSize);
    }

    [Fact]
    public void G3_SlotClicksLandInTheBagOnTheGround()
    {
        using var host = Scene();
        host.PressKey(GlKeys.B);
        host.Tick(0);
        // Lifts the 5 sticks of slot 0 and drops them into hotbar slot 2.
        host.ClickSlot(0);
        host.ClickSlot(2, hotbar: true);
        Assert.Equal(5, host.ServerPlayer.Inventories.Hotbar[2].StackSize);
        var stored = ServerBag(host).Attributes.GetTreeAttribute("backpack").GetTreeAttribute("slots");
        // An emptied slot leaves no slot-0 key at all in the stored bag, rather than an empty
        // stack.
        Assert.False(stored.HasAttribute("slot-0"));

        host.ClickSlot(2, hotbar: true);
        // Picks the sticks up from the hotbar again and puts them into bag slot 3. The server's
        // bag and the client's copy of the storage then both hold them there.
        host.ClickSlot(3);
        stored = ServerBag(host).Attributes.GetTreeAttribute("backpack").GetTreeAttribute("slots");
        Assert.Equal(5, stored.GetItemstack("slot-3").StackSize);
        var clientBag = host.ClientWorld.GetBlockEntity<BlockEntityGroundStorage>(Storage).Inventory[1].Itemstack;
        Assert.Equal(5, clientBag.Attributes.GetTreeAttribute("backpack").GetTreeAttribute("slots").GetItemstack("slot-3").StackSize);

        host.PressKey(GlKeys.B);
        // Closing and reopening builds the view again from the stored bag: slot 0 is empty and
        // slot 3 holds 5.
        host.PressKey(GlKeys.B);
        host.Tick(0);
        var inv = DialogInventory(host);
        Assert.True(inv[0].Empty);
        Assert.Equal(5, inv[3].StackSize);

        // The storage broken with the view open: the bag drops, and the view gives nothing more.
        host.LeftClick();
        host.ClickSlot(3);
        // After the storage is broken, clicking a slot of the still-open view lifts nothing onto
        // the mouse.
        Assert.True(host.ServerPlayer.InventoryManager.MouseItemSlot.Empty);
    }

    [Fact]
    public void G4_DialogClosesByKeyTitleBarAndDistance()
    {
        using var host = Scene();
        host.PressKey(GlKeys.B);
        host.Tick(0);
        // Closing by the title bar also removes the bag from the server's opened inventories.
        host.CloseByTitleBar();
        Assert.Null(host.TopDialog);
        Assert.Empty(host.ServerPlayer.Inventories.Opened);

        host.PressKey(GlKeys.B);
        host.Tick(0);
        // x 5.6 is 5.1 blocks from the storage's centre; after a 250 tick the dialog has closed on
        // both sides.
        host.MovePlayer(5.6, 1, 0.5);
        host.Tick(250);
        Assert.Null(host.TopDialog);
        Assert.Empty(host.ServerPlayer.Inventories.Opened);

        // From that spot B opens nothing at all.
        host.PressKey(GlKeys.B);
        host.Tick(0);
        Assert.Null(host.TopDialog);
        Assert.Empty(host.ServerPlayer.Inventories.Opened);
    }
}
