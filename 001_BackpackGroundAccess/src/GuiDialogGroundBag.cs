/*
 * Shows a bag inventory as a centred grid of slots and closes itself when the player moves more
 * than 4 blocks from the host block. Opening starts a 200 ms tick that checks the distance.
 * Closing stops that tick, closes the inventory for the player and runs the caller's callback.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace BackpackGroundAccess
{
    internal class GuiDialogGroundBag : GuiDialog
    {
        private readonly InventoryBase inv;
        private readonly BlockPos hostPos;
        private readonly string _titleText;
        private readonly Action _onClosed;
        /// <summary>
        /// Zero means no tick listener is registered.
        /// </summary>
        private long tickListenerId;
        private readonly float autoCloseMeters = 4f;

        /// <summary>
        /// No key combination toggles this dialog; it is opened and closed from code only.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public GuiDialogGroundBag(InventoryBase inv, BlockPos hostPos, ICoreClientAPI capi, string titleText = null, Action onClosed = null)
            : base(capi)
        {
            this.inv = inv;
            this.hostPos = hostPos;
            _titleText = titleText;
            _onClosed = onClosed;
            Compose();
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            tickListenerId = capi.Event.RegisterGameTickListener(OnTick, 200);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            if (tickListenerId != 0) capi.Event.UnregisterGameTickListener(tickListenerId);
            tickListenerId = 0;

            // Closing the dialog also closes the inventory, so the two never outlive each other.
            capi.World?.Player?.InventoryManager?.CloseInventory(inv);
            _onClosed?.Invoke();
        }

        private void OnTick(float dt)
        {
            var player = capi.World?.Player?.Entity;
            if (player == null) return;
            var playerPos = player.Pos.XYZ;
            var hostCentre = hostPos.ToVec3d().Add(0.5, 0.5, 0.5);
            if (playerPos.DistanceTo(hostCentre) > autoCloseMeters) TryClose();
        }

        private void Compose()
        {
            // Uses a near-square grid of at most 9 columns. For example, 10 slots give
            // ceil(3.16)=4 columns and ceil(2.5)=3 rows. An empty bag still lays out a 1×1 grid.
            int slotCount = Math.Max(1, inv.Count);
            int gridCols = GameMath.Clamp((int)Math.Ceiling(Math.Sqrt(slotCount)), 1, 9);
            int gridRows = (int)Math.Ceiling(slotCount / (double)gridCols);

            int slotSize = 48;
            int gridPadding = 10;

            // Four columns give 4×48+20=212 pixels. The extra 40 in height leaves room for the
            // title bar.
            int gridWidth = gridCols * slotSize + gridPadding * 2;
            int gridHeight = gridRows * slotSize + gridPadding * 2;

            int padding = (int)GuiStyle.ElementToDialogPadding;
            int innerWidth = gridWidth;
            int innerHeight = gridHeight + 40;

            int dialogWidth = innerWidth + padding * 2;
            int dialogHeight = innerHeight + padding * 2;

            var dialogBounds = ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, dialogWidth, dialogHeight);
            var insetBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            insetBounds.BothSizing = ElementSizing.FitToChildren;

            // The grid starts 40 pixels down, below the title bar.
            var gridBounds = ElementBounds.Fixed(gridPadding, 40, gridCols * slotSize, gridRows * slotSize);

            string title = _titleText ?? Lang.Get("Backpack");

            // The composer key includes the inventory id, so each bag's dialog gets its own
            // composition.
            SingleComposer = capi.Gui
                .CreateCompo("bga-gui-" + inv.InventoryID, dialogBounds)
                .AddShadedDialogBG(insetBounds, true)
                .AddDialogTitleBar(title, OnTitleBarCloseClicked)
                .BeginChildElements(insetBounds)
                .AddItemSlotGrid(inv, OnSendInvPacket, gridCols, gridBounds, "slots")
                .EndChildElements()
                .Compose();
        }

        private void OnTitleBarCloseClicked() => TryClose();
        /// <summary>
        /// Slot click packets from the grid are sent on to the server.
        /// </summary>
        private void OnSendInvPacket(object obj) => capi.Network.SendPacketClient(obj);
    }
}
