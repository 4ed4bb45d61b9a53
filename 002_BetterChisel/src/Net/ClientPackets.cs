/*
 * Builds a client packet that carries a chisel tool mode together with a block position, copying
 * the position's three coordinates into the tool-mode payload.
 */
using Vintagestory.API.MathTools;

namespace BetterChisel.Net;

public static class ClientPackets
{
    public static Packet_Client CreateToolModePacket(int toolMode, BlockPos pos)
    {
        var toolModePacket = new Packet_ToolMode
        {
            Mode = toolMode,
            X = pos.X,
            Y = pos.Y,
            Z = pos.Z
        };
        return new Packet_Client
        {
            Id = 27,
            ToolMode = toolModePacket
        };
    }
}
