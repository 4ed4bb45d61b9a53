/*
 * Client half of the resizable chisel. Each change is first applied to the local stack through the
 * shared static operations. Only when that reports a change is a matching packet sent on the mod's
 * channel, so the server repeats it on its copy. The constructor creates the resize dialog and
 * registers the four message types in the same order as the server. The class also switches the
 * held chisel to the resizable tool mode when the player aims at a chiseled block.
 */
using BetterChisel.Gui;
using BetterChisel.Net;
using BetterChisel.Patch;
using BetterChisel.Selection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BetterChisel.System
{
    public class ResizableChiselSystemClient : ResizableChiselSystem
    {
        private readonly ICoreClientAPI api;
        private readonly IClientNetworkChannel channel;

        private IClientPlayer ClientPlayer => api.World.Player;

        public ResizableChiselSystemClient(ICoreClientAPI api)
        {
            this.api = api;
            // The dialog instance is not stored here.
            new GuiDialogResizeChiselSelection(api);
            channel = api.Network.RegisterChannel(BetterChiselSystem.ModID)
                .RegisterMessageType<ResizeAxisPacket>()
                .RegisterMessageType<RotateAroundAxisPacket>()
                .RegisterMessageType<SetAutoRotatePacket>()
                .RegisterMessageType<SetSnapToGridPacket>();
        }

        public bool ResizeAxis(EnumAxis axis, int newSize)
        {
            // Resolves to the inherited static overload, which takes the local player as its first
            // argument.
            if (!ResizeAxis(ClientPlayer, axis, newSize))
            {
                return false;
            }

            channel.SendPacket(new ResizeAxisPacket { Axis = axis, NewSize = newSize });
            return true;
        }

        public bool RotateAroundAxis(EnumAxis axis)
        {
            if (!RotateAroundAxis(ClientPlayer, axis))
            {
                return false;
            }

            channel.SendPacket(new RotateAroundAxisPacket { AxisOfRotation = axis });
            return true;
        }

        public bool SetAutoRotate(bool autoRotate)
        {
            if (!SetAutoRotate(ClientPlayer, autoRotate))
            {
                return false;
            }

            channel.SendPacket(new SetAutoRotatePacket { AutoRotate = autoRotate });
            return true;
        }

        public bool SetSnapToGrid(bool snapToGrid)
        {
            if (!SetSnapToGrid(ClientPlayer, snapToGrid))
            {
                return false;
            }

            channel.SendPacket(new SetSnapToGridPacket { SnapToGrid = snapToGrid });
            return true;
        }

        /// <summary>
        /// Returns false only when the active slot holds no chisel, even if no chiseled block is
        /// targeted.
        /// </summary>
        public bool UseChiselWithResizableMode()
        {
            var slot = ClientPlayer.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack?.Collectible is not ItemChisel chisel)
            {
                return false;
            }

            BlockSelection selection = ClientPlayer.CurrentBlockSelection;
            // The mode switch applies only while looking at a chiseled block entity; otherwise
            // nothing changes.
            if (selection != null && api.World.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityChisel)
            {
                if (GetCurrentToolMode(chisel, slot, selection) is not ResizableChiselMode)
                {
                    SetToolModeResizeable(chisel, slot, selection);
                }
            }

            return true;
        }

        public ChiselSelection GetChiselSelection() => GetChiselSelection(ClientPlayer);

        private object GetCurrentToolMode(ItemChisel chisel, ItemSlot slot, BlockSelection selection)
        {
            var toolMode = chisel.GetToolMode(slot, ClientPlayer, selection);
            // The mode's Data object is what tells the resizable mode apart from the chisel's
            // other modes.
            return chisel.ToolModes[toolMode].Data;
        }

        private void SetToolModeResizeable(ItemChisel chisel, ItemSlot slot, BlockSelection selection)
        {
            // The same tool mode index is used for the local item and for the packet sent to the
            // server.
            var toolMode = 4;
            chisel.SetToolMode(slot, ClientPlayer, selection, toolMode);
            // The game's own tool-mode packet makes the server select the same mode for this slot
            // and position.
            api.Network.SendPacketClient(ClientPackets.CreateToolModePacket(toolMode, selection.Position));
            slot.MarkDirty();
        }
    }
}
