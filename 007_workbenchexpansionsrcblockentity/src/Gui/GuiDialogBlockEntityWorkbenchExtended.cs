/*
 * A client dialog for the extended workbench that shows the block entity's inventory as one row of
 * item slots, with two text lines under it. Update fills those lines from the attributes the
 * server syncs. The output text and the percentage appear only while isChisselCopy is 1, and both
 * lines are blank otherwise. Opening and closing the dialog open and close the inventory for the
 * local player.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace workbenchexpansion.src.Gui
{
    /// <summary>
    /// The workbench's slots in one row (chiseled block, chisel, four materials, output), the output text and the copy progress.
    /// </summary>
    public class GuiDialogBlockEntityWorkbenchExtended : GuiDialogBlockEntity
    {
        public ITreeAttribute Attributes;

        public GuiDialogBlockEntityWorkbenchExtended(string title, InventoryBase inventory, BlockPos pos, SyncedTreeAttribute tree, ICoreClientAPI capi)
            : base(title, inventory, pos, capi)
        {
            // The tree is kept by reference, so Update sees values that the server syncs after the
            // dialog is built.
            Attributes = tree;

            // Each slot is 48 pixels wide, so the row's width follows the slot count: seven slots
            // give 336.
            ElementBounds slotBounds = ElementBounds.Fixed(0, 30, inventory.Count * 48, 48);
            SingleComposer = capi.Gui.CreateCompo("workbenchextended" + pos, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(title, () => TryClose())
                .AddItemSlotGrid(inventory, DoSendPacket, inventory.Count, slotBounds, "slots")
                .AddDynamicText("", CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 90, 340, 20), "outputText")
                .AddDynamicText("", CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 115, 340, 20), "progress")
                .Compose();
        }

        public void Update(float inputCraftTime, float maxCraftingTime)
        {
            bool chiselCopy = Attributes.GetInt("isChisselCopy") == 1;
            SingleComposer.GetDynamicText("outputText").SetNewText(chiselCopy ? Attributes.GetString("outputText", "") : "");
            // The value is truncated and capped at 100. For example, 2.5 of 4 seconds gives 62.
            int percent = (int)Math.Min(100, inputCraftTime / maxCraftingTime * 100);
            SingleComposer.GetDynamicText("progress").SetNewText(chiselCopy ? percent + "%" : "");
        }

        public override void OnGuiOpened()
        {
            capi.World.Player.InventoryManager.OpenInventory(Inventory);
        }

        // Closing tells the server, which closes the inventory there too
        public override void OnGuiClosed()
        {
            capi.Network.SendBlockEntityPacket(BlockEntityPosition, (int)EnumBlockEntityPacketId.Close);
            capi.World.Player.InventoryManager.CloseInventory(Inventory);
        }
    }
}
