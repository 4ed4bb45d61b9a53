/*
 * Server half of the resizable chisel. It registers the mod's channel with the same four message
 * types, in the same order as the client. Each incoming packet goes to the matching shared static
 * operation along with the sending player. The held-chisel test, and the size range check for
 * resizes, run again against the server's own copy of the stack; their results are ignored.
 */
using BetterChisel.Net;
using Vintagestory.API.Server;

namespace BetterChisel.System
{
    public class ResizableChiselSystemServer : ResizableChiselSystem
    {
        public ResizableChiselSystemServer(ICoreServerAPI api)
        {
            api.Network.RegisterChannel(BetterChiselSystem.ModID)
                .RegisterMessageType<ResizeAxisPacket>()
                .RegisterMessageType<RotateAroundAxisPacket>()
                .RegisterMessageType<SetAutoRotatePacket>()
                .RegisterMessageType<SetSnapToGridPacket>()
                .SetMessageHandler<ResizeAxisPacket>(HandleResizeAxis)
                .SetMessageHandler<RotateAroundAxisPacket>(HandleRotate)
                .SetMessageHandler<SetAutoRotatePacket>(HandleSetAutoRotate)
                .SetMessageHandler<SetSnapToGridPacket>(HandleSetSnapToGrid);
        }

        private void HandleResizeAxis(IServerPlayer sender, ResizeAxisPacket packet)
        {
            // Undefined axis values and sizes outside 1..16 are rejected inside ResizeAxis.
            ResizableChiselSystem.ResizeAxis(sender, packet.Axis, packet.NewSize);
        }

        private void HandleRotate(IServerPlayer sender, RotateAroundAxisPacket packet)
        {
            ResizableChiselSystem.RotateAroundAxis(sender, packet.AxisOfRotation);
        }

        private void HandleSetAutoRotate(IServerPlayer sender, SetAutoRotatePacket packet)
        {
            // The alignment rotation inside SetAutoRotate uses the sender's yaw as the server sees
            // it.
            ResizableChiselSystem.SetAutoRotate(sender, packet.AutoRotate);
        }

        private void HandleSetSnapToGrid(IServerPlayer sender, SetSnapToGridPacket packet)
        {
            ResizableChiselSystem.SetSnapToGrid(sender, packet.SnapToGrid);
        }
    }
}
